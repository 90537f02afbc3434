// Stand-in for Dataverse: the IOrganizationService a client or plug-in gets. Every call becomes a request run by the
// organisation (locks, pipeline, early-bound results), acting as one user.
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Dataverse
{
	public sealed class OrganizationService : IOrganizationService
	{
		private readonly Organization org;
		private readonly object parentContext;

		public OrganizationService(Organization org, Guid userId, object parentContext = null)
		{
			this.org = org ?? throw new ArgumentNullException(nameof(org));
			UserId = userId == Guid.Empty ? org.AdministratorId : userId;
			this.parentContext = parentContext;
		}

		public Guid UserId { get; }

		public Organization Organization => org;

		public OrganizationResponse Execute(OrganizationRequest request)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			return org.Execute(request, UserId, parentContext);
		}

		public Guid Create(Entity entity) => ((CreateResponse)Execute(new CreateRequest { Target = entity })).id;

		public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
			=> ((RetrieveResponse)Execute(new RetrieveRequest { Target = new EntityReference(entityName, id), ColumnSet = columnSet ?? new ColumnSet(false) })).Entity;

		public void Update(Entity entity) => Execute(new UpdateRequest { Target = entity });

		public void Delete(string entityName, Guid id) => Execute(new DeleteRequest { Target = new EntityReference(entityName, id) });

		public EntityCollection RetrieveMultiple(QueryBase query) => ((RetrieveMultipleResponse)Execute(new RetrieveMultipleRequest { Query = query })).EntityCollection;

		public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
			=> Execute(new AssociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });

		public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
			=> Execute(new DisassociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });
	}
}
