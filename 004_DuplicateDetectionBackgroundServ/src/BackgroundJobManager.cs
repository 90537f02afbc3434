using DuplicateDetection.BackgroundProcessor;
using DuplicateDetection.BackgroundProcessor.Operations;
using DuplicateDetection.BackgroundProcessor.Operations.BulkDetection;
using DuplicateDetection.BackgroundProcessor.Operations.BulkMerge;
using DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule;
using DuplicateDetection.BackgroundProcessor.Operations.FillPhoneticField;
using DuplicateDetection.BackgroundProcessor.Operations.MergeRest;
using DuplicateDetection.BackgroundProcessor.Operations.MergeUndo;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins;
using DuplicateDetection.Plugins.Operations;
using static DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using DataQualityRuleConfigurationHelper = DuplicateDetection.Plugins.Helpers.DataQualityRuleConfigurationHelper;
using PluginJson = DuplicateDetection.Plugins.Helpers.JsonConvert;

namespace DuplicateDetection.BackgroundService
{
	public class BackgroundJobManager
	{
		/// <summary>
		/// The processor is static, so IsRunning holds across polls and managers. Only one
		/// operation is ever set up at a time.
		/// </summary>
		private static readonly Processor processor = new Processor();
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private static IOrganizationService orgService;
		private static IStoppedHandler stoppedHandler;
		private readonly IConnectionStringProvider connectionStringProvider;
		// Longest text kept in a job's log and saved state columns.
		private const int MaxSavedStateLength = 1000000;
		private FileSavedStateHandler savedStateHandler;

		// Jobs whose background service stopped without the job ending are looked for at
		// most this often; the query also narrows to jobs not updated in the last three hours.
		private static DateTime abandonedCheckedAt = DateTime.MinValue;

		public BackgroundJobManager(IConnectionStringProvider connectionStringProvider)
		{
			this.connectionStringProvider = connectionStringProvider ?? throw new ArgumentNullException(nameof(connectionStringProvider));
		}

		// A job that still has a saved state from an instance that was running a moment ago is
		// resumed once this much of the process's life has passed, so the instance that stopped
		// it has let go.
		private static readonly TimeSpan ResumeGrace = TimeSpan.FromMinutes(3);

		public void Run()
		{
			Guid? savedJobId = null;
			try
			{
				// A fresh connection is made on every poll and replaces the shared static one.
				orgService = new CrmConnectionManager(this.connectionStringProvider).GetConnection();
				// While an operation is still running, a poll does nothing more than connect.
				if (orgService == null || processor.IsRunning)
				{
					return;
				}

				stoppedHandler = new StoppedHandler(orgService);
				savedStateHandler = SavedStateFor(orgService);

				if (savedStateHandler.HasSavedState)
				{
					// The service can start while the other copy of it is still finishing the job
					// it had in hand. Taking the saved state in the first seconds would start the
					// job twice - once here and once by the copy that is still saving. Give the
					// other copy time to let go.
					if (ProcessUptime() < ResumeGrace)
					{
						return;
					}

					// Resume the operation from the saved state that we have.
					string savedState = savedStateHandler.Load();
					// This is set before the operation is built so that any exception from
					// building or starting it fails this job in the catch below.
					savedJobId = SavedJobId(savedState);
					if (!savedJobId.HasValue)
					{
						// A file that cannot be turned back into a job is removed, so that
						// this message cannot repeat on every poll. The job behind it, if
						// any, is marked failed by the abandoned-job check once it is older
						// than three hours.
						logger.Error("The saved state in " + savedStateHandler.FilePath + " cannot be read; it was removed.");
						// The file is removed first so that this message does not repeat on every
						// poll.
						savedStateHandler.ClearSavedState();
						return;
					}
					StartOperationFromSavedState(savedStateHandler, savedState);
				}
				else
				{
					// Jobs whose background service instance stopped without the job ending
					// keep the status Running for ever, so they are failed here before looking
					// for new work. Only jobs that have no saved state here are failed - the
					// resume path above handles jobs that have one.
					FailAbandonedJobs();

					// No saved state found, pick up a new job from the queue.
					cow_backgroundoperation opToProcess = GetPendingOperation();
					if (opToProcess == null)
					{
						return;
					}
					// This is set before anything runs, for the same reason: a throw while
					// starting fails this job.
					savedJobId = opToProcess.Id;

					if (string.IsNullOrEmpty(opToProcess.cow_SavedState))
					{
						ExecuteScheduledOperation(opToProcess);
					}
					else
					{
						// Saved state is stored on the job but we do not have it on disk.
						// Use it from there.
						MarkBackgroundOperationAsRunning(opToProcess);
						StartOperationFromSavedState(savedStateHandler, opToProcess.cow_SavedState);
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, ex.Message);

				// A job that could not be started, fed or finished would be stuck on Running.
				// Mark the ones that can be identified as failed so that a job is never
				// left in flight because the service could not carry on.
				if (savedJobId.HasValue)
				{
					FailJob(savedJobId.Value, ex.Message);
				}
			}
		}

		/// <summary>
		/// Best effort: the exception has no back-reference to the job it was about.
		/// </summary>
		private void FailJob(Guid jobId, string errorMessage)
		{
			string savedState = null;
			try
			{
				// The saved state is read before the job is marked failed so that it can be kept
				// on the job. The finally clears the file whether or not that write worked, so the
				// next poll does not resume a job that has just been failed.
				savedState = savedStateHandler?.Load();
			}
			catch (Exception)
			{
				// A saved state that cannot be read is not kept on the job.
			}
			try
			{
				MarkBackgroundOperationAsError(jobId, errorMessage, savedState);
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"Could not mark background operation {jobId} as failed: {ex.Message}");
			}
			finally
			{
				// savedStateHandler is null when Run threw before it was set.
				savedStateHandler?.ClearSavedState();
			}
		}

