using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Deletes one record, with the caller's own service, so the platform enforces the caller's
    /// permission to delete it.
    /// </summary>
    public class DeleteRecord : BaseOperation
    {
        [DataContract]
        public class Request
        {
            /// <summary>Logical name of the record's table.</summary>
            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            [DataMember(Name = "id")]
            public string Id { get; set; }
        }

        [DataContract]
        public class Response
        {
            [DataMember(Name = "deleted")]
            public bool Deleted { get; set; }

            [DataMember(Name = "error")]
            public string Error { get; set; }
        }

        /// <summary>
        /// Always writes a response; a failure, a missing table name or an unusable id give Deleted
        /// false and the message in Error.
        /// </summary>
        public void Delete(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            Response response;
            try
            {
                Request request = JsonConvert.DeserializeObject<Request>(operation.cow_Request ?? "{}") ?? new Request();
                Guid id;
                if (string.IsNullOrWhiteSpace(request.Entity) || !Guid.TryParse(request.Id, out id) || id == Guid.Empty)
                {
                    throw new InvalidPluginExecutionException("Name the record to delete by its table (entity) and id.");
                }

                pluginContext.OrganizationService.Delete(request.Entity.Trim().ToLowerInvariant(), id);
                response = new Response { Deleted = true };
            }
            catch (Exception ex)
            {
                response = new Response { Deleted = false, Error = ex.Message };
            }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }
    }
}
