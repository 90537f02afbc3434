// Stand-in for Microsoft.Xrm.Tooling.Connector.CrmServiceClient (the XrmTooling package cannot be restored here): a client
// of the Dataverse stand-in. Only the members the background service calls. The connection string's Url is the path of the
// stand-in organisation file (e.g. "AuthType=OAuth;Url=org.json"); an http(s) URL cannot be reached here.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using DuplicateDetection.Dataverse;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class CrmServiceClient : IOrganizationService, IDisposable
    {
        // Like XrmTooling's connection cache: one organisation per file for the whole process.
        private static readonly Dictionary<string, Organization> Organizations = new Dictionary<string, Organization>();

        private readonly Organization org;

        public CrmServiceClient(string connectionString)
        {
            try
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                // Only the Url key is read in this stub, and AuthType and any credentials are
                // ignored; the real client uses them to sign in to the environment.
                var url = builder.TryGetValue("Url", out var value) ? value as string : null;
                if (string.IsNullOrWhiteSpace(url))
                {
                    LastCrmError = "The connection string has no Url.";
                    return;
                }
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    LastCrmError = $"Unable to connect to {url}: only a Dataverse stand-in organisation file (Url=<path of the file>) can be reached here.";
                    return;
                }
                var path = Path.GetFullPath(url);
                lock (Organizations)
                {
                    if (!Organizations.TryGetValue(path, out org))
                    {
                        org = Organization.Open(path);
                        Organizations[path] = org;
                    }
                }
            }
            catch (Exception ex)
            {
                org = null;
                LastCrmError = "Unable to connect to the organisation: " + ex.Message;
                LastCrmException = ex;
            }
        }

        private CrmServiceClient(Organization org, Guid callerId)
        {
            this.org = org;
            CallerId = callerId;
        }

        public bool IsReady => org != null;

        public string LastCrmError { get; private set; } = "";

        public Exception LastCrmException { get; private set; }

        public Guid ConnectedOrgId => org?.OrganizationId ?? Guid.Empty;

        // The user the calls act for; Guid.Empty = the connection's own user.
        public Guid CallerId { get; set; }

        public CrmServiceClient Clone() => org == null ? null : new CrmServiceClient(org, CallerId);

        /// <summary>
        /// Dispose does nothing in this stub, so the organisation stays in the process-wide cache
        /// for the next client. The real client releases its connection here.
        /// </summary>
        public void Dispose()
        {
        }

        private IOrganizationService Service
            => org?.CreateService(CallerId) ?? throw new InvalidOperationException("The client is not connected: " + LastCrmError);

        public Guid Create(Entity entity) => Service.Create(entity);

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => Service.Retrieve(entityName, id, columnSet);

        public void Update(Entity entity) => Service.Update(entity);

        public void Delete(string entityName, Guid id) => Service.Delete(entityName, id);

        public OrganizationResponse Execute(OrganizationRequest request) => Service.Execute(request);

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
            => Service.Associate(entityName, entityId, relationship, relatedEntities);

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
            => Service.Disassociate(entityName, entityId, relationship, relatedEntities);

        public EntityCollection RetrieveMultiple(QueryBase query) => Service.RetrieveMultiple(query);
    }
}