		// The Id of the job a saved state belongs to, read without the rest of the
		// operation's types.
		private static Guid? SavedJobId(string savedState)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(savedState))
				{
					return null;
				}
				var job = JObject.Parse(savedState)["BackgroundOperationId"];
				// Guid.Empty counts as no job. Any parse error also gives null, so a damaged file
				// is treated like a missing one.
				return (job != null && Guid.TryParse(job.ToString(), out var id) && id != Guid.Empty)
					? id
					: (Guid?)null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		// How long the process has been running - the whole process, which is what tells
		// an instance that has just started apart from one that has been running for a
		// while. Unreadable means "long enough".
		private static TimeSpan ProcessUptime()
		{
			try
			{
				return DateTime.Now - Process.GetCurrentProcess().StartTime;
			}
			catch (Exception)
			{
				// Treated as long enough: the grace check passes and the saved state is resumed at
				// once.
				return TimeSpan.MaxValue;
			}
		}

		private static FileSavedStateHandler SavedStateFor(IOrganizationService service)
		{
			// The file is per organization. Connections other than CrmServiceClient, or an empty
			// ConnectedOrgId, cost one WhoAmI round trip.
			var organizationId = (service as Microsoft.Xrm.Tooling.Connector.CrmServiceClient)?.ConnectedOrgId ?? Guid.Empty;
			if (organizationId == Guid.Empty)
			{
				organizationId = ((WhoAmIResponse)service.Execute(new WhoAmIRequest())).OrganizationId;
			}
			var handler = new FileSavedStateHandler(organizationId);

			// An update installs a new build while the service is still running an
			// old one. The file the builds shared then holds a saved state that this
			// build - which owns its own file - would otherwise never read. A job is
			// only adopted when it exists; anything else is left where it is.
			try
			{
				// A legacy file is adopted only when it names a job and that job can still be
				// read. An unreadable file or a deleted job gives false. A throw from ReadJob is
				// only warned about, and the handler is returned either way.
				handler.AdoptLegacyFile(organizationId, content =>
				{
					var jobId = SavedJobId(content);
					return jobId.HasValue
						&& ReadJob(jobId.Value, new ColumnSet("statuscode")) != null;
				});
			}
			catch (Exception ex)
			{
				logger.Warn(ex, "Could not take over the saved state of an older background service version.");
			}
			return handler;
		}

