/*
 * Tests rule administration and the duplicate checks run when accounts are saved, each test in a
 * fresh TestOrg. The helpers create a result view, then a rule and its field rows through the
 * admin service so the plug-in steps run. A save that a check refuses surfaces as a
 * FaultException, and Refused returns its message. check_duplicates_on_create and
 * check_duplicates_on_update are called directly with an XML entity fragment, and their replies
 * are split on ###, with the matches as XML in the second part. Not-duplicate pairs are managed
 * through JSON operations and change what both the save check and the form's check report.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DuplicateDetection.Tests
{
	/// <summary>Duplicate rule administration, the duplicate check on save, the form's check and "not a duplicate" pairs.</summary>
	public class DuplicateRuleJobsTests
	{
		/// <summary>
		/// Option values for cow_textcomparison; the names match the probes in the theory below.
		/// </summary>
		private const int Entire = 100000000, FirstChars = 100000001, LastChars = 100000002, Contains = 100000003, TwoWords = 100000004;
		/// <summary>
		/// Option values for the rule's source and target filters.
		/// </summary>
		private const int AllRecords = 181470000, ViewFilter = 181470001, Advanced = 181470002;

		/// <summary>
		/// The view filters on statecode 0 and lays out name, phone and the primary contact's full
		/// name through a link. The rule names it in cow_resultview, so it must exist before the
		/// rule is saved.
		/// </summary>
		private static void View(TestOrg org, string name = "Account Duplicates") => org.Admin.Create(new Entity("savedquery")
		{
			["name"] = name, ["returnedtypecode"] = "account", ["querytype"] = 0,
			["fetchxml"] = "<fetch><entity name=\"account\"><attribute name=\"name\"/><filter><condition attribute=\"statecode\" operator=\"eq\" value=\"0\"/></filter></entity></fetch>",
			["layoutxml"] = "<grid name=\"resultset\" object=\"1\"><row name=\"result\" id=\"accountid\"><cell name=\"name\"/><cell name=\"telephone1\"/><cell name=\"primarycontactid.fullname\"/></row></grid>",
		});

		private static Entity RuleRow(string name = "Account name") => new Entity("cow_duplicatedetectionrule")
		{
			["cow_name"] = name, ["cow_sourceentity"] = "account", ["cow_targetentity"] = "account", ["cow_resultview"] = "Account Duplicates",
			["cow_entityfilter"] = new OptionSetValue(AllRecords), ["cow_targetfilter"] = new OptionSetValue(AllRecords),
		};

		/// <summary>
		/// n goes to cow_textcomparisonn, which the first- and last-character comparisons use as a
		/// character count; ignoreWords is comma-separated, as the theory below passes it.
		/// </summary>
		private static Entity Field(string column, int comparison = Entire, int n = 0, int group = 0, string ignoreWords = null, bool removeWhitespace = false) => new Entity("cow_duplicatedetectionfield")
		{
			["cow_name"] = column, ["cow_sourcefield"] = column, ["cow_targetfield"] = column, ["cow_fieldtype"] = new OptionSetValue(100000000),
			["cow_textcomparison"] = new OptionSetValue(comparison), ["cow_textcomparisonn"] = n, ["cow_matchgroup"] = group,
			["cow_ignorewords"] = ignoreWords, ["cow_removewhitespace"] = removeWhitespace,
		};

		/// <summary>A rule on account (view made first) with its field rows, created through the plug-in steps.</summary>
		private static Guid Rule(TestOrg org, Entity rule, params Entity[] fields)
		{
			// Each call makes another view of this name; every test here calls Rule at most once
			// per organization.
			View(org);
			var id = org.Admin.Create(rule);
			foreach (var field in fields)
			{
				// Field rows are linked once the rule exists, so their rule lookup has an id.
				field["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", id);
				org.Admin.Create(field);
			}
			return id;
		}

		/// <summary>
		/// Pass service to save as another user; otherwise the admin saves.
		/// </summary>
		private static Guid Account(TestOrg org, string name, string phone = null, IOrganizationService service = null) =>
			(service ?? org.Admin).Create(new Entity("account") { ["name"] = name, ["telephone1"] = phone });

		private static string[] AccountNames(TestOrg org) => org.Admin.RetrieveMultiple(new QueryExpression("account") { ColumnSet = new ColumnSet("name") })
			.Entities.Select(e => e.GetAttributeValue<string>("name")).OrderBy(n => n).ToArray();

		/// <summary>
		/// An id field is added only for update checks, so the record can be left out of its own
		/// matches; the phone field is added only when given.
		/// </summary>
		private static string CheckXml(string name, string phone = null, Guid? id = null) =>
			"<entity name=\"account\">" + (id == null ? "" : $"<field name=\"id\" value=\"{id}\"/>") + $"<field name=\"name\" value=\"{name}\" type=\"string\"/>"
			+ (phone == null ? "" : $"<field name=\"telephone1\" value=\"{phone}\" type=\"string\"/>") + "</entity>";

		/// <summary>Names found by check_duplicates_on_create for that value (empty when nothing matched).</summary>
		private static string[] Matches(TestOrg org, string name, string phone = null)
		{
			var response = org.Operation("check_duplicates_on_create", CheckXml(name, phone));
			// A null reply means nothing matched.
			if (response == null) return new string[0];
			var parts = response.Split("###");
			// The second ###-part is XML with one result element per match; only the names are
			// kept, sorted, so checks do not depend on reply order.
			return System.Xml.Linq.XElement.Parse(parts[1]).Elements("result").Select(r => (string)r.Element("name")).OrderBy(n => n).ToArray();
		}

		/// <summary>
		/// Assert.Throws requires exactly FaultException&lt;OrganizationServiceFault&gt; and
		/// returns its message text for checks.
		/// </summary>
		private static string Refused(Action save) => Assert.Throws<FaultException<OrganizationServiceFault>>(save).Message;

		[Fact]
		public void RuleSaveRefreshesMetadataFiltersAndStepRegistration()
		{
			using var org = TestOrg.New();
			var rule = RuleRow();
			// The source filter comes from the named view and the target filter from advanced
			// fetch XML.
			rule["cow_entityfilter"] = new OptionSetValue(ViewFilter);
			rule["cow_filteringview"] = "Account Duplicates";
			rule["cow_targetfilter"] = new OptionSetValue(Advanced);
			rule["cow_targetfilteringfetchxml"] = "<fetch><entity name=\"account\"><filter><condition attribute=\"name\" operator=\"like\" value=\"C%\"/></filter></entity></fetch>";
			var id = Rule(org, rule, Field("name"));

			var saved = org.Admin.Retrieve("cow_duplicatedetectionrule", id, new ColumnSet(true));
			// On save the rule gains the target's primary id attribute, primary field and type
			// code, and a braced result view id.
			Assert.Equal("accountid", saved["cow_primaryidattribute"]);
			Assert.Equal("name", saved["cow_targetprimaryfield"]);
			Assert.Equal(1, saved["cow_targettypecode"]);
			Assert.StartsWith("{", (string)saved["cow_resultviewid"]);
			// The metadata fetch takes the view's own columns but drops the linked primary-contact
			// column.
			Assert.Contains("<attribute name='telephone1'", (string)saved["cow_metadataxml"]);
			Assert.DoesNotContain("primarycontactid", (string)saved["cow_metadataxml"]);
			// The source filter fetch is copied from the view, including its statecode condition.
			Assert.Contains("statecode", (string)saved["cow_filteringfetchxml"]);
			// The refresh flag is cleared once the metadata has been rebuilt.
			Assert.False((bool)saved["cow_updatemetadata"]);

			// The run-time AnyPostCreateOrUpdate steps carry the rule in their configuration.
			var steps = org.Admin.RetrieveMultiple(new QueryExpression("sdkmessageprocessingstep") { ColumnSet = new ColumnSet("name", "configuration", "filteringattributes") })
				.Entities.Where(s => ((string)s["name"]).StartsWith("DuplicateDetection.Plugins.AnyPostCreateOrUpdate")).ToList();
			// Two such steps exist, each carrying the rule id in its configuration.
			Assert.Equal(2, steps.Count);
			Assert.All(steps, s => Assert.Contains(id.ToString(), (string)s["configuration"]));

			// Back to "all records": the stored filter is cleared.
			org.Admin.Update(new Entity("cow_duplicatedetectionrule", id) { ["cow_entityfilter"] = new OptionSetValue(AllRecords) });
			// A cleared value may read back as null or empty, so null counts as empty.
			Assert.Equal("", org.Admin.Retrieve("cow_duplicatedetectionrule", id, new ColumnSet("cow_filteringfetchxml")).GetAttributeValue<string>("cow_filteringfetchxml") ?? "");
		}

		[Theory]
		[InlineData("cow_resultview", "No such view", "Could not find view for entity account with name No such view")]
		[InlineData("cow_filteringfetchxml", "<fetch><entity", "Invalid Source Filtering Fetch XML")]
		[InlineData("cow_targetfilteringfetchxml", "<fetch><entity", "Invalid Target Filtering Fetch XML")]
		public void RuleSaveRefusesMissingViewOrBadFetchXml(string column, string value, string message)
		{
			using var org = TestOrg.New();
			View(org);
			var rule = RuleRow();
			// The filter is switched to advanced only for the column under test, so that the bad
			// fetch XML is actually validated.
			rule["cow_entityfilter"] = new OptionSetValue(column == "cow_filteringfetchxml" ? Advanced : AllRecords);
			rule["cow_targetfilter"] = new OptionSetValue(column == "cow_targetfilteringfetchxml" ? Advanced : AllRecords);
			rule[column] = value;
			Assert.Contains(message, Refused(() => org.Admin.Create(rule)));
			// The refused create leaves no rule row behind.
			Assert.Empty(org.Admin.RetrieveMultiple(new QueryExpression("cow_duplicatedetectionrule")).Entities);
		}

		[Fact]
		public void ActivatingARuleWhoseFieldIsGoneIsRefused()
		{
			using var org = TestOrg.New();
			// A field on a column that account lacks is accepted while the rule is created.
			var id = Rule(org, RuleRow(), Field("new_gone"));
			// The rule is deactivated first, so that activating it runs the field check.
			org.Admin.Update(new Entity("cow_duplicatedetectionrule", id) { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });
			var message = Refused(() => org.Admin.Update(new Entity("cow_duplicatedetectionrule", id) { ["statecode"] = new OptionSetValue(0), ["statuscode"] = new OptionSetValue(1) }));
			Assert.Contains("'new_gone'", message);
			// The rule stays inactive after the refusal.
			Assert.Equal(1, org.Admin.Retrieve("cow_duplicatedetectionrule", id, new ColumnSet("statecode")).GetAttributeValue<OptionSetValue>("statecode").Value);
		}

		[Fact]
		public void RegisterFormScriptsAddsTheLibraryAndHandlersToActiveMainForms()
		{
			using var org = TestOrg.New();
			// Both forms start with the same XML, customizable and active, and differ only in form
			// type.
			Entity Form(int type) => new Entity("systemform") { ["name"] = "Account", ["objecttypecode"] = "account", ["type"] = new OptionSetValue(type), ["iscustomizable"] = true, ["formactivationstate"] = new OptionSetValue(1), ["formxml"] = "<form><tabs/></form>" };
			var main = org.Admin.Create(Form(2));
			var quick = org.Admin.Create(Form(7));
			var id = Rule(org, RuleRow(), Field("name"));
			// Turning on cow_registerformscripts triggers the form update.
			org.Admin.Update(new Entity("cow_duplicatedetectionrule", id) { ["cow_registerformscripts"] = true });

			var xml = org.Admin.Retrieve("systemform", main, new ColumnSet("formxml")).GetAttributeValue<string>("formxml");
			Assert.Contains("<Library name=\"cow_/DuplicateDetection.js\"", xml);
			Assert.Contains("functionName=\"DuplicateDetection.onLoad\"", xml);
			Assert.Contains("functionName=\"DuplicateDetection.onSave\"", xml);
			// The form of the other type is left untouched.
			Assert.Equal("<form><tabs/></form>", org.Admin.Retrieve("systemform", quick, new ColumnSet("formxml")).GetAttributeValue<string>("formxml"));
		}

		[Fact]
		public void SavingADuplicateIsRefusedOnCreateAndUpdate()
		{
			using var org = TestOrg.New();
			Rule(org, RuleRow(), Field("name"));
			Account(org, "Contoso");
			var fabrikam = Account(org, "Fabrikam");

			// The message names the rule that found the match.
			Assert.Contains("Duplicate found using rule Account name. Operation canceled.", Refused(() => Account(org, "Contoso")));
			// Renaming a record onto an existing name is refused too.
			Assert.Contains("Duplicate found using rule Account name", Refused(() => org.Admin.Update(new Entity("account", fabrikam) { ["name"] = "Contoso" })));
			// Changing to a name no other record has goes through.
			org.Admin.Update(new Entity("account", fabrikam) { ["name"] = "Fabrikam Ltd", ["telephone1"] = "555" });
			Assert.Equal(new[] { "Contoso", "Fabrikam Ltd" }, AccountNames(org));
		}

		[Fact]
		public void AUserOnTheIgnoreListMaySaveADuplicate()
		{
			using var org = TestOrg.New();
			var rule = Rule(org, RuleRow(), Field("name"));
			Account(org, "Contoso");
			var user = org.NewUser("Ignored");
			var users = new EntityReferenceCollection { new EntityReference("systemuser", user) };

			org.Admin.Associate("cow_duplicatedetectionrule", rule, new Relationship("cow_ddrule_ignore_systemusers"), users);
			// Associating the user writes their id in "N" format, followed by a semicolon, into
			// cow_ignoreuserslist.
			Assert.Equal(user.ToString("N") + ";", org.Admin.Retrieve("cow_duplicatedetectionrule", rule, new ColumnSet("cow_ignoreuserslist"))["cow_ignoreuserslist"]);
			// The listed user's save goes through, while the admin, who is not listed, is still
			// refused.
			Account(org, "Contoso", service: org.As(user));
			Refused(() => Account(org, "Contoso"));

			org.Admin.Disassociate("cow_duplicatedetectionrule", rule, new Relationship("cow_ddrule_ignore_systemusers"), users);
			Assert.Equal("", org.Admin.Retrieve("cow_duplicatedetectionrule", rule, new ColumnSet("cow_ignoreuserslist")).GetAttributeValue<string>("cow_ignoreuserslist") ?? "");
			// Once off the list, the user is refused as well.
			Refused(() => Account(org, "Contoso", service: org.As(user)));
		}

		[Fact]
		public void ARuleThatAllowsSavingLetsTheDuplicateThroughAndARuleWithoutFieldsFindsNothing()
		{
			using var org = TestOrg.New();
			var rule = Rule(org, RuleRow(), Field("name"));
			// Created without Rule, so it has no field rows and no second view is made.
			org.Admin.Create(RuleRow("No fields"));
			Account(org, "Contoso");
			// With saving allowed the name rule no longer refuses, and the fieldless rule finds
			// nothing to refuse.
			org.Admin.Update(new Entity("cow_duplicatedetectionrule", rule) { ["cow_allowsaveduplicate"] = true });
			Account(org, "Contoso");
			Assert.Equal(new[] { "Contoso", "Contoso" }, AccountNames(org));
		}

		[Fact]
		public void CheckDuplicatesAnswersWithTheMatches()
		{
			using var org = TestOrg.New();
			var rule = Rule(org, RuleRow(), Field("name"));
			var first = Account(org, "Contoso", "111");
			// Allowing saves lets a second same-named account in for the check below.
			org.Admin.Update(new Entity("cow_duplicatedetectionrule", rule) { ["cow_allowsaveduplicate"] = true });
			var second = Account(org, "Contoso", "222");
			Account(org, "Fabrikam");

			var parts = org.Operation("check_duplicates_on_create", CheckXml("Contoso")).Split("###");
			// The reply has eight ###-parts: part 1 holds the matches as XML, and parts 3 to 5 are
			// a true flag, the rule name and the rule id.
			Assert.Equal(8, parts.Length);
			Assert.Equal(new[] { "true", "Account name", rule.ToString() }, parts.Skip(3).Take(3));
			var ids = System.Xml.Linq.XElement.Parse(parts[1]).Elements("result").Select(r => Guid.Parse((string)r.Element("accountid"))).ToArray();
			Assert.Equal(new[] { first, second }.OrderBy(g => g), ids.OrderBy(g => g));
			// Part 6 is @@@-joined; only its first two values are asserted.
			Assert.StartsWith("85@@@40@@@", parts[6]);

			// On update the record itself is left out.
			var update = org.Operation("check_duplicates_on_update", CheckXml("Contoso", id: first));
			// The ids are compared ignoring case.
			Assert.Contains(second.ToString().ToUpperInvariant(), update.ToUpperInvariant());
			Assert.DoesNotContain(first.ToString().ToUpperInvariant(), update.Split("###")[1].ToUpperInvariant());
			// No match gives null, and so does an operation name that does not exist.
			Assert.Null(org.Operation("check_duplicates_on_create", CheckXml("Northwind")));
			Assert.Null(org.Operation("check_duplicates_on_creat", CheckXml("Contoso")));
		}

		[Fact]
		public void ANotDuplicatePairNoLongerBlocksOrShows()
		{
			using var org = TestOrg.New();
			Rule(org, RuleRow(), Field("name"));
			var contoso = Account(org, "Contoso");
			var fabrikam = Account(org, "Fabrikam");
			string Pair(Guid a, Guid b) => new JObject { ["entityA"] = "account", ["recordA"] = a.ToString(), ["nameA"] = "Contoso", ["entityB"] = "account", ["recordB"] = b.ToString(), ["nameB"] = "Fabrikam" }.ToString();

			// changed tells whether the call altered the stored pairs.
			var added = JObject.Parse(org.Operation("notduplicate_add", Pair(contoso, fabrikam)));
			Assert.True((bool)added["changed"]);
			// Adding the same pair in the other order changes nothing, so a pair has no direction.
			Assert.False((bool)JObject.Parse(org.Operation("notduplicate_add", Pair(fabrikam, contoso)))["changed"]);
			// The rename would make a duplicate, but the dismissed pair lets it through, and the
			// update check reports nothing.
			org.Admin.Update(new Entity("account", fabrikam) { ["name"] = "Contoso" });
			Assert.Null(org.Operation("check_duplicates_on_update", CheckXml("Contoso", id: fabrikam)));

			var list = JObject.Parse(org.Operation("notduplicate_list", ""));
			Assert.Equal(1, (int)list["total"]);
			// The list shows the two names on either side of ≠, with two spaces on each side.
			Assert.Equal("Contoso  ≠  Fabrikam", (string)list["rows"][0]["pair"]);

			// Removing the pair in reverse order works; removing it again changes nothing.
			Assert.True((bool)JObject.Parse(org.Operation("notduplicate_remove", Pair(fabrikam, contoso)))["changed"]);
			Assert.False((bool)JObject.Parse(org.Operation("notduplicate_remove", Pair(fabrikam, contoso)))["changed"]);
			// Without the pair, the same name is refused again.
			Refused(() => org.Admin.Update(new Entity("account", fabrikam) { ["name"] = "Contoso", ["telephone1"] = "1" }));

			org.Operation("notduplicate_add", Pair(contoso, fabrikam));
			var rowId = (string)JObject.Parse(org.Operation("notduplicate_list", ""))["rows"][0]["id"];
			// notduplicate_remove_by_id takes the id string taken from the list.
			org.Operation("notduplicate_remove_by_id", rowId);
			Assert.Equal(0, (int)JObject.Parse(org.Operation("notduplicate_list", ""))["total"]);

			// A record paired with itself is refused, and so is an id that names no decision.
			Assert.Contains("not a pair of records", Refused(() => org.Operation("notduplicate_add", Pair(contoso, contoso))));
			Assert.Contains("No decision was named", Refused(() => org.Operation("notduplicate_remove_by_id", "nope")));
		}

		/// <summary>cases: probe=expected matches, separated by '|'.</summary>
		[Theory]
		[InlineData(Entire, 0, null, false, "contoso ltd=Contoso Ltd|Contoso=")]
		[InlineData(FirstChars, 4, null, false, "Cont Group=Contoso Ltd|Con=")]
		[InlineData(FirstChars, 20, null, false, "Cont=|Contoso Ltd=Contoso Ltd")]
		[InlineData(LastChars, 3, null, false, "Big Ltd=Contoso Ltd|Big Inc=Fabrikam Inc")]
		[InlineData(Contains, 0, null, false, "wind=Northwind Traders|Ltd Contoso=")]
		[InlineData(TwoWords, 0, null, false, "Traders Northwind=Northwind Traders|Northwind=")]
		[InlineData(Entire, 0, "Ltd,Inc", false, "Contoso Inc=Contoso Ltd|Ltd=")]
		[InlineData(Entire, 0, null, true, "ContosoLtd=Contoso Ltd|Contoso Ltda=")]
		public void TextComparisonsFindTheRightRecords(int comparison, int n, string ignoreWords, bool removeWhitespace, string cases)
		{
			using var org = TestOrg.New();
			// One name field using the comparison under test, checked against three accounts.
			Rule(org, RuleRow(), Field("name", comparison, n, ignoreWords: ignoreWords, removeWhitespace: removeWhitespace));
			foreach (var name in new[] { "Contoso Ltd", "Fabrikam Inc", "Northwind Traders" }) Account(org, name);
			// Expected names are comma-joined and sorted, and an empty right side means no match.
			// For example, with first characters and n = 4, a probe sharing the first four
			// characters matches, but a three-character probe finds nothing.
			foreach (var pair in cases.Split('|').Select(c => c.Split('=')))
				Assert.Equal(pair[1], string.Join(",", Matches(org, pair[0])));
		}

		[Fact]
		public void MatchGroupsAreAndWithinAndOrBetween()
		{
			using var org = TestOrg.New();
			var rule = Rule(org, RuleRow(), Field("name", group: 1), Field("telephone1", group: 1));
			Account(org, "Contoso", "111");
			Account(org, "Fabrikam", "222");
			// With both fields in group 1 both must match: the same name with the same phone finds
			// the account, and the same name with another phone does not.
			Assert.Equal(new[] { "Contoso" }, Matches(org, "Contoso", "111"));
			Assert.Empty(Matches(org, "Contoso", "222"));

			var phone = org.Admin.RetrieveMultiple(new QueryExpression("cow_duplicatedetectionfield") { Criteria = { Conditions = { new ConditionExpression("cow_sourcefield", ConditionOperator.Equal, "telephone1") } } }).Entities[0];
			org.Admin.Update(new Entity("cow_duplicatedetectionfield", phone.Id) { ["cow_matchgroup"] = 2 });
			// In separate groups either field suffices: the name finds one account and the phone
			// finds the other.
			Assert.Equal(new[] { "Contoso", "Fabrikam" }, Matches(org, "Contoso", "222"));
			Assert.Empty(Matches(org, "Northwind", "333"));

			// An alternative on a lookup that the result view leaves out is checked against the stored value.
			var parent = Account(org, "Parent");
			// A lookup field in group 3, with its own field type and no text comparison.
			var lookup = Field("parentaccountid", group: 3);
			lookup["cow_fieldtype"] = new OptionSetValue(100000007);
			lookup["cow_textcomparison"] = null;
			lookup["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", rule);
			org.Admin.Create(lookup);
			// The first child of the parent saves, since no record shares that parent yet; the
			// second is refused on the parent alone.
			org.Admin.Create(new Entity("account") { ["name"] = "Subsidiary", ["parentaccountid"] = new EntityReference("account", parent) });
			Assert.Contains("Duplicate found", Refused(() => org.Admin.Create(new Entity("account") { ["name"] = "Branch", ["parentaccountid"] = new EntityReference("account", parent) })));
		}

		[Fact]
		public void InactiveRecordsCountOnlyWhenTheRuleIncludesThem()
		{
			using var org = TestOrg.New();
			var rule = Rule(org, RuleRow(), Field("name"));
			var old = Account(org, "Contoso");
			// Once deactivated, the old record no longer blocks a same-named save.
			org.Admin.Update(new Entity("account", old) { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });
			Account(org, "Contoso");
			Assert.Equal(new[] { "Contoso", "Contoso" }, AccountNames(org));

			// After the rule includes inactive records, the check finds both.
			org.Admin.Update(new Entity("cow_duplicatedetectionrule", rule) { ["cow_includeinactive"] = true });
			Assert.Equal(2, Matches(org, "Contoso").Length);
		}
	}
}
