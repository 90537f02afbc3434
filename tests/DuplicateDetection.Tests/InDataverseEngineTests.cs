/*
 * Runs duplicate-detection jobs through the two engines that work inside Dataverse and checks what
 * each engine leaves behind. Each test builds a fresh organisation with TestOrg.New, choosing the
 * engine by name, and creates rows through org.Admin. It queues a cow_backgroundoperation job with
 * Queue, then reads the job's status code and cow_log back through Job and Status. Queue waits for
 * asynchronous steps, so a job that starts when it is created has finished by the time Queue
 * returns. A job held back by a schedule or a lease only moves when a test first puts that time in
 * the past with FallDue and then calls RunTimer and WaitForAsync. The heartbeat tests switch off
 * the merge-marker cleanup step before any merge runs.
 */
using System;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DuplicateDetection.Tests
{
	/// <summary>The two engines that run jobs inside Dataverse: kickoff steps with their drivers, and the heartbeat batches.</summary>
	public class InDataverseEngineTests
	{
		/// <summary>
		/// Option values of cow_type that choose what a queued job does; every job in these tests
		/// is created with one of the named values.
		/// </summary>
		private const int Detection = 181470000, Merge = 181470001, MatchKeyFill = 181470002, DqFirst = 181470003, DqScore = 181470004, Undo = 181470007, MoveRest = 181470008;
		/// <summary>
		/// Values of a job's statuscode compared through Status: Waiting for a job not yet started
		/// or not yet due, InProgress while a batch holds it, and Completed and Failed as end
		/// states.
		/// </summary>
		private const int Waiting = 1, InProgress = 181470001, Completed = 2, Failed = 181470000;
		/// <summary>
		/// Contact column that the data-quality assertions read as the record's score; it is
		/// written and read by this exact logical name.
		/// </summary>
		private const string ScoreColumn = "dd_data_quality_score_d5801f4a898b4ad180c6683d46b41d27";

		/// <summary>Accounts Contoso x3, Fabrikam x2, Northwind and a name rule whose detection queues an automatic merge
		/// (the merge keeps history and adds no merge markers).</summary>
		private static Guid AccountsAndRule(TestOrg org)
		{
			// Three name groups of three, two and one, so the name rule finds two groups to merge
			// and one account that stays alone.
			foreach (var name in new[] { "Contoso", "Contoso", "Contoso", "Fabrikam", "Fabrikam", "Northwind" })
				org.Admin.Create(new Entity("account") { ["name"] = name });
			// System view that the rule refers to by name through cow_resultview; its fetch
			// returns every account with its name.
			org.Admin.Create(new Entity("savedquery")
			{
				["name"] = "Engine accounts", ["returnedtypecode"] = "account", ["querytype"] = 0,
				["fetchxml"] = "<fetch><entity name=\"account\"><attribute name=\"name\"/></entity></fetch>",
				["layoutxml"] = "<grid name=\"resultset\" object=\"1\"><row name=\"result\" id=\"accountid\"><cell name=\"name\"/></row></grid>",
			});
			// Source and target are both account, so accounts are matched against each other; the
			// returned id ties the field row and the detection jobs to this rule.
			var ruleId = org.Admin.Create(new Entity("cow_duplicatedetectionrule")
			{
				["cow_name"] = "Account name", ["cow_sourceentity"] = "account", ["cow_targetentity"] = "account", ["cow_resultview"] = "Engine accounts",
				["cow_trigger"] = new OptionSetValue(100000000), ["cow_allowsaveduplicate"] = true,
			});
			// A new rule starts without automatic merging; it is switched on afterwards.
			org.Admin.Update(new Entity("cow_duplicatedetectionrule", ruleId)
			{
				["cow_automergebackgroundsettings"] = "{\"BulkOperationId\": \"\", \"Order\": \"time_asc\", \"OrderType\": \"createdon\", \"Fields\": [\"name\"], "
					+ "\"InactiveState\": 1, \"InactiveStatus\": 2, \"KeepHistory\": true, \"BypassExecutionSettings\": {\"BypassSync\": true}}",
			});
			// As the rule's only field, the name alone decides which accounts count as duplicates.
			org.Admin.Create(new Entity("cow_duplicatedetectionfield")
			{
				["cow_name"] = "name", ["cow_sourcefield"] = "name", ["cow_targetfield"] = "name", ["cow_fieldtype"] = new OptionSetValue(100000000),
				["cow_textcomparison"] = new OptionSetValue(100000000), ["cow_matchgroup"] = 0,
				["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", ruleId),
			});
			return ruleId;
		}

		/// <summary>
		/// Creates a job row and returns only after the asynchronous steps have run, so a caller
		/// can read the job's resulting state straight away; parameters is stored as given, null
		/// included.
		/// </summary>
		private static Guid Queue(TestOrg org, string name, int type, string lookup = null, EntityReference target = null, string parameters = null)
		{
			var job = new Entity("cow_backgroundoperation") { ["cow_name"] = name, ["cow_type"] = new OptionSetValue(type), ["cow_parameters"] = parameters };
			// Undo and move-the-rest jobs are queued without a lookup and carry their scope in
			// parameters; the ruleless detection test depends on the column staying unset.
			if (lookup != null) job[lookup] = target;
			var id = org.Admin.Create(job);
			org.WaitForAsync();   // the engine's steps run asynchronously
			return id;
		}

		/// <summary>
		/// Reads every column, so a test can check status, log, continuation token and lease on a
		/// single row.
		/// </summary>
		private static Entity Job(TestOrg org, Guid id) => org.Admin.Retrieve("cow_backgroundoperation", id, new ColumnSet(true));

		private static int Status(Entity row) => row.GetAttributeValue<OptionSetValue>("statuscode").Value;

		/// <summary>
		/// Returns every row of the table when column is null, otherwise only rows whose column
		/// equals value; callers apply Single() or Length to the result, so the filter has to be
		/// that narrow.
		/// </summary>
		private static Entity[] Rows(TestOrg org, string table, string column = null, object value = null)
		{
			var query = new QueryExpression(table) { ColumnSet = new ColumnSet(true) };
			if (column != null) query.Criteria.AddCondition(column, ConditionOperator.Equal, value);
			return org.Admin.RetrieveMultiple(query).Entities.ToArray();
		}

		/// <summary>Time passes for a scheduled job: its start moves into the past without any step seeing the change.</summary>
		private static void FallDue(TestOrg org, Guid jobId, string column = "cow_scheduledon") =>
			org.Admin.Execute(new UpdateRequest { Target = new Entity("cow_backgroundoperation", jobId) { [column] = DateTime.UtcNow.AddMinutes(-1) }, ["BypassCustomPluginExecution"] = true });

		/// <summary>Runs a detection job of the rule, then the automatic merge it queues once the timer finds it due; returns the run.</summary>
		private static Guid DetectAndAutoMerge(TestOrg org, Guid ruleId, string expectedDetectionLog)
		{
			// Because Queue waits, the detection has already run by the next line.
			var detection = Queue(org, "Detect accounts", Detection, "cow_duplicatedetectionruleid", new EntityReference("cow_duplicatedetectionrule", ruleId));

			var detected = Job(org, detection);
			Assert.Equal(Completed, Status(detected));
			Assert.StartsWith(expectedDetectionLog, detected.GetAttributeValue<string>("cow_log"));
			// 6 is the number of accounts; 8 matches counting, for each account, every other
			// account with the same name: 3×2 for the group of three plus 2×1 for the pair.
			Assert.Contains(" Processed 6 record(s), found 8 duplicate(s).", detected.GetAttributeValue<string>("cow_log"));
			// Exactly one run row must exist, and its scanned count equals the six accounts.
			var run = Rows(org, "cow_duplicatedetectionbulkoperation").Single();
			Assert.Equal(181470000, Status(run));
			Assert.Equal(6, run.GetAttributeValue<int?>("cow_scannedrecordcount"));
			// The detection queues exactly one Merge job, which starts Waiting and names the run
			// by id in its parameters, tying the merge to this detection's results.
			var merge = Rows(org, "cow_backgroundoperation", "cow_type", Merge).Single();
			Assert.Equal(Waiting, Status(merge));
			Assert.Contains(run.Id.ToString(), merge.GetAttributeValue<string>("cow_parameters"));

			// This first timer pass comes before the merge is due, which shows the timer follows
			// the schedule rather than running every waiting job.
			org.Org.Pipeline.RunTimer();
			org.WaitForAsync();
			Assert.Equal(Waiting, Status(Job(org, merge.Id)));   // scheduled a minute after the detection

			// Moving cow_scheduledon a minute into the past makes the merge due at once; the
			// second timer pass then runs it.
			FallDue(org, merge.Id);
			org.Org.Pipeline.RunTimer();
			org.WaitForAsync();

			var merged = Job(org, merge.Id);
			Assert.Equal(Completed, Status(merged));
			Assert.StartsWith("Bulk merge finished", merged.GetAttributeValue<string>("cow_log"));
			// Only one active account per name is left, which gives the three names in sorted
			// order; the run id is returned so that an undo can target these merges.
			Assert.Equal(new[] { "Contoso", "Fabrikam", "Northwind" }, Rows(org, "account", "statecode", 0).Select(a => a.GetAttributeValue<string>("name")).OrderBy(n => n));
			return run.Id;
		}

		/// <summary>
		/// The organisation created for the service engine reports the kind external, while the two
		/// in-Dataverse engines report their own names.
		/// </summary>
		[Theory]
		[InlineData("kickoff", "kickoff")]
		[InlineData("heartbeat", "heartbeat")]
		[InlineData("service", "external")]
		public void JobsScreenNamesTheEngineTheOrganisationWasCreatedWith(string engine, string kind)
		{
			using var org = TestOrg.New(engine);
			var list = JObject.Parse(org.Operation("job_list", "{}"));
			Assert.Null((string)list["error"]);
			Assert.Equal(kind, (string)list["engine"]["kind"]);
		}

		[Fact]
		public void KickoffEngineRunsADetectionAndTheTimerStartsItsAutomaticMerge()
		{
			using var org = TestOrg.New("kickoff");
			var ruleId = AccountsAndRule(org);

			// The kickoff engine marks its detection log as in-CRM.
			DetectAndAutoMerge(org, ruleId, "Bulk detection finished (in-CRM)");

			var jobs = Rows(org, "cow_backgroundoperation");
			// Both jobs this engine ran, the detection and the merge, carry a continuation token
			// starting with in-crm-, and neither has a lease expiry.
			Assert.All(jobs, j => Assert.StartsWith("in-crm-", j.GetAttributeValue<string>("cow_continuetoken")));
			Assert.All(jobs, j => Assert.Null(j.GetAttributeValue<DateTime?>("cow_leaseexpiry")));

			// A detection job that names no rule is not started.
			var ruleless = Job(org, Queue(org, "No rule", Detection));
			// Apart from the unchanged Waiting status, the missing continuation token shows that
			// the engine never picked the job up.
			Assert.Equal(Waiting, Status(ruleless));
			Assert.Null(ruleless.GetAttributeValue<string>("cow_continuetoken"));
		}

		[Fact]
		public void KickoffEngineFillsMatchKeysAndRunsBothDataQualityJobs()
		{
			using var org = TestOrg.New("kickoff");
			LicenceTests.CreateRule(org, "Starts the trial");
			// One contact has only a last name and the other also has an email, so the email rule
			// gives the two of them different results.
			var smith = org.Admin.Create(new Entity("contact") { ["lastname"] = "Smith" });
			var jones = org.Admin.Create(new Entity("contact") { ["lastname"] = "Jones", ["emailaddress1"] = "jones@example.com" });
			// The key type and language values are the ones MatchKeyJobsTests names SoundsLike and
			// English; the key is written to new_lastnamekey on contact.
			var key = org.Admin.Create(new Entity("cow_phoneticmatchfield")
			{
				["cow_name"] = "new_lastnamekey", ["cow_entityschemaname"] = "contact", ["cow_entitydisplayname"] = "Contact", ["cow_fieldschemaname"] = "lastname",
				["cow_fielddisplayname"] = "Last Name", ["cow_phoneticfieldschemaname"] = "new_lastnamekey", ["cow_phoneticfielddisplayname"] = "Last name key",
				["cow_language"] = new OptionSetValue(181470000), ["cow_keytype"] = new OptionSetValue(181470000),
			});
			// Column the rule writes each contact's result to; the assertions read it back under
			// this name.
			const string result = "dd_0123456789abcdef0123456789abcdef_email";
			var rule = org.Admin.Create(new Entity("cow_dataqualityrule")
			{
				["cow_name"] = "Email required", ["cow_entityschemaname"] = "contact", ["cow_entitydisplayname"] = "Contact", ["cow_fieldschemaname"] = "emailaddress1",
				["cow_fielddisplayname"] = "Email", ["cow_ruletype"] = new OptionSetValue(181470006), ["cow_severity"] = new OptionSetValue(181470001),
				["cow_ruleresultfieldschemaname"] = result, ["cow_ruleresultfielddisplayname"] = "Email check",
			});

			// The fill job and the first calculation are both finished before any assertion,
			// because Queue waits.
			var fill = Queue(org, "Fill last name keys", MatchKeyFill, "cow_ddphoneticmatchid", new EntityReference("cow_phoneticmatchfield", key));
			var first = Queue(org, "Check emails", DqFirst, "cow_dataqualityruleid", new EntityReference("cow_dataqualityrule", rule));

			// Both contacts received a key, so the log counts 2 updated; Trim removes whitespace
			// around the log text before the comparison.
			Assert.Equal("Phonetic fill finished (in-CRM). Updated 2 record(s).", Job(org, fill).GetAttributeValue<string>("cow_log").Trim());
			Assert.Equal("SMT", org.Admin.Retrieve("contact", smith, new ColumnSet("new_lastnamekey")).GetAttributeValue<string>("new_lastnamekey"));
			// The key row records its progress as updated over total, 2 of 2 here.
			Assert.Equal("Updated 2 / 2", org.Admin.Retrieve("cow_phoneticmatchfield", key, new ColumnSet("cow_bulkupdateprogress")).GetAttributeValue<string>("cow_bulkupdateprogress"));
			// A first calculation clears nothing and writes a result for both contacts.
			Assert.Equal("Data quality job finished (in-CRM). Cleared 0, updated 2.", Job(org, first).GetAttributeValue<string>("cow_log").Trim());
			var checkedJones = org.Admin.Retrieve("contact", jones, new ColumnSet(result, ScoreColumn));
			// The contact with an email gets a different stored result from the one without, and
			// scores 100.
			Assert.Equal(181470000, checkedJones.GetAttributeValue<OptionSetValue>(result).Value);
			Assert.Equal(100, checkedJones.GetAttributeValue<int?>(ScoreColumn));
			Assert.Equal(181470002, org.Admin.Retrieve("contact", smith, new ColumnSet(result)).GetAttributeValue<OptionSetValue>(result).Value);

			// A score that went wrong is cleared and worked out again from the stored results.
			org.Admin.Update(new Entity("contact", jones) { [ScoreColumn] = 40 });
			// Queued after the score was overwritten with 40, while the stored result was left as
			// it was.
			var score = Queue(org, "Recalculate scores", DqScore, "cow_dataqualityruleid", new EntityReference("cow_dataqualityrule", rule));

			// Recalculation clears both scores and writes both again, so the overwritten 40
			// returns to 100 from the unchanged stored result.
			Assert.Equal("Data quality job finished (in-CRM). Cleared 2, updated 2.", Job(org, score).GetAttributeValue<string>("cow_log").Trim());
			Assert.Equal(100, org.Admin.Retrieve("contact", jones, new ColumnSet(ScoreColumn)).GetAttributeValue<int?>(ScoreColumn));

			// Asked to recalculate all, a first calculation also rewrites a stored result that went wrong.
			org.Admin.Update(new Entity("contact", jones) { [result] = new OptionSetValue(181470002) });
			// The only difference from the first DqFirst job is the parameters string; the result
			// had just been set to the value held by the contact without an email.
			var all = Queue(org, "Check all emails", DqFirst, "cow_dataqualityruleid", new EntityReference("cow_dataqualityrule", rule), "{\"recalculate\":true}");
			Assert.Equal(181470000, org.Admin.Retrieve("contact", jones, new ColumnSet(result)).GetAttributeValue<OptionSetValue>(result).Value);
			// All four jobs must end Completed, including the recalculating job whose effect was
			// checked on the line before.
			Assert.All(new[] { fill, first, score, all }, id => Assert.Equal(Completed, Status(Job(org, id))));

			// A batch of names that get no key does not end a fill before the names after it.
			for (var i = 0; i < 100; i++) org.Admin.Create(new Entity("contact", new Guid(i + 1, 0, 0, new byte[8])) { ["lastname"] = i.ToString() });
			var brown = org.Admin.Create(new Entity("contact") { ["lastname"] = "Brown" });
			// The row is keyed when it is created; clearing both key columns afterwards leaves it
			// outstanding alongside the hundred rows that have no key.
			org.Admin.Update(new Entity("contact", brown) { ["new_lastnamekey"] = null, ["new_lastnamekey_alt"] = null });
			Queue(org, "Fill last name keys again", MatchKeyFill, "cow_ddphoneticmatchid", new EntityReference("cow_phoneticmatchfield", key));
			// The key being present shows that the fill went on past the rows that stayed without
			// a key.
			Assert.Equal("BRN", org.Admin.Retrieve("contact", brown, new ColumnSet("new_lastnamekey")).GetAttributeValue<string>("new_lastnamekey"));
		}

		[Fact]
		public void HeartbeatEngineRunsADetectionItsAutomaticMergeAndAnUndo()
		{
			using var org = TestOrg.New("heartbeat");
			var ruleId = AccountsAndRule(org);
			// This has to happen before the detection queues its merge, because the merges are
			// what add the marker rows.
			DisableMergeMarkerCleanup(org);

			// The heartbeat engine marks its detection log as background, streamed.
			var runId = DetectAndAutoMerge(org, ruleId, "Bulk detection finished (background, streamed).");
			// Three merge histories with this status: two for the group of three accounts and one
			// for the pair.
			Assert.Equal(3, Rows(org, "cow_mergehistory", "cow_status", 181470001).Length);

			// The undo is scoped by the run id in its parameters, so only this detection's merges
			// are in scope.
			var undo = Queue(org, "Undo the run's merges", Undo, parameters: "{\"bulkOperationId\":\"" + runId + "\"}");

			var undone = Job(org, undo);
			Assert.Equal(Completed, Status(undone));
			// All three merges are undone in full, none partly and none failed.
			Assert.StartsWith("Undo merges finished: 3 undone, 0 partly undone, 0 failed", undone.GetAttributeValue<string>("cow_log"));
			// Undoing makes all six accounts active again.
			Assert.Equal(6, Rows(org, "account", "statecode", 0).Length);
			Assert.All(Rows(org, "backgroundoperation"), b => Assert.Equal(30, b.GetAttributeValue<OptionSetValue>("backgroundoperationstatuscode").Value));

			// An undo that does not say which merges fails instead of undoing every merge there is.
			var unbounded = Job(org, Queue(org, "Undo everything", Undo, parameters: "{}"));
			// Empty parameters name no run, so the job has nothing to scope itself by; the first
			// sentence of the log gives that reason.
			Assert.Equal(Failed, Status(unbounded));
			Assert.StartsWith("Undo merges: the job does not say which merges to undo.", unbounded.GetAttributeValue<string>("cow_log"));
		}

		[Fact]
		public void HeartbeatEngineMovesTheRestOfAMerge()
		{
			using var org = TestOrg.New("heartbeat");
			DisableMergeMarkerCleanup(org);
			// Kept and merged-away accounts that the history row describes; no merge is run, and
			// the history is written directly below.
			var kept = org.Admin.Create(new Entity("account") { ["name"] = "Keep Ltd" });
			var gone = org.Admin.Create(new Entity("account") { ["name"] = "Keep Limited" });
			// Two contacts still point at the merged-away account through parentcustomerid, and
			// these are what the job has to move.
			var contacts = new[] { "Ann", "Bob" }.Select(n => org.Admin.Create(new Entity("contact") { ["lastname"] = n, ["parentcustomerid"] = new EntityReference("account", gone) })).ToArray();
			// Source and target ids are stored as strings, and cow_remaining lists the contact
			// lookup parentcustomerid as still to be moved.
			var history = org.Admin.Create(new Entity("cow_mergehistory")
			{
				["cow_name"] = "Account: Keep Limited → Keep Ltd", ["cow_table"] = "account", ["cow_targetid"] = kept.ToString(), ["cow_sourceid"] = gone.ToString(),
				["cow_status"] = new OptionSetValue(181470001), ["cow_undoable"] = true, ["cow_remaining"] = "{\"o\":[{\"e\":\"contact\",\"a\":\"parentcustomerid\"}]}",
			});

			// The job finds its history through historyId in its parameters.
			var rest = Queue(org, "Move the rest", MoveRest, parameters: "{\"historyId\":\"" + history + "\"}");

			var job = Job(org, rest);
			Assert.Equal(Completed, Status(job));
			// The log names the history and counts the two moved contacts and no links.
			Assert.Equal("Move the rest finished: Account: Keep Limited → Keep Ltd. Moved 2 related record(s) and 0 link(s) to the kept record.", job.GetAttributeValue<string>("cow_log"));
			// Both contacts now point at the kept account.
			Assert.All(contacts, c => Assert.Equal(kept, org.Admin.Retrieve("contact", c, new ColumnSet("parentcustomerid")).GetAttributeValue<EntityReference>("parentcustomerid").Id));
			var header = org.Admin.Retrieve("cow_mergehistory", history, new ColumnSet("cow_remaining", "cow_relatedcount"));
			// The history's related count reflects the two moved contacts.
			Assert.Equal(2, header.GetAttributeValue<int?>("cow_relatedcount"));
		}

		[Fact]
		public void HeartbeatLeavesAJobWhoseLeaseIsHeldAndTakesItOverOnceTheLeaseRunsOut()
		{
			using var org = TestOrg.New("heartbeat");
			var ruleId = AccountsAndRule(org);
			// A batch elsewhere holds the job: In Progress under a live lease.
			var job = org.Admin.Create(new Entity("cow_backgroundoperation")
			{
				["cow_name"] = "Detect accounts", ["cow_type"] = new OptionSetValue(Detection), ["cow_scheduledon"] = DateTime.UtcNow.AddHours(1),
				["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", ruleId),
			});
			// Written with custom plug-ins bypassed, so no step reacts to the change of status or
			// lease; the job's schedule stays an hour away.
			org.Admin.Execute(new UpdateRequest
			{
				Target = new Entity("cow_backgroundoperation", job) { ["statuscode"] = new OptionSetValue(InProgress), ["cow_leaseexpiry"] = DateTime.UtcNow.AddMinutes(2) },
				["BypassCustomPluginExecution"] = true,
			});

			// A timer pass while the lease is still live must leave the job In Progress and must
			// not start a detection run.
			org.Org.Pipeline.RunTimer();
			org.WaitForAsync();
			Assert.Equal(InProgress, Status(Job(org, job)));
			Assert.Empty(Rows(org, "cow_duplicatedetectionbulkoperation"));

			// Only the lease expiry moves into the past; the schedule stays an hour ahead.
			FallDue(org, job, "cow_leaseexpiry");
			org.Org.Pipeline.RunTimer();
			org.WaitForAsync();
			// The job completes although its schedule is still an hour away, so an expired lease
			// is enough for the takeover; exactly one run row shows the detection ran once.
			Assert.Equal(Completed, Status(Job(org, job)));
			Assert.Single(Rows(org, "cow_duplicatedetectionbulkoperation"));
		}

		/// <summary>Merges add a marker row whose cleanup step waits 30 seconds; the tests wait for the engine's asynchronous work, so they switch that step off.</summary>
		private static void DisableMergeMarkerCleanup(TestOrg org)
		{
			// Matched by name prefix, so every step registered for the asynchronous merge
			// post-create plug-in is found.
			var query = new QueryExpression("sdkmessageprocessingstep") { ColumnSet = new ColumnSet("name") };
			query.Criteria.AddCondition("name", ConditionOperator.BeginsWith, "DuplicateDetection.Plugins.DuplicateDetectionMergePostCreateAsync");
			// A statecode of 1 with a statuscode of 2 is the platform's disabled state for a
			// plug-in step.
			foreach (var step in org.Admin.RetrieveMultiple(query).Entities)
				org.Admin.Execute(new SetStateRequest { EntityMoniker = step.ToEntityReference(), State = new OptionSetValue(1), Status = new OptionSetValue(2) });
		}
	}
}
