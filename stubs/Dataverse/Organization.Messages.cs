// Stand-in for Dataverse: the platform messages FakeXrmEasy 3.6.0 lacks or gets wrong for this code base, each doing
// its work on the stored records and metadata. Nested requests go back through the pipeline (Organization.Execute).
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Dataverse
{
	public sealed partial class Organization
	{
		private delegate OrganizationResponse Handler(Organization org, OrganizationRequest request, Guid userId, object context);

		private static readonly Dictionary<string, Handler> Handlers = new Dictionary<string, Handler>(StringComparer.OrdinalIgnoreCase)
		{
			["Create"] = (o, r, u, c) => o.CreateCore(r),
			["CreateMultiple"] = (o, r, u, c) => o.CreateMultiple(r, u, c),
			["UpdateMultiple"] = (o, r, u, c) => o.UpdateMultiple(r, u, c),
			["ExecuteTransaction"] = (o, r, u, c) => o.ExecuteTransaction(r, u, c),
			["WhoAmI"] = (o, r, u, c) => o.WhoAmI(u),
			["SetState"] = (o, r, u, c) => o.SetState(r),
			["Merge"] = (o, r, u, c) => o.Merge(r, u, c),
			["ExecuteFetch"] = (o, r, u, c) => o.ExecuteFetch(r),
			["RetrieveEntity"] = (o, r, u, c) => o.RetrieveEntity(r),
			["RetrieveAttribute"] = (o, r, u, c) => o.RetrieveAttribute(r),
			["RetrieveAllEntities"] = (o, r, u, c) => Response(new RetrieveAllEntitiesResponse(), "EntityMetadata", o.Metadata.Built.Values.ToArray()),
			["RetrieveRelationship"] = (o, r, u, c) => o.RetrieveRelationship(r),
			["CreateAttribute"] = (o, r, u, c) => o.CreateAttribute(r),
			["UpdateAttribute"] = (o, r, u, c) => o.UpdateAttribute(r),
			["DeleteAttribute"] = (o, r, u, c) => o.DeleteAttribute(r),
			["CreateOneToMany"] = (o, r, u, c) => o.CreateOneToMany(r),
			["CanBeReferenced"] = (o, r, u, c) => Response(new CanBeReferencedResponse(), "CanBeReferenced", o.TableOrFault((string)r["EntityName"]) != null),
			["CanBeReferencing"] = (o, r, u, c) => Response(new CanBeReferencingResponse(), "CanBeReferencing", o.TableOrFault((string)r["EntityName"]) != null),
			["QueryExpressionToFetchXml"] = (o, r, u, c) => Response(new QueryExpressionToFetchXmlResponse(), "FetchXml", FetchXmlWriter.ToFetchXml((QueryExpression)r["Query"])),
			["UtcTimeFromLocalTime"] = (o, r, u, c) => Response(new UtcTimeFromLocalTimeResponse(), "UtcTime", TimeZones.ToUtc((int)r["TimeZoneCode"], (DateTime)r["LocalTime"])),
			["LocalTimeFromUtcTime"] = (o, r, u, c) => Response(new LocalTimeFromUtcTimeResponse(), "LocalTime", TimeZones.ToLocal((int)r["TimeZoneCode"], (DateTime)r["UtcTime"])),
			["RetrieveUserPrivileges"] = (o, r, u, c) => Response(new RetrieveUserPrivilegesResponse(), "RolePrivileges", o.UserPrivileges((Guid)r["UserId"]).ToArray()),
			["RetrieveUserPrivilegeByPrivilegeName"] = (o, r, u, c) => o.PrivilegeByName(r),
			["RetrievePrincipalAccess"] = (o, r, u, c) => o.PrincipalAccess(r),
			["RetrieveCurrentOrganization"] = (o, r, u, c) => o.CurrentOrganization(),
			["WinQuote"] = (o, r, u, c) => o.Close(r, "QuoteClose", "quoteid", 2, 4, u, c, new WinQuoteResponse()),
			["CloseQuote"] = (o, r, u, c) => o.Close(r, "QuoteClose", "quoteid", 3, 5, u, c, new CloseQuoteResponse()),
			["FulfillSalesOrder"] = (o, r, u, c) => o.Close(r, "OrderClose", "salesorderid", 3, 100001, u, c, new FulfillSalesOrderResponse()),
			["CancelSalesOrder"] = (o, r, u, c) => o.Close(r, "OrderClose", "salesorderid", 2, 4, u, c, new CancelSalesOrderResponse()),
			["WinOpportunity"] = (o, r, u, c) => o.Close(r, "OpportunityClose", "opportunityid", 1, 3, u, c, new WinOpportunityResponse()),
			["LoseOpportunity"] = (o, r, u, c) => o.Close(r, "OpportunityClose", "opportunityid", 2, 4, u, c, new LoseOpportunityResponse()),
			["CloseIncident"] = (o, r, u, c) => o.Close(r, "IncidentResolution", "incidentid", 1, 5, u, c, new CloseIncidentResponse()),
			["AddMemberList"] = (o, r, u, c) => o.AddMemberList(r),
			["RemoveMemberList"] = (o, r, u, c) => o.RemoveMemberList(r),
			["BulkDelete"] = (o, r, u, c) => o.BulkDelete(r),
		};

		private static OrganizationResponse Response(OrganizationResponse response, string key, object value)
		{
			response.Results[key] = value;
			return response;
		}

		// ---------------------------------------------------------------- records

		private OrganizationResponse CreateCore(OrganizationRequest r)
		{
			var target = ToLateBound((Entity)r["Target"]);
			// A primary key not named <table>id (activityid) is stored as a column too, so queries and retrieves return it.
			var primaryId = Metadata.Table(target.LogicalName)?.PrimaryId;
			if (primaryId != null && !string.Equals(primaryId, target.LogicalName + "id", StringComparison.OrdinalIgnoreCase))
			{
				if (target.Id == Guid.Empty) target.Id = target.GetAttributeValue<Guid?>(primaryId) ?? Guid.NewGuid();
				target[primaryId] = target.Id;
			}
			var copy = ToFake(r);
			copy["Target"] = WithDefaults(target, true);
			return fake.Execute(copy);
		}

		/// <summary>Dataverse keeps one activitypointer row per activity: creates, updates, state changes and deletes of an
		/// activity table are copied into it (the columns activitypointer has, plus activitytypecode).</summary>
		private void MirrorActivity(string message, OrganizationRequest r, OrganizationResponse response)
		{
			if (message != "Create" && message != "Update" && message != "Delete" && message != "SetState") return;
			var target = r.Parameters.TryGetValue("Target", out var t) ? t : r.Parameters.TryGetValue("EntityMoniker", out var m) ? m : null;
			var table = (target as Entity)?.LogicalName ?? (target as EntityReference)?.LogicalName;
			var def = table == null ? null : Metadata.Table(table);
			var pointerDef = Metadata.Table("activitypointer");
			if (def == null || !def.IsActivity || pointerDef == null || string.Equals(table, "activitypointer", StringComparison.OrdinalIgnoreCase)) return;
			var id = response is CreateResponse created ? created.id : (target as Entity)?.Id ?? ((EntityReference)target).Id;
			var exists = context.ContainsEntity("activitypointer", id);
			if (message == "Delete")
			{
				if (exists) fake.Delete("activitypointer", id);
				return;
			}
			var row = context.CreateQuery(table).FirstOrDefault(e => e.Id == id);
			if (row == null) return;
			var pointer = new Entity("activitypointer", id);
			// An update copies its own columns, so a column it clears is cleared on the pointer too.
			foreach (var a in (message == "Update" ? ToLateBound((Entity)target) : row).Attributes)
				if (pointerDef.Attribute(a.Key) != null) pointer[a.Key] = a.Value;
			pointer["activitytypecode"] = table;
			if (exists) fake.Update(pointer);
			else fake.Create(pointer);
		}

		private Entity Row(string table, Guid id, params string[] columns)
		{
			var row = context.CreateQuery(table).FirstOrDefault(e => e.Id == id);
			if (row == null) throw NotFound(table, id);
			return row;
		}

		private OrganizationResponse Nested(OrganizationRequest request, Guid userId, object context) => Execute(request, userId, context);

		/// <summary>
		/// Each target is created by its own nested request, so a failure partway leaves the
		/// earlier rows created. Dataverse runs CreateMultiple and UpdateMultiple on standard
		/// tables as one operation that succeeds or fails as a whole.
		/// </summary>
		private OrganizationResponse CreateMultiple(OrganizationRequest r, Guid userId, object c)
		{
			var targets = (EntityCollection)r["Targets"];
			var ids = targets.Entities.Select(e => ((CreateResponse)Nested(new CreateRequest { Target = e }, userId, c)).id).ToArray();
			return Response(new OrganizationResponse { ResponseName = "CreateMultiple" }, "Ids", ids);
		}

		private OrganizationResponse UpdateMultiple(OrganizationRequest r, Guid userId, object c)
		{
			foreach (var e in ((EntityCollection)r["Targets"]).Entities) Nested(new UpdateRequest { Target = e }, userId, c);
			return new OrganizationResponse { ResponseName = "UpdateMultiple" };
		}

		/// <summary>
		/// Requests run one after another with no rollback: if one throws, the changes made before
		/// it stay in the store. Dataverse undoes the whole batch and reports the failing request's
		/// index in an ExecuteTransactionFault.
		/// </summary>
		private OrganizationResponse ExecuteTransaction(OrganizationRequest r, Guid userId, object c)
		{
			var requests = (OrganizationRequestCollection)r["Requests"];
			var responses = new OrganizationResponseCollection();
			foreach (var request in requests) responses.Add(Nested(request, userId, c));
			var result = new ExecuteTransactionResponse();
			result.Results["Responses"] = r.Parameters.Contains("ReturnResponses") && r["ReturnResponses"] is bool b && b ? responses : new OrganizationResponseCollection();
			return result;
		}

		private OrganizationResponse WhoAmI(Guid userId)
		{
			var response = new WhoAmIResponse();
			response.Results["UserId"] = userId;
			response.Results["BusinessUnitId"] = BusinessUnitOf(new EntityReference("systemuser", userId));
			response.Results["OrganizationId"] = OrganizationId;
			return response;
		}

		/// <summary>
		/// The status is not checked against the state, so any pairing is stored, whereas Dataverse
		/// rejects a status that does not belong to the given state.
		/// </summary>
		private OrganizationResponse SetState(OrganizationRequest r)
		{
			var moniker = (EntityReference)r["EntityMoniker"];
			var state = ((OptionSetValue)r["State"]).Value;
			var status = ((OptionSetValue)r["Status"])?.Value ?? -1;
			Row(moniker.LogicalName, moniker.Id);
			if (status == -1) status = DefaultStatus(moniker.LogicalName, state);
			fake.Update(new Entity(moniker.LogicalName, moniker.Id) { ["statecode"] = new OptionSetValue(state), ["statuscode"] = new OptionSetValue(status) });
			return new SetStateResponse();
		}

		private static readonly HashSet<string> NotReparented = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{ "createdby", "modifiedby", "createdonbehalfby", "modifiedonbehalfby", "masterid", "owninguser", "owningteam", "ownerid", "owningbusinessunit" };

		/// <summary>Merge: UpdateContent to the master, every reference to the subordinate moved to the master, the subordinate deactivated.</summary>
		private OrganizationResponse Merge(OrganizationRequest r, Guid userId, object c)
		{
			var target = (EntityReference)r["Target"];
			var subordinateId = (Guid)r["SubordinateId"];
			var table = target.LogicalName;
			Row(table, target.Id);
			Row(table, subordinateId);
			var content = r.Parameters.Contains("UpdateContent") ? r["UpdateContent"] as Entity : null;
			if (content != null && content.Attributes.Count > 0)
			{
				var update = new Entity(table, target.Id);
				foreach (var kv in content.Attributes)
					if (!string.Equals(kv.Key, Metadata.Table(table)?.PrimaryId, StringComparison.OrdinalIgnoreCase)) update[kv.Key] = kv.Value;
				Nested(new UpdateRequest { Target = update }, userId, c);
			}
			var master = new EntityReference(table, target.Id);
			var intersects = Metadata.AllManyToMany().Where(m => m.Entity1 == table || m.Entity2 == table).ToList();
			foreach (var row in AllRecords().ToList())
			{
				if (row.Id == subordinateId && row.LogicalName == table) continue;
				var n2n = intersects.FirstOrDefault(m => m.IntersectEntity == row.LogicalName);
				if (n2n != null)
				{
					var column = n2n.Entity1 == table ? n2n.Entity1Attribute : n2n.Entity2Attribute;
					var linked = row.Contains(column) ? row[column] : null;
					// Intersect columns hold a Guid; listmember's hold a lookup.
					if (linked is Guid g && g == subordinateId)
						fake.Update(new Entity(row.LogicalName, row.Id) { [column] = target.Id });
					else if (linked is EntityReference er2 && er2.Id == subordinateId)
						fake.Update(new Entity(row.LogicalName, row.Id) { [column] = master });
					continue;
				}
				var moved = new Entity(row.LogicalName, row.Id);
				foreach (var kv in row.Attributes)
					if (kv.Value is EntityReference er && er.Id == subordinateId && er.LogicalName == table && !NotReparented.Contains(kv.Key))
						moved[kv.Key] = master;
				if (moved.Attributes.Count > 0) Nested(new UpdateRequest { Target = moved }, userId, c);
			}
			var sub = new Entity(table, subordinateId);
			var def = Metadata.Table(table);
			if (def?.Attribute("masterid") != null) sub["masterid"] = master;
			if (def?.Attribute("merged") != null) sub["merged"] = true;
			if (sub.Attributes.Count > 0) fake.Update(sub);
			int state = 1, status = 2;
			if (table == "lead") { state = 2; status = 7; }
			if (table == "incident") { state = 2; status = 2000; }
			if (def?.Attribute("statecode") != null)
				Nested(new SetStateRequest { EntityMoniker = new EntityReference(table, subordinateId), State = new OptionSetValue(state), Status = new OptionSetValue(status) }, userId, c);
			return new MergeResponse();
		}

		/// <summary>WinQuote, FulfillSalesOrder, ...: creates the close activity and sets the record's state.</summary>
		private OrganizationResponse Close(OrganizationRequest r, string closeParameter, string parentColumn, int state, int defaultStatus, Guid userId, object c, OrganizationResponse response)
		{
			var close = ToLateBound((Entity)r[closeParameter]);
			var parent = close.GetAttributeValue<EntityReference>(parentColumn) ?? throw Fault($"{closeParameter}.{parentColumn} is required.", -2147220989);
			Row(parent.LogicalName, parent.Id);
			close["statecode"] = new OptionSetValue(1);
			close["statuscode"] = new OptionSetValue(2);
			fake.Create(WithDefaults(close, true));
			var status = r.Parameters.Contains("Status") && r["Status"] is OptionSetValue s && s.Value != -1 ? s.Value : defaultStatus;
			fake.Update(new Entity(parent.LogicalName, parent.Id) { ["statecode"] = new OptionSetValue(state), ["statuscode"] = new OptionSetValue(status) });
			return response;
		}

		private OrganizationResponse AddMemberList(OrganizationRequest r)
		{
			var listId = (Guid)r["ListId"];
			var entityId = (Guid)r["EntityId"];
			var list = Row("list", listId);
			var code = list.GetAttributeValue<OptionSetValue>("createdfromcode")?.Value ?? 1;
			var table = code == 2 ? "contact" : code == 4 ? "lead" : "account";
			Row(table, entityId);
			var existing = context.CreateQuery("listmember").FirstOrDefault(m => m.GetAttributeValue<EntityReference>("listid").Id == listId && m.GetAttributeValue<EntityReference>("entityid").Id == entityId);
			var id = existing?.Id ?? fake.Create(new Entity("listmember") { ["listid"] = new EntityReference("list", listId), ["entityid"] = new EntityReference(table, entityId), ["entitytype"] = table });
			return Response(new AddMemberListResponse(), "Id", id);
		}

		private OrganizationResponse RemoveMemberList(OrganizationRequest r)
		{
			var listId = (Guid)r["ListId"];
			var entityId = (Guid)r["EntityId"];
			Row("list", listId);
			foreach (var m in context.CreateQuery("listmember").Where(m => m.GetAttributeValue<EntityReference>("listid").Id == listId && m.GetAttributeValue<EntityReference>("entityid").Id == entityId).ToList())
				fake.Delete("listmember", m.Id);
			return new RemoveMemberListResponse();
		}

		/// <summary>
		/// BulkDelete: records the system job (name, type 13 Bulk Delete, Suspended/Waiting until its start time) so it can be
		/// found and cancelled by name. The stand-in never runs the scheduled delete itself.
		/// </summary>
		private OrganizationResponse BulkDelete(OrganizationRequest r)
		{
			var job = new Entity("asyncoperation")
			{
				["name"] = r["JobName"], ["operationtype"] = new OptionSetValue(13),
				["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(10),
			};
			return Response(new BulkDeleteResponse(), "JobId", fake.Create(WithDefaults(job, true)));
		}

		// ---------------------------------------------------------------- security

		private List<Guid> RolesOf(Guid userId)
		{
			var roles = context.CreateQuery("systemuserroles").Where(e => e.GetAttributeValue<Guid?>("systemuserid") == userId).Select(e => e.GetAttributeValue<Guid>("roleid")).ToList();
			var teams = context.CreateQuery("teammembership").Where(e => e.GetAttributeValue<Guid?>("systemuserid") == userId).Select(e => e.GetAttributeValue<Guid>("teamid")).ToList();
			roles.AddRange(context.CreateQuery("teamroles").ToList().Where(e => teams.Contains(e.GetAttributeValue<Guid>("teamid"))).Select(e => e.GetAttributeValue<Guid>("roleid")));
			return roles.Distinct().ToList();
		}

		private IEnumerable<RolePrivilege> UserPrivileges(Guid userId)
		{
			var roles = RolesOf(userId);
			var names = context.CreateQuery("privilege").ToList().ToDictionary(e => e.Id, e => e.GetAttributeValue<string>("name"));
			var buOfRole = context.CreateQuery("role").ToList().Where(e => roles.Contains(e.Id)).ToDictionary(e => e.Id, e => e.GetAttributeValue<EntityReference>("businessunitid")?.Id ?? RootBusinessUnitId);
			return context.CreateQuery("roleprivileges").ToList()
				.Where(e => roles.Contains(e.GetAttributeValue<Guid>("roleid")))
				.Select(e => new RolePrivilege(DepthOf(e.GetAttributeValue<int?>("privilegedepthmask") ?? 8), e.GetAttributeValue<Guid>("privilegeid"), buOfRole.TryGetValue(e.GetAttributeValue<Guid>("roleid"), out var bu) ? bu : RootBusinessUnitId)
					{ PrivilegeName = names.TryGetValue(e.GetAttributeValue<Guid>("privilegeid"), out var n) ? n : "" })
				.GroupBy(p => p.PrivilegeId).Select(g => g.OrderByDescending(p => (int)p.Depth).First());
		}

		private static PrivilegeDepth DepthOf(int mask) => (mask & 8) != 0 ? PrivilegeDepth.Global : (mask & 4) != 0 ? PrivilegeDepth.Deep : (mask & 2) != 0 ? PrivilegeDepth.Local : PrivilegeDepth.Basic;

		private Guid? PrivilegeIdByName(string name)
			=> context.CreateQuery("privilege").FirstOrDefault(e => e.GetAttributeValue<string>("name") == name)?.Id;

		private OrganizationResponse PrivilegeByName(OrganizationRequest r)
		{
			var id = PrivilegeIdByName((string)r["PrivilegeName"]);
			var privileges = id == null ? new RolePrivilege[0] : UserPrivileges((Guid)r["UserId"]).Where(p => p.PrivilegeId == id).ToArray();
			return Response(new OrganizationResponse { ResponseName = "RetrieveUserPrivilegeByPrivilegeName" }, "RolePrivileges", privileges);
		}

		private static readonly (string Right, AccessRights Access)[] RightNames =
		{
			("Read", AccessRights.ReadAccess), ("Write", AccessRights.WriteAccess), ("Create", AccessRights.CreateAccess), ("Delete", AccessRights.DeleteAccess),
			("Append", AccessRights.AppendAccess), ("AppendTo", AccessRights.AppendToAccess), ("Assign", AccessRights.AssignAccess), ("Share", AccessRights.ShareAccess),
		};

		/// <summary>
		/// Rights come from privilege names alone: the privilege's depth, the record's owner and
		/// any shares are not weighed. A team gets rights only through the System Administrator
		/// role, because its own role privileges are never read. Dataverse weighs all of these.
		/// </summary>
		private OrganizationResponse PrincipalAccess(OrganizationRequest r)
		{
			var principal = (EntityReference)r["Principal"];
			var target = (EntityReference)r["Target"];
			Row(target.LogicalName, target.Id);
			var roles = principal.LogicalName == "team"
				? context.CreateQuery("teamroles").Where(e => e.GetAttributeValue<Guid?>("teamid") == principal.Id).Select(e => e.GetAttributeValue<Guid>("roleid")).ToList()
				: RolesOf(principal.Id);
			var rights = AccessRights.None;
			if (roles.Contains(SystemAdministratorRoleId))
				rights = RightNames.Aggregate(AccessRights.None, (a, n) => a | n.Access);
			else
			{
				var held = new HashSet<Guid>(principal.LogicalName == "team" ? Enumerable.Empty<Guid>() : UserPrivileges(principal.Id).Select(p => p.PrivilegeId));
				foreach (var n in RightNames)
				{
					var id = PrivilegeIdByName("prv" + n.Right + target.LogicalName);
					if (id != null && held.Contains(id.Value)) rights |= n.Access;
				}
			}
			return Response(new RetrievePrincipalAccessResponse(), "AccessRights", rights);
		}

		/// <summary>
		/// The unique name, URL name and version are fixed here, while Dataverse reports the
		/// environment's own values. Detail properties not set below, such as Endpoints, stay
		/// unset.
		/// </summary>
		private OrganizationResponse CurrentOrganization()
		{
			var detail = new Microsoft.Xrm.Sdk.Organization.OrganizationDetail();
			var name = context.CreateQuery("organization").FirstOrDefault()?.GetAttributeValue<string>("name") ?? "Stand-in Organisation";
			void Set(string property, object value) => typeof(Microsoft.Xrm.Sdk.Organization.OrganizationDetail).GetProperty(property)?.SetValue(detail, value);
			Set("OrganizationId", OrganizationId);
			Set("FriendlyName", name);
			Set("UniqueName", "standin");
			Set("UrlName", "standin");
			Set("OrganizationVersion", "9.2.0.0");
			Set("EnvironmentId", OrganizationId.ToString());
			return Response(new RetrieveCurrentOrganizationResponse(), "Detail", detail);
		}

		// ---------------------------------------------------------------- metadata

		internal TableDef TableOrFault(string name)
		{
			var t = Metadata.Table(name);
			if (t == null) throw Fault($"Could not find entity with name '{name}': the entity '{name}' was not found in the MetadataCache.", -2147217150);
			return t;
		}

		/// <summary>
		/// EntityFilters and RetrieveAsIfPublished are never read, so the table's metadata comes
		/// back the same whatever parts the caller asked for. Dataverse returns only the requested
		/// parts.
		/// </summary>
		private OrganizationResponse RetrieveEntity(OrganizationRequest r)
		{
			var name = r.Parameters.Contains("LogicalName") ? (string)r["LogicalName"] : null;
			var id = r.Parameters.Contains("MetadataId") ? (Guid)r["MetadataId"] : Guid.Empty;
			if (string.IsNullOrEmpty(name) && id != Guid.Empty) name = Metadata.Built.Values.FirstOrDefault(m => m.MetadataId == id)?.LogicalName ?? id.ToString();
			TableOrFault(name);
			return Response(new RetrieveEntityResponse(), "EntityMetadata", Metadata.Entity(name));
		}

		private AttributeMetadata AttributeOrFault(string table, string column)
		{
			var a = Metadata.Entity(TableOrFault(table).LogicalName).Attributes.FirstOrDefault(x => string.Equals(x.LogicalName, column, StringComparison.OrdinalIgnoreCase));
			if (a == null) throw Fault($"Could not find attribute '{column}' for entity '{table}'.", -2147217149);
			return a;
		}

		private OrganizationResponse RetrieveAttribute(OrganizationRequest r)
		{
			var id = r.Parameters.Contains("MetadataId") ? (Guid)r["MetadataId"] : Guid.Empty;
			AttributeMetadata a;
			if (id != Guid.Empty && !r.Parameters.Contains("LogicalName"))
				a = Metadata.Built.Values.SelectMany(m => m.Attributes).FirstOrDefault(x => x.MetadataId == id) ?? throw Fault($"Could not find attribute {id}.", -2147217149);
			else
				a = AttributeOrFault((string)r["EntityLogicalName"], (string)r["LogicalName"]);
			return Response(new RetrieveAttributeResponse(), "AttributeMetadata", a);
		}

		private OrganizationResponse RetrieveRelationship(OrganizationRequest r)
		{
			var name = r.Parameters.Contains("Name") ? (string)r["Name"] : null;
			var id = r.Parameters.Contains("MetadataId") ? (Guid)r["MetadataId"] : Guid.Empty;
			var all = Metadata.Built.Values.SelectMany(m => m.OneToManyRelationships.Cast<RelationshipMetadataBase>().Concat(m.ManyToManyRelationships));
			var rel = all.FirstOrDefault(x => (name != null && string.Equals(x.SchemaName, name, StringComparison.OrdinalIgnoreCase)) || (name == null && x.MetadataId == id));
			if (rel == null) throw Fault($"Could not find relationship '{name ?? id.ToString()}'.", -2147217150);
			return Response(new RetrieveRelationshipResponse(), "RelationshipMetadata", rel);
		}

		private OrganizationResponse CreateAttribute(OrganizationRequest r)
		{
			var table = TableOrFault((string)r["EntityName"]);
			var def = MetadataStore.FromAttributeMetadata((AttributeMetadata)r["Attribute"]);
			if (table.Attribute(def.Name) != null) throw Fault($"An attribute with the name '{def.Name}' already exists on '{table.LogicalName}'.", -2147192813);
			table.Attributes.Add(def);
			PushMetadata();
			return Response(new CreateAttributeResponse(), "AttributeId", AttributeOrFault(table.LogicalName, def.Name).MetadataId ?? Guid.Empty);
		}

		/// <summary>
		/// Only audit, display name, maximum length and secured changes are taken over. Other
		/// properties on the request, such as required level or description, are silently ignored,
		/// while Dataverse applies them.
		/// </summary>
		private OrganizationResponse UpdateAttribute(OrganizationRequest r)
		{
			var table = TableOrFault((string)r["EntityName"]);
			var m = (AttributeMetadata)r["Attribute"];
			var name = m.LogicalName ?? m.SchemaName?.ToLowerInvariant();
			var def = table.Attribute(name) ?? throw Fault($"Could not find attribute '{name}' for entity '{table.LogicalName}'.", -2147217149);
			if (m.IsAuditEnabled != null) def.IsAuditEnabled = m.IsAuditEnabled.Value;
			if (m.DisplayName?.UserLocalizedLabel != null || m.DisplayName?.LocalizedLabels.Count > 0)
				def.DisplayName = m.DisplayName.UserLocalizedLabel?.Label ?? m.DisplayName.LocalizedLabels[0].Label;
			if (m is StringAttributeMetadata s && s.MaxLength != null) def.MaxLength = s.MaxLength;
			if (m is MemoAttributeMetadata memo && memo.MaxLength != null) def.MaxLength = memo.MaxLength;
			if (m.IsSecured != null) def.IsSecured = m.IsSecured;
			PushMetadata();
			return new UpdateAttributeResponse();
		}

		private OrganizationResponse DeleteAttribute(OrganizationRequest r)
		{
			var table = TableOrFault((string)r["EntityLogicalName"]);
			var name = (string)r["LogicalName"];
			var def = table.Attribute(name) ?? throw Fault($"Could not find attribute '{name}' for entity '{table.LogicalName}'.", -2147217149);
			table.Attributes.Remove(def);
			PushMetadata();
			foreach (var row in AllRecords().Where(e => e.LogicalName == table.LogicalName && e.Contains(def.Name)).ToList())
				row.Attributes.Remove(def.Name);
			return new DeleteAttributeResponse();
		}

		private OrganizationResponse CreateOneToMany(OrganizationRequest r)
		{
			var lookup = (LookupAttributeMetadata)r["Lookup"];
			var relationship = (OneToManyRelationshipMetadata)r["OneToManyRelationship"];
			TableOrFault(relationship.ReferencedEntity);
			var table = TableOrFault(relationship.ReferencingEntity);
			var def = MetadataStore.FromAttributeMetadata(lookup);
			def.Type = "Lookup";
			def.Targets = new List<string> { relationship.ReferencedEntity };
			def.Relationship = relationship.SchemaName;
			if (table.Attribute(def.Name) != null) throw Fault($"An attribute with the name '{def.Name}' already exists on '{table.LogicalName}'.", -2147192813);
			table.Attributes.Add(def);
			PushMetadata();
			var response = new CreateOneToManyResponse();
			response.Results["AttributeId"] = AttributeOrFault(table.LogicalName, def.Name).MetadataId ?? Guid.Empty;
			response.Results["RelationshipId"] = StableGuid("relationship:" + relationship.SchemaName);
			return response;
		}
	}
}
