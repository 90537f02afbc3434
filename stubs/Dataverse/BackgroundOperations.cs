// Stand-in for the Dataverse host's plug-in pipeline: background operations (ExecuteBackgroundOperation and the
// OnBackgroundOperationComplete event), the asynchronous service that runs queued work after the top-level call has
// returned, and the timer that wakes due jobs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;

namespace DuplicateDetection.Dataverse
{
	public sealed partial class Pipeline
	{
		private const string BackgroundOperationTable = "backgroundoperation";
		private const string CompleteMessage = "OnBackgroundOperationComplete";
		private const string BatchApi = "cow_ProcessBackgroundBatch";

		/// <summary>Work handed to the asynchronous service, run in order by one background thread.</summary>
		private readonly Queue<Action> pending = new Queue<Action>();
		private Thread worker;
		private bool working;

		/// <summary>
		/// The top-level call ends (under the organisation's lock): its writes stay, and the asynchronous steps and background
		/// operations it queued go to the asynchronous service, which runs them after the call has returned.
		/// </summary>
		public void AfterTopLevel()
		{
			Commit(0);
			if (after.Count == 0)
				return;
			lock (pending)
			{
				foreach (var work in after)
					pending.Enqueue(work);
				after.Clear();
				if (worker == null)
				{
					worker = new Thread(Work) { IsBackground = true, Name = "Dataverse asynchronous service" };
					worker.Start();
				}
				Monitor.PulseAll(pending);
			}
		}

		/// <summary>Blocks until the asynchronous service has nothing left to do (including work queued while waiting).</summary>
		public void WaitForAsync()
		{
			lock (pending)
				while (pending.Count > 0 || working)
					Monitor.Wait(pending);
		}

		/// <summary>The asynchronous service: runs queued work outside the organisation's lock; each service call of it is a top-level call.</summary>
		private void Work()
		{
			while (true)
			{
				Action next;
				lock (pending)
				{
					if (pending.Count == 0)
					{
						working = false;
						worker = null;
						Monitor.PulseAll(pending);
						return;
					}
					next = pending.Dequeue();
					working = true;
				}
				try
				{
					next();
				}
				catch (Exception ex)
				{
					// A failure ends its own system job only.
					TracingService.Write($"asynchronous work failed: {ex.Message}");
				}
			}
		}

		/// <summary>
		/// The host's timer, once: wakes due jobs. With the kickoff steps registered, a scheduled job whose time has come
		/// gets an update (as the wait workflow would give it); with the batch custom API, one batch runs as a background
		/// operation, whose completion pumps further batches.
		/// </summary>
		public void RunTimer()
		{
			// A first request loads (or reloads) the organisation before the registrations are read.
			var query = new QueryExpression("cow_backgroundoperation") { ColumnSet = new ColumnSet("cow_scheduledon") };
			query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
			query.Criteria.AddCondition("statuscode", ConditionOperator.Equal, 1);
			query.Criteria.AddCondition("cow_scheduledon", ConditionOperator.NotNull);
			query.Criteria.AddCondition("cow_scheduledon", ConditionOperator.LessEqual, org.UtcNow);
			var due = ((RetrieveMultipleResponse)org.Execute(new RetrieveMultipleRequest { Query = query }, org.SystemUserId, null)).EntityCollection;

			var registered = org.Run(() => Catalog);
			if (registered.Steps.Any(s => s.TypeName != null && s.TypeName.EndsWith("JobKickoff", StringComparison.Ordinal)))
			{
				foreach (var job in due.Entities)
				{
					var wake = new Entity("cow_backgroundoperation", job.Id) { ["cow_scheduledon"] = job["cow_scheduledon"] };
					org.Execute(new UpdateRequest { Target = wake }, org.SystemUserId, null);
				}
			}
			if (registered.CustomApis.ContainsKey(BatchApi)
				&& registered.Steps.Any(s => StepCatalog.SameMessage(s.Message, CompleteMessage)))
			{
				var batch = new OrganizationRequest("ExecuteBackgroundOperation") { Parameters = { { "Request", new OrganizationRequest(BatchApi) } } };
				org.Execute(batch, org.SystemUserId, null);
			}
		}

