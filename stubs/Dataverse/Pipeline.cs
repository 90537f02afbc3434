// Stand-in for the Dataverse host's plug-in pipeline: runs the registered plug-in steps of stages 10, 20 and 40 around
// the platform operation (stage 30) or a custom API's plug-in, queues asynchronous steps until the top-level call has
// returned, and keeps row versions for optimistic concurrency.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Dataverse
{
	public sealed partial class Pipeline
	{
		/// <summary>ISV code aborted the operation: the error code of a plug-in exception.</summary>
		internal const int PluginErrorCode = -2147220891;

		/// <summary>Row version mismatch, as ProcessBackgroundBatchOperation and MergeUndo expect it.</summary>
		internal const int RowVersionMismatch = -2147088254;

		/// <summary>Synchronous requests nested deeper than this are refused as an endless loop.</summary>
		private const int MaxNesting = 8;

		private readonly Organization org;
		private StepCatalog catalog;

		/// <summary>Work to do after the top-level call: asynchronous steps and background operations.</summary>
		private readonly List<Action> after = new List<Action>();

		private long lastVersion;

		public Pipeline(Organization org)
		{
			this.org = org ?? throw new ArgumentNullException(nameof(org));
		}

		/// <summary>Forgets the cached registrations (the organisation was reloaded or imported without the pipeline).</summary>
		internal void Invalidate()
		{
			catalog = null;
		}

		private StepCatalog Catalog => catalog ??= StepCatalog.Load(org);

		public OrganizationResponse Execute(OrganizationRequest request, Guid userId, object parentContext)
		{
			return Execute(request, userId, parentContext as PluginExecutionContext, true);
		}

		private OrganizationResponse Execute(OrganizationRequest request, Guid userId, PluginExecutionContext parent, bool inTransaction)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (userId == Guid.Empty)
				userId = org.AdministratorId;
			if (string.Equals(request.RequestName, "ExecuteMultiple", StringComparison.OrdinalIgnoreCase))
				return ExecuteMultiple(request, userId, parent);

			var queued = after.Count;
			var mark = undo.Count;
			try
			{
				var response = Run(request, userId, parent, inTransaction);
				// A request of its own (not sent by a plug-in) ends its transaction here.
				if (parent == null)
					Commit(mark);
				return response;
			}
			catch (Exception)
			{
				// The request is rolled back, so the work it queued does not happen either.
				RollBack(mark);
				if (after.Count > queued)
					after.RemoveRange(queued, after.Count - queued);
				throw;
			}
		}

		private OrganizationResponse Run(OrganizationRequest request, Guid userId, PluginExecutionContext parent, bool inTransaction)
		{
			var nesting = parent == null ? 0 : parent.Nesting + 1;
			if (nesting > MaxNesting)
				throw Fault(PluginErrorCode, "This workflow job was canceled because the workflow that started it included an infinite loop. Correct the workflow logic and try again.");

			// Dataverse works on its own copy of the request and its Target: the caller's objects stay as they were.
			if (request.Parameters.TryGetValue("Target", out var given) && given is Entity givenEntity)
			{
				var own = (OrganizationRequest)Activator.CreateInstance(request.GetType());
				own.RequestName = request.RequestName;
				own.RequestId = request.RequestId;
				own.Parameters = PluginExecutionContext.CopyOf(request.Parameters);
				var copy = new Entity(givenEntity.LogicalName, givenEntity.Id) { RowVersion = givenEntity.RowVersion, EntityState = givenEntity.EntityState };
				copy.Attributes.AddRange(givenEntity.Attributes);
				copy.KeyAttributes.AddRange(givenEntity.KeyAttributes);
				copy.RelatedEntities.AddRange(givenEntity.RelatedEntities);
				own.Parameters["Target"] = copy;
				request = own;
			}
			var message = request.RequestName;
			// An update's Target names its row by Id or by the primary key column; plug-ins see both.
			if (string.Equals(message, "Update", StringComparison.OrdinalIgnoreCase) && request.Parameters.TryGetValue("Target", out var updated) && updated is Entity updatedEntity)
				AddPrimaryId(updatedEntity);
			var catalogNow = Catalog;
			catalogNow.CustomApis.TryGetValue(message ?? "", out var customApi);
			PrimaryEntity(request, out var entityName, out var entityId);

			var context = new PluginExecutionContext
			{
				MessageName = message,
				PrimaryEntityName = entityName,
				PrimaryEntityId = entityId,
				UserId = userId,
				InitiatingUserId = parent?.InitiatingUserId ?? userId,
				Depth = parent == null ? 1 : parent.Depth + 1,
				Nesting = nesting,
				ParentContext = parent,
				OrganizationId = org.OrganizationId,
				CorrelationId = parent?.CorrelationId ?? Guid.NewGuid(),
				OperationId = Guid.NewGuid(),
				OperationCreatedOn = org.UtcNow,
				InputParameters = PluginExecutionContext.CopyOf(request.Parameters),
				// A nested request starts with the shared variables of the plug-in that sent it.
				SharedVariables = PluginExecutionContext.CopyOf(parent?.SharedVariables),
			};

			var skipSync = Bypass(request, "CustomSync");
			var skipAsync = Bypass(request, "CustomAsync");
			var steps = catalogNow.Steps.Where(s => StepCatalog.SameMessage(s.Message, message)
				&& (s.Entity == null || string.Equals(s.Entity, entityName, StringComparison.OrdinalIgnoreCase))
				&& (s.Mode == 1 ? !skipAsync : !skipSync)).ToList();

			// The record as it was, for pre-images (taken once, before anything changes).
			Entity before = null;
			if (steps.Any(s => s.Images.Any(i => i.IsPre)) && HasExistingRecord(message))
				before = Snapshot(entityName, entityId);

			// Stage 10 runs outside the transaction (unless the caller's own plug-in is inside one); 20 and 40 inside.
			context.IsInTransaction = parent?.IsInTransaction ?? false;
			RunStage(steps, 10, context, before, null);
			context.IsInTransaction = inTransaction;
			// From pre-operation on, a create's Target names its owner (the caller unless given).
			if (string.Equals(message, "Create", StringComparison.OrdinalIgnoreCase) && context.InputParameters.TryGetValue("Target", out var newRecord) && newRecord is Entity createdEntity
				&& !createdEntity.Contains("ownerid") && org.Metadata.Table(createdEntity.LogicalName)?.IsUserOwned == true)
				createdEntity["ownerid"] = new EntityReference("systemuser", userId == Guid.Empty ? org.AdministratorId : userId);
			RunStage(steps, 20, context, before, null);

			// Stage 30: the platform operation, or the custom API's plug-in.
			foreach (var pair in context.InputParameters)
				request.Parameters[pair.Key] = pair.Value;
			OrganizationResponse response;
			if (customApi != null)
				response = RunCustomApi(customApi, request, context);
			else if (string.Equals(message, "ExecuteBackgroundOperation", StringComparison.OrdinalIgnoreCase))
				response = ScheduleBackgroundOperation(request, userId);
			else
				response = Platform(request, userId, context);

			if (response is CreateResponse || string.Equals(message, "Create", StringComparison.OrdinalIgnoreCase))
			{
				if (response.Results.TryGetValue("id", out var id) && id is Guid created)
				{
					context.PrimaryEntityId = created;
					if (context.InputParameters.TryGetValue("Target", out var target) && target is Entity entity)
					{
						if (entity.Id == Guid.Empty)
							entity.Id = created;
						AddPrimaryId(entity);
					}
				}
			}
			if (message != null && StepCatalog.RegistrationTables.Contains(entityName ?? "") && IsWrite(message))
			{
				catalog = null;
				if (string.Equals(message, "Delete", StringComparison.OrdinalIgnoreCase) && string.Equals(entityName, "sdkmessageprocessingstep", StringComparison.OrdinalIgnoreCase))
					DeleteImagesOf(entityId);
			}

			// Stage 40 sees (and may change) the operation's output.
			context.OutputParameters = response.Results ??= new ParameterCollection();
			Entity afterImage = null;
			if (steps.Any(s => s.Stage == 40 && s.Images.Any(i => i.IsPost))
				&& !string.Equals(message, "Delete", StringComparison.OrdinalIgnoreCase) && !string.Equals(message, "RetrieveMultiple", StringComparison.OrdinalIgnoreCase))
				afterImage = Snapshot(entityName, context.PrimaryEntityId);
			RunStage(steps, 40, context, before, afterImage);
			return response;
		}

		/// <summary>Runs the steps of one stage in rank order; asynchronous post-operation steps are queued.</summary>
		private void RunStage(List<Step> steps, int stage, PluginExecutionContext context, Entity before, Entity afterImage)
		{
			foreach (var step in steps.Where(s => s.Stage == stage))
			{
				if (!Filtered(step, context))
					continue;
				var stepContext = context.ForStep(stage, step.Mode == 1 ? 1 : 0, StepMessage(step, context.MessageName),
					new EntityReference("sdkmessageprocessingstep", step.Id) { Name = step.Name });
				foreach (var image in step.Images)
				{
					if (image.IsPre && before != null)
						stepContext.PreEntityImages[image.Key] = Image(before, image.Attributes);
					if (image.IsPost && afterImage != null && stage == 40)
						stepContext.PostEntityImages[image.Key] = Image(afterImage, image.Attributes);
				}
				if (step.Mode == 1 && stage == 40)
				{
					var detached = stepContext.Detach();
					detached.PreEntityImages = stepContext.PreEntityImages;
					detached.PostEntityImages = stepContext.PostEntityImages;
					after.Add(() => RunAsync(step, detached));
					continue;
				}
				RunPlugin(step.TypeName, step.Configuration, step.SecureConfiguration, stepContext, step.Name);
			}
		}

		private void AddPrimaryId(Entity entity)
		{
			var primaryId = org.Metadata.Table(entity.LogicalName)?.PrimaryId;
			if (string.IsNullOrEmpty(primaryId))
				return;
			if (entity.Id == Guid.Empty && entity.Contains(primaryId) && entity[primaryId] is Guid id)
				entity.Id = id;
			if (entity.Id != Guid.Empty && !entity.Contains(primaryId))
				entity[primaryId] = entity.Id;
		}

		/// <summary>Steps with filtering attributes run on Update only when the Target holds one of them.</summary>
		private static bool Filtered(Step step, PluginExecutionContext context)
		{
			if (step.FilteringAttributes == null || !string.Equals(context.MessageName, "Update", StringComparison.OrdinalIgnoreCase))
				return true;
			if (!context.InputParameters.TryGetValue("Target", out var target) || !(target is Entity entity))
				return true;
			return entity.Attributes.Keys.Any(step.FilteringAttributes.Contains);
		}

		private static string StepMessage(Step step, string requested)
		{
			// SetState and SetStateDynamicEntity: the step sees the message it is registered on.
			return string.Equals(step.Message, requested, StringComparison.OrdinalIgnoreCase) ? requested : step.Message;
		}

		/// <summary>Runs on the asynchronous service, outside the organisation's lock: each service call of the plug-in is a top-level call.</summary>
		private void RunAsync(Step step, PluginExecutionContext context)
		{
			try
			{
				RunPlugin(step.TypeName, step.Configuration, step.SecureConfiguration, context, step.Name);
			}
			catch (Exception ex)
			{
				// An asynchronous step's failure ends its own system job only.
				TracingService.Write($"{step.Name}: asynchronous step failed: {ex.Message}");
			}
		}

		/// <summary>Runs one plug-in; any exception it throws reaches the caller as an OrganizationServiceFault.</summary>
		private void RunPlugin(string typeName, string unsecure, string secure, PluginExecutionContext context, string source)
		{
			try
			{
				var plugin = PluginTypes.Create(typeName, unsecure, secure);
				plugin.Execute(new PluginServiceProvider(org, context, new TracingService(source ?? typeName)));
			}
			catch (FaultException<OrganizationServiceFault>)
			{
				throw;
			}
			catch (Exception ex)
			{
				TracingService.Write($"{source ?? typeName}: {ex.GetType().Name}: {ex.Message}");
				throw Fault(PluginErrorCode, ex.Message);
			}
		}

		private OrganizationResponse RunCustomApi(CustomApi api, OrganizationRequest request, PluginExecutionContext context)
		{
			if (string.IsNullOrEmpty(api.TypeName))
				throw Fault(PluginErrorCode, $"The custom API {api.UniqueName} has no plug-in type.");
			var stepContext = context.ForStep(30, 0, request.RequestName, null);
			stepContext.OutputParameters = new ParameterCollection();
			RunPlugin(api.TypeName, null, null, stepContext, api.UniqueName);
			return new OrganizationResponse { ResponseName = request.RequestName, Results = stepContext.OutputParameters };
		}

		/// <summary>The platform operation, with row versions kept and checked.</summary>
		private OrganizationResponse Platform(OrganizationRequest request, Guid userId, PluginExecutionContext context)
		{
			var message = request.RequestName ?? "";
			Entity target = request.Parameters.TryGetValue("Target", out var t) ? t as Entity : null;
			var isCreate = string.Equals(message, "Create", StringComparison.OrdinalIgnoreCase);
			var isUpdate = string.Equals(message, "Update", StringComparison.OrdinalIgnoreCase);
			if (isUpdate && target != null && request.Parameters.TryGetValue("ConcurrencyBehavior", out var behavior)
				&& behavior is ConcurrencyBehavior cb && cb == ConcurrencyBehavior.IfRowVersionMatches)
			{
				var current = Snapshot(target.LogicalName, target.Id, "versionnumber");
				if (current == null)
					throw Fault(-2147220969, $"{target.LogicalName} With Id = {target.Id} Does Not Exist");
				if (string.IsNullOrEmpty(target.RowVersion) || target.RowVersion != RowVersionOf(current))
					throw Fault(RowVersionMismatch, "The version of the existing record doesn't match the RowVersion property provided.");
			}

			var stamped = false;
			if ((isCreate || isUpdate) && target != null && !target.Contains("versionnumber") && HasColumn(target.LogicalName, "versionnumber"))
			{
				target["versionnumber"] = NextVersion();
				stamped = true;
			}
			var recordUndo = PrepareUndo(request);
			OrganizationResponse response;
			try
			{
				// Requests the platform sends on its own (e.g. Merge's updates) are nested in this one.
				response = org.ExecuteCore(request, userId, context);
				recordUndo?.Invoke(response);
			}
			finally
			{
				if (stamped)
					target.Attributes.Remove("versionnumber");
			}

			if (response?.Results != null)
			{
				if (response.Results.TryGetValue("Entity", out var one) && one is Entity entity)
					SetRowVersion(entity);
				if (response.Results.TryGetValue("EntityCollection", out var many) && many is EntityCollection collection)
					foreach (var e in collection.Entities)
						SetRowVersion(e);
			}
			return response;
		}

		private static void SetRowVersion(Entity entity)
		{
			var version = RowVersionOf(entity);
			if (version != null)
				entity.RowVersion = version;
		}

		private static string RowVersionOf(Entity entity)
		{
			return entity != null && entity.Contains("versionnumber") && entity["versionnumber"] != null ? Convert.ToString(entity["versionnumber"], System.Globalization.CultureInfo.InvariantCulture) : null;
		}

		private long NextVersion()
		{
			lastVersion = Math.Max(lastVersion + 1, DateTime.UtcNow.Ticks / 10);
			return lastVersion;
		}

		private bool HasColumn(string table, string column)
		{
			return org.Metadata.Table(table)?.Attribute(column) != null;
		}

		/// <summary>Each inner request goes through the pipeline on its own.</summary>
		private OrganizationResponse ExecuteMultiple(OrganizationRequest request, Guid userId, PluginExecutionContext parent)
		{
			var settings = request.Parameters.TryGetValue("Settings", out var s) ? s as ExecuteMultipleSettings : null;
			var continueOnError = settings?.ContinueOnError ?? false;
			var returnResponses = settings?.ReturnResponses ?? false;
			var items = new ExecuteMultipleResponseItemCollection();
			var faulted = false;
			var requests = (request.Parameters.TryGetValue("Requests", out var r) ? r as OrganizationRequestCollection : null) ?? new OrganizationRequestCollection();
			for (var i = 0; i < requests.Count; i++)
			{
				try
				{
					var response = Execute(requests[i], userId, parent, true);
					if (returnResponses)
						items.Add(new ExecuteMultipleResponseItem { RequestIndex = i, Response = response });
				}
				catch (FaultException<OrganizationServiceFault> fault)
				{
					faulted = true;
					items.Add(new ExecuteMultipleResponseItem { RequestIndex = i, Fault = fault.Detail });
					if (!continueOnError)
						break;
				}
			}
			var result = new ExecuteMultipleResponse();
			result.Results["Responses"] = items;
			result.Results["IsFaulted"] = faulted;
			return result;
		}

		/// <summary>The table and row a request is about ("none" for a message without one).</summary>
		private static void PrimaryEntity(OrganizationRequest request, out string name, out Guid id)
		{
			name = "none";
			id = Guid.Empty;
			var p = request.Parameters;
			object value;
			if (p.TryGetValue("Target", out value) && value is Entity entity)
			{
				name = entity.LogicalName;
				id = entity.Id;
			}
			else if (p.TryGetValue("Target", out value) && value is EntityReference reference)
			{
				name = reference.LogicalName;
				id = reference.Id;
			}
			else if (p.TryGetValue("EntityMoniker", out value) && value is EntityReference moniker)
			{
				name = moniker.LogicalName;
				id = moniker.Id;
			}
			else if (p.TryGetValue("Query", out value))
			{
				switch (value)
				{
					case QueryExpression q: name = q.EntityName; break;
					case QueryByAttribute q: name = q.EntityName; break;
					case FetchExpression f:
						try
						{
							name = XDocument.Parse(f.Query).Descendants("entity").FirstOrDefault()?.Attribute("name")?.Value ?? name;
						}
						catch (System.Xml.XmlException)
						{
							// The platform operation reports the bad FetchXML.
						}
						break;
				}
			}
		}

		private static bool HasExistingRecord(string message)
		{
			return !string.Equals(message, "Create", StringComparison.OrdinalIgnoreCase)
				&& !string.Equals(message, "RetrieveMultiple", StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsWrite(string message)
		{
			return new[] { "Create", "Update", "Delete", "SetState", "SetStateDynamicEntity", "Associate", "Disassociate" }
				.Contains(message, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>BypassCustomPluginExecution skips every step; BypassBusinessLogicExecution names CustomSync/CustomAsync.</summary>
		private static bool Bypass(OrganizationRequest request, string kind)
		{
			if (request.Parameters.TryGetValue("BypassCustomPluginExecution", out var all) && all is bool b && b)
				return true;
			return request.Parameters.TryGetValue("BypassBusinessLogicExecution", out var some) && some is string s
				&& s.Split(',').Any(x => string.Equals(x.Trim(), kind, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The stored row (all or the named columns), or null when there is none.</summary>
		private Entity Snapshot(string table, Guid id, params string[] columns)
		{
			if (string.IsNullOrEmpty(table) || table == "none" || id == Guid.Empty)
				return null;
			try
			{
				var response = org.ExecuteCore(new RetrieveRequest
				{
					Target = new EntityReference(table, id),
					ColumnSet = columns.Length == 0 ? new ColumnSet(true) : new ColumnSet(columns)
				}, org.SystemUserId);
				return (Entity)response.Results["Entity"];
			}
			catch (FaultException<OrganizationServiceFault>)
			{
				return null;
			}
		}

		private static Entity Image(Entity record, string[] attributes)
		{
			var image = new Entity(record.LogicalName, record.Id);
			foreach (var pair in record.Attributes)
				if (attributes == null || attributes.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
					image[pair.Key] = pair.Value;
			foreach (var pair in record.FormattedValues)
				if (attributes == null || attributes.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
					image.FormattedValues[pair.Key] = pair.Value;
			image.RowVersion = RowVersionOf(record);
			return image;
		}

		/// <summary>A step's images go with it.</summary>
		private void DeleteImagesOf(Guid stepId)
		{
			var query = new QueryExpression("sdkmessageprocessingstepimage") { ColumnSet = new ColumnSet(false) };
			query.Criteria.AddCondition("sdkmessageprocessingstepid", ConditionOperator.Equal, stepId);
			try
			{
				var images = ((RetrieveMultipleResponse)org.ExecuteCore(new RetrieveMultipleRequest { Query = query }, org.SystemUserId)).EntityCollection;
				foreach (var image in images.Entities)
				{
					var delete = new DeleteRequest { Target = new EntityReference("sdkmessageprocessingstepimage", image.Id) };
					var recordUndo = PrepareUndo(delete);
					recordUndo?.Invoke(org.ExecuteCore(delete, org.SystemUserId));
				}
			}
			catch (FaultException<OrganizationServiceFault>)
			{
				// Images already gone.
			}
		}

		internal static FaultException<OrganizationServiceFault> Fault(int errorCode, string message)
		{
			var fault = new OrganizationServiceFault { ErrorCode = errorCode, Message = message, Timestamp = DateTime.UtcNow };
			return new FaultException<OrganizationServiceFault>(fault, new FaultReason(message));
		}
	}
}
