// Stand-in for Dataverse: what a new organisation holds — the organisation row, root business unit, SYSTEM and
// Administrator users, the System Administrator role with a privilege for every right on every custom table — and the
// import of the solution's records (solution/records/*.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DuplicateDetection.Dataverse
{
	public sealed partial class Organization
	{
		public const string SystemAdministratorRole = "System Administrator";
		public static readonly Guid SystemAdministratorRoleTemplateId = new Guid("627090ff-40a3-4053-8790-584edc5be201");

		private static readonly string[] TableRights = { "Create", "Read", "Write", "Delete", "Append", "AppendTo", "Assign", "Share" };
		private static readonly string[] OtherPrivileges = { "prvBypassCustomBusinessLogic", "prvCreateAttribute", "prvCreateRelationship", "prvCreateEntity", "prvPublishCustomization", "prvReadEntity", "prvReadAttribute", "prvReadRelationship", "prvWriteAttribute", "prvDeleteAttribute", "prvBulkDelete", "prvMerge" };

		public static Guid PrivilegeId(string name) => StableGuid("privilege:" + name.ToLowerInvariant());
		public Guid SystemAdministratorRoleId => StableGuid("role:" + SystemAdministratorRole + ":" + OrganizationId);

		private void Seed()
		{
			context.CallerProperties.CallerId = new EntityReference("systemuser", SystemUserId);
			const string name = "Stand-in Organisation";
			// The language and locale codes here, and the time zone code given to both users
			// below, are fixed values; in Dataverse they come from the choices made when the
			// organisation is provisioned and from each user's own settings.
			fake.Create(new Entity("organization", OrganizationId) { ["name"] = name, ["languagecode"] = 1033, ["localeid"] = 1033 });
			fake.Create(new Entity("businessunit", RootBusinessUnitId) { ["name"] = name, ["isdisabled"] = false });
			var bu = new EntityReference("businessunit", RootBusinessUnitId);
			fake.Create(new Entity("systemuser", SystemUserId) { ["fullname"] = "SYSTEM", ["lastname"] = "SYSTEM", ["domainname"] = "", ["isdisabled"] = false, ["businessunitid"] = bu, ["accessmode"] = new OptionSetValue(4) });
			fake.Create(new Entity("systemuser", AdministratorId) { ["fullname"] = "Administrator", ["firstname"] = "", ["lastname"] = "Administrator", ["domainname"] = "admin@standin.local", ["internalemailaddress"] = "admin@standin.local", ["isdisabled"] = false, ["businessunitid"] = bu, ["accessmode"] = new OptionSetValue(0) });
			foreach (var user in new[] { SystemUserId, AdministratorId })
				fake.Create(new Entity("usersettings", user) { ["systemuserid"] = user, ["timezonecode"] = 85, ["uilanguageid"] = 1033, ["localeid"] = 1033, ["helplanguageid"] = 1033, ["businessunitid"] = bu });
			var teamId = StableGuid("team:" + OrganizationId);
			fake.Create(new Entity("team", teamId) { ["name"] = name, ["businessunitid"] = bu, ["isdefault"] = true, ["teamtype"] = new OptionSetValue(0), ["administratorid"] = new EntityReference("systemuser", AdministratorId) });
			foreach (var user in new[] { SystemUserId, AdministratorId })
				fake.Create(new Entity("teammembership") { ["teamid"] = teamId, ["systemuserid"] = user });

			var roleId = SystemAdministratorRoleId;
			fake.Create(new Entity("role", roleId) { ["name"] = SystemAdministratorRole, ["businessunitid"] = bu, ["parentrootroleid"] = new EntityReference("role", roleId), ["roletemplateid"] = SystemAdministratorRoleTemplateId });
			foreach (var user in new[] { SystemUserId, AdministratorId })
				fake.Create(new Entity("systemuserroles") { ["systemuserid"] = user, ["roleid"] = roleId });
			// Privilege rows are made here only for custom tables that are not intersect tables,
			// plus the listed miscellaneous privileges. Dataverse also has the eight table
			// privileges for its standard tables, such as account and contact, so a name like
			// prvReadaccount gets no privilege row from this seeding in this stub.
			CreatePrivileges(Metadata.Tables.Where(t => t.IsCustom && !t.IsIntersect).Select(t => t.LogicalName));
			foreach (var p in OtherPrivileges) CreatePrivilege(p, 0);
			foreach (var view in SystemViews) CreateSystemView(view.Table, view.Name, view.Columns, view.Filter);
		}

		/// <summary>The system views every organisation has for the tables the jobs work on (name, columns, filter conditions).</summary>
		private static readonly (string Table, string Name, string Columns, string Filter)[] SystemViews =
		{
			("account", "Active Accounts", "name,telephone1,address1_city,primarycontactid", "<condition attribute='statecode' operator='eq' value='0' />"),
			("account", "Inactive Accounts", "name,telephone1,address1_city", "<condition attribute='statecode' operator='eq' value='1' />"),
			("account", "My Active Accounts", "name,telephone1,address1_city", "<condition attribute='ownerid' operator='eq-userid' /><condition attribute='statecode' operator='eq' value='0' />"),
			("contact", "Active Contacts", "fullname,parentcustomerid,address1_city,telephone1,emailaddress1", "<condition attribute='statecode' operator='eq' value='0' />"),
			("contact", "Inactive Contacts", "fullname,parentcustomerid,emailaddress1", "<condition attribute='statecode' operator='eq' value='1' />"),
			("contact", "My Active Contacts", "fullname,parentcustomerid,emailaddress1", "<condition attribute='ownerid' operator='eq-userid' /><condition attribute='statecode' operator='eq' value='0' />"),
			("lead", "Open Leads", "fullname,subject,companyname,emailaddress1", "<condition attribute='statecode' operator='eq' value='0' />"),
			("lead", "My Open Leads", "fullname,subject,companyname,emailaddress1", "<condition attribute='ownerid' operator='eq-userid' /><condition attribute='statecode' operator='eq' value='0' />"),
		};

		private void CreateSystemView(string table, string name, string columns, string filter)
		{
			var t = Metadata.Table(table);
			var cells = columns.Split(',');
			var fetch = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'><entity name='" + table + "'>"
				+ string.Concat(cells.Select(c => "<attribute name='" + c + "' />")) + "<attribute name='" + t.PrimaryId + "' />"
				+ "<order attribute='" + cells[0] + "' descending='false' /><filter type='and'>" + filter + "</filter></entity></fetch>";
			var layout = "<grid name='resultset' object='" + t.ObjectTypeCode + "' jump='" + cells[0] + "' select='1' icon='1' preview='1'><row name='result' id='" + t.PrimaryId + "'>"
				+ string.Concat(cells.Select(c => "<cell name='" + c + "' width='150' />")) + "</row></grid>";
			// Every view is saved with isdefault false; Dataverse marks one public view of each
			// table as that table's default view.
			fake.Create(new Entity("savedquery", StableGuid("savedquery:" + table + ":" + name)) { ["name"] = name, ["returnedtypecode"] = table, ["querytype"] = 0,
				["fetchxml"] = fetch, ["layoutxml"] = layout, ["isdefault"] = false, ["isquickfindquery"] = false, ["iscustomizable"] = true,
				["statecode"] = new OptionSetValue(0), ["statuscode"] = new OptionSetValue(1) });
		}

		/// <summary>The eight table privileges of each table (as Dataverse makes them with the table), granted to System Administrator.</summary>
		internal void CreatePrivileges(IEnumerable<string> tables)
		{
			foreach (var table in tables)
				for (int i = 0; i < TableRights.Length; i++)
					CreatePrivilege("prv" + TableRights[i] + table, 1 << i);
		}

		private void CreatePrivilege(string name, int accessRight)
		{
			var id = PrivilegeId(name);
			if (context.ContainsEntity("privilege", id)) return;
			fake.Create(new Entity("privilege", id) { ["name"] = name, ["accessright"] = accessRight, ["canbebasic"] = true, ["canbelocal"] = true, ["canbedeep"] = true, ["canbeglobal"] = true });
			fake.Create(new Entity("roleprivileges") { ["roleid"] = SystemAdministratorRoleId, ["privilegeid"] = id, ["privilegedepthmask"] = 8 });
		}

		/// <summary>"$rootbu", "$admin", "$system", "$org", "$sysadminrole", "$privilege:prvReadaccount"; other text unchanged.</summary>
		public string Placeholder(string text)
		{
			if (text == null || !text.StartsWith("$")) return text;
			switch (text)
			{
				case "$rootbu": return RootBusinessUnitId.ToString();
				case "$admin": return AdministratorId.ToString();
				case "$system": return SystemUserId.ToString();
				case "$org": return OrganizationId.ToString();
				case "$sysadminrole": return SystemAdministratorRoleId.ToString();
			}
			if (text.StartsWith("$privilege:")) return PrivilegeId(text.Substring("$privilege:".Length)).ToString();
			return text;
		}

		/// <summary>solution/records/*.json in name order (engine-*.json only for the chosen engine, last), created without plug-ins.</summary>
		private void ImportSolutionRecords(string solutionFolder, string engine)
		{
			var folder = System.IO.Path.Combine(solutionFolder, "records");
			if (!Directory.Exists(folder)) return;
			var files = Directory.GetFiles(folder, "*.json").OrderBy(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal).ToList();
			var chosen = files.Where(f => !System.IO.Path.GetFileName(f).StartsWith("engine-", StringComparison.OrdinalIgnoreCase))
				.Concat(files.Where(f => string.Equals(System.IO.Path.GetFileName(f), "engine-" + engine + ".json", StringComparison.OrdinalIgnoreCase)));
			context.CallerProperties.CallerId = new EntityReference("systemuser", AdministratorId);
			foreach (var file in chosen)
			{
				JArray rows;
				using (var reader = new JsonTextReader(new StreamReader(file)) { DateParseHandling = DateParseHandling.None })
					rows = JArray.Load(reader);
				int index = 0;
				foreach (JObject row in rows)
				{
					index++;
					try
					{
						var e = Values.PlainEntity(Metadata, row, Placeholder);
						if (e.Id != Guid.Empty && context.ContainsEntity(e.LogicalName, e.Id)) fake.Update(WithDefaults(e, false));
						else fake.Create(WithDefaults(e, true));
					}
					catch (Exception ex)
					{
						throw new InvalidDataException($"{System.IO.Path.GetFileName(file)} record {index}: {ex.Message}", ex);
					}
				}
			}
		}

		/// <summary>Defaults Dataverse fills on Create: statecode/statuscode, owning business unit.</summary>
		internal Entity WithDefaults(Entity e, bool create)
		{
			if (!create) return e;
			var table = Metadata.Table(e.LogicalName);
			if (table == null) return e;
			var state = table.Attribute("statecode");
			var status = table.Attribute("statuscode");
			if (state != null && !e.Contains("statecode"))
				e["statecode"] = new OptionSetValue(state.Options?.FirstOrDefault()?.Value ?? 0);
			if (status != null && !e.Contains("statuscode"))
				e["statuscode"] = new OptionSetValue(DefaultStatus(e.LogicalName, e.GetAttributeValue<OptionSetValue>("statecode")?.Value ?? 0));
			if (table.IsUserOwned && !e.Contains("owningbusinessunit"))
			{
				var owner = e.GetAttributeValue<EntityReference>("ownerid") ?? context.CallerProperties.CallerId;
				e["owningbusinessunit"] = new EntityReference("businessunit", BusinessUnitOf(owner));
			}
			return e;
		}

		internal int DefaultStatus(string table, int state)
		{
			var t = Metadata.Table(table);
			var def = t?.Attribute("statecode")?.Options?.FirstOrDefault(o => o.Value == state)?.DefaultStatus;
			if (def != null) return def.Value;
			// When the metadata gives neither a default status for the state nor any status option
			// belonging to it, this stub falls back to state + 1, so state 0 gives status 1.
			// Dataverse only accepts a status that is defined in the table's metadata.
			return t?.Attribute("statuscode")?.Options?.FirstOrDefault(o => o.State == state)?.Value ?? state + 1;
		}

		internal Guid BusinessUnitOf(EntityReference principal)
		{
			if (principal == null) return RootBusinessUnitId;
			var row = context.CreateQuery(principal.LogicalName == "team" ? "team" : "systemuser").FirstOrDefault(e => e.Id == principal.Id);
			return row?.GetAttributeValue<EntityReference>("businessunitid")?.Id ?? RootBusinessUnitId;
		}
	}
}
