/*
 * Exercises the duplicate-detection merge operations end to end, each test against its own fresh
 * TestOrg: single merge, bulk merge over a detection run, manual finalize, merge history detail
 * and undo, merge tracking, history settings and record deletion. Most calls go through Op, which
 * creates an operation row and reads the response the host writes back onto that same row. Family
 * builds a fixed account pair whose merged side owns a contact, a note and a list membership.
 * DetectionRun and MergeBulk chain a rule, a run and repeated merge_bulk calls. The Get, Ref,
 * State, Members and Rows helpers read the affected rows back for the assertions.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DuplicateDetection.Tests
{
	/// <summary>Merging (single, bulk, manual finalize), merge tracking, merge history and undo, deleting records.</summary>
	public class MergeJobsTests
	{
		/// <summary>
		/// Values of cow_mergehistory.cow_status that the tests expect after a merge and after an
		/// undo.
		/// </summary>
		private const int Merged = 181470001, Undone = 181470003;

		/// <summary>Runs an operation outside the transaction, as the host does: by creating a cow_duplicatedetectionoperation row.</summary>
		private static JObject Op(TestOrg org, string operation, object request, Guid? user = null)
		{
			// Creating the row as a given user makes the operation run with that user's roles,
			// which the permission tests rely on; a null user runs as admin.
			var service = user == null ? org.Admin : org.As(user.Value);
			// A string request is sent unchanged, so "{}" stays literal text; any other object is
			// serialized to JSON. Creating the row is what runs the operation.
			var id = service.Create(new Entity("cow_duplicatedetectionoperation") { ["cow_operation"] = operation, ["cow_request"] = request as string ?? JsonConvert.SerializeObject(request) });
			// The response is always read back as admin, so a basic user's error is still visible.
			// A missing response gives null instead of making JObject.Parse throw.
			var text = org.Admin.Retrieve("cow_duplicatedetectionoperation", id, new ColumnSet("cow_response")).GetAttributeValue<string>("cow_response");
			return text == null ? null : JObject.Parse(text);
		}

		/// <summary>
		/// Target is kept and source is merged away. Contacts via parentcustomerid, notes via
		/// objectid and listmember links are carried over. State 1 and status 2 are what the
		/// account tests later read from the merged record. Because fields is params, callers name
		/// it to skip the optional arguments.
		/// </summary>
		private static object MergeRequest(Guid target, Guid source, string table = "account", bool overwrite = false, int state = 1, int status = 2, params string[] fields) => new
		{
			EntitySchemaName = table, TargetId = target, SourceId = source, Fields = fields, ForceFieldOverwrite = overwrite, IncludeRelated = true,
			IncludeOneToMany = new[] { new { ReferencingEntity = "contact", ReferencingAttribute = "parentcustomerid" }, new { ReferencingEntity = "annotation", ReferencingAttribute = "objectid" } },
			IncludeManyToMany = new[] { "listmember" }, InactiveState = state, InactiveStatus = status,
		};

		/// <summary>Kept account A (no phone) and merged account B (phone, website) with a contact, a note and a marketing-list membership.</summary>
		private sealed class Family
		{
			/// <summary>
			/// A is the merge target and B the source; Contact, Note and List are the rows hanging
			/// off B.
			/// </summary>
			public Guid A, B, Contact, Note, List;
			public Family(TestOrg org)
			{
				var admin = org.Admin;
				A = admin.Create(new Entity("account") { ["name"] = "Contoso" });
				B = admin.Create(new Entity("account") { ["name"] = "Contoso Ltd", ["telephone1"] = "555", ["websiteurl"] = "contoso.com" });
				// The contact and the note point at B, so a merge must repoint them to A and an
				// undo must point them back to B.
				Contact = admin.Create(new Entity("contact") { ["lastname"] = "Smith", ["parentcustomerid"] = new EntityReference("account", B) });
				Note = admin.Create(new Entity("annotation") { ["subject"] = "Call back", ["objectid"] = new EntityReference("account", B) });
				List = admin.Create(new Entity("list") { ["listname"] = "Newsletter", ["createdfromcode"] = new OptionSetValue(1) });
				// B's membership in this list is what the Members assertions follow through merge
				// and undo.
				admin.Execute(new AddMemberListRequest { ListId = List, EntityId = B });
			}
			/// <summary>
			/// Merges B into A over name, telephone1 and websiteurl. Without overwrite only the
			/// columns empty on A are filled, so A keeps "Contoso" but gains "555" and
			/// "contoso.com".
			/// </summary>
			public JObject Merge(TestOrg org, bool overwrite = false) => Op(org, "merge", MergeRequest(A, B, overwrite: overwrite, fields: new[] { "name", "telephone1", "websiteurl" }));
		}

		/// <summary>
		/// Only the requested columns come back, so Contains is false for a column with no value;
		/// the undo tests rely on this.
		/// </summary>
		private static Entity Get(TestOrg org, string table, Guid id, params string[] columns) => org.Admin.Retrieve(table, id, new ColumnSet(columns));
		/// <summary>
		/// Throws if the lookup column is empty, which makes a cleared reference fail the test.
		/// </summary>
		private static Guid Ref(TestOrg org, string table, Guid id, string column) => Get(org, table, id, column).GetAttributeValue<EntityReference>(column).Id;
		private static int State(TestOrg org, string table, Guid id) => Get(org, table, id, "statecode").GetAttributeValue<OptionSetValue>("statecode").Value;
		/// <summary>
		/// Returns the entityid of every listmember row of the list, which is the set of its
		/// current members.
		/// </summary>
		private static Guid[] Members(TestOrg org, Guid list) => org.Admin.RetrieveMultiple(new QueryExpression("listmember") { ColumnSet = new ColumnSet("entityid"), Criteria = { Conditions = { new ConditionExpression("listid", ConditionOperator.Equal, list) } } })
			.Entities.Select(m => m.GetAttributeValue<EntityReference>("entityid").Id).ToArray();
		/// <summary>
		/// All rows of the table, unfiltered, with only the given columns.
		/// </summary>
		private static Entity[] Rows(TestOrg org, string table, params string[] columns) => org.Admin.RetrieveMultiple(new QueryExpression(table) { ColumnSet = new ColumnSet(columns) }).Entities.ToArray();

		/// <summary>A detection run of an "account name" rule over the accounts given; returns the run id.</summary>
		private static Guid DetectionRun(TestOrg org, params Guid[] accounts)
		{
			// The rule names its result view by this name, so the view has to exist before a run
			// can use it.
			org.Admin.Create(new Entity("savedquery")
			{
				["name"] = "Active Accounts", ["returnedtypecode"] = "account", ["querytype"] = 0,
				["fetchxml"] = "<fetch><entity name=\"account\"><attribute name=\"name\"/></entity></fetch>",
				["layoutxml"] = "<grid name=\"resultset\" object=\"1\"><row name=\"result\" id=\"accountid\"><cell name=\"name\"/></row></grid>",
			});
			var rule = org.Admin.Create(new Entity("cow_duplicatedetectionrule")
			{
				["cow_name"] = "Account name", ["cow_sourceentity"] = "account", ["cow_targetentity"] = "account", ["cow_resultview"] = "Active Accounts",
				["cow_entityfilter"] = new OptionSetValue(181470000), ["cow_targetfilter"] = new OptionSetValue(181470000),
			});
			// A single text comparison of name against name. Every account made by Accounts is
			// named "Contoso", so all of them match one another.
			org.Admin.Create(new Entity("cow_duplicatedetectionfield")
			{
				["cow_name"] = "name", ["cow_sourcefield"] = "name", ["cow_targetfield"] = "name", ["cow_fieldtype"] = new OptionSetValue(100000000),
				["cow_textcomparison"] = new OptionSetValue(100000000), ["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", rule),
			});
			// The returned BulkOperationId is the run id that every later call for this run uses.
			var run = (Guid)JObject.Parse(org.Operation("create_bulk_operation", JsonConvert.SerializeObject(new { RuleId = rule, ClientDateAndTime = "today" })))["BulkOperationId"];
			// This request is a delimited string, not JSON: the table, the record ids joined with
			// @@@, the rule id and the run id, separated by ###. Two accounts a and b give
			// "account###a@@@b###rule###run".
			org.Operation("find_dupes_for_records_and_rule", $"account###{string.Join("@@@", accounts)}###{rule}###{run}");
			return run;
		}

		/// <summary>
		/// The accounts are returned in creation order; the time_asc and time_desc tests rely on
		/// that order.
		/// </summary>
		private static Guid[] Accounts(TestOrg org, int count) => Enumerable.Range(0, count).Select(i => org.Admin.Create(new Entity("account") { ["name"] = "Contoso" })).ToArray();

		/// <summary>Calls merge_bulk until the run has no more pairs, sending the cache back each time; returns the responses.</summary>
		private static JObject[] MergeBulk(TestOrg org, Guid run, string order = "time_asc")
		{
			// Collects every response so tests can inspect the first target or any later call.
			var responses = new System.Collections.Generic.List<JObject>();
			// The first call sends a null cache; each later call sends back the Cache of the
			// previous response.
			JToken cache = null;
			do
			{
				var response = Op(org, "merge_bulk", new { BulkOperationId = run, Order = order, OrderType = "createdon", Fields = new[] { "name" }, InactiveState = 1, InactiveStatus = 2, IncludeRelated = true, Cache = cache });
				responses.Add(response);
				cache = response["Cache"];
			} while ((bool)responses.Last()["HasMoreResults"] && responses.Count < 10);
			return responses.ToArray();
		}

		[Fact]
		public void MergeMovesContactNoteAndListMembershipToTheKeptAccountAndDeactivatesTheOther()
		{
			using var org = TestOrg.New();
			var f = new Family(org);
			// A clean merge reports HasError false.
			Assert.False((bool)f.Merge(org)["HasError"]);

			var kept = Get(org, "account", f.A, "name", "telephone1", "websiteurl");
			// name stays "Contoso" because A already had it; phone and website come from B because
			// A's were empty.
			Assert.Equal(("Contoso", "555", "contoso.com"), (kept.GetAttributeValue<string>("name"), kept.GetAttributeValue<string>("telephone1"), kept.GetAttributeValue<string>("websiteurl")));
			Assert.Equal(f.A, Ref(org, "contact", f.Contact, "parentcustomerid"));
			Assert.Equal(f.A, Ref(org, "annotation", f.Note, "objectid"));
			Assert.Equal(new[] { f.A }, Members(org, f.List));
			// B now has the InactiveState of 1 sent by MergeRequest.
			Assert.Equal(1, State(org, "account", f.B));
			// Exactly one history row exists, with status Merged and flagged as undoable.
			var history = Assert.Single(Rows(org, "cow_mergehistory", "cow_status", "cow_undoable", "cow_relatedcount"));
			Assert.Equal(Merged, history.GetAttributeValue<OptionSetValue>("cow_status").Value);
			Assert.True(history.GetAttributeValue<bool>("cow_undoable"));
			Assert.Empty(Rows(org, "cow_duplicatedetectionmerge"));
		}

		/// <summary>
		/// With overwrite false, B's website is cleared and A's is set, so A keeps "Contoso" and
		/// "contoso.com" and gains B's phone. With overwrite true, B's values replace A's,
		/// including B's empty website, giving "Contoso Ltd" and null. The phone is "555" in both
		/// cases.
		/// </summary>
		[Theory]
		[InlineData(false, "Contoso", "contoso.com")]
		[InlineData(true, "Contoso Ltd", null)]
		public void FieldChoiceFillsOnlyEmptyColumnsUnlessOverwriteIsAsked(bool overwrite, string name, string website)
		{
			using var org = TestOrg.New();
			var f = new Family(org);
			org.Admin.Update(new Entity("account", f.B) { ["websiteurl"] = null });
			org.Admin.Update(new Entity("account", f.A) { ["websiteurl"] = "contoso.com" });
			f.Merge(org, overwrite);
			var kept = Get(org, "account", f.A, "name", "telephone1", "websiteurl");
			Assert.Equal((name, "555", website), (kept.GetAttributeValue<string>("name"), kept.GetAttributeValue<string>("telephone1"), kept.GetAttributeValue<string>("websiteurl")));
		}

		/// <summary>
		/// Each row gives a table, the state and status to close the source with, and the table
		/// expected to hold exactly one row after the close.
		/// </summary>
		[Theory]
		[InlineData("opportunity", 1, 3, "opportunityclose")]
		[InlineData("opportunity", 2, 4, "opportunityclose")]
		[InlineData("incident", 1, 5, "incidentresolution")]
		[InlineData("quote", 3, 5, "quoteclose")]
		[InlineData("salesorder", 2, 4, "orderclose")]
		[InlineData("salesorder", 3, 100001, "orderclose")]
		public void TheMergedRecordIsClosedWithTheRequestOfItsTable(string table, int state, int status, string closeTable)
		{
			using var org = TestOrg.New();
			// incident's text column is title; the other tables use name.
			var nameColumn = table == "incident" ? "title" : "name";
			var target = org.Admin.Create(new Entity(table) { [nameColumn] = "Kept" });
			var source = org.Admin.Create(new Entity(table) { [nameColumn] = "Merged" });
			var response = Op(org, "merge", new { EntitySchemaName = table, TargetId = target, SourceId = source, Fields = new[] { nameColumn }, InactiveState = state, InactiveStatus = status });
			Assert.False((bool)response["HasError"]);
			var closed = Get(org, table, source, "statecode", "statuscode");
			Assert.Equal((state, status), (closed.GetAttributeValue<OptionSetValue>("statecode").Value, closed.GetAttributeValue<OptionSetValue>("statuscode").Value));
			Assert.Single(Rows(org, closeTable));
			// The kept record stays at state 0.
			Assert.Equal(0, State(org, table, target));
		}

		[Fact]
		public void MergeHistoryDetailListsTheChangedColumnsAndTheMovedRecords()
		{
			using var org = TestOrg.New();
			var f = new Family(org);
			f.Merge(org);
			// There was only one merge, so the first history row is its row.
			var history = Rows(org, "cow_mergehistory")[0].Id;
			var detail = Op(org, "merge_history_detail", new { id = history.ToString() });
			Assert.Null((string)detail["error"]);
			// Only telephone1 and websiteurl changed, because name kept A's value. The columns are
			// sorted, so their order in the response does not matter.
			Assert.Equal(new[] { "telephone1", "websiteurl" }, detail["fields"].Select(x => (string)x["column"]).OrderBy(c => c));
			// Each moved entry is keyed as kind:table: the contact and the note count as children,
			// the list membership as lists.
			Assert.Equal(new[] { "children:annotation", "children:contact", "lists:list" }, detail["moved"].Select(m => m["kind"] + ":" + m["table"]).OrderBy(k => k));
			Assert.True((bool)detail["canUndo"]);
		}

		[Fact]
		public void UndoPutsBackTheMergedAccountItsColumnsChildrenAndListMembership()
		{
			using var org = TestOrg.New();
			var f = new Family(org);
			f.Merge(org);
			var history = Rows(org, "cow_mergehistory")[0].Id;

			var result = Op(org, "merge_history_undo", new { id = history.ToString() });
			// fieldsRestored of 2 matches the two columns the merge changed.
			Assert.Equal(("undone", 2), ((string)result["result"]["outcome"], (int)result["result"]["fieldsRestored"]));
			Assert.Equal(0, State(org, "account", f.B));
			var kept = Get(org, "account", f.A, "telephone1", "websiteurl");
			// A's phone and website are cleared again; with Get, a cleared column is absent.
			Assert.False(kept.Contains("telephone1") || kept.Contains("websiteurl"));
			Assert.Equal(f.B, Ref(org, "contact", f.Contact, "parentcustomerid"));
			Assert.Equal(f.B, Ref(org, "annotation", f.Note, "objectid"));
			Assert.Equal(new[] { f.B }, Members(org, f.List));
			Assert.Equal(Undone, Get(org, "cow_mergehistory", history, "cow_status").GetAttributeValue<OptionSetValue>("cow_status").Value);

			// A second undo of the same history row returns this message instead of undoing again.
			Assert.Equal("This merge has been undone already.", (string)Op(org, "merge_history_undo", new { id = history.ToString() })["result"]["message"]);
		}

		[Fact]
		public void UndoIsRefusedToNonAdminsAndWhileALaterMergeTookTheKeptRecordAway()
		{
			using var org = TestOrg.New();
			var f = new Family(org);
			f.Merge(org);
			var first = Rows(org, "cow_mergehistory")[0].Id;
			var c = org.Admin.Create(new Entity("account") { ["name"] = "Contoso Group" });
			// Merging A into a new account C makes the earlier kept record a merged one, which
			// blocks undoing the first merge.
			Op(org, "merge", MergeRequest(c, f.A, fields: new[] { "name" }));

			var basic = org.NewUser("Basic", "Data Quality App - Basic");
			// A basic user gets a plain error and no result.
			Assert.Equal("Undoing a merge needs the Data Quality App - Admin role.", (string)Op(org, "merge_history_undo", new { id = first.ToString() }, basic)["error"]);
			// An admin gets a "refused" outcome naming the later merge.
			var refused = Op(org, "merge_history_undo", new { id = first.ToString() })["result"];
			Assert.Equal("refused", (string)refused["outcome"]);
			Assert.StartsWith("Undo the later merge first: ", (string)refused["message"]);
			// Because the undo was refused, B is still inactive.
			Assert.Equal(1, State(org, "account", f.B));
		}

		[Fact]
		public void MergeBulkMergesEveryPairOfTheRunAndMarksItsResultRows()
		{
			using var org = TestOrg.New();
			var accounts = Accounts(org, 3);
			var run = DetectionRun(org, accounts);
			// Three same-named accounts form one group. With time_asc the earliest, accounts[0],
			// is kept, so the states read 0, 1, 1.
			var responses = MergeBulk(org, run);

			Assert.Equal(accounts[0], (Guid)responses[0]["TargetId"]);
			Assert.Equal(new[] { 0, 1, 1 }, accounts.Select(a => State(org, "account", a)));
			Assert.All(Rows(org, "cow_duplicatedetectionbulkresult", "cow_merged"), r => Assert.True(r.GetAttributeValue<bool>("cow_merged")));
			// Every history row records the run id as text.
			Assert.All(Rows(org, "cow_mergehistory", "cow_flow", "cow_bulkoperationid"), h => Assert.Equal(run.ToString(), h.GetAttributeValue<string>("cow_bulkoperationid")));
			// This merge_bulk call comes back as a fault thrown from Create, not as an error field
			// in the response.
			Assert.Throws<FaultException<OrganizationServiceFault>>(() => Op(org, "merge_bulk", new { BulkOperationId = run, Order = "time_asc", OrderType = "activities", Fields = new string[0] }));
		}

		/// <summary>
		/// time_asc keeps the first created account (index 0) and time_desc the last (index 1); the
		/// other one is closed.
		/// </summary>
		[Theory]
		[InlineData("time_asc", 0)]
		[InlineData("time_desc", 1)]
		public void MergeBulkKeepsTheRecordTheOrderPutsFirst(string order, int kept)
		{
			using var org = TestOrg.New();
			var accounts = Accounts(org, 2);
			MergeBulk(org, DetectionRun(org, accounts), order);
			Assert.Equal(0, State(org, "account", accounts[kept]));
			Assert.Equal(1, State(org, "account", accounts[1 - kept]));
		}

		[Fact]
		public void UndoBulkUndoesEveryMergeOfARunAndReopensItsResultRows()
		{
			using var org = TestOrg.New();
			var accounts = Accounts(org, 3);
			var run = DetectionRun(org, accounts);
			MergeBulk(org, run);
			// Limits both the count and the undo to the merges of this run.
			var filter = new { bulkOperationId = run.ToString() };
			// Three accounts merged down to one make two merges.
			Assert.Equal(2, (int)Op(org, "merge_history_undo_count", filter)["count"]);

			var response = Op(org, "merge_history_undo_bulk", filter);
			Assert.Equal(2, (int)response["totals"]["undone"]);
			Assert.False((bool)response["hasMore"]);
			// After the bulk undo, nothing of the run is left to undo.
			Assert.Equal(0, (int)Op(org, "merge_history_undo_count", filter)["count"]);
			Assert.All(accounts, a => Assert.Equal(0, State(org, "account", a)));
			// cow_id holds the record id in braced "B" form. The kept account's row is left out;
			// every other result row must be unmarked.
			Assert.All(Rows(org, "cow_duplicatedetectionbulkresult", "cow_merged", "cow_id").Where(r => r.GetAttributeValue<string>("cow_id") != accounts[0].ToString("B")),
				r => Assert.False(r.GetAttributeValue<bool>("cow_merged")));
			// A request with no filter is rejected with an error.
			Assert.Contains("Pick the merges to undo", (string)Op(org, "merge_history_undo_bulk", new { })["error"]);
		}

		[Fact]
		public void ManualMergeFinalizeMarksTheResultAndTheDuplicatesOfTheMergedRecords()
		{
			using var org = TestOrg.New();
			var accounts = Accounts(org, 2);
			DetectionRun(org, accounts);
			// Finds accounts[0]'s result row by matching its braced id against cow_id.
			var results = Rows(org, "cow_duplicatedetectionbulkresult", "cow_id");
			var master = results.Single(r => r.GetAttributeValue<string>("cow_id") == accounts[0].ToString("B"));
			// manual_merge_finalize takes a raw JSON string through org.Operation.
			org.Operation("manual_merge_finalize", JsonConvert.SerializeObject(new { BulkResultId = master.Id, MasterId = accounts[0], HadError = false }));

			var after = Rows(org, "cow_duplicatedetectionbulkresult", "cow_id", "cow_merged", "cow_status").ToDictionary(r => r.GetAttributeValue<string>("cow_id"));
			Assert.True(after[accounts[0].ToString("B")].GetAttributeValue<bool>("cow_merged"));
			// The master's row is marked merged and gets status 100000000, while the other
			// duplicate's row gets 100000001.
			Assert.Equal(100000000, after[accounts[0].ToString("B")].GetAttributeValue<OptionSetValue>("cow_status").Value);
			Assert.Equal(100000001, after[accounts[1].ToString("B")].GetAttributeValue<OptionSetValue>("cow_status").Value);
		}

		[Theory]
		[InlineData("Data Quality App - Bulk Operations", "true")]
		[InlineData("Data Quality App - Basic", "false")]
		public void CanMergeBulkAnswersFromTheUsersRoles(string role, string expected)
		{
			using var org = TestOrg.New();
			// The request is empty, and the answer is the plain text "true" or "false".
			Assert.Equal(expected, org.Operation("can_merge_bulk", "", org.NewUser("User", role)));
		}

		[Fact]
		public void MergeTrackingEnableAddsTheMergedWithLookupThatMergesStampAndUndoClears()
		{
			using var org = TestOrg.New();
			// Before enabling, tracking for lead reports "off".
			Assert.Equal("off", (string)Op(org, "merge_tracking_status", new { tables = new[] { "lead" } })["tables"][0]["state"]);
			var enabled = Op(org, "merge_tracking_enable", new { table = "lead" });
			Assert.Equal("enabled", (string)enabled["tables"][0]["state"]);
			// Enabling adds exactly one "Merged records" view for lead.
			Assert.Single(Rows(org, "savedquery", "name", "returnedtypecode"), v => v.GetAttributeValue<string>("name") == "Merged records" && v.GetAttributeValue<string>("returnedtypecode") == "lead");

			var kept = org.Admin.Create(new Entity("lead") { ["lastname"] = "Kept" });
			var merged = org.Admin.Create(new Entity("lead") { ["lastname"] = "Merged" });
			Op(org, "merge", new { EntitySchemaName = "lead", TargetId = kept, SourceId = merged, Fields = new[] { "lastname" }, InactiveState = 2, InactiveStatus = 7 });
			// The merge stamps dd_mergedwithid on the merged lead, pointing at the kept lead.
			Assert.Equal(kept, Ref(org, "lead", merged, "dd_mergedwithid"));
			Op(org, "merge_history_undo", new { id = Rows(org, "cow_mergehistory")[0].Id.ToString() });
			// The undo removes the stamp again.
			Assert.False(Get(org, "lead", merged, "dd_mergedwithid").Contains("dd_mergedwithid"));

			var user = org.NewUser("Basic", "Data Quality App - Basic");
			// A basic user is reported as unable to enable tracking.
			Assert.False((bool)Op(org, "merge_tracking_status", new { tables = new[] { "lead" } }, user)["canCreate"]);
		}

		[Fact]
		public void MergeHistorySettingsSaveKeepsOneCleanUpJobAndIsForAdminsOnly()
		{
			using var org = TestOrg.New();
			var save = new { level = "full", strict = true, retentionDays = 30, platformMerge = false };
			// The first save creates the clean-up job and the identical second save keeps it, so
			// only one job exists; the "created" and "kept" prefixes show which happened.
			Assert.Equal("created DQA: merge history older than 30 days", (string)Op(org, "merge_history_settings_save", save)["retention"]);
			Assert.Equal("kept DQA: merge history older than 30 days", (string)Op(org, "merge_history_settings_save", save)["retention"]);
			// "{}" is passed as a string, so Op sends it unchanged.
			var settings = Op(org, "merge_history_settings", "{}");
			Assert.Equal(30, (int)settings["settings"]["retentionDays"]);
			Assert.True((bool)settings["canEdit"]);

			var basic = org.NewUser("Basic", "Data Quality App - Basic");
			// A basic user is refused with an error.
			Assert.Equal("Changing these settings needs the Data Quality App - Admin role.", (string)Op(org, "merge_history_settings_save", save, basic)["error"]);
			Assert.False((bool)Op(org, "merge_history_settings", "{}", basic)["canEdit"]);
		}

		[Fact]
		public void RecordsDeleteDeletesTheListedRowsOfAllowedTablesOnly()
		{
			using var org = TestOrg.New();
			var labels = new[] { "a", "b" }.Select(n => org.Admin.Create(new Entity("cow_label") { ["cow_name"] = n })).ToArray();
			// "nonsense" is not a Guid, so it is counted as failed while the valid id is deleted.
			var response = Op(org, "records_delete", new { entity = "cow_label", ids = new[] { labels[0].ToString(), "nonsense" } });
			Assert.Equal((1, 1), ((int)response["deleted"], (int)response["failed"]));
			Assert.Equal(labels[1], Assert.Single(Rows(org, "cow_label")).Id);

			var account = org.Admin.Create(new Entity("account") { ["name"] = "Contoso" });
			// account is not a table this operation may delete from; the error is returned and the
			// account remains.
			Assert.StartsWith("Records of this type cannot be deleted from a list.", (string)Op(org, "records_delete", new { entity = "account", ids = new[] { account.ToString() } })["error"]);
			Assert.Single(Rows(org, "account"));
		}

		[Fact]
		public void DeleteRecordDeletesOneRecordAndReportsOneThatIsGone()
		{
			using var org = TestOrg.New();
			var label = org.Admin.Create(new Entity("cow_label") { ["cow_name"] = "a" });
			var request = JsonConvert.SerializeObject(new { entity = "cow_label", id = label });
			// delete_record is called with a raw JSON string and answers with a deleted flag.
			Assert.True((bool)JObject.Parse(org.Operation("delete_record", request))["deleted"]);
			Assert.Empty(Rows(org, "cow_label"));
			var again = JObject.Parse(org.Operation("delete_record", request));
			Assert.False((bool)again["deleted"]);
			// Deleting a row that is already gone reports deleted false and carries the platform's
			// "Does Not Exist" text, and nothing is thrown.
			Assert.Contains("Does Not Exist", (string)again["error"]);
		}
	}
}
