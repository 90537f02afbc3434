/*
 * Exercises the bulk duplicate-detection service through the string and JSON operations it
 * exposes, and checks both the replies and the rows it writes. A shared fixture seeds seven
 * accounts and one name rule, then walks a complete run once. Read-only tests inspect that run,
 * while tests that change data build their own TestOrg and dispose it. A run must go in order:
 * create the bulk operation, let get_all_records write the work-list notes, decode those notes
 * into record ids, pass the ids to find_dupes_for_records_and_rule, then mark the run completed
 * with the scanned count. The review, recount, tidy and estimate operations later read the result
 * and duplicate rows the run left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DuplicateDetection.Tests
{
	/// <summary>A detection run as the service drives it, reviewing its results, and rule health, outcomes and estimate.</summary>
	public class DetectionRunJobsTests : IClassFixture<DetectionRunJobsTests.DetectedRun>
	{
		/// <summary>
		/// Status-reason values the run row is compared against after completion and after a stop.
		/// </summary>
		private const int Detected = 181470000, Stopped = 181470001;

		/// <summary>Accounts in two duplicate groups (Contoso x3, Fabrikam x2) and two singles, a name rule, one finished run.
		/// Read-only tests share it.</summary>
		public sealed class DetectedRun : IDisposable
		{
			/// <summary>
			/// Owned by the fixture and disposed with it, so every test given this fixture reads
			/// the same organization and must not change what other tests count on.
			/// </summary>
			public readonly TestOrg Org = TestOrg.New();
			public readonly Guid RuleId, RunId, TwoGroupRuleId;
			public readonly Dictionary<string, Guid> Ids = new Dictionary<string, Guid>();

			public DetectedRun()
			{
				// Seeding fills Ids before the run, so tests can look accounts up by key; the run
				// then scans all seven accounts under the single-field name rule.
				RuleId = Seed(Org, Ids);
				RunId = Detect(Org, RuleId);
				// Created after the run, so the run's counts reflect only the name rule; only the
				// match-alternatives test reads it.
				TwoGroupRuleId = Rule(Org, "Name or phone", ("name", 1, null), ("telephone1", 2, null));
			}

			public void Dispose() => Org.Dispose();
		}

		private readonly DetectedRun run;
		public DetectionRunJobsTests(DetectedRun run) => this.run = run;

		// ------------------------------------------------------------------ seeding and running

		private static readonly string[] Names = { "Contoso", "Contoso", "Contoso", "Fabrikam", "Fabrikam", "Northwind", "Tailspin" };

		/// <summary>
		/// Creates a rule on account with one field row per tuple: column serves as both source and
		/// target field, group becomes cow_matchgroup, and a null weight is stored as null.
		/// </summary>
		private static Guid Rule(TestOrg org, string name, params (string column, int group, int? weight)[] fields)
		{
			// The result view is looked up by name and created only when missing, because several
			// rules in one organization share it.
			if (org.Admin.RetrieveMultiple(new QueryExpression("savedquery") { Criteria = { Conditions = { new ConditionExpression("name", ConditionOperator.Equal, "Run test accounts") } } }).Entities.Count == 0)
				org.Admin.Create(new Entity("savedquery")
				{
					["name"] = "Run test accounts", ["returnedtypecode"] = "account", ["querytype"] = 0,
					["fetchxml"] = "<fetch><entity name=\"account\"><attribute name=\"name\"/></entity></fetch>",
					["layoutxml"] = "<grid name=\"resultset\" object=\"1\"><row name=\"result\" id=\"accountid\"><cell name=\"name\"/><cell name=\"telephone1\"/></row></grid>",
				});
			var id = org.Admin.Create(new Entity("cow_duplicatedetectionrule")
			{
				["cow_name"] = name, ["cow_sourceentity"] = "account", ["cow_targetentity"] = "account", ["cow_resultview"] = "Run test accounts",
				["cow_trigger"] = new OptionSetValue(100000000), ["cow_allowsaveduplicate"] = true,
			});
			// With no tuples the rule has no field rows, which the rule-health test depends on.
			foreach (var (column, group, weight) in fields)
				org.Admin.Create(new Entity("cow_duplicatedetectionfield")
				{
					["cow_name"] = column, ["cow_sourcefield"] = column, ["cow_targetfield"] = column, ["cow_fieldtype"] = new OptionSetValue(100000000),
					["cow_textcomparison"] = new OptionSetValue(100000000), ["cow_matchgroup"] = group, ["cow_matchweight"] = weight,
					["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", id),
				});
			return id;
		}

		/// <summary>The accounts (first of each name keyed by name, later ones by name + number), then the name rule.</summary>
		private static Guid Seed(TestOrg org, Dictionary<string, Guid> ids)
		{
			// For a repeated name the suffix is the number of keys already starting with it, so
			// the three copies of the first name get the keys name, name1 and name2, and the next
			// pair gets name and name1.
			foreach (var name in Names)
				ids[ids.ContainsKey(name) ? name + ids.Keys.Count(k => k.StartsWith(name)) : name] = org.Admin.Create(new Entity("account") { ["name"] = name });
			return Rule(org, "Account name", ("name", 0, null));
		}

		private static string Json(object o) => JObject.FromObject(o).ToString();

		/// <summary>
		/// The reply is JSON whose BulkOperationId is the new run row's id.
		/// </summary>
		private static Guid CreateRun(TestOrg org, Guid ruleId) =>
			(Guid)JObject.Parse(org.Operation("create_bulk_operation", Json(new { RuleId = ruleId, ClientDateAndTime = "2026-01-01 10:00" })))["BulkOperationId"];

		/// <summary>
		/// A work-list note's documentbody holds Base64 of UTF-8 JSON, an array of record id
		/// strings, which this decodes back into an array.
		/// </summary>
		private static string[] RecordIdsOfNote(TestOrg org, Guid noteId) => JArray.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(
			org.Admin.Retrieve("annotation", noteId, new ColumnSet("documentbody")).GetAttributeValue<string>("documentbody")))).Select(t => (string)t).ToArray();

		/// <summary>
		/// The request is one string: table name, record ids joined by @@@, rule id and run id,
		/// with ### between the four parts; the reply has one ###-separated entry per id.
		/// </summary>
		private static string FindDupes(TestOrg org, Guid ruleId, Guid runId, IEnumerable<string> ids) =>
			org.Operation("find_dupes_for_records_and_rule", $"account###{string.Join("@@@", ids)}###{ruleId}###{runId}");

		/// <summary>A whole run, the steps in the order the service takes them.</summary>
		private static Guid Detect(TestOrg org, Guid ruleId)
		{
			var runId = CreateRun(org, ruleId);
			// The reply is the ids of the notes written, joined by ###; every note is read so that
			// each listed record gets scanned.
			var notes = org.Operation("get_all_records", Json(new { EntitySchemaName = "account", BulkOperationId = runId })).Split("###");
			var ids = notes.SelectMany(n => RecordIdsOfNote(org, Guid.Parse(n))).ToArray();
			FindDupes(org, ruleId, runId, ids);
			// The scanned count sent is the number of ids handed over, which the completed run
			// stores (seven for the fixture).
			Assert.Equal("OK", org.Operation("mark_bulk_detection_completed", Json(new { bulkOperationId = runId, scanned = ids.Length })));
			return runId;
		}

		/// <summary>
		/// Retrieves every column of every row in the table, or only of rows where column equals
		/// value when a column is given.
		/// </summary>
		private static List<Entity> Rows(TestOrg org, string table, string column = null, object value = null)
		{
			var query = new QueryExpression(table) { ColumnSet = new ColumnSet(true) };
			if (column != null) query.Criteria.AddCondition(column, ConditionOperator.Equal, value);
			return org.Admin.RetrieveMultiple(query).Entities.ToList();
		}

		/// <summary>
		/// Result rows keep the anchor account id as a braced string in cow_id, hence the "B"
		/// format; Single throws unless exactly one result exists for that account.
		/// </summary>
		private static Guid ResultOf(TestOrg org, Guid accountId) =>
			Rows(org, "cow_duplicatedetectionbulkresult", "cow_id", accountId.ToString("B")).Single().Id;

		private static JObject Op(TestOrg org, string operation, object request) => JObject.Parse(org.Operation(operation, Json(request)));

		/// <summary>Runs a stage-10 operation the way it must be called: by creating a cow_duplicatedetectionoperation row.</summary>
		private static JObject OpRecord(TestOrg org, string operation, object request)
		{
			// The response is read back from the same row straight after Create, so it is there
			// only if the operation runs during the Create itself.
			var id = org.Admin.Create(new Entity("cow_duplicatedetectionoperation") { ["cow_operation"] = operation, ["cow_request"] = Json(request) });
			return JObject.Parse(org.Admin.Retrieve("cow_duplicatedetectionoperation", id, new ColumnSet("cow_response")).GetAttributeValue<string>("cow_response"));
		}

		// ------------------------------------------------------------------ the run's pieces

		[Fact]
		public void CreateBulkOperationOpensAScanningRunForTheRule()
		{
			// ClientDateAndTime is passed through as text and ends up in the run's name.
			var response = JObject.Parse(run.Org.Operation("create_bulk_operation", Json(new { RuleId = run.RuleId, ClientDateAndTime = "2026-02-03 04:05" })));
			Assert.Equal("account", (string)response["SourceEntity"]);
			Assert.Equal("Account name", (string)response["RuleName"]);
			var row = run.Org.Admin.Retrieve("cow_duplicatedetectionbulkoperation", (Guid)response["BulkOperationId"], new ColumnSet(true));
			// The run name is the rule name, a space, then the client date and time string.
			Assert.Equal("Account name 2026-02-03 04:05", row.GetAttributeValue<string>("cow_name"));
			Assert.Equal("account", row.GetAttributeValue<string>("cow_typename"));
			Assert.Equal(run.RuleId, row.GetAttributeValue<EntityReference>("cow_duplicatedetectionruleid").Id);
			// A new run starts at status reason 1, not at the Detected value it ends with.
			Assert.Equal(1, row.GetAttributeValue<OptionSetValue>("statuscode").Value);
			// %7b and %7d are the URL-encoded braces around the run id in the report link.
			Assert.Contains("records=%7b" + response["BulkOperationId"] + "%7d", (string)response["ReportUrl"]);
		}

		[Fact]
		public void GetAllRecordsWritesTheActiveRecordIdsIntoAWorkListNote()
		{
			using var org = TestOrg.New();
			var ids = new Dictionary<string, Guid>();
			var ruleId = Seed(org, ids);
			// Deactivating one account leaves six active, and the work list must skip the inactive
			// one.
			org.Admin.Execute(new SetStateRequest { EntityMoniker = new EntityReference("account", ids["Tailspin"]), State = new OptionSetValue(1), Status = new OptionSetValue(2) });
			var runId = CreateRun(org, ruleId);

			var notes = org.Operation("get_all_records", Json(new { EntitySchemaName = "account", BulkOperationId = runId })).Split("###");

			// All six ids fit in a single note at this size.
			var note = Assert.Single(notes);
			// The note holds ids in "N" format (no braces or hyphens), sorted, so the expectation
			// is built the same way.
			var expected = ids.Where(kv => kv.Key != "Tailspin").Select(kv => kv.Value.ToString("N")).OrderBy(i => i).ToArray();
			Assert.Equal(expected, RecordIdsOfNote(org, Guid.Parse(note)));
			var row = org.Admin.Retrieve("annotation", Guid.Parse(note), new ColumnSet("subject", "objectid"));
			Assert.Equal("Records", row.GetAttributeValue<string>("subject"));
			Assert.Equal(runId, row.GetAttributeValue<EntityReference>("objectid").Id);
		}

		[Fact]
		public void FindDupesWritesOneResultPerRecordWithItsDuplicates()
		{
			using var org = TestOrg.New();
			var ids = new Dictionary<string, Guid>();
			var ruleId = Seed(org, ids);
			var runId = CreateRun(org, ruleId);

			// All seven seeded ids go in one call.
			var response = FindDupes(org, ruleId, runId, ids.Values.Select(i => i.ToString("N")));

			// Each entry reads id@@@name@@@duplicate count@@@result id@@@status and is keyed by
			// the id in its first field.
			var entries = response.Split("###").Select(e => e.Split("@@@")).ToDictionary(p => Guid.Parse(p[0]), p => p);
			// Each of the three same-named records finds the other two, each of the two same-named
			// records finds one, and the two singles find none; the order follows the order the
			// ids were added to the dictionary.
			Assert.Equal(new[] { "2", "2", "2", "1", "1", "0", "0" }, ids.Values.Select(i => entries[i][2]));
			Assert.Equal("Northwind", entries[ids["Northwind"]][1]);
			// A record with no duplicates gets no result row, so its result id field is the empty
			// Guid.
			Assert.Equal(Guid.Empty, Guid.Parse(entries[ids["Northwind"]][3]));
			Assert.Equal("Active", entries[ids["Contoso"]][4]);

			var results = Rows(org, "cow_duplicatedetectionbulkresult");
			// One result row per record that found duplicates: 3 + 2 = 5.
			Assert.Equal(5, results.Count);
			Assert.All(results, r => Assert.Equal(runId, r.GetAttributeValue<EntityReference>("cow_duplicatedetectionbulkoperationid").Id));
			var contoso = results.Single(r => r.Id == Guid.Parse(entries[ids["Contoso"]][3]));
			var dupes = Rows(org, "cow_duplicatedetectionbulkduplicate", "cow_duplicatedetectionresultid", contoso.Id);
			// The result row for the first of the three same-named records holds one duplicate row
			// for each of the other two.
			Assert.Equal(new[] { ids["Contoso1"], ids["Contoso2"] }.OrderBy(g => g), dupes.Select(d => Guid.Parse(d.GetAttributeValue<string>("cow_id"))).OrderBy(g => g));
			Assert.All(dupes, d => Assert.Equal("Contoso", d.GetAttributeValue<string>("cow_name")));
			// Pairs are stored from each side: 3 × 2 + 2 × 1 = 8 duplicate rows.
			Assert.Equal(8, Rows(org, "cow_duplicatedetectionbulkduplicate").Count);
		}

		[Fact]
		public void MarkCompletedSettlesTheCountsAndDropsTheWorkList()
		{
			var row = run.Org.Admin.Retrieve("cow_duplicatedetectionbulkoperation", run.RunId, new ColumnSet(true));
			// Completion stores the counts seen in the find step, which are 7 scanned, 5 result
			// rows, 8 duplicate rows and none merged, and stamps when they were settled.
			Assert.Equal(Detected, row.GetAttributeValue<OptionSetValue>("statuscode").Value);
			Assert.Equal(7, row.GetAttributeValue<int?>("cow_scannedrecordcount"));
			Assert.Equal(5, row.GetAttributeValue<int?>("cow_resultrowcount"));
			Assert.Equal(8, row.GetAttributeValue<int?>("cow_duplicatepaircount"));
			Assert.Equal(0, row.GetAttributeValue<int?>("cow_mergedrowcount"));
			Assert.NotNull(row.GetAttributeValue<DateTime?>("cow_countssettledon"));
			// The work-list notes attached to the run are gone once it completes.
			Assert.Empty(Rows(run.Org, "annotation", "objectid", run.RunId));
		}

		[Fact]
		public void MarkStoppedStopsAScanningRunOnly()
		{
			using var org = TestOrg.New();
			var ruleId = Seed(org, new Dictionary<string, Guid>());
			var runId = CreateRun(org, ruleId);
			org.Operation("get_all_records", Json(new { EntitySchemaName = "account", BulkOperationId = runId }));

			// Here both operations take the bare run id string rather than JSON.
			Assert.Equal("OK", org.Operation("mark_bulk_detection_stopped", runId.ToString()));
			// Completing after a stop still answers OK but must not move the run out of Stopped.
			Assert.Equal("OK", org.Operation("mark_bulk_detection_completed", runId.ToString()));

			var row = org.Admin.Retrieve("cow_duplicatedetectionbulkoperation", runId, new ColumnSet("statuscode"));
			Assert.Equal(Stopped, row.GetAttributeValue<OptionSetValue>("statuscode").Value);
			// No work-list note remains after the stop and the completion.
			Assert.Empty(Rows(org, "annotation", "objectid", runId));
		}

		[Fact]
		public void CreateNoteThenCleanupNoteRoundTripsAnUploadBuffer()
		{
			// The body is stored exactly as given, so the round trip is checked on the raw Base64
			// text.
			var noteId = (Guid)Op(run.Org, "create_note", new { DocumentBody = "WyJhIl0=" })["NoteId"];
			Assert.Equal("WyJhIl0=", run.Org.Admin.Retrieve("annotation", noteId, new ColumnSet("documentbody")).GetAttributeValue<string>("documentbody"));

			// cleanup_note takes the bare note id and deletes that annotation.
			run.Org.Operation("cleanup_note", noteId.ToString());

			Assert.DoesNotContain(Rows(run.Org, "annotation"), n => n.Id == noteId);
		}

		[Fact]
		public void CanRunBulkAsSystemUserOnlyForDataQualityAdmins()
		{
			// With no user given the call runs as the admin, which is allowed.
			Assert.Equal("true", run.Org.Operation("can_run_bulk_as_system_user", ""));
			var plain = run.Org.NewUser("Plain User", "Data Quality App - Basic");
			// A user with only the basic app role is refused, and so is one holding only the two
			// AI Assistant roles.
			Assert.Equal("false", run.Org.Operation("can_run_bulk_as_system_user", "", plain));
			var assistant = run.Org.NewUser("Assistant", "Data Quality App - AI Assistant Read", "Data Quality App - AI Assistant Create");
			Assert.Equal("false", run.Org.Operation("can_run_bulk_as_system_user", "", assistant));
		}

		// ------------------------------------------------------------------ reviewing the results

		[Fact]
		public void ResultSummaryFoldsTheRunIntoItsDuplicateSets()
		{
			// The review operations take lower-camel-case JSON keys, unlike the run operations
			// above.
			var summary = Op(run.Org, "duplicate_result_summary", new { bulkOperationId = run.RunId });
			Assert.Equal("detected", (string)summary["status"]);
			Assert.Equal("Account name", (string)summary["ruleName"]);
			var counts = summary["counts"];
			Assert.Equal("folded", (string)counts["source"]);
			// Five result rows fold into two sets because every record of a group has its own
			// result row; the counts are 5 records, 5 rows, 8 pairs and 7 scanned, and both sets
			// are still open.
			Assert.Equal((2, 5, 5, 8, 7, 2), ((int)counts["sets"], (int)counts["records"], (int)counts["resultRows"], (int)counts["duplicatePairs"], (int)counts["scannedRecords"], (int)counts["open"]));
		}

		[Fact]
		public void ResultSetsListsEachGroupOnceWithItsMembers()
		{
			var sets = Op(run.Org, "duplicate_result_sets", new { bulkOperationId = run.RunId, filter = "all" });
			Assert.Equal(2, (int)sets["total"]);
			var byName = sets["sets"].ToDictionary(s => (string)s["name"]);
			Assert.Equal(new[] { "Contoso", "Fabrikam" }, byName.Keys.OrderBy(n => n));
			// Members leave out the set's anchor: the three-record group lists two, the two-record
			// group one.
			Assert.Equal(2, byName["Contoso"]["members"].Count());
			Assert.Single(byName["Fabrikam"]["members"]);
			Assert.All(byName.Values, s => Assert.Equal("open", (string)s["outcome"]));

			// The search "fabri" matches only part of the name and differs from it in case.
			var searched = Op(run.Org, "duplicate_result_sets", new { bulkOperationId = run.RunId, filter = "all", search = "fabri" });
			Assert.Equal("Fabrikam", (string)Assert.Single(searched["sets"])["name"]);
		}

		[Fact]
		public void SetDetailsShowsTheAnchorAndItsDuplicatesLive()
		{
			// Asks for the result anchored on the first of the two same-named records.
			var details = Op(run.Org, "duplicate_set_details", new { resultId = ResultOf(run.Org, run.Ids["Fabrikam"]) });
			Assert.Equal("Account name", (string)details["ruleName"]);
			var records = details["records"].ToArray();
			// The anchor comes first, then its one duplicate.
			Assert.Equal(new[] { run.Ids["Fabrikam"], run.Ids["Fabrikam1"] }, records.Select(r => (Guid)r["id"]));
			Assert.True((bool)records[0]["isAnchor"]);
			Assert.All(records, r => Assert.Equal("Fabrikam", (string)r["name"]));
			// The duplicate's match score is 45 even though the rule's field was created without a
			// weight.
			Assert.Equal(45, (int)records[1]["matchScore"]);
		}

		[Fact]
		public void MatchAlternativesDescribesEachMatchGroup()
		{
			// The two-group rule yields one described alternative per match group, in group order.
			var response = Op(run.Org, "duplicate_match_alternatives", new { ruleId = run.TwoGroupRuleId });
			Assert.Equal(new[] { 1, 2 }, response["alternatives"].Select(a => (int)a["group"]));
			Assert.All(response["alternatives"], a => Assert.False(string.IsNullOrEmpty((string)a["description"])));
			// Asked by run instead, whose rule puts its only field in group 0, the list is empty.
			Assert.Empty(Op(run.Org, "duplicate_match_alternatives", new { bulkOperationId = run.RunId })["alternatives"]);
		}

		[Fact]
		public void MergeTableDataListsTheRecordsOldestFirstWithLabels()
		{
			// The ids are passed newest first.
			var ids = new[] { run.Ids["Contoso2"], run.Ids["Contoso"] };
			var table = Op(run.Org, "get_merge_table_data", new { EntitySchemaName = "account", RuleId = run.RuleId, Ids = ids, Lcid = 1033 });
			var records = table["Records"].ToArray();
			// They come back oldest first, in creation order.
			Assert.Equal(new[] { run.Ids["Contoso"], run.Ids["Contoso2"] }, records.Select(r => (Guid)r["Id"]));
			var fields = records[0]["Fields"].ToDictionary(f => (string)f["SchemaName"], f => (string)f["FormattedValue"]);
			Assert.Equal("Contoso", fields["name"]);
			// Lcid 1033 picks the label language for formatted values such as the status.
			Assert.Equal("Active", fields["statuscode"]);
			// The reply also lists the table's inactive statuses, here including state 1.
			Assert.Contains(table["InactiveStatuses"]["Statuses"], s => (int)s["StateCode"] == 1);
		}

		[Fact]
		public void MarkResultMergedFlagsTheResultAndItsDuplicatesAndRecountSeesIt()
		{
			using var org = TestOrg.New();
			var ids = new Dictionary<string, Guid>();
			// A private run, so flagging a merge leaves the fixture's counts alone.
			var runId = Detect(org, Seed(org, ids));
			var resultId = ResultOf(org, ids["Contoso"]);

			// mark_result_merged takes the bare result id.
			org.Operation("mark_result_merged", resultId.ToString());

			Assert.True(org.Admin.Retrieve("cow_duplicatedetectionbulkresult", resultId, new ColumnSet("cow_merged")).GetAttributeValue<bool>("cow_merged"));
			Assert.All(Rows(org, "cow_duplicatedetectionbulkduplicate", "cow_duplicatedetectionresultid", resultId), d => Assert.True(d.GetAttributeValue<bool>("cow_merged")));

			// The recount has to be called through an operation row; see OpRecord.
			var recount = OpRecord(org, "duplicate_result_recount", new { bulkOperationId = runId });
			Assert.True((bool)recount["done"]);
			// Five rows are checked, one is merged and none failed, and the merged count is then
			// written back onto the run.
			Assert.Equal((5, 1, 0), ((int)recount["rows"], (int)recount["merged"], (int)recount["failed"]));
			var row = org.Admin.Retrieve("cow_duplicatedetectionbulkoperation", runId, new ColumnSet("cow_mergedrowcount", "cow_resultrowcount"));
			Assert.Equal(1, row.GetAttributeValue<int?>("cow_mergedrowcount"));
			// The merged filter now shows only the set whose result was flagged.
			var sets = Op(org, "duplicate_result_sets", new { bulkOperationId = runId, filter = "merged" });
			Assert.Equal("Contoso", (string)Assert.Single(sets["sets"])["name"]);
		}

		[Fact]
		public void RunListShowsTheRunWithItsCounts()
		{
			var list = Op(run.Org, "duplicate_run_list", new { filter = "all" });
			// The list covers every run, so the fixture's run is picked out by id; its duplicates
			// figure is the 8 pair rows.
			var listed = list["runs"].Single(r => (Guid)r["id"] == run.RunId);
			Assert.Equal("detected", (string)listed["status"]);
			Assert.Equal((7, 8, 0), ((int)listed["scanned"], (int)listed["duplicates"], (int)listed["merged"]));
			Assert.Contains("account", list["tables"].Select(t => (string)t));
		}

		[Fact]
		public void RunTidyDeletesTheWorkListNotesOfARun()
		{
			using var org = TestOrg.New();
			var ruleId = Seed(org, new Dictionary<string, Guid>());
			var runId = CreateRun(org, ruleId);
			org.Operation("get_all_records", Json(new { EntitySchemaName = "account", BulkOperationId = runId }));
			// A note with another subject on the same run, which tidy must keep.
			var other = org.Admin.Create(new Entity("annotation") { ["subject"] = "Other", ["objectid"] = new EntityReference("cow_duplicatedetectionbulkoperation", runId) });

			// With scan set, tidy only counts: it finds one work-list note, and both notes are
			// still there afterwards.
			var scan = OpRecord(org, "duplicate_run_tidy", new { bulkOperationId = runId, scan = true });
			Assert.Equal(1, (int)scan["notes"]);
			Assert.Equal(2, Rows(org, "annotation", "objectid", runId).Count);

			// Without scan it deletes the work-list note and leaves the other one.
			OpRecord(org, "duplicate_run_tidy", new { bulkOperationId = runId });
			Assert.Equal(other, Assert.Single(Rows(org, "annotation", "objectid", runId)).Id);
		}

		// ------------------------------------------------------------------ rule health, outcomes, estimate

		[Fact]
		public void RuleHealthFlagsARuleWithoutFields()
		{
			using var org = TestOrg.New();
			var good = Rule(org, "Good", ("name", 0, null));
			// No field tuples, so this rule has no field rows.
			var empty = Rule(org, "Empty");
			var health = Op(org, "duplicate_rule_health", new { });
			// A fresh organization holds just these two rules, so two are checked.
			Assert.Equal(2, (int)health["checked"]);
			Assert.Contains(health["issues"], i => (Guid)i["ruleId"] == empty && (string)i["problem"] == "No fields");
			Assert.DoesNotContain(health["issues"], i => (Guid)i["ruleId"] == good);
		}

		[Fact]
		public void RuleOutcomesCountSurfacedMergedAndDismissedPairs()
		{
			using var org = TestOrg.New();
			var ids = new Dictionary<string, Guid>();
			var ruleId = Seed(org, ids);
			Detect(org, ruleId);
			// Merging the result of the two-record group flags its single duplicate row.
			org.Operation("mark_result_merged", ResultOf(org, ids["Fabrikam"]).ToString());
			// Dismisses one pair of the three-record group for this rule.
			org.Operation("notduplicate_add", Json(new { entityA = "account", recordA = ids["Contoso"], nameA = "Contoso", entityB = "account", recordB = ids["Contoso1"], nameB = "Contoso", ruleId, ruleName = "Account name" }));

			var rule = Op(org, "duplicate_rule_outcomes", new { })["rules"].Single(r => (Guid)r["ruleId"] == ruleId);

			// 8 pairs surfaced by the run, 1 flagged merged and 1 dismissed.
			Assert.Equal((8, 1, 1), ((int)rule["surfaced"], (int)rule["merged"], (int)rule["dismissed"]));
		}

		[Fact]
		public void RuleEstimateSamplesTheTableAndCountsRecordsWithDuplicates()
		{
			var estimate = Op(run.Org, "duplicate_rule_estimate", new { ruleId = run.RuleId });
			// The table has 7 accounts, all of them sampled, and 5 of them share a name with
			// another.
			Assert.Equal((7, 7, 5), ((int)estimate["total"], (int)estimate["sampled"], (int)estimate["withDuplicates"]));
			var field = Assert.Single(estimate["fields"]);
			// The name field saw 7 values, 4 of them distinct.
			Assert.Equal((7, 4), ((int)field["valuesSeen"], (int)field["distinctValues"]));
		}

		// ------------------------------------------------------------------ branches the answers rest on

		[Fact]
		public void GetResultDupesOrdersTheDuplicatesAsAsked()
		{
			using var org = TestOrg.New();
			// The anchor is created first, then three accounts with the same name.
			var anchor = org.Admin.Create(new Entity("account") { ["name"] = "Litware" });
			var dupes = new List<Guid>();
			// Extra columns are set to "x": the first duplicate gets one, the second none and the
			// third three, so counting filled fields with the name gives 2, 1 and 4.
			foreach (var extra in new[] { new[] { "fax" }, new string[0], new[] { "fax", "telephone1", "websiteurl" } })
			{
				var account = new Entity("account") { ["name"] = "Litware" };
				foreach (var column in extra) account[column] = "x";
				dupes.Add(org.Admin.Create(account));
			}
			Detect(org, Rule(org, "Account name", ("name", 0, null)));
			var resultId = ResultOf(org, anchor);
			// Day offsets from a fixed start for each duplicate. They give the rows distinct,
			// known times that do not depend on how fast the accounts were created.
			var createdOn = new[] { 0, 2, 1 };
			// A duplicate row's cow_id is the account id, which finds the offset that belongs to
			// that row.
			foreach (var row in Rows(org, "cow_duplicatedetectionbulkduplicate", "cow_duplicatedetectionresultid", resultId))
				org.Admin.Update(new Entity(row.LogicalName, row.Id) { ["cow_createdon"] = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(createdOn[dupes.IndexOf(Guid.Parse(row.GetAttributeValue<string>("cow_id")))]) });

			// Expected orders are indices into dupes. For example, time_asc sorts offsets 0, 2, 1
			// into indices 0, 2, 1, and count_desc sorts filled fields 2, 1, 4 into indices 2, 0,
			// 1.
			foreach (var (order, orderType, expected) in new[] { ("time_asc", "createdon", new[] { 0, 2, 1 }), ("time_desc", "createdon", new[] { 1, 2, 0 }),
				("count_desc", "filledfields", new[] { 2, 0, 1 }), ("count_asc", "filledfields", new[] { 1, 0, 2 }) })
			{
				// The reply is the anchor id, ###, then the duplicate ids joined by @@@.
				var parts = org.Operation("get_result_dupes", Json(new { ResultId = resultId, Order = order, OrderType = orderType })).Split("###");
				Assert.Equal(anchor, Guid.Parse(parts[0]));
				Assert.True(expected.Select(i => dupes[i]).SequenceEqual(parts[1].Split("@@@").Select(Guid.Parse)), order + " " + orderType);
			}
		}

		[Fact]
		public void ScoresAddEveryAlternativeAPairSatisfies()
		{
			using var org = TestOrg.New();
			var ids = new Dictionary<string, Guid>
			{
				["A"] = org.Admin.Create(new Entity("account") { ["name"] = "Adatum", ["telephone1"] = "111" }),
				["A2"] = org.Admin.Create(new Entity("account") { ["name"] = "Adatum", ["telephone1"] = "111" }),
				["A3"] = org.Admin.Create(new Entity("account") { ["name"] = "Adatum", ["telephone1"] = "222" }),
				["B"] = org.Admin.Create(new Entity("account") { ["name"] = "Blue Yonder", ["telephone1"] = "111" }),
			};
			// Name is alternative 1 with weight 45, and phone is alternative 2 with weight 30.
			var ruleId = Rule(org, "Name or phone", ("name", 1, 45), ("telephone1", 2, 30));
			var runId = CreateRun(org, ruleId);
			// Only the first record is scanned, giving one result row and three duplicate rows.
			FindDupes(org, ruleId, runId, new[] { ids["A"].ToString("N") });

			var scores = Rows(org, "cow_duplicatedetectionbulkduplicate").ToDictionary(d => Guid.Parse(d.GetAttributeValue<string>("cow_id")), d => d.GetAttributeValue<int?>("cow_matchscore"));
			Assert.Equal(75, scores[ids["A2"]]);   // found by name, and the phone alternative agrees too: 45 + 30
			Assert.Equal(45, scores[ids["A3"]]);   // name alone
			Assert.Equal(30, scores[ids["B"]]);    // phone alone
			// The result keeps the highest score among its duplicates.
			Assert.Equal(75, Rows(org, "cow_duplicatedetectionbulkresult").Single().GetAttributeValue<int?>("cow_maxmatchscore"));
		}

		[Fact]
		public void APairMarkedNotDuplicateIsLeftOutOfTheRun()
		{
			using var org = TestOrg.New();
			var ids = new Dictionary<string, Guid>();
			var ruleId = Seed(org, ids);
			// The pair is stored in reverse order but still suppresses the match.
			org.Operation("notduplicate_add", Json(new { entityA = "account", recordA = ids["Fabrikam1"], nameA = "Fabrikam", entityB = "account", recordB = ids["Fabrikam"], nameB = "Fabrikam", ruleId, ruleName = "Account name" }));
			var runId = CreateRun(org, ruleId);

			// Sends the first of the dismissed pair and the first of the three-record group.
			var response = FindDupes(org, ruleId, runId, new[] { ids["Fabrikam"], ids["Contoso"] }.Select(i => i.ToString("N")));

			// Entries follow the order of the ids sent: the dismissed record is left with 0
			// duplicates, while the other still finds 2.
			Assert.Equal(new[] { "0", "2" }, response.Split("###").Select(e => e.Split("@@@")[2]));
			// A record with no remaining duplicates gets no result row.
			Assert.Single(Rows(org, "cow_duplicatedetectionbulkresult"));
		}

		[Fact]
		public void ATrialShowsAtMostTenDuplicatesOfARecord()
		{
			using var org = TestOrg.New();
			// Twelve accounts with one name; only the first is scanned.
			var accounts = Enumerable.Range(0, 12).Select(_ => org.Admin.Create(new Entity("account") { ["name"] = "Wingtip" })).ToArray();
			var ruleId = Rule(org, "Account name", ("name", 0, null));
			var runId = CreateRun(org, ruleId);
			FindDupes(org, ruleId, runId, new[] { accounts[0].ToString("N") });
			var resultId = ResultOf(org, accounts[0]);
			// All eleven matches are stored.
			Assert.Equal(11, Rows(org, "cow_duplicatedetectionbulkduplicate").Count);

			var parts = org.Operation("get_result_dupes", Json(new { ResultId = resultId, Order = "time_asc", OrderType = "createdon" })).Split("###");
			// get_result_dupes returns only ten of them.
			Assert.Equal(10, parts[1].Split("@@@").Length);
			var details = Op(org, "duplicate_set_details", new { resultId });
			// Set details give 11 records (the anchor plus ten duplicates) and a non-empty notes
			// list.
			Assert.Equal(11, details["records"].Count());
			Assert.NotEmpty(details["notes"]);
			var sets = Op(org, "duplicate_result_sets", new { bulkOperationId = runId });
			// The set lists ten members, while its record count still covers all twelve accounts.
			Assert.Equal((10, 12), (Assert.Single(sets["sets"])["members"].Count(), (int)sets["counts"]["records"]));
		}
	}
}
