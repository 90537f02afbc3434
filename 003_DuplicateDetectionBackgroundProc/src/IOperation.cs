using System;
using Microsoft.Xrm.Sdk;
using NLog;

namespace DuplicateDetection.BackgroundProcessor.Operations
{
    public interface IOperation
    {
        IOrganizationService OrgService { get; set; }

        IOrganizationService OrgServiceAsCurrentUser { get; set; }

        /// <summary>
        /// The step to run after this one; FindDupesForRecordAndRule always sets it when it
        /// completes.
        /// </summary>
        IOperation Next { get; set; }

        /// <summary>
        /// The BackgroundOperation this step runs on.
        /// </summary>
        Guid BackgroundOperationId { get; set; }

        ISavedStateHandler SavedStateHandler { get; set; }

        IStoppedHandler StoppedHandler { get; set; }

        /// <summary>
        /// True when this step is being processed again after a previous (interrupted) processing
        /// of it.
        /// </summary>
        bool Resumed { get; set; }

        void Process();
    }
}
