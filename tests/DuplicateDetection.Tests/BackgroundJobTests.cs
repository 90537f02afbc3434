/*
 * Runs every background job type end to end. Each test builds its own organisation with
 * TestOrg.New, queues cow_backgroundoperation rows through Queue, calls Poll for one pass of
 * BackgroundJobManager.Run, and then reads back the job row and the records the job touched. One
 * poll ran only one job in PollTakesTheRunNextJobFirstThenTheOldest, so helpers that need two jobs
 * finished poll once per job. State shared across tests is the APPSETTING_SavedStateFolder
 * variable, set per test instance and restored in Dispose, plus a static check timestamp that one
 * test resets by reflection. The helpers at the end build the fixtures: duplicate rules, detected
 * runs, merge history, data quality rules and a plug-in step that cancels a job while it runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DuplicateDetection.BackgroundService;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DuplicateDetection.Tests
{
	/// <summary>The service's poll and its settings are process-wide (statics, APPSETTING_* variables): these tests run one at a time.</summary>
	[CollectionDefinition("BackgroundService", DisableParallelization = true)]
	public class BackgroundServiceCollection
	{
	}

	/// <summary>Every job type run to its end by the background service's own poll (BackgroundJobManager.Run) against the stand-in.</summary>
	[Collection("BackgroundService")]
	public sealed class BackgroundJobTests : IDisposable
	{
		/// <summary>
		/// Option values of cow_type, one per job type under test; Queue and Rows compare them
		/// against the column's value.
		/// </summary>
		private const int Detection = 181470000, Merge = 181470001, MatchKeyFill = 181470002, DqFirst = 181470003, DqScore = 181470004,
			DqTable = 181470005, HealthSnapshot = 181470006, Undo = 181470007, Rest = 181470008;
		/// <summary>
		/// Values of the job's statuscode. Running reuses the number of Merge, but the two belong
		/// to different columns and never meet.
		/// </summary>
		private const int Ready = 1, Running = 181470001, Completed = 2, Failed = 181470000, Cancelled = 181470002;
		/// <summary>
		/// Name of the score column that the data quality jobs write; the tests read it back as an
		/// int, expecting 100 for a record that passes.
		/// </summary>
		private const string Score = "dd_data_quality_score_d5801f4a898b4ad180c6683d46b41d27";

		/// <summary>
		/// A folder name unique to this instance. xUnit builds a new instance for each test, so no
		/// two tests share saved state on disk.
		/// </summary>
		private readonly string savedStateFolder = Path.Combine(Path.GetTempPath(), "dd-tests", "saved-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Kept so that Dispose can put back whatever the process had before, including null when
		/// the variable was unset.
		/// </summary>
		private readonly string previousFolder = Environment.GetEnvironmentVariable("APPSETTING_SavedStateFolder");

		/// <summary>
		/// Points the service at this instance's folder before any poll runs; the service reads the
		/// variable as an app setting.
		/// </summary>
		public BackgroundJobTests()
		{
			Environment.SetEnvironmentVariable("APPSETTING_SavedStateFolder", savedStateFolder);
		}

		/// <summary>
		/// Restores the variable first so later tests never see this folder, then deletes the
		/// folder.
		/// </summary>
		public void Dispose()
		{
			Environment.SetEnvironmentVariable("APPSETTING_SavedStateFolder", previousFolder);
			// A folder that was never created, or that is locked, is ignored so cleanup cannot
			// fail a test that passed; other exception types still propagate.
			try { Directory.Delete(savedStateFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}

		// ------------------------------------------------------------ one test per job type

		[Fact]
		public void DetectionJobStoresResultsCountsAndQueuesTheAutomaticMerge()
		{
			// Three accounts, two of them with the same name, so the scan processes 3 records and
			// one name is shared.
			using var org = TestOrg.New();
			var rule = DuplicateRule(org, "Contoso", "Contoso", "Fabrikam");
			// The rule's auto-merge settings hold an empty BulkOperationId. The last assertion
			// expects the queued merge's parameters to carry the new run's id, so the detection
			// job must fill it in.
			org.Admin.Update(new Entity("cow_duplicatedetectionrule", rule)
			{
				["cow_automergebackgroundsettings"] = "{\"BulkOperationId\": \"\", \"Order\": \"time_asc\", \"OrderType\": \"createdon\", \"Fields\": []}",
			});
			// Only the rule reference is given; name, type and that reference are the whole job
			// row.
			var job = Queue(org, Detection, "Detect", ("cow_duplicatedetectionruleid", new EntityReference("cow_duplicatedetectionrule", rule)));

			Poll(org);

			var row = Job(org, job);
			Assert.Equal(Completed, Status(row));
			Assert.Contains("Processed 3 records and found 2 duplicates.", row.GetAttributeValue<string>("cow_log"));
			// The job links to the run record it created, and the counters are checked on that
			// run.
			var run = org.Admin.Retrieve("cow_duplicatedetectionbulkoperation", row.GetAttributeValue<EntityReference>("cow_bulkoperationid").Id, new ColumnSet(true));
			Assert.Equal(181470000, Status(run)); // Detected
			Assert.Equal(3, run.GetAttributeValue<int>("cow_scannedrecordcount"));
			Assert.Equal(2, run.GetAttributeValue<int>("cow_resultrowcount"));
			Assert.Equal(2, run.GetAttributeValue<int>("cow_duplicatepaircount"));
			Assert.Equal(2, Rows(org, "cow_duplicatedetectionbulkresult", "cow_duplicatedetectionbulkoperationid", run.Id).Count);
			// Single fails if the finished detection queued no merge or more than one.
			var merge = Rows(org, "cow_backgroundoperation", "cow_type", Merge).Single();
			Assert.Equal(run.Id, merge.GetAttributeValue<EntityReference>("cow_bulkoperationid").Id);
			Assert.Contains("\"BulkOperationId\": \"" + run.Id, merge.GetAttributeValue<string>("cow_parameters"));
		}

		/// <summary>
		/// A detection job with no rule but set to repeat, to check that the failure also ends the
		/// repetition.
		/// </summary>
		[Fact]
		public void DetectionJobWithoutARuleCannotStart()
		{
			using var org = TestOrg.New();
			var job = Queue(org, Detection, "Detect", ("cow_repeated", true), ("cow_repetitiontype", new OptionSetValue(181470001)), ("cow_repetitionvalue", 1));

			Poll(org);

			var row = Job(org, job);
			Assert.Equal(Failed, Status(row));
			Assert.Contains("ERROR: This job cannot start: it has no duplicate rule - the rule may have been deleted. It no longer repeats.",
				row.GetAttributeValue<string>("cow_log"));
			// The repeat flag is cleared and no next occurrence is queued: Single sees only the
			// original job.
			Assert.False(row.GetAttributeValue<bool>("cow_repeated"));
			Assert.Single(Rows(org, "cow_backgroundoperation", "cow_type", Detection));
		}

		[Fact]
		public void MergeJobMergesTheDetectedPairAndKeepsHistory()
		{
			using var org = TestOrg.New();
			// Runs a detection first, so this test polls twice in total: once inside DetectedRun
			// and once here.
			var (run, ids) = DetectedRun(org);
			// InactiveState 1 is expected as the merged-away account's statecode below, and
			// KeepHistory true is what makes the cow_mergehistory row checked below appear.
			var job = Queue(org, Merge, "Merge", ("cow_bulkoperationid", new EntityReference("cow_duplicatedetectionbulkoperation", run)),
				("cow_parameters", "{\"BulkOperationId\": \"" + run + "\", \"Order\": \"time_asc\", \"OrderType\": \"createdon\", \"Fields\": [], \"InactiveState\": 1, \"InactiveStatus\": 2, \"KeepHistory\": true}"));

			Poll(org);

			var row = Job(org, job);
			Assert.Equal(Completed, Status(row));
			Assert.Contains("Bulk merge finished.", row.GetAttributeValue<string>("cow_log"));
			var history = Rows(org, "cow_mergehistory", "cow_table", "account").Single();
			Assert.Equal(181470001, history.GetAttributeValue<OptionSetValue>("cow_status").Value);
			// The history stores the source id as text, so it is parsed before being compared with
			// the two accounts' ids.
			var source = Guid.Parse(history.GetAttributeValue<string>("cow_sourceid"));
			Assert.Contains(source, ids);
			Assert.Equal(1, org.Admin.Retrieve("account", source, new ColumnSet("statecode")).GetAttributeValue<OptionSetValue>("statecode").Value);
			// At least one result row of the run is marked merged; Contains does not require all
			// of them.
			Assert.Contains(Rows(org, "cow_duplicatedetectionbulkresult", "cow_duplicatedetectionbulkoperationid", run), r => r.GetAttributeValue<bool>("cow_merged"));
		}

		[Fact]
		public void MatchKeyFillJobFillsTheKeyColumns()
		{
			// Both named accounts are created around the hundred numbered ones. Their keys being
			// filled shows the fill reached records past the keyless ones.
			using var org = TestOrg.New();
			var contoso = org.Admin.Create(new Entity("account") { ["name"] = "Contoso" });
			for (var i = 0; i < 100; i++) org.Admin.Create(new Entity("account", new Guid(i + 1, 0, 0, new byte[8])) { ["name"] = i.ToString() });   // names that get no key, first by id
			var fabrikam = org.Admin.Create(new Entity("account") { ["name"] = "Fabrikam" });
			// A match key on account.name. The key is written to dd_name_ph, and the alternate key
			// goes to dd_name_ph_alt, as read back below.
			var key = org.Admin.Create(new Entity("cow_phoneticmatchfield")
			{
				["cow_name"] = "Name sounds like", ["cow_entityschemaname"] = "account", ["cow_fieldschemaname"] = "name",
				["cow_phoneticfieldschemaname"] = "dd_name_ph", ["cow_phoneticfielddisplayname"] = "Name key", ["cow_primaryidattribute"] = "accountid",
				["cow_language"] = new OptionSetValue(181470000), ["cow_keytype"] = new OptionSetValue(181470000),
			});
			var job = Queue(org, MatchKeyFill, "Fill", ("cow_ddphoneticmatchid", new EntityReference("cow_phoneticmatchfield", key)));

			Poll(org);

			Assert.Equal(Completed, Status(Job(org, job)));
			var account = org.Admin.Retrieve("account", contoso, new ColumnSet("dd_name_ph", "dd_name_ph_alt"));
			// Both keys are equal because no letter in this name is read two ways: C before a
			// vowel codes as K, vowels after the first letter are dropped, and N, T and S are
			// kept.
			Assert.Equal("KNTS", account.GetAttributeValue<string>("dd_name_ph"));
			Assert.Equal("KNTS", account.GetAttributeValue<string>("dd_name_ph_alt"));
			Assert.Equal("FBRKM", org.Admin.Retrieve("account", fabrikam, new ColumnSet("dd_name_ph")).GetAttributeValue<string>("dd_name_ph"));
			// After the fill, the match key records its finished bulk status and no longer asks
			// for existing data to be updated.
			var matchKey = org.Admin.Retrieve("cow_phoneticmatchfield", key, new ColumnSet("cow_bulkupdatestatus", "cow_existingdataupdaterequired"));
			Assert.Equal(181470002, matchKey.GetAttributeValue<OptionSetValue>("cow_bulkupdatestatus").Value);
			Assert.False(matchKey.GetAttributeValue<bool>("cow_existingdataupdaterequired"));
		}

		[Fact]
		public void DataQualityFirstCalculationFillsTheRuleResults()
		{
			using var org = TestOrg.New();
			var (rule, named, unnamed) = DqRule(org);
			// The parameters ask for a recalculation. The rule's own bulk status is then expected
			// to show it finished.
			var job = Queue(org, DqFirst, "First calculation", ("cow_dataqualityruleid", new EntityReference("cow_dataqualityrule", rule)),
				("cow_parameters", "{\"recalculate\":true}"));

			Poll(org);

			Assert.Equal(Completed, Status(Job(org, job)));
			Assert.Equal(181470000, Result(org, named));   // OK
			Assert.Equal(181470001, Result(org, unnamed)); // Warning
			Assert.Equal(181470002, org.Admin.Retrieve("cow_dataqualityrule", rule, new ColumnSet("cow_bulkupdatestatus")).GetAttributeValue<OptionSetValue>("cow_bulkupdatestatus").Value);
			// A finished calculation queues the health snapshot.
			Assert.EndsWith("(automatic)", Rows(org, "cow_backgroundoperation", "cow_type", HealthSnapshot).Single().GetAttributeValue<string>("cow_name"));
		}

		[Fact]
		public void DataQualityScoreRecalculationRewritesTheScores()
		{
			using var org = TestOrg.New();
			var (rule, named, unnamed) = DqRule(org);
			// Gives the named account a stored result and a wrong score of 7. Seeing 100
			// afterwards proves the score job rewrote the score rather than keeping it.
			org.Admin.Update(new Entity("account", named) { ["dd_name_required"] = new OptionSetValue(181470000), [Score] = 7 });
			var job = Queue(org, DqScore, "Scores", ("cow_dataqualityruleid", new EntityReference("cow_dataqualityrule", rule)));

			Poll(org);

			Assert.Equal(Completed, Status(Job(org, job)));
			Assert.Equal(100, org.Admin.Retrieve("account", named, new ColumnSet(Score)).GetAttributeValue<int?>(Score));
			// A rule without a stored result is worked out again: the missing name is a warning, worth half.
			Assert.Equal(50, org.Admin.Retrieve("account", unnamed, new ColumnSet(Score)).GetAttributeValue<int?>(Score));
		}

		[Fact]
		public void DataQualityTableCalculationFillsResultsScoresAndTheScoreConfig()
		{
			using var org = TestOrg.New();
			// The score config is created before the rule, so the table calculation that rule
			// creation queues finds it and reports progress on it.
			var config = org.Admin.Create(new Entity("cow_dataqualityscoreconfig") { ["cow_name"] = "Accounts", ["cow_entityschemaname"] = "account" });
			var (_, named, unnamed) = DqRule(org);
			// Creating the rule queued the table calculation.
			var job = Rows(org, "cow_backgroundoperation", "cow_type", DqTable).Single().Id;

			Poll(org);

			Assert.Equal(Completed, Status(Job(org, job)));
			Assert.Equal(100, org.Admin.Retrieve("account", named, new ColumnSet(Score)).GetAttributeValue<int?>(Score));
			Assert.Equal(181470001, Result(org, unnamed));
			var progress = org.Admin.Retrieve("cow_dataqualityscoreconfig", config, new ColumnSet("cow_bulkupdateprogress", "cow_lastcalculatedon"));
			Assert.Equal("Done - 2 records calculated", progress.GetAttributeValue<string>("cow_bulkupdateprogress"));
			Assert.NotNull(progress.GetAttributeValue<DateTime?>("cow_lastcalculatedon"));
		}

		[Fact]
		public void HealthSnapshotJobRecordsASnapshot()
		{
			using var org = TestOrg.New();
			// A snapshot job needs no parameters. With no rules in the organisation, its log
			// reports score 0 over 0 checks.
			var job = Queue(org, HealthSnapshot, "Snapshot");

			Poll(org);

			var row = Job(org, job);
			Assert.Equal(Completed, Status(row));
			Assert.Contains("Data health measured: score 0, 0 checks across 0 rules", row.GetAttributeValue<string>("cow_log"));
			// The service stamps start and finish times on the job row as it runs it.
			Assert.NotNull(row.GetAttributeValue<DateTime?>("cow_startedon"));
			Assert.NotNull(row.GetAttributeValue<DateTime?>("cow_finishedon"));
			// Exactly one active snapshot row exists, so the job wrote one and only one.
			Assert.Single(Rows(org, "cow_datahealthsnapshot", "statecode", 0));
		}

		[Fact]
		public void UndoJobRestoresTheMergedRecord()
		{
			using var org = TestOrg.New();
			// MergedHistory polls twice, for the detection and the merge, before this undo is
			// queued.
			var history = MergedHistory(org);
			// Undo takes a list of history ids. Here there is one, so the log expects "1 undone".
			var job = Queue(org, Undo, "Undo", ("cow_parameters", "{\"ids\":[\"" + history + "\"]}"));

			Poll(org);

			var row = Job(org, job);
			Assert.Equal(Completed, Status(row));
			Assert.StartsWith("Undo merges finished: 1 undone", row.GetAttributeValue<string>("cow_log"));
			var undone = org.Admin.Retrieve("cow_mergehistory", history, new ColumnSet("cow_status", "cow_sourceid", "cow_undoneon"));
			// Undoing the merge changes the history status, stamps cow_undoneon and brings the
			// source account back to statecode 0, which the merge had set to 1.
			Assert.Equal(181470003, undone.GetAttributeValue<OptionSetValue>("cow_status").Value);
			Assert.NotNull(undone.GetAttributeValue<DateTime?>("cow_undoneon"));
			var source = org.Admin.Retrieve("account", Guid.Parse(undone.GetAttributeValue<string>("cow_sourceid")), new ColumnSet("statecode"));
			Assert.Equal(0, source.GetAttributeValue<OptionSetValue>("statecode").Value);
		}

		[Fact]
		public void MoveTheRestJobEndsTheMergesRest()
		{
			using var org = TestOrg.New();
			var history = MergedHistory(org);
			// Unlike undo, this job takes a single history id rather than a list.
			var job = Queue(org, Rest, "Rest", ("cow_parameters", "{\"historyId\":\"" + history + "\"}"));

			Poll(org);

			var row = Job(org, job);
			Assert.Equal(Completed, Status(row));
			Assert.StartsWith("Move the rest finished: Account: Contoso", row.GetAttributeValue<string>("cow_log"));
		}

		[Fact]
		public void JobsScreenShowsTheFailedJobAndRetriesIt()
		{
			using var org = TestOrg.New();
			// No rule reference, so this job fails on its first poll, as in
			// DetectionJobWithoutARuleCannotStart.
			var job = Queue(org, Detection, "Detect");
			Poll(org);

			// The jobs screen is read through the same operations API as the app, and each call
			// returns JSON with an error member that is null on success.
			var list = JObject.Parse(org.Operation("job_list", "{\"page\":1,\"pageSize\":10}"));
			Assert.Equal(JTokenType.Null, list["error"].Type);
			// The failed job is the only one needing attention.
			Assert.Equal(1, (int)list["counts"]["attention"]);
			Assert.Equal("external", (string)list["engine"]["kind"]);
			var details = JObject.Parse(org.Operation("job_details", "{\"jobId\":\"" + job + "\",\"logLimit\":10}"));
			Assert.Equal("Failed", (string)details["job"]["statusLabel"]);
			Assert.True((bool)details["job"]["canRetry"]);
			// The single ERROR line in the failure log counts as one log error.
			Assert.Equal(1, (int)details["logErrors"]);

			// Retry creates a new job row rather than resetting the old one. Its id comes back in
			// the response.
			var retry = JObject.Parse(org.Operation("job_retry", "{\"jobId\":\"" + job + "\"}"));
			var copy = Job(org, Guid.Parse((string)retry["jobId"]));
			Assert.Equal("Detect (retry)", copy.GetAttributeValue<string>("cow_name"));
			Assert.Equal(Ready, Status(copy));
			// The copy has no rule either, so it fails the same way, which shows the retry really
			// ran.
			Poll(org);
			Assert.Equal(Failed, Status(Job(org, copy.Id)));
		}

		// ------------------------------------------------------------ queue rules

		[Theory]
		[InlineData(HealthSnapshot, true, "", true)]
		[InlineData(HealthSnapshot, false, "Data Quality App - Bulk Operations", false)]
		[InlineData(MatchKeyFill, true, "", false)]
		[InlineData(MatchKeyFill, true, "Data Quality App - Bulk Operations", true)]
		[InlineData(Undo, true, "Data Quality App - Bulk Operations", false)]
		[InlineData(Undo, true, "Data Quality App - Admin", true)]
		public void WhoMayQueueAJob(int type, bool runAsCurrentUser, string role, bool allowed)
		{
			// With an empty role the user gets no security role. Each row pairs a job type and the
			// run-as flag with the role that should or should not be enough to create it.
			using var org = TestOrg.New();
			var user = role == "" ? org.NewUser("Clerk") : org.NewUser("Clerk", role);
			// Every case carries the same ids parameter so that the undo rows are well formed;
			// whether creation succeeds then depends only on type, flag and role.
			var job = new Entity("cow_backgroundoperation")
			{
				["cow_name"] = "Job", ["cow_type"] = new OptionSetValue(type), ["cow_runascurrentuser"] = runAsCurrentUser, ["cow_parameters"] = "{\"ids\":[]}",
			};

			// A refused creation surfaces as the organisation service's fault, not as a plain
			// exception.
			if (allowed)
				org.As(user).Create(job);
			else
				Assert.Throws<System.ServiceModel.FaultException<OrganizationServiceFault>>(() => org.As(user).Create(job));
		}

		[Fact]
		public void PollTakesTheRunNextJobFirstThenTheOldest()
		{
			// Three jobs of one type, queued oldest first.
			using var org = TestOrg.New();
			var first = Queue(org, HealthSnapshot, "First");
			var second = Queue(org, HealthSnapshot, "Second");
			var third = Queue(org, HealthSnapshot, "Third");
			// job_start on the newest job puts it ahead of the others without running it at once.
			Assert.Contains("\"error\":null", org.Operation("job_start", "{\"jobId\":\"" + third + "\"}"));

			Poll(org);
			// One poll ran exactly one job, the one started by hand; the two older jobs are still
			// Ready.
			Assert.Equal(new[] { Ready, Ready, Completed }, new[] { first, second, third }.Select(id => Status(Job(org, id))));
			Poll(org);
			// Once the started job is done, the next poll takes the oldest remaining job, not the
			// second.
			Assert.Equal(new[] { Completed, Ready, Completed }, new[] { first, second, third }.Select(id => Status(Job(org, id))));
		}

		[Fact]
		public void ScheduledJobWaitsUntilStartedNow()
		{
			using var org = TestOrg.New();
			// Scheduled two hours ahead, so the first poll must leave it alone.
			var job = Queue(org, HealthSnapshot, "Later", ("cow_scheduledon", DateTime.UtcNow.AddHours(2)));

			Poll(org);
			Assert.Equal(Ready, Status(Job(org, job)));

			// job_start runs a scheduled job at the next poll whatever its scheduled time.
			Assert.Contains("\"error\":null", org.Operation("job_start", "{\"jobId\":\"" + job + "\"}"));
			Poll(org);
			Assert.Equal(Completed, Status(Job(org, job)));
		}

		[Fact]
		public void RepeatedJobQueuesItsNextOccurrence()
		{
			using var org = TestOrg.New();
			// One minute in the past, so the job is due at the first poll.
			var anchor = DateTime.UtcNow.AddMinutes(-1);
			var job = Queue(org, HealthSnapshot, "Hourly", ("cow_scheduledon", anchor), ("cow_repeated", true),
				("cow_repetitiontype", new OptionSetValue(181470001)), ("cow_repetitionvalue", 1));

			Poll(org);

			Assert.Equal(Completed, Status(Job(org, job)));
			// The next occurrence is a new job named after the original with " (Repetition)",
			// still marked as repeating.
			var next = Rows(org, "cow_backgroundoperation", "cow_name", "Hourly (Repetition)").Single();
			Assert.Equal(Ready, Status(next));
			Assert.True(next.GetAttributeValue<bool>("cow_repeated"));
			// Expected one hour after the anchor, not after the time of the run, within a second.
			// For example, an anchor of 10:00 run at 10:01 gives 11:00.
			Assert.Equal(anchor.AddHours(1), next.GetAttributeValue<DateTime>("cow_scheduledon"), TimeSpan.FromSeconds(1));
		}

		[Fact]
		public void CancelledJobStopsAtItsNextStepAndReleasesItsRule()
		{
			using var org = TestOrg.New();
			// A data quality rule gives the score job a target whose progress text can be checked
			// after the cancel.
			var (rule, _, _) = DqRule(org);
			var job = Queue(org, DqScore, "Scores", ("cow_dataqualityruleid", new EntityReference("cow_dataqualityrule", rule)));
			// Registers the step that cancels this job the first time the running job calls the
			// operations API.
			CancelWhenTheJobCallsAnOperation(org, job);

			Poll(org);

			var row = Job(org, job);
			// The job ends Cancelled, not Failed. Its log shows it started but never reached the
			// line that reports the recalculation.
			Assert.Equal(Cancelled, Status(row));
			Assert.Contains("Starting score recalculation...", row.GetAttributeValue<string>("cow_log"));
			Assert.DoesNotContain("Recalculated", row.GetAttributeValue<string>("cow_log"));
			var target = org.Admin.Retrieve("cow_dataqualityrule", rule, new ColumnSet("cow_bulkupdateprogress"));
			// Cancelling also writes a closing note on the rule, so the rule is not left showing a
			// run in progress.
			Assert.Equal("Cancelled before it finished.", target.GetAttributeValue<string>("cow_bulkupdateprogress"));
		}

		[Fact]
		public void JobRunningForMoreThanThreeHoursIsFailed()
		{
			using var org = TestOrg.New();
			// Both rows are put straight into Running with a past modifiedon: four hours ago lies
			// beyond the three-hour limit, and two hours ago lies within it.
			var stale = Queue(org, HealthSnapshot, "Stale", ("statuscode", new OptionSetValue(Running)), ("modifiedon", DateTime.UtcNow.AddHours(-4)));
			var busy = Queue(org, HealthSnapshot, "Busy", ("statuscode", new OptionSetValue(Running)), ("modifiedon", DateTime.UtcNow.AddHours(-2)));
			// The check runs at most every five minutes per process.
			typeof(BackgroundJobManager).GetField("abandonedCheckedAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);

			// The same poll that fails the stale job would also pick up queued work; neither row
			// is Ready, so only the abandoned-job check acts.
			Poll(org);

			var row = Job(org, stale);
			Assert.Equal(Failed, Status(row));
			// The message reports the idle time in whole hours, here 4.
			Assert.Contains("ERROR: The background service stopped while this job was running - nothing happened on it for 4 hours", row.GetAttributeValue<string>("cow_log"));
			// A job idle for two hours is left running.
			Assert.Equal(Running, Status(Job(org, busy)));
		}

		[Fact]
		public void JobWithASavedStateResumesFromThatStep()
		{
			using var org = TestOrg.New();
			var contoso = org.Admin.Create(new Entity("account") { ["name"] = "Contoso" });
			// The same match key as in MatchKeyFillJobFillsTheKeyColumns, but over one account
			// only.
			var key = org.Admin.Create(new Entity("cow_phoneticmatchfield")
			{
				["cow_name"] = "Name sounds like", ["cow_entityschemaname"] = "account", ["cow_fieldschemaname"] = "name",
				["cow_phoneticfieldschemaname"] = "dd_name_ph", ["cow_phoneticfielddisplayname"] = "Name key", ["cow_primaryidattribute"] = "accountid",
				["cow_language"] = new OptionSetValue(181470000), ["cow_keytype"] = new OptionSetValue(181470000),
			});
			var job = Queue(org, MatchKeyFill, "Fill", ("cow_ddphoneticmatchid", new EntityReference("cow_phoneticmatchfield", key)));
			// A saved state naming the fill's update step, with its arguments and a total of one
			// record of which none is updated yet. The service resumes from this step instead of
			// starting the job from the beginning.
			var state = new JObject
			{
				["Args"] = new JObject
				{
					["PhoneticMatchFieldId"] = key, ["Entity"] = "account", ["Field"] = "name", ["PhoneticField"] = "dd_name_ph",
					["AlternateField"] = "dd_name_ph_alt", ["IdField"] = "accountid", ["MetaphoneLanguage"] = 181470000, ["KeyType"] = 181470000,
					["TotalCount"] = 1, ["UpdatedCount"] = 0,
				},
				["Type"] = "DuplicateDetection.BackgroundProcessor.Operations.FillPhoneticField.FillPhoneticFieldsUpdate",
				["BackgroundOperationId"] = job,
			};
			// Saved after queueing, because it must carry the job's own id.
			org.Admin.Update(new Entity("cow_backgroundoperation", job) { ["cow_savedstate"] = state.ToString() });

			Poll(org);

			var row = Job(org, job);
			Assert.Equal(Completed, Status(row));
			// The start-up step never ran, yet the key is filled, so the work was done by the
			// resumed step alone.
			Assert.DoesNotContain("Starting up", row.GetAttributeValue<string>("cow_log"));
			Assert.Equal("KNTS", org.Admin.Retrieve("account", contoso, new ColumnSet("dd_name_ph")).GetAttributeValue<string>("dd_name_ph"));
		}

		// ------------------------------------------------------------ helpers

		/// <summary>
		/// Stands in for a person pressing Cancel on the Jobs screen while the job runs: a post-operation step on the operations
		/// custom API that cancels the job (job_cancel) the first time the job calls an operation.
		/// </summary>
		public sealed class CancelJobDuringItsRun : IPlugin
		{
			/// <summary>
			/// The id of the job to cancel, taken from the step's unsecure configuration.
			/// </summary>
			private readonly Guid jobId;

			/// <summary>
			/// The platform passes the step's configuration as the unsecure string; the secure
			/// string is not used.
			/// </summary>
			public CancelJobDuringItsRun(string unsecure, string secure) => jobId = Guid.Parse(unsecure);

			/// <summary>
			/// Runs after every call of the operations message, including calls the job itself
			/// makes.
			/// </summary>
			public void Execute(IServiceProvider serviceProvider)
			{
				var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
				// The cancel call below goes through the same message, and skipping it here keeps
				// the step from calling itself again.
				if ((string)context.InputParameters["Operation"] == "job_cancel") return;
				var service = ((IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(null);
				// A statecode other than 0 means the job is no longer active, for instance already
				// cancelled, so later calls leave it alone.
				if (service.Retrieve("cow_backgroundoperation", jobId, new ColumnSet("statecode")).GetAttributeValue<OptionSetValue>("statecode").Value != 0) return;
				service.Execute(new OrganizationRequest("cow_ExecDuplicateDetectionOperation") { ["Operation"] = "job_cancel", ["Request"] = "{\"jobId\":\"" + jobId + "\"}" });
			}
		}

		/// <summary>
		/// Registers CancelJobDuringItsRun on the cow_ExecDuplicateDetectionOperation message, so
		/// any call of the operations API while the job runs triggers it.
		/// </summary>
		private static void CancelWhenTheJobCallsAnOperation(TestOrg org, Guid job)
		{
			// The step needs the message and the plug-in type as records to point at.
			var message = org.Admin.Create(new Entity("sdkmessage") { ["name"] = "cow_ExecDuplicateDetectionOperation" });
			var type = org.Admin.Create(new Entity("plugintype") { ["typename"] = typeof(CancelJobDuringItsRun).FullName, ["name"] = typeof(CancelJobDuringItsRun).FullName });
			// Stage 40 is post-operation and mode 0 synchronous, so the cancel is written before
			// the job's call returns. The configuration carries the job id to the plug-in's
			// constructor.
			org.Admin.Create(new Entity("sdkmessageprocessingstep")
			{
				["name"] = "Cancel during the run", ["sdkmessageid"] = new EntityReference("sdkmessage", message), ["plugintypeid"] = new EntityReference("plugintype", type),
				["stage"] = 40, ["mode"] = 0, ["rank"] = 1, ["configuration"] = job.ToString(),
			});
		}

		/// <summary>One poll of the background service, connected to the organisation through its connection string.</summary>
		private static void Poll(TestOrg org)
			=> new BackgroundJobManager(new FixedConnectionString("AuthType=OAuth;Url=" + org.FilePath)).Run();

		/// <summary>
		/// Creates a job row of the given type and name, then sets any extra columns. These can
		/// override columns the platform would default, such as statuscode and modifiedon in the
		/// stale-job test.
		/// </summary>
		private static Guid Queue(TestOrg org, int type, string name, params (string column, object value)[] columns)
		{
			// Without extra columns the job gets only a name and a type; its status comes from the
			// row's default, which the tests expect to be Ready.
			var job = new Entity("cow_backgroundoperation") { ["cow_name"] = name, ["cow_type"] = new OptionSetValue(type) };
			// A later pair for the same column overwrites an earlier one.
			foreach (var (column, value) in columns) job[column] = value;
			return org.Admin.Create(job);
		}

		/// <summary>
		/// Reads all columns, so any assertion can look at any field of the job.
		/// </summary>
		private static Entity Job(TestOrg org, Guid id) => org.Admin.Retrieve("cow_backgroundoperation", id, new ColumnSet(true));

		/// <summary>
		/// Reads the status reason; a row with no statuscode would throw here.
		/// </summary>
		private static int Status(Entity row) => row.GetAttributeValue<OptionSetValue>("statuscode").Value;

		/// <summary>
		/// All rows of a table where one column equals a value. The tests use it with Single to
		/// assert a count of exactly one.
		/// </summary>
		private static System.Collections.Generic.List<Entity> Rows(TestOrg org, string table, string column, object value)
		{
			var query = new QueryExpression(table) { ColumnSet = new ColumnSet(true) };
			query.Criteria.AddCondition(column, ConditionOperator.Equal, value);
			return org.Admin.RetrieveMultiple(query).Entities.ToList();
		}

		/// <summary>
		/// Null when the rule has stored no result on the account.
		/// </summary>
		private static int? Result(TestOrg org, Guid account)
			=> org.Admin.Retrieve("account", account, new ColumnSet("dd_name_required")).GetAttributeValue<OptionSetValue>("dd_name_required")?.Value;

		/// <summary>Accounts with the given names, then an active "same name" duplicate rule over them (the trial starts on the first check).</summary>
		private static Guid DuplicateRule(TestOrg org, params string[] names)
		{
			// One account per name; repeated names make the duplicates the rule will find.
			foreach (var name in names) org.Admin.Create(new Entity("account") { ["name"] = name });
			// Run before the rule is created, in the same place DqRule runs it.
			org.Operation("get_entities", "{}");
			// A view named "Active Accounts", which the rule below names as its result view.
			org.Admin.Create(new Entity("savedquery")
			{
				["name"] = "Active Accounts", ["returnedtypecode"] = "account", ["querytype"] = 0,
				["fetchxml"] = "<fetch><entity name=\"account\"><attribute name=\"name\"/><attribute name=\"accountid\"/></entity></fetch>",
				["layoutxml"] = "<grid name=\"resultset\" object=\"1\" jump=\"name\" select=\"1\" icon=\"1\" preview=\"1\"><row name=\"result\" id=\"accountid\"><cell name=\"name\" width=\"300\"/></row></grid>",
			});
			// Source and target are both account, so accounts are compared with each other.
			var rule = org.Admin.Create(new Entity("cow_duplicatedetectionrule")
			{
				["cow_name"] = "Same name", ["cow_sourceentity"] = "account", ["cow_targetentity"] = "account", ["cow_resultview"] = "Active Accounts",
				["cow_entityfilter"] = new OptionSetValue(181470000), ["cow_targetfilter"] = new OptionSetValue(181470000),
			});
			// The rule's one field: name against name.
			org.Admin.Create(new Entity("cow_duplicatedetectionfield")
			{
				["cow_name"] = "name", ["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", rule),
				["cow_sourcefield"] = "name", ["cow_targetfield"] = "name",
				["cow_fieldtype"] = new OptionSetValue(100000000), ["cow_textcomparison"] = new OptionSetValue(100000000),
			});
			return rule;
		}

		/// <summary>A finished detection run over two "Contoso" accounts.</summary>
		private static (Guid run, Guid[] ids) DetectedRun(TestOrg org)
		{
			// Two accounts with the same name, so detection finds them as duplicates of each
			// other.
			var rule = DuplicateRule(org, "Contoso", "Contoso");
			// Both ids are collected before the merge, so a test can check that the merged-away
			// record was one of them.
			var ids = Rows(org, "account", "name", "Contoso").Select(a => a.Id).ToArray();
			var job = Queue(org, Detection, "Detect", ("cow_duplicatedetectionruleid", new EntityReference("cow_duplicatedetectionrule", rule)));
			Poll(org);
			// The run id is read from the finished detection job.
			return (Job(org, job).GetAttributeValue<EntityReference>("cow_bulkoperationid").Id, ids);
		}

		/// <summary>The history row of a finished bulk merge of two "Contoso" accounts.</summary>
		private static Guid MergedHistory(TestOrg org)
		{
			// Detection and merge each need their own poll, since one poll runs one job.
			var (run, _) = DetectedRun(org);
			// The merge job is queued without a run reference column; the run id travels in its
			// parameters.
			Queue(org, Merge, "Merge", ("cow_parameters", "{\"BulkOperationId\": \"" + run + "\", \"Order\": \"time_asc\", \"OrderType\": \"createdon\", \"Fields\": [], \"InactiveState\": 1, \"InactiveStatus\": 2, \"KeepHistory\": true}"));
			Poll(org);
			// KeepHistory true leaves exactly one history row for the account table.
			return Rows(org, "cow_mergehistory", "cow_table", "account").Single().Id;
		}

		/// <summary>Accounts "Contoso" and one without a name, then a "name required" data quality rule (Warning) over them.</summary>
		private static (Guid rule, Guid named, Guid unnamed) DqRule(TestOrg org)
		{
			// One account that satisfies the rule and one without a name that breaks it.
			var named = org.Admin.Create(new Entity("account") { ["name"] = "Contoso" });
			var unnamed = org.Admin.Create(new Entity("account"));
			org.Operation("get_entities", "{}");
			// The rule writes its result for each account into dd_name_required, which Result
			// reads.
			var rule = org.Admin.Create(new Entity("cow_dataqualityrule")
			{
				["cow_name"] = "Name required", ["cow_entityschemaname"] = "account", ["cow_fieldschemaname"] = "name",
				["cow_ruletype"] = new OptionSetValue(181470006), ["cow_severity"] = new OptionSetValue(181470000),
				["cow_blockonerror"] = new OptionSetValue(181470000), ["cow_ruleresultfieldschemaname"] = "dd_name_required",
				["cow_ruleresultfielddisplayname"] = "Name required", ["cow_primaryidattribute"] = "accountid",
			});
			org.WaitForAsync();   // the rule's column, steps and table calculation job come from asynchronous steps
			return (rule, named, unnamed);
		}
	}
}
