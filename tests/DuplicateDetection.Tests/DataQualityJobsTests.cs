/*
 * Integration tests for data-quality rules on accounts, run against a fresh TestOrg whose trial is
 * started before any rule is created. Rule creation waits for asynchronous work, which adds the
 * result column, the score column and the plugin steps. The tests then save accounts or call named
 * JSON operations, and read results back as integers: option values for rule results and whole
 * numbers for the score. Tests using Existing() start with three accounts that were saved before
 * any rule existed. The nested RuleTypes class shares one organisation, holding one rule of each
 * type, across all its theory cases.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DuplicateDetection.Tests
{
	/// <summary>Data-quality rules: their save pipeline, the steps they register, evaluation on save, and the DQ operations.</summary>
	public class DataQualityJobsTests
	{
		/// <summary>
		/// Option values a rule-result column takes; Get returns them as plain ints, so they
		/// compare directly with stored results.
		/// </summary>
		private const int Ok = 181470000, Warning = 181470001, Error = 181470002, NotApplicable = 181470003;
		/// <summary>
		/// Rule-type option values for cow_ruletype, passed to Rule and to the preview request.
		/// </summary>
		private const int Regex = 181470000, MinLength = 181470001, NumberOfActivities = 181470003, LastActivity = 181470004, Required = 181470006;
		private const int AllowedValues = 181470008, NumberRange = 181470010, FieldsDiffer = 181470019;
		/// <summary>
		/// Logical name of the account's score column, which holds a whole-number percentage; it
		/// first appears when a rule is created.
		/// </summary>
		private const string Score = "dd_data_quality_score_d5801f4a898b4ad180c6683d46b41d27";

		/// <summary>An organisation whose trial has started (the first licence-checked operation starts it; rules need it).</summary>
		private static TestOrg NewOrg()
		{
			// A new org has no trial yet; without this call, Rule creation is refused with a
			// licence message.
			var org = TestOrg.New();
			// The reply is ignored; the call is made only for its licence-checking side effect.
			org.Operation("get_entities", "{}");
			return org;
		}

		/// <summary>
		/// Creates an account rule whose result column and display name both equal column. Passing
		/// error as false sets the other severity value, which these tests read back as Warning.
		/// </summary>
		private static Guid Rule(TestOrg org, string column, int type, string field, bool error = true, params (string Key, object Value)[] more)
		{
			var rule = new Entity("cow_dataqualityrule")
			{
				["cow_name"] = column, ["cow_entityschemaname"] = "account", ["cow_fieldschemaname"] = field, ["cow_ruletype"] = new OptionSetValue(type),
				["cow_severity"] = new OptionSetValue(error ? 181470001 : 181470000), ["cow_ruleresultfieldschemaname"] = column, ["cow_ruleresultfielddisplayname"] = column,
			};
			// Ints become OptionSetValue, except for cow_minimumvalue and cow_notolderthanxdays,
			// which stay numbers. Decimals, bools, strings and entity references pass through
			// unchanged.
			foreach (var (key, value) in more) rule[key] = value is int i && key != "cow_minimumvalue" && key != "cow_notolderthanxdays" ? new OptionSetValue(i) : value;
			var id = org.Admin.Create(rule);
			org.WaitForAsync();   // the rule's columns and steps are added by asynchronous steps
			return id;
		}

		private static Guid Account(TestOrg org, params (string Key, object Value)[] values)
		{
			// Each pair becomes one attribute; a null value stays in the entity as null.
			var account = new Entity("account");
			foreach (var (key, value) in values) account[key] = value;
			return org.Admin.Create(account);
		}

		/// <summary>
		/// Yields null when the record has no value in the column, for example before any rule has
		/// run on it. Otherwise it unwraps an option value or casts a plain int.
		/// </summary>
		private static int? Get(TestOrg org, Guid account, string column) =>
			org.Admin.Retrieve("account", account, new ColumnSet(column)).Attributes.TryGetValue(column, out var v) ? (v is OptionSetValue o ? o.Value : (int?)v) : null;

		private static JObject Json(TestOrg org, string operation, string request) => JObject.Parse(org.Operation(operation, request));

		/// <summary>
		/// Asserts the call throws a service fault and returns its message, so that callers can
		/// match on part of the text.
		/// </summary>
		private static string Refused(Action call) => Assert.Throws<FaultException<OrganizationServiceFault>>(call).Message;

		private static bool HasColumn(TestOrg org, string column)
		{
			// Retrieving metadata for a column that doesn't exist throws a fault, which is read as
			// "absent".
			try { org.Admin.Execute(new RetrieveAttributeRequest { EntityLogicalName = "account", LogicalName = column }); return true; }
			catch (FaultException<OrganizationServiceFault>) { return false; }
		}

		/// <summary>
		/// Step names have the form "&lt;plugin type&gt;: &lt;message&gt; of &lt;entity&gt;".
		/// Sorting them makes the comparison with a fixed array independent of retrieval order.
		/// </summary>
		private static string[] StepNames(TestOrg org, string pluginType) =>
			org.Admin.RetrieveMultiple(new QueryExpression("sdkmessageprocessingstep") { ColumnSet = new ColumnSet("name") }).Entities
				.Select(s => s.GetAttributeValue<string>("name")).Where(n => n.StartsWith("DuplicateDetection.Plugins." + pluginType + ":")).OrderBy(n => n).ToArray();

		[Fact]
		public void RuleCreateUpdateAndDeleteManageColumnsAndSteps()
		{
			// A separate org whose trial was never started, so the rule save fails the licence
			// check.
			using (var unlicensed = TestOrg.New())
				Assert.Contains("licence", Refused(() => Rule(unlicensed, "dd_phone", Required, "telephone1")));
			using var org = NewOrg();
			// "([a" is an unclosed group; the refused save must leave no result column behind.
			Assert.Contains("not valid", Refused(() => Rule(org, "dd_badregex", Regex, "emailaddress1", true, ("cow_regex", "([a-z"))));
			Assert.False(HasColumn(org, "dd_badregex"));

			var rule = Rule(org, "dd_phone", Required, "telephone1");
			Rule(org, "dd_name", MinLength, "name", false, ("cow_minimumvalue", 3));
			Assert.True(HasColumn(org, "dd_phone"));
			Assert.True(HasColumn(org, Score));
			// One rule of any type registers the calculator on both account create and account
			// update.
			Assert.Equal(new[] { "DuplicateDetection.Plugins.DataQualityRuleCalculator: Pre-Create of account", "DuplicateDetection.Plugins.DataQualityRuleCalculator: Pre-Update of account" },
				StepNames(org, "DataQualityRuleCalculator"));
			Assert.Equal(2, StepNames(org, "DataQualityRuleSaveBlocker").Length);
			// Activity steps appear only once an activity rule exists; see the activity test.
			Assert.Empty(StepNames(org, "DataQualityRuleActivityCalculator"));

			// Switching the rule type to Regex with "(" as the pattern is checked the same way as
			// on create.
			Assert.Contains("not valid", Refused(() => org.Admin.Update(new Entity("cow_dataqualityrule", rule) { ["cow_ruletype"] = new OptionSetValue(Regex), ["cow_regex"] = "(" })));
			// Moving the rule from telephone1 to fax: the account below has a phone but no fax, so
			// the rule now yields Error.
			org.Admin.Update(new Entity("cow_dataqualityrule", rule) { ["cow_fieldschemaname"] = "fax" });
			var account = Account(org, ("name", "Contoso"), ("telephone1", "555"));
			Assert.Equal(Error, Get(org, account, "dd_phone"));
			// Two rules apply: dd_phone is Error and dd_name is Ok, because "Contoso" has 7
			// characters and the minimum is 3. One of two passes, so the score is 50.
			Assert.Equal(50, Get(org, account, Score));

			org.Admin.Delete("cow_dataqualityrule", rule);
			org.WaitForAsync();
			Assert.False(HasColumn(org, "dd_phone"));
			// A save recalculates the score; with only dd_name left and passing, it becomes 100.
			org.Admin.Update(new Entity("account", account) { ["name"] = "Contoso Ltd" });
			Assert.Equal(100, Get(org, account, Score));

			// Deleting a rule whose result column another rule still uses leaves that rule blocking saves.
			Rule(org, "dd_fax", Required, "fax", true, ("cow_blockonerror", 181470003));
			var sharing = Rule(org, "dd_fax_too", Required, "fax");
			// Renaming the second rule and pointing it at dd_fax makes two rules share one result
			// column.
			org.Admin.Update(new Entity("cow_dataqualityrule", sharing) { ["cow_name"] = "dd_fax too", ["cow_ruleresultfieldschemaname"] = "dd_fax" });
			// Giving the account a fax lets later saves pass the blocking dd_fax rule.
			org.Admin.Update(new Entity("account", account) { ["fax"] = "556" });
			org.WaitForAsync();
			// Both requests go in one batch. ContinueOnError makes the update run even though the
			// delete came first, and ReturnResponses gives a fault per request.
			var both = (ExecuteMultipleResponse)org.Admin.Execute(new ExecuteMultipleRequest
			{
				Settings = new ExecuteMultipleSettings { ContinueOnError = true, ReturnResponses = true },
				Requests = new OrganizationRequestCollection { new DeleteRequest { Target = new EntityReference("cow_dataqualityrule", sharing) }, new UpdateRequest { Target = new Entity("account", account) { ["fax"] = null } } },
			});
			Assert.Null(both.Responses[0].Fault);
			// Clearing fax still fails, because the remaining rule keeps blocking on dd_fax.
			Assert.Contains("are not met: \"dd_fax\"", both.Responses[1].Fault?.Message);
			// The shared column survives the deletion of one of its rules.
			Assert.True(HasColumn(org, "dd_fax"));
		}

		[Fact]
		public void SavingARecordWritesEachResultAndTheScoreAndAnErrorRuleBlocks()
		{
			using var org = NewOrg();
			// dd_phone blocks saves; the other rules only record results.
			var phone = Rule(org, "dd_phone", Required, "telephone1", true, ("cow_blockonerror", 181470003));
			Rule(org, "dd_name", MinLength, "name", false, ("cow_minimumvalue", 5));
			Rule(org, "dd_email", Regex, "emailaddress1", true, ("cow_regex", "^[^@ ]+@[^@ ]+$"));
			Rule(org, "dd_country", AllowedValues, "address1_country", false, ("cow_parameters", "{\"allowedValues\":[\"NL\",\"DE\"]}"));
			Rule(org, "dd_fax", FieldsDiffer, "fax", false, ("cow_parameters", "{\"compareField\":\"telephone1\"}"));

			// "(1)" is the count of unmet blocking rules; the create is refused before any record
			// exists.
			Assert.Contains("(1) are not met: \"dd_phone\"", Refused(() => Account(org, ("name", "No phone"))));
			var a = Account(org, ("name", "Abc"), ("telephone1", "555"), ("fax", "555"), ("emailaddress1", "x@y.nl"), ("address1_country", "FR"));
			var b = Account(org, ("name", "Fabrikam"), ("telephone1", "555"), ("fax", "556"), ("emailaddress1", "broken"), ("address1_country", "NL"));
			// Account a: name "Abc" is shorter than 5, FR is not allowed, and fax equals phone, so
			// there are three warnings. With no score config, (2 Ok + 3 × 0.5) / 5 = 70, which
			// shows a warning counts half.
			Assert.Equal(new int?[] { Ok, Warning, Ok, Warning, Warning, 70 }, new[] { "dd_phone", "dd_name", "dd_email", "dd_country", "dd_fax", Score }.Select(c => Get(org, a, c)));
			// Account b: "broken" fails the email pattern, the only Error; 4 of 5 rules pass,
			// which gives 80.
			Assert.Equal(new int?[] { Ok, Ok, Error, Ok, Ok, 80 }, new[] { "dd_phone", "dd_name", "dd_email", "dd_country", "dd_fax", Score }.Select(c => Get(org, b, c)));

			// Clearing the phone on an existing record is blocked just as on create.
			Assert.Contains("are not met", Refused(() => org.Admin.Update(new Entity("account", b) { ["telephone1"] = null })));
			org.Admin.Update(new Entity("account", b) { ["emailaddress1"] = "info@fabrikam.nl" });
			Assert.Equal(Ok, Get(org, b, "dd_email"));
			Assert.Equal(100, Get(org, b, Score));

			// Adds the administrator to the rule's ignore relationship; the calling user is the
			// administrator.
			org.Admin.Associate("cow_dataqualityrule", phone, new Relationship("cow_cow_dataqualityrule_ignore_systemuser"),
				new EntityReferenceCollection { new EntityReference("systemuser", org.Org.AdministratorId) });
			// The save without a phone now succeeds, yet the Error result is still written.
			Assert.Equal(Error, Get(org, Account(org, ("name", "Ignored user")), "dd_phone"));
		}

		[Fact]
		public void ActivitiesRecalculateTheRegardingRecordsActivityRules()
		{
			using var org = NewOrg();
			// Activity rules take no field, so null is passed for it.
			Rule(org, "dd_recent", LastActivity, null, false, ("cow_notolderthanxdays", 30));
			Rule(org, "dd_twocalls", NumberOfActivities, null, true, ("cow_minimumvalue", 2));
			// Five activity-calculator steps appear once activity rules exist, where the earlier
			// test expected none.
			Assert.Equal(5, StepNames(org, "DataQualityRuleActivityCalculator").Length);
			var account = Account(org, ("name", "Contoso"));
			var regarding = new EntityReference("account", account);

			// Creating an activity that points at the account recalculates its activity rules at
			// once, with no WaitForAsync.
			var first = org.Admin.Create(new Entity("task") { ["subject"] = "Call", ["regardingobjectid"] = regarding });
			Assert.Equal(Ok, Get(org, account, "dd_recent"));
			Assert.Equal(Error, Get(org, account, "dd_twocalls"));
			// dd_recent Ok plus dd_twocalls Error gives 1 of 2 passing: 50.
			Assert.Equal(50, Get(org, account, Score));
			var second = org.Admin.Create(new Entity("phonecall") { ["subject"] = "Call back", ["regardingobjectid"] = regarding });
			Assert.Equal(Ok, Get(org, account, "dd_twocalls"));
			Assert.Equal(100, Get(org, account, Score));

			// Clearing the regarding reference removes the phone call from the count, leaving one
			// activity.
			org.Admin.Update(new Entity("phonecall", second) { ["regardingobjectid"] = null });
			Assert.Equal(Error, Get(org, account, "dd_twocalls"));
			org.Admin.Delete("task", first);
			Assert.Equal(Warning, Get(org, account, "dd_recent"));
			// No activities remain, so dd_recent turns Warning and dd_twocalls stays Error: 0.5 /
			// 2 = 25.
			Assert.Equal(25, Get(org, account, Score));
		}

		[Fact]
		public void SingleRecordCheckReturnsResultsAndStoresThem()
		{
			using var org = NewOrg();
			// The account is saved before the rules exist, so it has no results until the
			// operation runs.
			var account = Account(org, ("name", "Abc"));
			Rule(org, "dd_phone", Required, "telephone1");
			Rule(org, "dd_name", MinLength, "name", false, ("cow_minimumvalue", 5));
			Assert.Null(Get(org, account, "dd_phone"));

			// The operation both returns results and writes them to the record, as the reads below
			// confirm.
			var results = Json(org, "single_record_data_quality_check_and_update", "{\"Entity\":\"account\",\"RecordId\":\"" + account + "\"}")["Results"];
			// Results come in the order the rules were created, each as its config name and result
			// value.
			Assert.Equal(new[] { "dd_phone/" + Error, "dd_name/" + Warning }, results.Select(r => r["DataQualityRuleConfig"]["Name"] + "/" + r["Result"]));
			Assert.Equal(Error, Get(org, account, "dd_phone"));
			Assert.Equal(Warning, Get(org, account, "dd_name"));
		}

		[Fact]
		public void DataQuality360GivesTheRecordsResultsAndScore()
		{
			using var org = NewOrg();
			Rule(org, "dd_phone", Required, "telephone1");
			// dd_name applies only when numberofemployees passes a comparison against "10". In the
			// ordering test, this first comparison value leaves 5 employees out of scope.
			Rule(org, "dd_name", MinLength, "name", false, ("cow_minimumvalue", 5), ("cow_onlyforfieldschemaname", "numberofemployees"),
				("cow_onlyforfieldrule", 181470005), ("cow_onlyforfieldvalue", "10"));
			Rule(org, "dd_country", AllowedValues, "address1_country", false, ("cow_parameters", "{\"allowedValues\":[\"NL\"]}"));
			var account = Account(org, ("name", "Abc"), ("address1_country", "FR"), ("numberofemployees", 5));

			var view = Json(org, "data_quality_360", "{\"entity\":\"account\",\"recordId\":\"" + account + "\"}");
			// The out-of-scope dd_name is left out of the results entirely.
			Assert.Equal(new[] { "dd_phone", "dd_country" }, view["results"].Select(r => (string)r["DataQualityRuleConfig"]["Name"]));
			Assert.Equal((1, 1, 0), ((int)view["failed"], (int)view["warnings"], (int)view["passed"]));
			// dd_phone Error (0) plus dd_country Warning (0.5) over two rules gives 25.
			Assert.Equal(25, (int)view["score"]);
			// Omitting recordId returns an error field rather than a fault.
			Assert.Contains("required", (string)Json(org, "data_quality_360", "{\"entity\":\"account\"}")["error"]);
		}

		/// <summary>Three accounts saved before the rules existed, so they have no results and no score yet.</summary>
		private static (TestOrg Org, Guid[] Accounts, Guid PhoneRule) Existing()
		{
			var org = NewOrg();
			// Expected after rules run: Abc passes phone but warns on name (75), Fabrikam has no
			// phone (50), Contoso passes both (100).
			var accounts = new[] { Account(org, ("name", "Abc"), ("telephone1", "1")), Account(org, ("name", "Fabrikam")), Account(org, ("name", "Contoso"), ("telephone1", "2")) };
			var phone = Rule(org, "dd_phone", Required, "telephone1");
			Rule(org, "dd_name", MinLength, "name", false, ("cow_minimumvalue", 5));
			return (org, accounts, phone);
		}

		[Fact]
		public void TotalCountCountsByMode()
		{
			var (org, accounts, _) = Existing();
			// Declared so that the org is disposed at the end of the test, since Existing returns
			// it undisposed.
			using var _org = org;
			int Count(string request) => (int)Json(org, "data_quality_rule_get_total_count", request)["count"];
			Assert.Equal(3, Count("{\"entity\":\"account\",\"countAll\":true}"));
			// The accounts predate the rules, so none has a score yet.
			Assert.Equal(0, Count("{\"entity\":\"account\",\"countNonEmptyScore\":true}"));
			// Saving through the update plugin scores this one account.
			org.Admin.Update(new Entity("account", accounts[0]) { ["name"] = "Abcdef" });
			Assert.Equal(1, Count("{\"entity\":\"account\",\"countNonEmptyScore\":true}"));
			Assert.Equal(3, Count("{\"entity\":\"account\",\"countMissingResults\":true}"));
			Assert.Equal(2, Count("{\"entity\":\"account\",\"ruleResultField\":\"dd_name\"}"));
			// An entity with no active rules yields a fault, not a JSON error field.
			Assert.Contains("no active data quality rules", Refused(() => org.Operation("data_quality_rule_get_total_count", "{\"entity\":\"contact\",\"countAll\":true}")));
		}

		[Fact]
		public void BulkCalculateFillsOneRulesResults()
		{
			var (org, accounts, phone) = Existing();
			using var _org = org;
			// Pages through accounts two at a time for one rule; recalculate makes it rewrite
			// results.
			var batch = Json(org, "data_quality_rule_bulk_calculate", "{\"ruleConfig\":{\"RuleId\":\"" + phone + "\"},\"take\":2,\"recalculate\":true}");
			Assert.Equal(2, (int)batch["updated_count"]);
			// The next page starts after the returned lastId and gets the remaining single
			// account.
			var next = Json(org, "data_quality_rule_bulk_calculate", "{\"ruleConfig\":{\"RuleId\":\"" + phone + "\"},\"take\":2,\"recalculate\":true,\"afterId\":\"" + batch["lastId"] + "\"}");
			Assert.Equal(1, (int)next["updated_count"]);
			Assert.Equal(new int?[] { Ok, Error, Ok }, accounts.Select(a => Get(org, a, "dd_phone")));
			// The score is rewritten as well, and it counts the dd_name rule even though only the
			// phone rule was calculated.
			Assert.Equal(new int?[] { 75, 50, 100 }, accounts.Select(a => Get(org, a, Score)));
			// With recalculate false, every account already has a result for the rule, so nothing
			// is updated.
			Assert.Equal(0, (int)Json(org, "data_quality_rule_bulk_calculate", "{\"ruleConfig\":{\"RuleId\":\"" + phone + "\"},\"take\":5,\"recalculate\":false}")["updated_count"]);
		}

		[Fact]
		public void EntityBulkCalculateFillsEveryRuleAndScoreThenClearsTheFlag()
		{
			var (org, accounts, phone) = Existing();
			using var _org = org;
			// This operation names its paging key last_id, unlike lastId in the rule-level
			// operation.
			var batch = Json(org, "data_quality_entity_bulk_calculate", "{\"entity\":\"account\",\"primaryIdAttribute\":\"accountid\",\"take\":10,\"onlyMissing\":true}");
			Assert.Equal(3, (int)batch["processed_count"]);
			Assert.Equal(new int?[] { 75, 50, 100 }, accounts.Select(a => Get(org, a, Score)));
			Assert.Equal(new int?[] { Warning, Ok, Ok }, accounts.Select(a => Get(org, a, "dd_name")));
			// The flag stays set after a batch that did work and is cleared only by the empty
			// batch that follows.
			Assert.True(org.Admin.Retrieve("cow_dataqualityrule", phone, new ColumnSet("cow_existingdataupdaterequired")).GetAttributeValue<bool>("cow_existingdataupdaterequired"));
			var empty = Json(org, "data_quality_entity_bulk_calculate", "{\"entity\":\"account\",\"primaryIdAttribute\":\"accountid\",\"take\":10,\"onlyMissing\":true,\"afterId\":\"" + batch["last_id"] + "\"}");
			Assert.Equal(0, (int)empty["processed_count"]);
			Assert.False(org.Admin.Retrieve("cow_dataqualityrule", phone, new ColumnSet("cow_existingdataupdaterequired")).GetAttributeValue<bool>("cow_existingdataupdaterequired"));
		}

		[Fact]
		public void ClearScoreThenRecalculateScore()
		{
			var (org, accounts, _) = Existing();
			using var _org = org;
			Json(org, "data_quality_entity_bulk_calculate", "{\"entity\":\"account\",\"primaryIdAttribute\":\"accountid\",\"take\":10}");
			// Neither call passes afterId, yet the second clears only the last remaining score, so
			// each call picks records that still have one.
			Assert.Equal(2, (int)Json(org, "data_quality_rule_clear_score", "{\"entity\":\"account\",\"primaryIdAttribute\":\"accountid\",\"take\":2}")["updated_count"]);
			Assert.Equal(1, (int)Json(org, "data_quality_rule_clear_score", "{\"entity\":\"account\",\"primaryIdAttribute\":\"accountid\",\"take\":2}")["updated_count"]);
			Assert.All(accounts, a => Assert.Null(Get(org, a, Score)));
			Assert.Equal(3, (int)Json(org, "data_quality_rule_bulk_calculate_score", "{\"entity\":\"account\",\"primaryIdAttribute\":\"accountid\",\"take\":5}")["updated_count"]);
			Assert.Equal(new int?[] { 75, 50, 100 }, accounts.Select(a => Get(org, a, Score)));
			var user = org.NewUser("Basic", "Data Quality App - Basic");
			// A user with only the Basic role is refused, and the message names the Admin role
			// that is required.
			Assert.Contains("Data Quality App - Admin", Refused(() => org.Operation("data_quality_rule_clear_score", "{\"entity\":\"account\",\"take\":2}", user)));
		}

		[Fact]
		public void PreviewJudgesSampledRecordsAndTypedValues()
		{
			var (org, _, _) = Existing();
			using var _org = org;
			// Severity 181470000 is the value Rule uses for a non-error rule, so failures come
			// back as Warning.
			var preview = Json(org, "data_quality_rule_preview", "{\"entity\":\"account\",\"field\":\"name\",\"ruleType\":" + MinLength + ",\"minimumValue\":8,\"severity\":181470000}");
			// With a minimum length of 8, Abc (3) and Contoso (7) fail while Fabrikam (8) passes.
			Assert.Equal((3, 1, 2), ((int)preview["sampled"], (int)preview["ok"], (int)preview["failed"]));
			Assert.Equal(new[] { "Abc", "Contoso" }, preview["examples"].Select(e => (string)e["name"]).OrderBy(n => n));
			Assert.All(preview["examples"], e => Assert.Equal(Warning, (int)e["result"]));
			Assert.Equal(3, (int)preview["totalRecords"]);

			// sampleValues are judged directly instead of sampled records; with no severity given,
			// the failing "FR" yields Error.
			var typed = Json(org, "data_quality_rule_preview", "{\"entity\":\"account\",\"field\":\"address1_country\",\"ruleType\":" + AllowedValues + ",\"parameters\":\"{\\\"allowedValues\\\":[\\\"NL\\\"]}\",\"sampleValues\":[\"NL\",\"FR\"]}");
			Assert.Equal(new[] { Ok, Error }, typed["examples"].Select(e => (int)e["result"]));
			// An invalid pattern comes back as an error field naming the regular expression.
			Assert.Contains("regular expression", (string)Json(org, "data_quality_rule_preview", "{\"entity\":\"account\",\"field\":\"name\",\"ruleType\":" + Regex + ",\"regex\":\"([a\"}")["error"]);
		}

		[Fact]
		public void HealthReportsRulesThatCannotRunAndSuchRulesCannotBeActivated()
		{
			var (org, _, phone) = Existing();
			using var _org = org;
			Assert.Empty(Json(org, "data_quality_rule_health", "{}")["issues"]);
			// A second Required rule on telephone1 duplicates dd_phone's check.
			Rule(org, "dd_phone2", Required, "telephone1");
			// Deleting dd_name's result column leaves that rule unable to run.
			org.Admin.Execute(new DeleteAttributeRequest { EntityLogicalName = "account", LogicalName = "dd_name" });
			var health = Json(org, "data_quality_rule_health", "{}");
			Assert.Equal(3, (int)health["checked"]);
			var problems = health["issues"].Select(i => i["name"] + ": " + i["problem"]).ToArray();
			Assert.Contains(problems, p => p.StartsWith("dd_name: ") && p.Contains("esult column"));
			// The two Required rules on telephone1 are reported as two issues in a same-check
			// group.
			Assert.Equal(2, health["issues"].Count(i => ((string)i["group"] ?? "").StartsWith("same-check")));

			var name = org.Admin.RetrieveMultiple(new QueryExpression("cow_dataqualityrule") { Criteria = { Conditions = { new ConditionExpression("cow_name", ConditionOperator.Equal, "dd_name") } } }).Entities.Single().Id;
			org.Admin.Update(new Entity("cow_dataqualityrule", name) { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });
			// Deactivating succeeds, but reactivating a rule without its result column is refused.
			Assert.Contains("cannot be activated", Refused(() => org.Admin.Update(new Entity("cow_dataqualityrule", name) { ["statecode"] = new OptionSetValue(0), ["statuscode"] = new OptionSetValue(1) })));
		}

		[Fact]
		public void PanelIsAddedToMainFormsAndPublished()
		{
			using var org = NewOrg();
			// A minimal main form whose single tab has an empty sections element, where the panel
			// can be placed.
			var form = org.Admin.Create(new Entity("systemform")
			{
				["name"] = "Account", ["objecttypecode"] = "account", ["type"] = new OptionSetValue(2), ["formactivationstate"] = new OptionSetValue(1),
				["iscustomizable"] = new BooleanManagedProperty(true), ["formxml"] = "<form><tabs><tab name='general'><columns><column width='100%'><sections /></column></columns></tab></tabs></form>",
			});
			// Without apply, the operation only lists the entity's forms and whether each has the
			// panel.
			var listed = Json(org, "data_quality_panel", "{\"entity\":\"account\"}");
			Assert.False((bool)listed["forms"].Single()["hasPanel"]);
			var applied = Json(org, "data_quality_panel", "{\"entity\":\"account\",\"apply\":true}");
			Assert.Null((string)applied["error"]);
			Assert.Equal(1, (int)applied["added"]);
			Assert.True((bool)applied["published"]);
			// The panel's web resource control is written into the stored form XML.
			Assert.Contains("WebResource_DQAQualityPanel", org.Admin.Retrieve("systemform", form, new ColumnSet("formxml")).GetAttributeValue<string>("formxml"));
			Assert.True((bool)Json(org, "data_quality_panel", "{\"entity\":\"account\"}")["forms"].Single()["hasPanel"]);
		}

		[Fact]
		public void ConfirmExistingBlockingConfirmsTextRulesAndHoldsBackOthers()
		{
			using var org = NewOrg();
			var text = Rule(org, "dd_phone", Required, "telephone1", true, ("cow_blockonerror", 181470003));
			var number = Rule(org, "dd_staff", Required, "numberofemployees", true, ("cow_blockonerror", 181470001));
			var warning = Rule(org, "dd_fax", Required, "fax", false);
			foreach (var (id, name) in new[] { (text, "dd_phone"), (number, "dd_staff"), (warning, "dd_fax") })
				org.Admin.Update(new Entity("cow_dataqualityrule", id) { ["cow_blockingconfirmed"] = null, ["cow_name"] = name });
			// With confirmation unset, dd_phone does not block, so an account without a phone
			// saves.
			Account(org, ("name", "Not blocked before the upgrade"));
			var answer = Json(org, "dataquality_confirm_existing_blocking", "{}");
			Assert.Equal((2, 1), ((int)answer["confirmed"], (int)answer["heldBack"]));
			// Only the rule on numberofemployees is held back; the text rule and the warning rule
			// are confirmed.
			Assert.Equal(new[] { "dd_staff" }, answer["heldBackNames"].Select(n => (string)n));
			// A held-back rule stays undecided, with a null flag.
			Assert.Null(org.Admin.Retrieve("cow_dataqualityrule", number, new ColumnSet("cow_blockingconfirmed")).GetAttributeValue<bool?>("cow_blockingconfirmed"));
			// Once confirmed, dd_phone blocks again; the held-back dd_staff is not named as
			// blocking.
			Assert.Contains("\"dd_phone\"", Refused(() => Account(org, ("name", "No phone"), ("numberofemployees", 3))));
			var again = Json(org, "dataquality_confirm_existing_blocking", "{}");
			// Rules already confirmed count as decided, and the held-back one is counted again.
			Assert.Equal((0, 1, 2), ((int)again["confirmed"], (int)again["heldBack"], (int)again["alreadyDecided"]));
		}

		[Fact]
		public void RuleAndScoreConfigChangesQueueOneAutomaticRecalculation()
		{
			using var org = NewOrg();
			Guid[] Jobs() => org.Admin.RetrieveMultiple(new QueryExpression("cow_backgroundoperation") { ColumnSet = new ColumnSet(true) }).Entities.Select(e => e.Id).ToArray();
			var rule = Rule(org, "dd_phone", Required, "telephone1");
			// A rule change alone queues no job while the entity has no score config.
			Assert.Empty(Jobs());
			var config = org.Admin.Create(new Entity("cow_dataqualityscoreconfig") { ["cow_entityschemaname"] = "account", ["cow_warningcredit"] = 0.5m });
			org.WaitForAsync();
			var job = org.Admin.RetrieveMultiple(new QueryExpression("cow_backgroundoperation") { ColumnSet = new ColumnSet(true) }).Entities.Single();
			Assert.Equal(181470005, job.GetAttributeValue<OptionSetValue>("cow_type").Value);
			// The queued job recalculates every account, not only those missing results.
			Assert.Equal("{\"entity\":\"account\",\"onlyMissing\":false}", job.GetAttributeValue<string>("cow_parameters"));
			org.Admin.Update(new Entity("cow_dataqualityrule", rule) { ["cow_name"] = "Phone" });
			org.WaitForAsync();
			// Another rule change while that job exists queues no second job.
			Assert.Single(Jobs());

			// Closes the job so that it no longer prevents a new one from being queued.
			org.Admin.Update(new Entity("cow_backgroundoperation", job.Id) { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });
			org.Admin.Update(new Entity("cow_dataqualityscoreconfig", config) { ["cow_autorecalculate"] = false });
			org.Admin.Update(new Entity("cow_dataqualityrule", rule) { ["cow_name"] = "Phone number" });
			org.WaitForAsync();
			// With cow_autorecalculate off, the rule change queues nothing, so only the closed job
			// remains.
			Assert.Single(Jobs());
		}
	

		/// <summary>One organisation with a rule of each value type (Error severity, no blocking), shared by the rule-type cases.</summary>
		public sealed class RuleTypesOrg : IDisposable
		{
			/// <summary>
			/// Created once per fixture; each theory case saves its own account into it.
			/// </summary>
			public TestOrg Org { get; } = NewOrg();

			public RuleTypesOrg()
			{
				Rule(Org, "dd_required", Required, "telephone1");
				Rule(Org, "dd_minlength", MinLength, "name", true, ("cow_minimumvalue", 5));
				Rule(Org, "dd_regex", Regex, "emailaddress1", true, ("cow_regex", "^[^@ ]+@[^@ ]+$"));
				Rule(Org, "dd_allowed", AllowedValues, "address1_country", true, ("cow_parameters", "{\"allowedValues\":[\"NL\",\"DE\"]}"));
				Rule(Org, "dd_range", NumberRange, "numberofemployees", true, ("cow_parameters", "{\"min\":1,\"max\":100}"));
				Rule(Org, "dd_differ", FieldsDiffer, "fax", true, ("cow_parameters", "{\"compareField\":\"telephone1\"}"));
				// Raw rule-type values are used for the three types that have no named constant.
				Rule(Org, "dd_maxlength", 181470012, "accountnumber", true, ("cow_parameters", "{\"maxLength\":5}"));
				Rule(Org, "dd_format", 181470014, "websiteurl", true, ("cow_parameters", "{\"format\":\"url\"}"));
				Rule(Org, "dd_oneof", 181470021, "address1_city", true, ("cow_parameters", "{\"anyOfFields\":[\"address1_postalcode\"]}"));
			}

			public void Dispose() => Org.Dispose();
		}

		public class RuleTypes : IClassFixture<RuleTypesOrg>
		{
			private readonly TestOrg org;
			public RuleTypes(RuleTypesOrg fixture) => org = fixture.Org;

			[Theory]
			[InlineData("dd_required", "{\"telephone1\":\"  \"}", Error)]
			[InlineData("dd_required", "{\"telephone1\":\"5\"}", Ok)]
			[InlineData("dd_minlength", "{\"name\":\" Abcd \"}", Error)]
			[InlineData("dd_minlength", "{\"name\":\"Abcde\"}", Ok)]
			[InlineData("dd_regex", "{\"emailaddress1\":\"a@b.nl\"}", Ok)]
			[InlineData("dd_regex", "{}", Error)]
			[InlineData("dd_allowed", "{\"address1_country\":\"FR\"}", Error)]
			[InlineData("dd_allowed", "{}", Ok)]
			[InlineData("dd_range", "{\"numberofemployees\":100}", Ok)]
			[InlineData("dd_range", "{\"numberofemployees\":101}", Error)]
			[InlineData("dd_differ", "{\"fax\":\"1\",\"telephone1\":\" 1\"}", Error)]
			[InlineData("dd_differ", "{\"fax\":\"1\",\"telephone1\":\"2\"}", Ok)]
			[InlineData("dd_maxlength", "{\"accountnumber\":\"ABCDEF\"}", Error)]
			[InlineData("dd_format", "{\"websiteurl\":\"https://contoso.com/x\"}", Ok)]
			[InlineData("dd_format", "{\"websiteurl\":\"contoso\"}", Error)]
			[InlineData("dd_oneof", "{\"address1_postalcode\":\"1234\"}", Ok)]
			[InlineData("dd_oneof", "{}", Error)]
			public void ResultOnSave(string column, string record, int expected)
			{
				// JSON integers become int and every other value becomes string, so
				// numberofemployees gets an int and text fields get text.
				var values = JObject.Parse(record).Properties().Select(p => (p.Name, p.Value.Type == JTokenType.Integer ? (object)(int)p.Value : (string)p.Value)).ToArray();
				// A "name" pair is added and the order reversed before saving; the theory reads
				// back only the named column.
				Assert.Equal(expected, Get(org, Account(org, values.Append(("name", "Account")).Reverse().ToArray()), column));
			}
		}

		[Fact]
		public void ScoreWeighsRulesCreditsWarningsAndLeavesOutUnscoredAndOutOfScopeRules()
		{
			using var org = NewOrg();
			// Warning credit is set to 0.25 before any rule exists.
			var config = org.Admin.Create(new Entity("cow_dataqualityscoreconfig") { ["cow_entityschemaname"] = "account", ["cow_warningcredit"] = 0.25m });
			Rule(org, "dd_phone", Required, "telephone1", true, ("cow_scoreweight", 4m));
			Rule(org, "dd_name", MinLength, "name", false, ("cow_minimumvalue", 5));
			// This rule is excluded from the score even though it fails on both accounts.
			Rule(org, "dd_fax", Required, "fax", true, ("cow_partofscore", false));
			Rule(org, "dd_city", Required, "address1_city", true, ("cow_scoreweight", 3m), ("cow_onlyforfieldschemaname", "numberofemployees"),
				("cow_onlyforfieldrule", 181470005), ("cow_onlyforfieldvalue", "10"));
			var sales = org.Admin.Create(new Entity("businessunit") { ["name"] = "Sales", ["parentbusinessunitid"] = new EntityReference("businessunit", org.Org.RootBusinessUnitId) });
			// Scoped to a new Sales business unit, so it does not apply to the records saved here.
			Rule(org, "dd_sales", Required, "fax", true, ("cow_onlyforbusinessunitid", new EntityReference("businessunit", sales)));
			var small = Account(org, ("name", "Abc"), ("telephone1", "1"), ("numberofemployees", 5));
			// With 50 employees dd_city comes into scope and fails, adding weight 3 to the
			// denominator.
			var large = Account(org, ("name", "Fabrikam"), ("telephone1", "1"), ("numberofemployees", 50));
			Assert.Equal(new int?[] { NotApplicable, NotApplicable }, new[] { Get(org, small, "dd_city"), Get(org, small, "dd_sales") });
			Assert.Equal(85, Get(org, small, Score));   // (4 + 1 x 0.25) / 5
			Assert.Equal(62, Get(org, large, Score));   // (4 + 1) / 8 = 62.5, rounded half to even
			// Raising the credit to 1 makes a warning count as a full pass, once the change has
			// been processed asynchronously.
			org.Admin.Update(new Entity("cow_dataqualityscoreconfig", config) { ["cow_warningcredit"] = 1m });
			org.WaitForAsync();
			org.Admin.Update(new Entity("account", small) { ["name"] = "Abcd" });
			Assert.Equal(100, Get(org, small, Score));
		}

		[Fact]
		public void OrderingScopesApplyTheRuleOnlyWhereTheComparisonHolds()
		{
			using var org = NewOrg();
			string[] columns = { "dd_gt", "dd_ge", "dd_lt", "dd_le" };
			for (var i = 0; i < columns.Length; i++)
				Rule(org, columns[i], Required, "telephone1", true, ("cow_onlyforfieldschemaname", "numberofemployees"), ("cow_onlyforfieldrule", 181470005 + i), ("cow_onlyforfieldvalue", "10"));
			Rule(org, "dd_flow", 181470005, null);   // a flow's rule, scored from what the flow wrote: new records must still save
			// The accounts have no telephone, so every rule in scope yields Error and every rule
			// out of scope yields NotApplicable.
			int?[] Results(int employees) { var a = Account(org, ("name", "Contoso"), ("numberofemployees", employees)); return columns.Select(c => Get(org, a, c)).ToArray(); }
			Assert.Equal(new int?[] { Error, Error, NotApplicable, NotApplicable }, Results(50));
			// At exactly 10, only the second and fourth comparisons hold.
			Assert.Equal(new int?[] { NotApplicable, Error, NotApplicable, Error }, Results(10));
			Assert.Equal(new int?[] { NotApplicable, NotApplicable, Error, Error }, Results(5));
		}
	}
}