		/// <summary>
		/// Jobs whose background service instance stopped without the job ending keep the status
		/// Running for ever; this run has no saved state for them (see <see cref="Run"/>) and never
		/// will, so they are failed here. The query only takes jobs that have not been updated in
		/// the last three hours, so jobs the running service is actively feeding are never touched.
		/// Errors never escape - this runs on every poll.
		/// </summary>
		private void FailAbandonedJobs()
		{
			var now = DateTime.UtcNow;
			if (now - abandonedCheckedAt < TimeSpan.FromMinutes(5))
			{
				return;
			}
			// The time is stamped before the query, so a failing query also waits five minutes.
			// The first call always runs because the field starts at DateTime.MinValue.
			abandonedCheckedAt = now;

			EntityCollection abandoned;
			try
			{
				var query = new QueryExpression(cow_backgroundoperation.EntityLogicalName)
				{
					ColumnSet = new ColumnSet("modifiedon"),
					TopCount = 20,
					NoLock = true
				};
				query.Criteria.AddCondition("statuscode", ConditionOperator.Equal, (int)cow_backgroundoperation_statuscode.InProgress);
				query.Criteria.AddCondition("cow_type", ConditionOperator.NotNull);
				// 180 minutes is the three hours, compared in UTC.
				query.Criteria.AddCondition("modifiedon", ConditionOperator.LessThan, now.AddMinutes(-JobQueue.AbandonedAfterMinutes));
				abandoned = orgService.RetrieveMultiple(query);
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Could not look for jobs whose background service stopped: " + ex.Message);
				return;
			}

			foreach (var job in abandoned.Entities)
			{
				var lastModified = job.GetAttributeValue<DateTime?>("modifiedon");
				var minutes = lastModified.HasValue
					? (int)(now - lastModified.Value.ToUniversalTime()).TotalMinutes
					: JobQueue.AbandonedAfterMinutes;
				logger.Warn($"Background operation {job.Id} has been Running with no activity for {minutes} minutes and no saved state here; marking it failed.");
				try
				{
					// Null is passed as the saved state: there is no file here for this job.
					MarkBackgroundOperationAsError(job.Id, JobQueue.AbandonedMessage(minutes), null);
				}
				catch (Exception ex)
				{
					logger.Error(ex, $"Could not mark abandoned background operation {job.Id} as failed: {ex.Message}");
				}
			}
		}

		private void ExecuteScheduledOperation(cow_backgroundoperation backgroundOperation)
		{
			var failure = InitiateProcessor(backgroundOperation);
			if (failure != null)
			{
				// A type or a setting this service cannot run. It is failed here instead
				// of being left on Running, which every poll would then choke on.
				logger.Error($"Background operation {backgroundOperation.Id} cannot start: {failure}");
				MarkBackgroundOperationAsUnstartable(backgroundOperation, failure);
				return;
			}
			// The job is marked Running before the processor starts. If the update throws after
			// its retries, the processor never starts and Run's catch fails the job.
			MarkBackgroundOperationAsRunning(backgroundOperation);
			processor.Start();
		}

		/// <summary>
		/// A job that no service can start is failed; a recurring job that cannot
		/// start stops recurring too - it would fail again at the next occurrence,
		/// and the next, and the next.
		/// </summary>
		private void MarkBackgroundOperationAsUnstartable(cow_backgroundoperation backgroundOperation, string reason)
		{
			// Repeating is turned off in its own update before the error is written, and the
			// reason gets a note appended. For example: "This job cannot start: it has no job
			// type. It no longer repeats."
			if (backgroundOperation.cow_Repeated == true)
			{
				var stopRepeating = new cow_backgroundoperation
				{
					Id = backgroundOperation.Id,
					cow_Repeated = false
				};
				new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(
					() => orgService.Update(stopRepeating));
				reason += " It no longer repeats.";
			}
			MarkBackgroundOperationAsError(backgroundOperation.Id, $"This job cannot start: {reason}", null);
		}

		/// <summary>
		/// The job is read before resuming - which catches a job deleted since the
		/// saved state was written. A job that is finished, or gone, only has its
		/// saved state removed.
		/// </summary>
		private void StartOperationFromSavedState(ISavedStateHandler savedStateHandler, string savedState)
		{
			// A null here is thrown rather than returned, so that Run's catch fails the job named
			// by savedJobId.
			IOperation baseOperation = BaseOperation<IOperation>.CreateFromSavedState(savedState);
			if (baseOperation == null)
			{
				// A saved state that its processor can no longer build cannot be resumed.
				// The job is failed so that it stops being retried for ever.
				throw new InvalidOperationException("The job's saved progress could not be read back.");
			}

			var job = ReadJob(baseOperation.BackgroundOperationId, new ColumnSet("statecode", "statuscode", "cow_type", "cow_ddphoneticmatchid", "cow_dataqualityruleid", "cow_parameters"));
			if (job == null)
			{
				logger.Error($"Tried to process saved state for non-existing background operation ID: {baseOperation.BackgroundOperationId}");
				savedStateHandler.ClearSavedState();
				return;
			}

			// The job can end while the service is gone. The saved state must not restart
			// a finished job, and anything it was waiting on must be let go.
			if (job.GetAttributeValue<OptionSetValue>("statecode")?.Value == (int)cow_backgroundoperationState.Inactive)
			{
				logger.Info($"Background operation {baseOperation.BackgroundOperationId} ended while the service was stopped; its saved state was removed.");
				var endedWithError = job.GetAttributeValue<OptionSetValue>("statuscode")?.Value == (int)cow_backgroundoperation_statuscode.Error;
				JobTargetProgress.Release(orgService, job, endedWithError, endedWithError ? "The job ended with an error - see Jobs." : "Cancelled before it finished.");
				savedStateHandler.ClearSavedState();
				return;
			}

			// Impersonation is read from the job as it is now, not from the saved state, so the
			// current owner and cow_RunAsCurrentUser apply.
			Guid? runAsUserId = GetImpersonatedUserFromBackgroundOperation(baseOperation.BackgroundOperationId);

			baseOperation.SavedStateHandler = savedStateHandler;
			baseOperation.OrgService = orgService;
			baseOperation.OrgServiceAsCurrentUser = runAsUserId.HasValue
				? new CrmConnectionManager(this.connectionStringProvider).GetImpersonatedConnection(runAsUserId.Value)
				: orgService;
			baseOperation.StoppedHandler = stoppedHandler;
			baseOperation.Resumed = true;
			processor.Setup(baseOperation);
			processor.Start();
		}