		/// <summary>ExecuteBackgroundOperation: records the operation; it runs after the top-level call returns.</summary>
		private OrganizationResponse ScheduleBackgroundOperation(OrganizationRequest request, Guid userId)
		{
			if (!request.Parameters.TryGetValue("Request", out var value) || !(value is OrganizationRequest inner) || string.IsNullOrEmpty(inner.RequestName))
				throw Fault(-2147220989, "ExecuteBackgroundOperation needs a Request parameter holding the request to run.");

			var row = new Entity(BackgroundOperationTable) { ["name"] = inner.RequestName };
			SetColumn(row, "backgroundoperationstatecode", 0);
			SetColumn(row, "backgroundoperationstatuscode", 0);
			var id = ((CreateResponse)org.ExecuteCore(new CreateRequest { Target = row }, org.SystemUserId)).id;
			after.Add(() => org.Run(() => RunBackgroundOperation(id, inner, userId)));

			var response = new OrganizationResponse { ResponseName = "ExecuteBackgroundOperation" };
			response.Results["BackgroundOperationId"] = id;
			response.Results["Location"] = "/api/backgroundoperation/" + id;
			return response;
		}

		/// <summary>Runs under the organisation's lock, as one top-level call of the asynchronous service.</summary>
		private bool RunBackgroundOperation(Guid id, OrganizationRequest inner, Guid userId)
		{
			var locked = new Entity(BackgroundOperationTable, id);
			SetColumn(locked, "backgroundoperationstatecode", 2);
			SetColumn(locked, "backgroundoperationstatuscode", 20);
			SetColumn(locked, "starttime", org.UtcNow);
			Write(locked);

			int status;
			string error = null;
			ParameterCollection outputs = null;
			try
			{
				// Out of the caller's transaction, as a fresh top-level request of the same user.
				outputs = Execute(inner, userId, null, false).Results;
				status = 30;
			}
			catch (Exception ex)
			{
				status = 31;
				error = ex.Message;
				TracingService.Write($"background operation {inner.RequestName} failed: {ex.Message}");
			}

			var done = new Entity(BackgroundOperationTable, id);
			SetColumn(done, "backgroundoperationstatecode", 3);
			SetColumn(done, "backgroundoperationstatuscode", status);
			SetColumn(done, "errormessage", error);
			SetColumn(done, "outputparameters", outputs == null ? null : OutputsJson(outputs));
			SetColumn(done, "endtime", org.UtcNow);
			Write(done);

			RaiseComplete(id, inner.RequestName, status, userId);
			return true;
		}

		/// <summary>OnBackgroundOperationComplete goes to the post-operation steps registered on it.</summary>
		private void RaiseComplete(Guid id, string operationName, int status, Guid userId)
		{
			var context = new PluginExecutionContext
			{
				MessageName = CompleteMessage,
				PrimaryEntityName = "none",
				UserId = userId,
				InitiatingUserId = userId,
				OrganizationId = org.OrganizationId,
				OperationId = id,
				OperationCreatedOn = org.UtcNow,
				IsInTransaction = false,
			};
			context.InputParameters["PayloadType"] = 0;
			context.InputParameters["LocationUrl"] = "/api/backgroundoperation/" + id;
			context.InputParameters["BackgroundOperationId"] = id;
			context.InputParameters["CallbackUrl"] = null;
			context.OutputParameters["OperationName"] = operationName;
			context.OutputParameters["BackgroundOperationStateCode"] = 3;
			context.OutputParameters["BackgroundOperationStatusCode"] = status;
			var steps = Catalog.Steps.Where(s => StepCatalog.SameMessage(s.Message, CompleteMessage)).ToList();
			var mark = undo.Count;
			try
			{
				RunStage(steps, 40, context, null, null);
				Commit(mark);
			}
			catch (Exception ex)
			{
				RollBack(mark);
				TracingService.Write($"{CompleteMessage} step failed: {ex.Message}");
			}
		}

		/// <summary>Sets a column of the backgroundoperation row when the table has it, typed by its metadata.</summary>
		private void SetColumn(Entity row, string column, object value)
		{
			var attribute = org.Metadata.Table(row.LogicalName)?.Attribute(column);
			if (attribute == null)
				return;
			if (value is int number && (attribute.Type == "Picklist" || attribute.Type == "State" || attribute.Type == "Status"))
				value = new OptionSetValue(number);
			row[column] = value;
		}

		private void Write(Entity row)
		{
			try
			{
				org.ExecuteCore(new UpdateRequest { Target = row }, org.SystemUserId);
			}
			catch (FaultException<OrganizationServiceFault> ex)
			{
				TracingService.Write($"backgroundoperation {row.Id} could not be updated: {ex.Message}");
			}
		}

		private static string OutputsJson(ParameterCollection outputs)
		{
			var json = new JObject();
			foreach (var pair in outputs)
				json[pair.Key] = pair.Value == null ? JValue.CreateNull() : pair.Value is bool || pair.Value is int || pair.Value is long || pair.Value is string ? JToken.FromObject(pair.Value) : pair.Value.ToString();
			return json.ToString(Newtonsoft.Json.Formatting.None);
		}
	}
}
