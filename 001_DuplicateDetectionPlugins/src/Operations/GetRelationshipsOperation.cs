/*
 * Returns, for one table, the relationships whose related records a merge would carry over. The
 * requested EntitySchemaName is passed to RetrieveEntityRequest with only relationship metadata.
 * One-to-many relationships are filtered through CommonMergeLogic.NeverMoved and reduced to their
 * referencing table and column, and many-to-many relationships are reduced to their intersect
 * table names. The metadata is read with the system service, and the answer is written back as
 * JSON on the operation record.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System.Collections.Generic;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// The relationships of a table whose related records a merge can move to the record it keeps.
    /// </summary>
    public class GetRelationshipsOperation : BaseOperation
    {
        public void GetRelations(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            GetRelationshipsRequest request = JsonConvert.DeserializeObject<GetRelationshipsRequest>(operation.cow_Request);
            GetRelationshipsResponse response = GetRelations(pluginContext.OrganizationServiceAsSystem, request.EntitySchemaName);
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// One-to-many: the referencing table and column of each relationship, except those a merge
        /// never moves (<see cref="CommonMergeLogic.NeverMoved"/>). Many-to-many: the intersect
        /// table of each, which is what a merge is told to include.
        /// </summary>
        public GetRelationshipsResponse GetRelations(IOrganizationService systemService, string entity)
        {
            // EntityFilters.Relationships limits the metadata returned to relationships, so
            // attribute metadata is not retrieved.
            RetrieveEntityResponse response = (RetrieveEntityResponse)systemService.Execute(new RetrieveEntityRequest
            {
                LogicalName = entity,
                EntityFilters = EntityFilters.Relationships
            });

            List<OneToManyRelationship> oneToMany = new List<OneToManyRelationship>();
            // Either relationship collection may be null in the metadata. A null collection gives
            // an empty array in the response, never null.
            if (response.EntityMetadata.OneToManyRelationships != null)
            {
                foreach (OneToManyRelationshipMetadata relationship in response.EntityMetadata.OneToManyRelationships)
                {
                    if (CommonMergeLogic.NeverMoved(relationship))
                    {
                        continue;
                    }
                    oneToMany.Add(new OneToManyRelationship
                    {
                        ReferencingEntity = relationship.ReferencingEntity,
                        ReferencingAttribute = relationship.ReferencingAttribute
                    });
                }
            }

            List<string> manyToMany = new List<string>();
            if (response.EntityMetadata.ManyToManyRelationships != null)
            {
                foreach (ManyToManyRelationshipMetadata relationship in response.EntityMetadata.ManyToManyRelationships)
                {
                    // Every many-to-many relationship is listed in metadata order, with no
                    // NeverMoved check.
                    manyToMany.Add(relationship.IntersectEntityName);
                }
            }

            return new GetRelationshipsResponse
            {
                OneToMany = oneToMany.ToArray(),
                ManyToMany = manyToMany.ToArray()
            };
        }
    }
}