		/// <summary>
		/// Null when the job has been deleted.
		/// </summary>
		private static Entity ReadJob(Guid backgroundOperationId, ColumnSet columns)
		{
			Entity found = null;
			new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(() =>
			{
				var query = new QueryExpression(cow_backgroundoperation.EntityLogicalName)
				{
					ColumnSet = columns,
					TopCount = 1,
					NoLock = true
				};
				// The job is looked up with a query rather than Retrieve, so a deleted job gives
				// null instead of an exception.
				query.Criteria.AddCondition("cow_backgroundoperationid", ConditionOperator.Equal, backgroundOperationId);
				found = orgService.RetrieveMultiple(query).Entities.FirstOrDefault();
			});
			return found;
		}

		private void MarkBackgroundOperationAsRunning(cow_backgroundoperation backgroundOperation)
		{
			var opToUpdate = new cow_backgroundoperation
			{
				Id = backgroundOperation.Id,
				statuscode = new OptionSetValue((int)cow_backgroundoperation_statuscode.InProgress)
			};
			new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(
				() => orgService.Update(opToUpdate));
		}

		private void MarkBackgroundOperationAsError(Guid backgroundOperationId, string errorMessage, string savedState)
		{
			// The job is read before the status is written, so that what it was
			// holding can be released afterwards.
			Entity job = null;
			// A failed read does not stop the job being marked failed. With no job, the log starts
			// empty and nothing is released.
			try
			{
				job = ReadJob(backgroundOperationId,
					new ColumnSet("cow_log", "cow_type", "cow_ddphoneticmatchid", "cow_dataqualityruleid", "cow_parameters", "cow_bulkoperationid"));
			}
			catch (Exception ex)
			{
				logger.Warn(ex, $"Could not read background operation {backgroundOperationId} before marking it failed.");
			}

			// "Working on" is cleared with the rest of the terminal fields: a job that is
			// not running says it no longer is.
			try
			{
				var log = job?.GetAttributeValue<string>("cow_log") ?? "";
				var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
				// The newest entry goes first, so truncation from the start keeps the newest
				// entries. A 1,000,005-character log is cut to its first 999,990 characters.
				log = $"{timestamp} ERROR: {errorMessage}\r\n{log}";
				var opToUpdate = new cow_backgroundoperation
				{
					Id = backgroundOperationId,
					cow_Log = log.Length > MaxSavedStateLength ? log.Substring(0, MaxSavedStateLength - 10) : log,
					cow_WorkingOn = null
				};
				new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(
					() => orgService.Update(opToUpdate));
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"Could not write the error into the log of background operation {backgroundOperationId}: {ex.Message}");
			}

			var setStateReq = new SetStateRequest
			{
				EntityMoniker = new EntityReference(
					cow_backgroundoperation.EntityLogicalName,
					backgroundOperationId),
				State = new OptionSetValue((int)cow_backgroundoperationState.Inactive),
				Status = new OptionSetValue((int)cow_backgroundoperation_statuscode.Error)
			};
			// This is outside a try: if it throws, the saved state is not kept, nothing is
			// released, and the exception reaches the caller.
			new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(
				() => orgService.Execute(setStateReq));

