/*
 * Bundles the services a plugin step needs, resolved from the service provider the platform passes
 * in. It holds two organisation services: one acting as the initiating user and one acting as the
 * system user. The parameterless constructor leaves every property unset for the caller to assign.
 */
using System;

namespace DuplicateDetection.Plugins
{
    public class PluginContext
    {
        public Microsoft.Xrm.Sdk.IPluginExecutionContext ExecutionContext { get; set; }
        public Microsoft.Xrm.Sdk.IOrganizationService OrganizationService { get; set; }
        public Microsoft.Xrm.Sdk.IOrganizationService OrganizationServiceAsSystem { get; set; }
        public Microsoft.Xrm.Sdk.ITracingService TracingService { get; set; }
        public Microsoft.Xrm.Sdk.IOrganizationServiceFactory ServiceFactory { get; set; }
        public Guid InitiatingUserId { get; set; }

        public PluginContext() { }

        /// <summary>
        /// The factory and the execution context are dereferenced straight away, so a provider
        /// lacking either makes this constructor throw. The tracing service is only stored and may
        /// be null.
        /// </summary>
        public PluginContext(System.IServiceProvider serviceProvider)
        {
            ExecutionContext = (Microsoft.Xrm.Sdk.IPluginExecutionContext)serviceProvider.GetService(typeof(Microsoft.Xrm.Sdk.IPluginExecutionContext));
            TracingService = (Microsoft.Xrm.Sdk.ITracingService)serviceProvider.GetService(typeof(Microsoft.Xrm.Sdk.ITracingService));
            ServiceFactory = (Microsoft.Xrm.Sdk.IOrganizationServiceFactory)serviceProvider.GetService(typeof(Microsoft.Xrm.Sdk.IOrganizationServiceFactory));
            OrganizationService = ServiceFactory.CreateOrganizationService(ExecutionContext.InitiatingUserId);
            // A null user id makes the factory return a service that runs as the system user.
            // Plugins here use it for metadata and configuration changes.
            OrganizationServiceAsSystem = ServiceFactory.CreateOrganizationService(null);
            InitiatingUserId = ExecutionContext.InitiatingUserId;
        }
    }
}
