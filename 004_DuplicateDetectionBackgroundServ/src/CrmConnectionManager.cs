using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using NLog;

namespace DuplicateDetection.BackgroundService
{
    // Opens CrmServiceClient connections from the configured connection string. A connection that cannot be made is
    // logged and gives null.
    public class CrmConnectionManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IConnectionStringProvider connectionStringProvider;

        public CrmConnectionManager(IConnectionStringProvider connectionStringProvider)
        {
            this.connectionStringProvider = connectionStringProvider ?? throw new ArgumentNullException(nameof(connectionStringProvider));
        }

        public IOrganizationService GetConnection()
        {
            var client = new CrmServiceClient(connectionStringProvider.ConnectionString);
            if (client.IsReady)
            {
                return client;
            }

            logger.Error(client.LastCrmException, "Could not connect to CRM: " + client.LastCrmError);
            client.Dispose();
            return null;
        }

        /// <summary>
        /// A separate client acting for the given user, so the service's own connection is not impersonated too.
        /// </summary>
        public IOrganizationService GetImpersonatedConnection(Guid userId)
        {
            var client = GetConnection() as CrmServiceClient;
            var impersonated = client?.Clone();
            if (impersonated == null || !impersonated.IsReady)
            {
                logger.Error($"Could not open a CRM connection acting for user {userId}.");
                return null;
            }

            impersonated.CallerId = userId;
            return impersonated;
        }
    }
}