			if (!string.IsNullOrEmpty(savedState))
			{
				// A large saved state cannot be stored on the job.
				if (savedState.Length > MaxSavedStateLength)
				{
					// The first error already occurred; a second exception here would
					// hide it.
					logger.Warn(
						$"The saved state of background operation {backgroundOperationId} ({savedState.Length:N0} characters) is too large to keep on the job; it was not stored.");
				}
				else
				{
					try
					{
						var opToUpdate = new cow_backgroundoperation
						{
							Id = backgroundOperationId,
							cow_SavedState = savedState
						};
						// This is a single attempt without RetryExecutor. A failure is only warned
						// about, so the first error stays the one reported.
						orgService.Update(opToUpdate);
					}
					catch (Exception ex)
					{
						logger.Warn(
							ex,
							$"Could not store the saved state of failed background operation {backgroundOperationId}.");
					}
				}
			}

			if (job == null)
			{
				return;
			}
			JobTargetProgress.Release(orgService, job, true, "The job ended with an error - see Jobs.");
			// A detection run is waiting on this job before it finishes; it is marked as stopped.
			var detectionRun = job.GetAttributeValue<EntityReference>("cow_bulkoperationid");
			// Only a bulk detection job that points at a detection run has one to stop.
			if (job.GetAttributeValue<OptionSetValue>("cow_type")?.Value == (int)cow_backgroundoperation_Type.BulkDetection
				&& detectionRun != null)
			{
				try
				{
					DetectionRunCompletion.Stopped(orgService, detectionRun.Id);
				}
				catch (Exception ex)
				{
					logger.Warn(ex, $"Could not mark detection run {detectionRun.Id} as stopped.");
				}
			}
		}

		private cow_backgroundoperation GetPendingOperation()
		{
			cow_backgroundoperation backgroundOperation = null;
			new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(() =>
			{
				var query = new QueryExpression(cow_backgroundoperation.EntityLogicalName)
				{
					ColumnSet = new ColumnSet(true),
					TopCount = 1,
					NoLock = true
				};
				query.Criteria.AddCondition("cow_type", ConditionOperator.NotNull);
				query.Criteria.AddFilter(JobQueue.DueNow(DateTime.UtcNow));
				if (HasQueueColumns())
				{
					JobQueue.ApplyOrder(query);
				}
				else
				{
					// Without the queue columns, the oldest job comes first.
					query.AddOrder("createdon", OrderType.Ascending);
				}
				var backgroundOperationEntity = orgService.RetrieveMultiple(query).Entities.FirstOrDefault();
				backgroundOperation = backgroundOperationEntity?.ToEntity<cow_backgroundoperation>();
			});
			return backgroundOperation;
		}

		// Whether the job table has the queue columns. Once found they are taken as
		// present; a missing column is looked for again after ten minutes.
		private static bool HasQueueColumns()
		{
			// A column that was found is cached for the life of the process. Any exception while
			// probing, including a connection fault, counts as missing. Missing is probed again
			// after 10 minutes, so a job table updated later starts to use the queue order.
			if (queueColumns == true)
			{
				return true;
			}
			if (queueColumns == false && DateTime.UtcNow - queueColumnsProbedAt < TimeSpan.FromMinutes(10))
			{
				return false;
			}
			try
			{
				orgService.Execute(new Microsoft.Xrm.Sdk.Messages.RetrieveAttributeRequest
				{
					EntityLogicalName = cow_backgroundoperation.EntityLogicalName,
					LogicalName = "cow_dueon"
				});
				queueColumns = true;
			}
			catch (Exception)
			{
				queueColumns = false;
			}
			queueColumnsProbedAt = DateTime.UtcNow;
			return queueColumns.Value;
		}

		private static bool? queueColumns;
		private static DateTime queueColumnsProbedAt;

		private Guid? GetImpersonatedUserFromBackgroundOperation(Guid backgroundOperationId)
		{
			var data = new DataContext(orgService);
			Guid? runAsUserId = null;

			new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(() =>
			{
				var runAs = (from bo in data.cow_backgroundoperationSet
							 where bo.cow_backgroundoperationId == backgroundOperationId
							 select new { bo.OwnerId, RunAsCurrentUser = bo.cow_RunAsCurrentUser ?? false })
							 .FirstOrDefault();
				// A null cow_RunAsCurrentUser counts as false, so the job runs as the service
				// connection.
				runAsUserId = runAs?.RunAsCurrentUser == true
					? runAs.OwnerId.Id
					: (Guid?)null;
			});

			return runAsUserId;
		}

		/// <summary>
		/// Null when the operation is set up. Anything else is why it was not -
		/// the job is failed with that reason, rather than left to choke polls.
		/// </summary>
		private string InitiateProcessor(cow_backgroundoperation backgroundOperation)
		{
			if (backgroundOperation?.cow_Type == null)
			{
				return "it has no job type.";
			}

			IOperation operation = null;

			try
			{
				switch (backgroundOperation.cow_Type.Value)
				{
					case (int)cow_backgroundoperation_Type.BulkDetection:
						operation = InitializeBulkDetection(backgroundOperation);
						break;
					case (int)cow_backgroundoperation_Type.BulkMerge:
						operation = InitializeBulkMerge(backgroundOperation);
						break;
					case (int)cow_backgroundoperation_Type.FillPhoneticField:
						operation = InitializeFillPhoneticField(backgroundOperation);
						break;
					case (int)cow_backgroundoperation_Type.DataQualityRuleInitialCalculation:
						operation = InitializeDataQualityRuleInitialCalculation(backgroundOperation);
						break;
					case (int)cow_backgroundoperation_Type.DataQualityScoreRecalculation:
						operation = InitializeDataQualityScoreRecalculation(backgroundOperation);
						break;
					case (int)cow_backgroundoperation_Type.DataQualityEntityCalculation:
						operation = InitializeDataQualityEntityCalculation(backgroundOperation);
						break;
					case (int)cow_backgroundoperation_Type.HealthSnapshot:
						operation = InitializeHealthSnapshot(backgroundOperation);
						break;
					case (int)cow_backgroundoperation_Type.MergeUndo:
						operation = InitializeMergeUndo(backgroundOperation);
						break;
					case (int)cow_backgroundoperation_Type.MergeRest:
						operation = InitializeMergeRest(backgroundOperation);
						break;
					default:
						// A type this service build does not know - a newer build than this one.
						return $"job type {backgroundOperation.cow_Type.Value} is not known to this background service (version {typeof(BackgroundJobManager).Assembly.GetName().Version}). Update the background service.";
				}
			}
			catch (CannotStartException ex)
			{
				return ex.Message;
			}

			// BulkDetection without a rule, and BulkMerge, MergeUndo or MergeRest without
			// cow_Parameters, come back null.
			if (operation == null)
			{
				switch (backgroundOperation.cow_Type.Value)
				{
					case (int)cow_backgroundoperation_Type.BulkDetection:
						return "it has no duplicate rule - the rule may have been deleted.";
					case (int)cow_backgroundoperation_Type.BulkMerge:
						return "it has no merge settings. A merge runs from a detection run (Merge on the run page, or the rule's automatic merge).";
					default:
						return "its settings are incomplete.";
				}
			}

			// The handlers are set here for every type rather than in each Initialize method.
			// Resumed is left unset, because this is a fresh start.
			operation.SavedStateHandler = savedStateHandler;
			operation.StoppedHandler = stoppedHandler;
			processor.Setup(operation);
			return null;
		}

		// Why a job cannot start; the job is failed with this reason.
		private class CannotStartException : Exception
		{
			public CannotStartException(string reason) : base(reason) { }
		}

		private IOperation InitializeBulkDetection(cow_backgroundoperation backgroundOperation)
		{
			if (backgroundOperation?.cow_DuplicateDetectionRuleId == null)
			{
				return null;
			}

			var operationArguments = new BulkDetectionInitialize.ArgsContainer
			{
				RuleId = backgroundOperation.cow_DuplicateDetectionRuleId.Id,
				RecordsIdFilter = backgroundOperation.cow_RecordIdsFilter,
				FilteringViewId = backgroundOperation.cow_FilteringViewId
			};

			return new BulkDetectionInitialize
			{
				BackgroundOperationId = backgroundOperation.Id,
				OrgService = orgService,
				OrgServiceAsCurrentUser = backgroundOperation.cow_RunAsCurrentUser == true
					? new CrmConnectionManager(this.connectionStringProvider).GetImpersonatedConnection(backgroundOperation.OwnerId.Id)
					: orgService,
				Args = operationArguments
			};
		}

		private IOperation InitializeBulkMerge(cow_backgroundoperation backgroundOperation)
		{
			if (string.IsNullOrWhiteSpace(backgroundOperation?.cow_Parameters))
			{
				// The merge reads its selection and its settings from here, so a job without
				// them has nothing to work on.
				return null;
			}

			var request = JsonConvert.DeserializeObject<MergeBulkRequest>(backgroundOperation.cow_Parameters);

			return new BulkMergeMerge
			{
				BackgroundOperationId = backgroundOperation.Id,
				OrgService = orgService,
				OrgServiceAsCurrentUser = backgroundOperation.cow_RunAsCurrentUser == true
					? new CrmConnectionManager(this.connectionStringProvider).GetImpersonatedConnection(backgroundOperation.OwnerId.Id)
					: orgService,
				Args = new BulkMergeMerge.ArgsContainer
				{
					Request = request,
					Number = 1
				}
			};
		}

		private IOperation InitializeFillPhoneticField(cow_backgroundoperation backgroundOperation)
		{
			if (backgroundOperation.cow_DDPhoneticMatchId == null)
			{
				throw new CannotStartException("it has no match key.");
			}
			var queryMatchKey = new QueryExpression(cow_PhoneticMatchField.EntityLogicalName)
			{
				ColumnSet = new ColumnSet(true),
				TopCount = 1
			};
			queryMatchKey.Criteria.AddCondition("cow_phoneticmatchfieldid", ConditionOperator.Equal, backgroundOperation.cow_DDPhoneticMatchId.Id);
			var matchKey = orgService.RetrieveMultiple(queryMatchKey).Entities.FirstOrDefault()?.ToEntity<cow_PhoneticMatchField>();
			if (matchKey == null)
			{
				throw new CannotStartException("its match key no longer exists - it may have been deleted.");
			}

			// The match key holds everything the job needs.
			Func<string, CannotStartException> incomplete = column =>
				new CannotStartException($"its match key's settings are incomplete (no {column}). Open the match key and save it again.");
			return new FillPhoneticFieldInitialize
			{
				BackgroundOperationId = backgroundOperation.Id,
				OrgService = orgService,
				OrgServiceAsCurrentUser = backgroundOperation.cow_RunAsCurrentUser == true
					? new CrmConnectionManager(this.connectionStringProvider).GetImpersonatedConnection(backgroundOperation.OwnerId.Id)
					: orgService,
				Args = new FillPhoneticFieldInitialize.ArgsContainer
				{
					PhoneticMatchFieldId = backgroundOperation.cow_DDPhoneticMatchId.Id,
					Entity = matchKey.cow_EntitySchemaName ?? throw incomplete("table"),
					Field = matchKey.cow_FieldSchemaName ?? throw incomplete("column"),
					PhoneticField = matchKey.cow_PhoneticFieldSchemaName ?? throw incomplete("key column"),
					AlternateField = matchKey.cow_AlternateFieldSchemaName,
					IdField = matchKey.cow_PrimaryIdAttribute ?? throw incomplete("primary id column"),
					MetaphoneLanguage = (matchKey.cow_Language ?? throw incomplete("language")).Value,
					KeyType = matchKey.cow_KeyType ?? 0,
					Region = matchKey.cow_KeyRegion,
					Options = matchKey.cow_KeyOptions,
					RefillAll = matchKey.cow_RefillAll ?? false
				}
			};
		}

		private IOperation InitializeDataQualityRuleInitialCalculation(cow_backgroundoperation backgroundOperation)
		{
			var activeRule = ActiveDataQualityRule(backgroundOperation);

			// The recalculation request is stored on the job itself; without it the
			// run uses the request's defaults.
			DataQualityRuleRecalcRequest recalcRequest = string.IsNullOrWhiteSpace(backgroundOperation.cow_Parameters)
				? new DataQualityRuleRecalcRequest()
				: JsonConvert.DeserializeObject<DataQualityRuleRecalcRequest>(backgroundOperation.cow_Parameters);

			return new DataQualityRuleCalculationInitialize
			{
				BackgroundOperationId = backgroundOperation.Id,
				OrgService = orgService,
				OrgServiceAsCurrentUser = backgroundOperation.cow_RunAsCurrentUser == true
					? new CrmConnectionManager(this.connectionStringProvider).GetImpersonatedConnection(backgroundOperation.OwnerId.Id)
					: orgService,
				Args = new DataQualityRuleCalculationInitialize.ArgsContainer
				{
					Config = activeRule,
					Recalculate = recalcRequest.Recalculate
				}
			};
		}

		private IOperation InitializeHealthSnapshot(cow_backgroundoperation backgroundOperation)
		{
			// The default is 60 minutes. A missing or non-positive value keeps 60, so 0 gives 60
			// and 15 gives 15.
			var minimumGapMinutes = 60;
			if (!string.IsNullOrWhiteSpace(backgroundOperation.cow_Parameters))
			{
				var args = PluginJson.DeserializeObject<HealthSnapshotRun.ArgsContainer>(backgroundOperation.cow_Parameters);
				if (args != null && args.MinimumGapMinutes > 0)
				{
					minimumGapMinutes = args.MinimumGapMinutes;
				}
			}
			return new HealthSnapshotRun
			{
				BackgroundOperationId = backgroundOperation.Id,
				OrgService = orgService,
				OrgServiceAsCurrentUser = orgService,
				Args = new HealthSnapshotRun.ArgsContainer
				{
					MinimumGapMinutes = minimumGapMinutes
				}
			};
		}

		private IOperation InitializeMergeUndo(cow_backgroundoperation backgroundOperation)
		{
			if (string.IsNullOrWhiteSpace(backgroundOperation?.cow_Parameters))
			{
				return null;
			}

			return new MergeUndoRun
			{
				BackgroundOperationId = backgroundOperation.Id,
				OrgService = orgService,
				OrgServiceAsCurrentUser = backgroundOperation.cow_RunAsCurrentUser == true
					? new CrmConnectionManager(this.connectionStringProvider).GetImpersonatedConnection(backgroundOperation.OwnerId.Id)
					: orgService,
				Args = new MergeUndoRun.ArgsContainer()
			};
		}

		private IOperation InitializeMergeRest(cow_backgroundoperation backgroundOperation)
		{
			if (string.IsNullOrWhiteSpace(backgroundOperation?.cow_Parameters))
			{
				return null;
			}

			return new MergeRestRun
			{
				BackgroundOperationId = backgroundOperation.Id,
				OrgService = orgService,
				OrgServiceAsCurrentUser = backgroundOperation.cow_RunAsCurrentUser == true
					? new CrmConnectionManager(this.connectionStringProvider).GetImpersonatedConnection(backgroundOperation.OwnerId.Id)
					: orgService,
				Args = new MergeRestRun.ArgsContainer()
			};
		}

		private IOperation InitializeDataQualityEntityCalculation(cow_backgroundoperation backgroundOperation)
		{
			if (string.IsNullOrWhiteSpace(backgroundOperation.cow_Parameters))
			{
				throw new CannotStartException("it has no settings - it does not say which table to calculate.");
			}
			var parameters = PluginJson.DeserializeObject<EntityCalculationJobParameters>(backgroundOperation.cow_Parameters);
			if (parameters == null || string.IsNullOrWhiteSpace(parameters.Entity))
			{
				throw new CannotStartException("its settings do not say which table to calculate.");
			}
			// An empty array means the table has no active rules.
			if (DataQualityRuleConfigurationHelper.Get(orgService, parameters.Entity).Length == 0)
			{
				// The rules may have been deactivated since the job was started - calculating
				// to missing columns would just fail the job with an Invalid Column error.
				throw new CannotStartException($"no active data quality rules exist for table '{parameters.Entity}'.");
			}
			return new DataQualityEntityCalcInitialize
			{
				BackgroundOperationId = backgroundOperation.Id,
				OrgService = orgService,
				OrgServiceAsCurrentUser = backgroundOperation.cow_RunAsCurrentUser == true
					? new CrmConnectionManager(this.connectionStringProvider).GetImpersonatedConnection(backgroundOperation.OwnerId.Id)
					: orgService,
				Args = new DataQualityEntityCalcInitialize.ArgsContainer
				{
					Entity = parameters.Entity,
					OnlyMissing = parameters.OnlyMissing
				}
			};
		}

		// Throws with the reason when the rule behind the job cannot be used: a job
		// whose rule was deleted or is not active is an error, not a run over nothing.
		private DataQualityRuleConfig ActiveDataQualityRule(cow_backgroundoperation backgroundOperation)
		{
			if (backgroundOperation.cow_DataQualityRuleId == null)
			{
				throw new CannotStartException("it has no data quality rule.");
			}
			// Get returns null when the rule is deleted or inactive.
			return DataQualityRuleConfigurationHelper.Get(orgService, backgroundOperation.cow_DataQualityRuleId.Id)
				?? throw new CannotStartException("its data quality rule no longer exists or is not active.");
		}

		private IOperation InitializeDataQualityScoreRecalculation(cow_backgroundoperation backgroundOperation)
		{
			var activeRule = ActiveDataQualityRule(backgroundOperation);
			return new DataQualityScoreRecalcInitialize
			{
				BackgroundOperationId = backgroundOperation.Id,
				OrgService = orgService,
				OrgServiceAsCurrentUser = backgroundOperation.cow_RunAsCurrentUser == true
					? new CrmConnectionManager(this.connectionStringProvider).GetImpersonatedConnection(backgroundOperation.OwnerId.Id)
					: orgService,
				Args = new DataQualityScoreRecalcInitialize.ArgsContainer
				{
					RuleId = backgroundOperation.cow_DataQualityRuleId.Id,
					Entity = activeRule.Entity,
					PrimaryIdAttribute = activeRule.PrimaryIdAttribute
				}
			};
		}
	}
}
