/*
 * Base class for resumable background steps that run against the Dataverse organization service
 * and are chained through Next. Before a step runs, its JSON-marked members are stored through the
 * saved-state handler. CreateFromSavedState rebuilds the concrete step from that JSON, using the
 * stored Type name. Shared helpers prepend timestamped entries to the background operation
 * record's log and close that record with a success or error status. Others build and split
 * delimited request and response strings and report bulk-update progress on phonetic match fields
 * and data quality rules. Every service call here goes through RetryExecutor.
 */
using System;
using System.Linq;
using System.Text;
using DuplicateDetection.Data;
using DuplicateDetection.Plugins;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using OptionSetValue = Microsoft.Xrm.Sdk.OptionSetValue;

namespace DuplicateDetection.BackgroundProcessor.Operations
{
    /// <summary>
    /// OptIn means only Args, Type and BackgroundOperationId reach the saved JSON. Services,
    /// handlers and Next are absent after CreateFromSavedState and must be assigned again.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class BaseOperation<T> : IOperation
    {
        [JsonProperty] public T Args;
        private DuplicateDetectionOperationPreCreate preOperationPlugin;
        private PluginContext preOperationPluginContext;

        /// <summary>
        /// The runtime type's full name is stored so that CreateFromSavedState can find the
        /// concrete subclass through System.Type.GetType.
        /// </summary>
        public BaseOperation() => Type = GetType().ToString();

        public IOrganizationService OrgService { get; set; }
        public IOrganizationService OrgServiceAsCurrentUser { get; set; }
        [JsonProperty] public string Type { get; set; }
        public IOperation Next { get; set; }
        [JsonProperty] public Guid BackgroundOperationId { get; set; }
        protected cow_duplicatedetectionoperation LastOperation { get; set; }
        public ISavedStateHandler SavedStateHandler { get; set; }
        public IStoppedHandler StoppedHandler { get; set; }
        public bool Resumed { get; set; }

        /// <summary>
        /// Passes the previous step's services, background operation id and handlers to this step,
        /// so every step in a chain writes to the same record. The method returns this so the call
        /// can be chained.
        /// </summary>
        public IOperation GetParameters(IOperation previous)
        {
            if (previous == null)
            {
                throw new ArgumentNullException(nameof(previous));
            }

            OrgService = previous.OrgService;
            OrgServiceAsCurrentUser = previous.OrgServiceAsCurrentUser;
            BackgroundOperationId = previous.BackgroundOperationId;
            SavedStateHandler = previous.SavedStateHandler;
            StoppedHandler = previous.StoppedHandler;
            return this;
        }

        public DuplicateDetectionOperationPreCreate PreOperationPlugin
            => preOperationPlugin ?? (preOperationPlugin = new DuplicateDetectionOperationPreCreate());

        /// <summary>
        /// Built once on first access, capturing whichever services are set at that moment. Set the
        /// services before touching this property.
        /// </summary>
        public PluginContext PreOperationPluginContext =>
            preOperationPluginContext ?? (preOperationPluginContext = new PluginContext
            {
                OrganizationService = OrgServiceAsCurrentUser,
                OrganizationServiceAsSystem = OrgService
            });

        public void Process()
        {
            // State is saved before any work, so a resumed run restarts this whole step rather
            // than skipping it.
            SaveState();

            BeforeProcessing();
            InternalProcessing();
            AfterProcessing();
        }

        protected abstract void BeforeProcessing();
        protected abstract void InternalProcessing();
        protected abstract void AfterProcessing();

        /// <summary>
        /// When no handler is set, nothing is stored.
        /// </summary>
        public void SaveState()
        {
            if (SavedStateHandler != null)
            {
                var serialized = JsonConvert.SerializeObject(this);
                SavedStateHandler.Store(serialized);
            }
        }

        public static IOperation CreateFromSavedState(ISavedStateHandler savedStateHandler)
        {
            if (savedStateHandler == null)
            {
                throw new ArgumentNullException(nameof(savedStateHandler));
            }

            string saved = savedStateHandler.Load();
            return CreateFromSavedState(saved);
        }

        /// <summary>
        /// A null or empty string gives null. Otherwise Type is read first, and the full JSON is
        /// then deserialized into that concrete class.
        /// </summary>
        public static IOperation CreateFromSavedState(string serialized)
        {
            IOperation result = null;
            if (!string.IsNullOrEmpty(serialized))
            {
                dynamic savedOperation = JObject.Parse(serialized);
                string savedType = savedOperation.Type;
                Type concreteType = System.Type.GetType(savedType);
                result = (IOperation)JsonConvert.DeserializeObject(serialized, concreteType);
            }

            return result;
        }

        /// <summary>
        /// Reads the current log (empty if missing), puts the new line on top, and writes it back
        /// with one update. The newest entries always come first.
        /// </summary>
        protected void AddLogAndsWorkingOn(string addToLog, string workingOn = null)
        {
            var data = new DataContext(OrgService);
            string logText = "";

            new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(() =>
            {
                logText =
                    data.cow_backgroundoperationSet.Where(bo => bo.cow_backgroundoperationId == BackgroundOperationId)
                        .Select(bo => bo.cow_Log)
                        .FirstOrDefault() ?? "";
            });

            // Local time, with millisecond precision.
            string dateString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            logText = dateString + " " + addToLog + "\r\n" + logText;
            var backgroundOp = new cow_backgroundoperation
            {
                Id = BackgroundOperationId,
                cow_Log = logText.Length > 1000000 ? logText.Substring(0, 999990) : logText
            };
            // A null workingOn leaves the field out of the update, so its stored value is kept.
            if (workingOn != null)
            {
                backgroundOp.cow_WorkingOn = workingOn;
            }

            new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(() => OrgService.Update(backgroundOp));
        }

        protected void Deactivate(bool hasError = false)
        {
            // The saved state is cleared first, in a separate update, before the state change.
            var backgroundOp = new cow_backgroundoperation() { Id = BackgroundOperationId, cow_SavedState = null };
            new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(() => OrgService.Update(backgroundOp));

            var setStateReq = new SetStateRequest
            {
                EntityMoniker = new EntityReference(cow_backgroundoperation.EntityLogicalName, BackgroundOperationId),
                State = new OptionSetValue((int)cow_backgroundoperationState.Inactive),
                Status =
                    new OptionSetValue(hasError ? (int)cow_backgroundoperation_statuscode.Error : (int)cow_backgroundoperation_statuscode.SucceededSuccessfullyCompleted)
            };
            new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(() => OrgService.Execute(setStateReq));
        }

        /// <summary>
        /// Joins the arguments with SplitCharacter. For example, ("a", 5, "b") gives "a" + sep +
        /// "5" + sep + "b". A null argument adds nothing but keeps its separator, so positions
        /// still line up.
        /// </summary>
        protected cow_duplicatedetectionoperation PrepareOperation(params object[] args)
        {
            var sb = new StringBuilder();
            bool first = true;
            foreach (var arg in args)
            {
                if (!first)
                {
                    sb.Append(BaseOperation.SplitCharacter);
                }
                else
                {
                    first = false;
                }

                sb.Append(arg);
            }

            return PrepareOperation(sb.ToString());
        }

        protected cow_duplicatedetectionoperation PrepareOperation(string request)
        {
            // Only builds the entity in memory and remembers it in LastOperation. Nothing is sent
            // to the service here.
            LastOperation = new cow_duplicatedetectionoperation { cow_Request = request };
            return LastOperation;
        }

        protected string[] ParseResponse(cow_duplicatedetectionoperation operation)
        {
            return SplitBySplit(operation.cow_Response);
        }

        protected string[] SplitBySplit(string text)
        {
            // StringSplitOptions.None keeps empty fields, so indexes match the joined positions.
            // The text must not be null.
            return text.Split(new[] { BaseOperation.SplitCharacter }, StringSplitOptions.None);
        }

        protected string[] SplitBySplit2(string text)
        {
            return text.Split(new[] { BaseOperation.SplitCharacter2 }, StringSplitOptions.None);
        }

        protected void UpdatePhoneticMatchFieldProgress(Guid phoneticMatchFieldId, string progress, bool markAsDone = false, bool markAsError = false)
        {
            var updateEntity = new cow_PhoneticMatchField()
            {
                cow_PhoneticMatchFieldId = phoneticMatchFieldId,
                cow_BulkUpdateProgress = progress,
                cow_BulkUpdateStatus = new OptionSetValue(
                    markAsDone ? 181470002 : markAsError
                        ? 181470003
                        : 181470001)
            };
            // Only a finished run clears the flags that request another bulk update.
            if (markAsDone)
            {
                updateEntity.cow_ExistingDataUpdateRequired = false;
                updateEntity.cow_RefillAll = false;
            }
            var updateRequest = new UpdateRequest { Target = updateEntity };
            // This request parameter makes the platform skip custom plugin logic for this update.
            updateRequest.Parameters.Add("BypassCustomPluginExecution", true);
            new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(() => OrgService.Execute(updateRequest));
        }

        /// <summary>
        /// Same status choice as UpdatePhoneticMatchFieldProgress, but no flags are reset on
        /// completion.
        /// </summary>
        protected void UpdateDataQualityRuleProgress(Guid dataQualityRuleId, string progress, bool markAsDone = false, bool markAsError = false)
        {
            var updateEntity = new cow_DataQualityRule()
            {
                cow_DataQualityRuleId = dataQualityRuleId,
                cow_BulkUpdateProgress = progress,
                cow_BulkUpdateStatus = new OptionSetValue(
                    markAsDone ? 181470002 : markAsError
                        ? 181470003
                        : 181470001)
            };
            var updateRequest = new UpdateRequest { Target = updateEntity };
            updateRequest.Parameters.Add("BypassCustomPluginExecution", true);
            new RetryExecutor(LogManager.GetCurrentClassLogger()).Execute(() => OrgService.Execute(updateRequest));
        }
    }
}
