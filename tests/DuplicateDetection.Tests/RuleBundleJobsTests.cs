/*
 * Tests the rule bundle operations: exporting duplicate rules, data quality rules, match keys and
 * synonyms, offering starter bundles, checking a bundle before import, and importing it. Fixtures
 * are built directly as rows through the admin service by Rule and Configure. The operations are
 * then called through the custom API, except rule_import, which goes through an operation row.
 * Bundles are compared with Comparable, which strips per-organisation ids, and check results are
 * flattened with Verdicts. Each test uses its own fresh organisation, and the import test uses two
 * of them.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DuplicateDetection.Tests
{
	/// <summary>Rule bundles: rule_export, rule_bundle_starters, rule_import_check and rule_import.</summary>
	public class RuleBundleJobsTests
	{
		/// <summary>
		/// Option-set values written into the rule, field, match key and data quality rule
		/// fixtures; Required is the data quality rule type used for the email rule.
		/// </summary>
		private const int AllRecords = 181470000, Entire = 100000000, SoundsLike = 181470000, English = 181470000, Required = 181470006;

		/// <summary>
		/// Calls the named operation through the custom API and parses its text response as a JSON
		/// object.
		/// </summary>
		private static JObject Json(TestOrg org, string operation, string request) => JObject.Parse(org.Operation(operation, request));

		/// <summary>rule_import runs before the transaction only: as the screens do, through a cow_duplicatedetectionoperation row.</summary>
		private static JObject Import(TestOrg org, JObject request)
		{
			// Creating the row is what runs the import, and its answer is read back from
			// cow_response on the same row, so the result exists once Create has returned.
			var id = org.Admin.Create(new Entity("cow_duplicatedetectionoperation") { ["cow_operation"] = "rule_import", ["cow_request"] = request.ToString() });
			return JObject.Parse(org.Admin.Retrieve("cow_duplicatedetectionoperation", id, new ColumnSet("cow_response")).GetAttributeValue<string>("cow_response"));
		}

		/// <summary>
		/// Creates a duplicate rule whose source and target are the same table, plus one field row
		/// per (column, group) pair, all compared on the entire text. The result view is "Active
		/// Accounts" for account and "Active Contacts" for any other table.
		/// </summary>
		private static Guid Rule(TestOrg org, string name, string table, params (string Column, int Group)[] fields)
		{
			var id = org.Admin.Create(new Entity("cow_duplicatedetectionrule")
			{
				["cow_name"] = name, ["cow_sourceentity"] = table, ["cow_targetentity"] = table, ["cow_resultview"] = table == "account" ? "Active Accounts" : "Active Contacts",
				["cow_entityfilter"] = new OptionSetValue(AllRecords), ["cow_targetfilter"] = new OptionSetValue(AllRecords), ["cow_runassystem"] = true, ["cow_highbar"] = 90,
			});
			foreach (var (column, group) in fields)
				org.Admin.Create(new Entity("cow_duplicatedetectionfield")
				{
					["cow_name"] = column, ["cow_sourcefield"] = column, ["cow_targetfield"] = column, ["cow_fieldtype"] = new OptionSetValue(100000000),
					["cow_textcomparison"] = new OptionSetValue(Entire), ["cow_matchgroup"] = group, ["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", id),
				});
			return id;
		}

		/// <summary>Two duplicate rules (one matching on a match key), a data quality rule, the match key and two synonyms.</summary>
		private static (Guid Accounts, Guid Contacts) Configure(TestOrg org)
		{
			// new_namesound is the key column filled by the match key created below, so this rule
			// matches on that key in group 1 alongside name and city in group 0.
			var accounts = Rule(org, "Accounts by name and city", "account", ("name", 0), ("address1_city", 0), ("new_namesound", 1));
			var contacts = Rule(org, "Contacts by email", "contact", ("emailaddress1", 0));
			org.Admin.Create(new Entity("cow_phoneticmatchfield")
			{
				["cow_name"] = "Account name sound", ["cow_entityschemaname"] = "account", ["cow_entitydisplayname"] = "Account", ["cow_fieldschemaname"] = "name",
				["cow_fielddisplayname"] = "Account Name", ["cow_phoneticfieldschemaname"] = "new_namesound", ["cow_phoneticfielddisplayname"] = "Name sound",
				["cow_keytype"] = new OptionSetValue(SoundsLike), ["cow_language"] = new OptionSetValue(English),
			});
			// The fresh Guid in the result column name keeps the name distinct for each run; the
			// import test carries the same name across organisations, so the comparison still
			// holds.
			org.Admin.Create(new Entity("cow_dataqualityrule")
			{
				["cow_name"] = "Contact email required", ["cow_entityschemaname"] = "contact", ["cow_entitydisplayname"] = "Contact", ["cow_fieldschemaname"] = "emailaddress1",
				["cow_fielddisplayname"] = "Email", ["cow_ruletype"] = new OptionSetValue(Required), ["cow_severity"] = new OptionSetValue(181470001),
				["cow_ruleresultfieldschemaname"] = "dd_" + Guid.NewGuid().ToString("N") + "_email", ["cow_ruleresultfielddisplayname"] = "Email check",
			});
			// Two synonyms of different kinds; the full export lists them as BILL before INTL.
			org.Admin.Create(new Entity("cow_matchsynonym") { ["cow_name"] = "Intl", ["cow_kind"] = new OptionSetValue(181470000), ["cow_from"] = "INTL", ["cow_to"] = "INTERNATIONAL" });
			org.Admin.Create(new Entity("cow_matchsynonym") { ["cow_name"] = "Bill", ["cow_kind"] = new OptionSetValue(181470001), ["cow_from"] = "BILL", ["cow_to"] = "WILLIAM" });
			return (accounts, contacts);
		}

		/// <summary>The bundle's rules, keys and synonyms without the ids and stamps that differ between organisations.</summary>
		private static string Comparable(JObject bundle)
		{
			// Works on a deep clone so the caller's bundle, which is asserted on afterwards, is
			// left intact.
			var copy = (JObject)bundle.DeepClone();
			copy.Remove("manifest");
			copy.Remove("error");
			// Ids of keys, synonyms and rule fields are dropped because import creates new rows
			// for them. Duplicate rule ids are kept, since import preserves them, as the import
			// test's last assert checks.
			foreach (var item in copy.SelectTokens("$.matchKeys[*]").Concat(copy.SelectTokens("$.matchSynonyms[*]")).Concat(copy.SelectTokens("$.duplicateRules[*].fields[*]")))
				((JObject)item).Remove("id");
			// Neither field order nor list order is part of what is compared, so fields are sorted
			// by their whole JSON text and each top-level list by item name.
			foreach (var fields in copy.SelectTokens("$.duplicateRules[*].fields").Cast<JArray>())
				fields.ReplaceAll(fields.OrderBy(f => f.ToString()).ToArray());
			foreach (var name in new[] { "matchKeys", "matchSynonyms", "duplicateRules", "dataQualityRules" })
				copy[name] = new JArray(copy[name].OrderBy(i => (string)i["name"]));
			return copy.ToString();
		}

		/// <summary>
		/// Joins every item of one check section as name:action:verdict in returned order, for
		/// example "Contacts by email:update:willImport".
		/// </summary>
		private static string Verdicts(JObject check, string part) => string.Join(",", check[part].Select(v => v["name"] + ":" + v["action"] + ":" + v["verdict"]));

		[Fact]
		public void StartersOfferAccountsContactsAndLeads()
		{
			using var org = TestOrg.New();
			// Starters need no configured rules: a fresh organisation returns three bundles in
			// this order, each with one duplicate rule and four match keys.
			var starters = Json(org, "rule_bundle_starters", "{}");
			Assert.Null((string)starters["error"]);
			Assert.Equal(new[] { "Accounts", "Contacts", "Leads" }, starters["bundles"].Select(b => (string)b["name"]));
			foreach (var bundle in starters["bundles"])
			{
				Assert.Equal("1.0.0.0", (string)bundle["manifest"]["productVersion"]);
				Assert.Single(bundle["duplicateRules"]);
				Assert.Equal(4, bundle["matchKeys"].Count());
			}
		}

		[Fact]
		public void ExportWritesTheChosenRulesWithTheirFieldsKeysAndSynonyms()
		{
			using var org = TestOrg.New();
			var (accounts, _) = Configure(org);

			// An empty request exports everything: two duplicate rules, the one data quality rule,
			// the single match key and both synonyms. The source organisation id is written in the
			// N format, 32 hex digits without dashes.
			var all = Json(org, "rule_export", "{}");
			Assert.Null((string)all["error"]);
			Assert.Equal(org.Org.OrganizationId.ToString("N"), (string)all["manifest"]["sourceOrganisationId"]);
			Assert.Equal("dqa-rules", (string)all["manifest"]["format"]);
			Assert.Equal(2, (int)all["manifest"]["duplicateRuleCount"]);
			Assert.Equal(new[] { "Contact email required" }, all["dataQualityRules"].Select(r => (string)r["name"]));
			Assert.Equal("new_namesound", (string)all["matchKeys"].Single()["keyColumn"]);
			Assert.Equal("BILL>WILLIAM,INTL>INTERNATIONAL", string.Join(",", all["matchSynonyms"].Select(s => s["from"] + ">" + s["to"])));

			// Ids filter the export. An id that matches no data quality rule gives an empty list
			// rather than an error, while text that is not a Guid is rejected.
			var one = Json(org, "rule_export", "{\"duplicateRuleIds\":[\"" + accounts + "\"],\"dataQualityRuleIds\":[\"" + Guid.NewGuid() + "\"]}");
			var rule = one["duplicateRules"].Single();
			Assert.Equal(accounts.ToString(), (string)rule["id"]);
			Assert.Equal(90, (int)rule["highBar"]);
			Assert.Equal("Active Accounts", (string)rule["resultView"]);
			// Field order isn't fixed, so the source/group pairs are sorted before comparing.
			Assert.Equal("address1_city/0,name/0,new_namesound/1", string.Join(",", rule["fields"].Select(f => f["sourceField"] + "/" + f["matchGroup"]).OrderBy(f => f)));
			Assert.Empty(one["dataQualityRules"]);
			Assert.Contains("is not a rule id", (string)Json(org, "rule_export", "{\"duplicateRuleIds\":[\"abc\"]}")["error"]);
		}

		[Fact]
		public void ImportGivesAFreshOrganisationTheSameRules()
		{
			JObject exported;
			// The source organisation is disposed before importing, so the target is a separate,
			// freshly created organisation.
			using (var source = TestOrg.New())
			{
				Configure(source);
				exported = Json(source, "rule_export", "{}");
			}
			var request = (JObject)exported.DeepClone();
			// A copy of the first rule pointed at new_gadget, a table the target lacks, adds one
			// item that must fail without stopping the others.
			var gadgets = (JObject)request["duplicateRules"][0].DeepClone();
			gadgets["id"] = Guid.NewGuid().ToString();
			gadgets["name"] = "Gadgets by serial";
			gadgets["sourceEntity"] = gadgets["targetEntity"] = "new_gadget";
			((JArray)request["duplicateRules"]).Add(gadgets);
			// Each data quality rule gets a choice entry, keyed by its rule id, that accepts a new
			// result column.
			request["choices"] = new JArray(request["dataQualityRules"].Select(r => new JObject { ["ruleId"] = r["id"], ["acceptNewColumn"] = true }));

			using var org = TestOrg.New();
			var imported = Import(org, request);
			Assert.Null((string)imported["error"]);
			var outcomes = imported["results"].ToDictionary(r => (string)r["name"], r => (string)r["outcome"]);
			Assert.Equal("failed", outcomes["Gadgets by serial"]);
			// Six creations: two duplicate rules, one data quality rule, one match key and two
			// synonyms. The gadget rule is the seventh item and fails.
			Assert.Equal(6, outcomes.Values.Count(o => o == "created"));
			// Exactly one background operation row of this type must exist after the import.
			Assert.Single(org.Admin.RetrieveMultiple(new QueryExpression("cow_backgroundoperation") { Criteria = { Conditions = { new ConditionExpression("cow_type", ConditionOperator.Equal, 181470002) } } }).Entities);

			var again = Json(org, "rule_export", "{}");
			// Re-exporting from the target must equal the source export once ids are stripped, and
			// the duplicate rule ids themselves must survive unchanged.
			Assert.Equal(Comparable(exported), Comparable(again));
			Assert.Equal(exported["duplicateRules"].Select(r => (string)r["id"]).OrderBy(i => i), again["duplicateRules"].Select(r => (string)r["id"]).OrderBy(i => i));
		}

		[Fact]
		public void CheckSaysPerItemWhatWouldBeCreatedMatchedOrBlocked()
		{
			using var org = TestOrg.New();
			var accountsStarter = (JObject)Json(org, "rule_bundle_starters", "{}")["bundles"][0];
			// A starter checked against an empty organisation would be created in full and is
			// reported as not coming from this environment.
			var fresh = Json(org, "rule_import_check", accountsStarter.ToString());
			Assert.Equal("Accounts - the same company:create:willImport", Verdicts(fresh, "duplicateRules"));
			Assert.All(fresh["matchKeys"], k => Assert.Equal("create", (string)k["action"]));
			Assert.False((bool)fresh["sameEnvironment"]);

			// Checking the organisation's own export back marks it as the same environment and
			// matches the existing rules by id, so they become updates.
			Configure(org);
			var own = Json(org, "rule_export", "{}");
			var gadgets = (JObject)own["duplicateRules"][0].DeepClone();
			gadgets["id"] = Guid.NewGuid().ToString();
			gadgets["name"] = "Gadgets by serial";
			gadgets["sourceEntity"] = gadgets["targetEntity"] = "new_gadget";
			((JArray)own["duplicateRules"]).Add(gadgets);
			// A match key on new_gadget is blocked like the gadget rule, while the existing
			// account key becomes an update.
			var key = (JObject)own["matchKeys"][0].DeepClone();
			key["id"] = Guid.NewGuid().ToString();
			key["entity"] = "new_gadget";
			key["keyColumn"] = "new_serialkey";
			((JArray)own["matchKeys"]).Add(key);

			var check = Json(org, "rule_import_check", own.ToString());
			Assert.Null((string)check["error"]);
			Assert.True((bool)check["sameEnvironment"]);
			Assert.Equal("Accounts by name and city:update:willImport,Contacts by email:update:willImport,Gadgets by serial:create:cannotImport", Verdicts(check, "duplicateRules"));
			Assert.Equal("byId", (string)check["duplicateRules"][0]["matchedOn"]);
			// The gadget rule's missing table is reported as a blocking issue, which is what turns
			// its verdict into cannotImport.
			Assert.Equal("Table missing", (string)check["duplicateRules"][2]["issues"].Single(i => (bool)i["blocking"])["problem"]);
			Assert.Equal("cannotImport", (string)check["matchKeys"].Single(k => (string)k["entity"] == "new_gadget")["verdict"]);
			Assert.Equal("update", (string)check["matchKeys"].Single(k => (string)k["entity"] == "account")["action"]);
			Assert.Equal("update", (string)check["dataQualityRules"].Single()["action"]);
		}

		[Fact]
		public void CheckCountsTheLicenceAndRefusesEmptyOrNewerBundles()
		{
			using var org = TestOrg.New();
			var starters = Json(org, "rule_bundle_starters", "{}")["bundles"];
			// With no duplicate rules yet, the check says the import will be refused and its
			// detail mentions no trial.
			var licence = Json(org, "rule_import_check", starters[0].ToString())["licence"];
			Assert.True((bool)licence["willRefuse"]);
			Assert.Contains("no trial", (string)licence["detail"]);

			Rule(org, "First", "account", ("name", 0));
			// With one rule in place, two more are allowed; with three, none are, so the second
			// starter would be refused.
			licence = Json(org, "rule_import_check", starters[0].ToString())["licence"];
			Assert.False((bool)licence["willRefuse"]);
			Assert.Equal(2, (int)licence["duplicateRulesAllowed"]);

			Rule(org, "Second", "account", ("telephone1", 0));
			Rule(org, "Third", "contact", ("emailaddress1", 0));
			licence = Json(org, "rule_import_check", starters[1].ToString())["licence"];
			Assert.True((bool)licence["willRefuse"]);
			Assert.Equal(0, (int)licence["duplicateRulesAllowed"]);

			// A bundle with nothing in it, and one whose manifest version is raised to 6, both
			// come back with an error instead of verdicts.
			Assert.NotNull((string)Json(org, "rule_import_check", "{}")["error"]);
			var newer = (JObject)starters[0].DeepClone();
			newer["manifest"]["version"] = 6;
			Assert.NotNull((string)Json(org, "rule_import_check", newer.ToString())["error"]);
		}
	}
}
