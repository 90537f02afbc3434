// Stand-in for Dataverse: table definitions (the JSON format of standard-tables.json and solution/tables.json) and the
// EntityMetadata built from them, which the organisation hands to FakeXrmEasy and answers metadata requests from.
using System;
using System.Collections.Generic;
using System.Linq;
using FakeXrmEasy.Extensions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Newtonsoft.Json;

namespace DuplicateDetection.Dataverse
{
	public sealed class OptionDef
	{
		[JsonProperty("value")] public int Value { get; set; }
		[JsonProperty("label")] public string Label { get; set; }
		[JsonProperty("defaultStatus", NullValueHandling = NullValueHandling.Ignore)] public int? DefaultStatus { get; set; }
		[JsonProperty("state", NullValueHandling = NullValueHandling.Ignore)] public int? State { get; set; }
	}

	public sealed class OptionSetDef
	{
		[JsonProperty("name")] public string Name { get; set; }
		[JsonProperty("displayName", NullValueHandling = NullValueHandling.Ignore)] public string DisplayName { get; set; }
		[JsonProperty("options")] public List<OptionDef> Options { get; set; } = new List<OptionDef>();
	}

	public sealed class AttrDef
	{
		[JsonProperty("name")] public string Name { get; set; }
		[JsonProperty("type")] public string Type { get; set; }
		[JsonProperty("schemaName", NullValueHandling = NullValueHandling.Ignore)] public string SchemaName { get; set; }
		[JsonProperty("displayName", NullValueHandling = NullValueHandling.Ignore)] public string DisplayName { get; set; }
		[JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)] public string Description { get; set; }
		[JsonProperty("maxLength", NullValueHandling = NullValueHandling.Ignore)] public int? MaxLength { get; set; }
		[JsonProperty("format", NullValueHandling = NullValueHandling.Ignore)] public string Format { get; set; }
		[JsonProperty("dateTimeBehavior", NullValueHandling = NullValueHandling.Ignore)] public string DateTimeBehavior { get; set; }
		[JsonProperty("precision", NullValueHandling = NullValueHandling.Ignore)] public int? Precision { get; set; }
		[JsonProperty("targets", NullValueHandling = NullValueHandling.Ignore)] public List<string> Targets { get; set; }
		[JsonProperty("relationship", NullValueHandling = NullValueHandling.Ignore)] public string Relationship { get; set; }
		[JsonProperty("optionSet", NullValueHandling = NullValueHandling.Ignore)] public string OptionSet { get; set; }
		[JsonProperty("options", NullValueHandling = NullValueHandling.Ignore)] public List<OptionDef> Options { get; set; }
		[JsonProperty("isAuditEnabled", NullValueHandling = NullValueHandling.Ignore)] public bool? IsAuditEnabled { get; set; }
		[JsonProperty("isSecured", NullValueHandling = NullValueHandling.Ignore)] public bool? IsSecured { get; set; }
		[JsonProperty("isCustom", NullValueHandling = NullValueHandling.Ignore)] public bool? IsCustom { get; set; }
		[JsonProperty("readOnly", NullValueHandling = NullValueHandling.Ignore)] public bool? ReadOnly { get; set; }
		[JsonProperty("metadataId", NullValueHandling = NullValueHandling.Ignore)] public Guid? MetadataId { get; set; }
	}

	public sealed class ManyToManyDef
	{
		[JsonProperty("schemaName")] public string SchemaName { get; set; }
		[JsonProperty("intersectEntity")] public string IntersectEntity { get; set; }
		[JsonProperty("entity1")] public string Entity1 { get; set; }
		[JsonProperty("entity1Attribute")] public string Entity1Attribute { get; set; }
		[JsonProperty("entity2")] public string Entity2 { get; set; }
		[JsonProperty("entity2Attribute")] public string Entity2Attribute { get; set; }
	}

	public sealed class TableDef
	{
		[JsonProperty("logicalName")] public string LogicalName { get; set; }
		[JsonProperty("schemaName", NullValueHandling = NullValueHandling.Ignore)] public string SchemaName { get; set; }
		[JsonProperty("displayName", NullValueHandling = NullValueHandling.Ignore)] public string DisplayName { get; set; }
		[JsonProperty("displayCollectionName", NullValueHandling = NullValueHandling.Ignore)] public string DisplayCollectionName { get; set; }
		[JsonProperty("entitySetName", NullValueHandling = NullValueHandling.Ignore)] public string EntitySetName { get; set; }
		[JsonProperty("primaryId", NullValueHandling = NullValueHandling.Ignore)] public string PrimaryId { get; set; }
		[JsonProperty("primaryName", NullValueHandling = NullValueHandling.Ignore)] public string PrimaryName { get; set; }
		[JsonProperty("objectTypeCode", NullValueHandling = NullValueHandling.Ignore)] public int? ObjectTypeCode { get; set; }
		[JsonProperty("ownership", NullValueHandling = NullValueHandling.Ignore)] public string Ownership { get; set; }
		[JsonProperty("isCustom")] public bool IsCustom { get; set; }
		[JsonProperty("canCreateAttributes", NullValueHandling = NullValueHandling.Ignore)] public bool? CanCreateAttributes { get; set; }
		[JsonProperty("isActivity")] public bool IsActivity { get; set; }
		[JsonProperty("isIntersect")] public bool IsIntersect { get; set; }
		[JsonProperty("isPrivate", NullValueHandling = NullValueHandling.Ignore)] public bool? IsPrivate { get; set; }
		[JsonProperty("isValidForAdvancedFind", NullValueHandling = NullValueHandling.Ignore)] public bool? IsValidForAdvancedFind { get; set; }
		[JsonProperty("noState", NullValueHandling = NullValueHandling.Ignore)] public bool? NoState { get; set; }
		[JsonProperty("metadataId", NullValueHandling = NullValueHandling.Ignore)] public Guid? MetadataId { get; set; }
		[JsonProperty("attributes")] public List<AttrDef> Attributes { get; set; } = new List<AttrDef>();
		[JsonProperty("manyToMany", NullValueHandling = NullValueHandling.Ignore)] public List<ManyToManyDef> ManyToMany { get; set; }

		public AttrDef Attribute(string name) => Attributes.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
		[JsonIgnore]
		public bool IsUserOwned => !IsIntersect && !string.Equals(Ownership, "Organization", StringComparison.OrdinalIgnoreCase) && !string.Equals(Ownership, "None", StringComparison.OrdinalIgnoreCase);

		/// <summary>Adds the columns Dataverse gives every table (primary id, audit columns, owner, state).</summary>
		public void Complete()
		{
			if (string.IsNullOrEmpty(PrimaryId)) PrimaryId = LogicalName + "id";
			if (string.IsNullOrEmpty(SchemaName)) SchemaName = LogicalName;
			// The table id and each column id come from Organization.StableGuid on a string built
			// from the table and column names. Dataverse instead assigns a MetadataId when the
			// table or column is created.
			if (MetadataId == null) MetadataId = Organization.StableGuid("table:" + LogicalName);
			void Add(AttrDef a) { if (Attribute(a.Name) == null) Attributes.Add(a); }
			Add(new AttrDef { Name = PrimaryId, Type = "Uniqueidentifier", ReadOnly = true });
			if (!IsIntersect)
			{
				Add(new AttrDef { Name = "createdon", Type = "DateTime", DisplayName = "Created On", ReadOnly = true });
				Add(new AttrDef { Name = "modifiedon", Type = "DateTime", DisplayName = "Modified On", ReadOnly = true });
				Add(new AttrDef { Name = "createdby", Type = "Lookup", DisplayName = "Created By", Targets = new List<string> { "systemuser" }, ReadOnly = true });
				Add(new AttrDef { Name = "modifiedby", Type = "Lookup", DisplayName = "Modified By", Targets = new List<string> { "systemuser" }, ReadOnly = true });
				Add(new AttrDef { Name = "versionnumber", Type = "BigInt", DisplayName = "Version Number", ReadOnly = true });
			}
			if (IsUserOwned)
			{
				Add(new AttrDef { Name = "ownerid", Type = "Owner", DisplayName = "Owner", Targets = new List<string> { "systemuser", "team" } });
				Add(new AttrDef { Name = "owningbusinessunit", Type = "Lookup", DisplayName = "Owning Business Unit", Targets = new List<string> { "businessunit" }, ReadOnly = true });
			}
			if (!IsIntersect && NoState != true && Attribute("statecode") == null)
			{
				Add(new AttrDef { Name = "statecode", Type = "State", DisplayName = "Status", Options = new List<OptionDef> {
					new OptionDef { Value = 0, Label = "Active", DefaultStatus = 1 }, new OptionDef { Value = 1, Label = "Inactive", DefaultStatus = 2 } } });
				if (Attribute("statuscode") == null)
					Add(new AttrDef { Name = "statuscode", Type = "Status", DisplayName = "Status Reason", Options = new List<OptionDef> {
						new OptionDef { Value = 1, Label = "Active", State = 0 }, new OptionDef { Value = 2, Label = "Inactive", State = 1 } } });
			}
			foreach (var a in Attributes)
				if (a.MetadataId == null) a.MetadataId = Organization.StableGuid("attribute:" + LogicalName + "." + a.Name);
		}
	}

	/// <summary>All tables and global option sets of one organisation, and the EntityMetadata built from them.</summary>
	public sealed class MetadataStore
	{
		[JsonProperty("tables")] public List<TableDef> Tables { get; set; } = new List<TableDef>();
		[JsonProperty("optionSets")] public List<OptionSetDef> OptionSets { get; set; } = new List<OptionSetDef>();

		private Dictionary<string, EntityMetadata> built;

		public TableDef Table(string logicalName) => Tables.FirstOrDefault(t => string.Equals(t.LogicalName, logicalName, StringComparison.OrdinalIgnoreCase));

		public void AddTables(IEnumerable<TableDef> tables)
		{
			foreach (var t in tables)
			{
				var existing = Table(t.LogicalName);
				if (existing == null) { Tables.Add(t); continue; }
				// A table defined twice (e.g. a standard table the solution extends) gets the new columns.
				foreach (var a in t.Attributes)
					if (existing.Attribute(a.Name) == null) existing.Attributes.Add(a);
				if (t.ManyToMany != null) (existing.ManyToMany ??= new List<ManyToManyDef>()).AddRange(t.ManyToMany);
			}
			Invalidate();
		}

		public void Invalidate() { built = null; lean = null; }

		private Dictionary<string, EntityMetadata> lean;

		/// <summary>Tables and columns without relationships: what FakeXrmEasy gets (it copies metadata on every look-up, so less is faster).</summary>
		[JsonIgnore]
		public Dictionary<string, EntityMetadata> Lean => lean ??= Build(false);

		public IEnumerable<ManyToManyDef> AllManyToMany() => Tables.Where(t => t.ManyToMany != null).SelectMany(t => t.ManyToMany)
			.GroupBy(m => m.SchemaName, StringComparer.OrdinalIgnoreCase).Select(g => g.First());

		[JsonIgnore]
		public Dictionary<string, EntityMetadata> Built
		{
			get
			{
				if (built == null) built = Build(true);
				return built;
			}
		}

		public EntityMetadata Entity(string logicalName) => logicalName != null && Built.TryGetValue(logicalName, out var em) ? em : null;

		private Dictionary<string, EntityMetadata> Build(bool relationships)
		{
			foreach (var t in Tables) t.Complete();
			var oneToMany = new List<OneToManyRelationshipMetadata>();
			foreach (var t in Tables)
				foreach (var a in t.Attributes.Where(a => IsLookupType(a.Type) && a.Targets != null))
					foreach (var target in a.Targets)
					{
						var referenced = Table(target);
						// Every one-to-many relationship built here gets the same cascade
						// settings: Merge cascades, Delete removes the link, and the rest do not
						// cascade. Dataverse keeps cascade settings per relationship, and some of
						// those relationships use Cascade or Restrict on delete.
						var r = new OneToManyRelationshipMetadata
						{
							SchemaName = a.Relationship ?? $"{target}_{t.LogicalName}_{a.Name}",
							ReferencedEntity = target,
							ReferencedAttribute = referenced?.PrimaryId ?? target + "id",
							ReferencingEntity = t.LogicalName,
							ReferencingAttribute = a.Name,
							CascadeConfiguration = new CascadeConfiguration { Merge = CascadeType.Cascade, Assign = CascadeType.NoCascade, Delete = CascadeType.RemoveLink, Reparent = CascadeType.NoCascade, Share = CascadeType.NoCascade, Unshare = CascadeType.NoCascade },
						};
						r.MetadataId = Organization.StableGuid("relationship:" + r.SchemaName);
						r.SetSealedPropertyValue("IsCustomRelationship", t.IsCustom);
						r.SetSealedPropertyValue("RelationshipType", RelationshipType.OneToManyRelationship);
						oneToMany.Add(r);
					}
			var manyToMany = AllManyToMany().Select(m =>
			{
				var r = new ManyToManyRelationshipMetadata
				{
					SchemaName = m.SchemaName, IntersectEntityName = m.IntersectEntity,
					Entity1LogicalName = m.Entity1, Entity1IntersectAttribute = m.Entity1Attribute,
					Entity2LogicalName = m.Entity2, Entity2IntersectAttribute = m.Entity2Attribute,
				};
				r.MetadataId = Organization.StableGuid("relationship:" + m.SchemaName);
				r.SetSealedPropertyValue("RelationshipType", RelationshipType.ManyToManyRelationship);
				return r;
			}).ToList();

			var result = new Dictionary<string, EntityMetadata>(StringComparer.OrdinalIgnoreCase);
			foreach (var t in Tables)
			{
				// Some values here are fixed for every table where Dataverse varies them per
				// table. IsAuditEnabled is always true and IsValidForQueue is always false. A
				// missing EntitySetName becomes the logical name plus "s", whereas Dataverse uses
				// the real plural, such as opportunities for opportunity.
				var em = new EntityMetadata
				{
					LogicalName = t.LogicalName, SchemaName = t.SchemaName,
					DisplayName = MakeLabel(t.DisplayName ?? t.LogicalName),
					DisplayCollectionName = MakeLabel(t.DisplayCollectionName ?? t.DisplayName ?? t.LogicalName),
					Description = MakeLabel(""),
					IsActivity = t.IsActivity, IsAuditEnabled = new BooleanManagedProperty(true),
					IsValidForQueue = new BooleanManagedProperty(false),
					OwnershipType = t.IsUserOwned ? OwnershipTypes.UserOwned : (t.IsIntersect ? OwnershipTypes.None : OwnershipTypes.OrganizationOwned),
					EntitySetName = t.EntitySetName ?? t.LogicalName + "s",
					LogicalCollectionName = t.LogicalName + "s",
				};
				em.MetadataId = t.MetadataId;
				em.SetSealedPropertyValue("PrimaryIdAttribute", t.PrimaryId);
				em.SetSealedPropertyValue("PrimaryNameAttribute", t.PrimaryName);
				em.SetSealedPropertyValue("ObjectTypeCode", t.ObjectTypeCode);
				em.SetSealedPropertyValue("IsCustomEntity", t.IsCustom);
				em.SetSealedPropertyValue("IsIntersect", t.IsIntersect);
				em.SetSealedPropertyValue("IsPrivate", t.IsPrivate ?? false);
				em.SetSealedPropertyValue("IsValidForAdvancedFind", t.IsValidForAdvancedFind ?? !t.IsIntersect);
				em.SetSealedPropertyValue("IsManaged", false);
				em.SetSealedPropertyValue("IsLogicalEntity", false);
				em.SetSealedPropertyValue("IsCustomizable", new BooleanManagedProperty(true));
				em.CanCreateAttributes = new BooleanManagedProperty(t.CanCreateAttributes ?? (t.IsCustom && !t.IsIntersect));
				em.SetAttributeCollection(t.Attributes.Select(a => relationships ? BuildAttribute(t, a) : LeanAttribute(t, a)).ToArray());
				if (!relationships) oneToMany.Clear();
				if (!relationships) manyToMany.Clear();
				em.SetSealedPropertyValue("OneToManyRelationships", oneToMany.Where(r => string.Equals(r.ReferencedEntity, t.LogicalName, StringComparison.OrdinalIgnoreCase)).ToArray());
				em.SetSealedPropertyValue("ManyToOneRelationships", oneToMany.Where(r => string.Equals(r.ReferencingEntity, t.LogicalName, StringComparison.OrdinalIgnoreCase)).ToArray());
				em.SetSealedPropertyValue("ManyToManyRelationships", manyToMany.Where(r => string.Equals(r.Entity1LogicalName, t.LogicalName, StringComparison.OrdinalIgnoreCase) || string.Equals(r.Entity2LogicalName, t.LogicalName, StringComparison.OrdinalIgnoreCase)).ToArray());
				result[t.LogicalName] = em;
			}
			return result;
		}

		public static bool IsLookupType(string type) => type == "Lookup" || type == "Owner" || type == "Customer";

		/// <summary>
		/// Each label holds a single LocalizedLabel with language code 1033, which serves as both
		/// the user label and the only entry. Dataverse returns one localized label per installed
		/// language.
		/// </summary>
		public static Label MakeLabel(string text)
		{
			var l = new LocalizedLabel(text ?? "", 1033);
			return new Label(l, new[] { l });
		}

		private OptionSetMetadata BuildOptionSet(string name, IEnumerable<OptionDef> options, bool global)
		{
			var os = new OptionSetMetadata { Name = name, IsGlobal = global, OptionSetType = OptionSetType.Picklist, DisplayName = MakeLabel(name) };
			foreach (var o in options ?? Enumerable.Empty<OptionDef>())
				os.Options.Add(new OptionMetadata(MakeLabel(o.Label), o.Value));
			return os;
		}

		private AttributeMetadata BuildAttribute(TableDef t, AttrDef a)
		{
			AttributeMetadata m;
			switch (a.Type)
			{
				case "String": m = new StringAttributeMetadata { MaxLength = a.MaxLength ?? 100, Format = ParseEnum<StringFormat>(a.Format) ?? StringFormat.Text }; break;
				case "Memo": m = new MemoAttributeMetadata { MaxLength = a.MaxLength ?? 1048576, Format = StringFormat.TextArea }; break;
				case "Integer": m = new IntegerAttributeMetadata { MinValue = int.MinValue, MaxValue = int.MaxValue, Format = IntegerFormat.None }; break;
				case "BigInt": m = new BigIntAttributeMetadata(); break;
				case "Decimal": m = new DecimalAttributeMetadata { Precision = a.Precision ?? 2, MinValue = -100000000000m, MaxValue = 100000000000m }; break;
				case "Double": m = new DoubleAttributeMetadata { Precision = a.Precision ?? 2, MinValue = -100000000000d, MaxValue = 100000000000d }; break;
				case "Money": m = new MoneyAttributeMetadata { Precision = a.Precision ?? 2, MinValue = -922337203685477d, MaxValue = 922337203685477d }; break;
				case "Boolean":
					m = new BooleanAttributeMetadata { OptionSet = new BooleanOptionSetMetadata(new OptionMetadata(MakeLabel("Yes"), 1), new OptionMetadata(MakeLabel("No"), 0)) };
					break;
				case "DateTime":
					var dt = new DateTimeAttributeMetadata { Format = ParseEnum<DateTimeFormat>(a.Format) ?? DateTimeFormat.DateAndTime };
					dt.DateTimeBehavior = a.DateTimeBehavior == "DateOnly" ? Microsoft.Xrm.Sdk.Metadata.DateTimeBehavior.DateOnly
						: a.DateTimeBehavior == "TimeZoneIndependent" ? Microsoft.Xrm.Sdk.Metadata.DateTimeBehavior.TimeZoneIndependent
						: Microsoft.Xrm.Sdk.Metadata.DateTimeBehavior.UserLocal;
					m = dt; break;
				case "Uniqueidentifier": m = new UniqueIdentifierAttributeMetadata(); break;
				case "Lookup": case "Owner": case "Customer":
					m = new LookupAttributeMetadata { Targets = (a.Targets ?? new List<string>()).ToArray() }; break;
				case "Picklist":
					var global = a.OptionSet != null ? OptionSets.FirstOrDefault(o => string.Equals(o.Name, a.OptionSet, StringComparison.OrdinalIgnoreCase)) : null;
					var pl = new PicklistAttributeMetadata { OptionSet = BuildOptionSet(a.OptionSet ?? t.LogicalName + "_" + a.Name, a.Options ?? global?.Options, global != null && a.Options == null) };
					m = pl; break;
				case "MultiSelectPicklist":
					var g2 = a.OptionSet != null ? OptionSets.FirstOrDefault(o => string.Equals(o.Name, a.OptionSet, StringComparison.OrdinalIgnoreCase)) : null;
					m = new MultiSelectPicklistAttributeMetadata { OptionSet = BuildOptionSet(a.OptionSet ?? t.LogicalName + "_" + a.Name, a.Options ?? g2?.Options, g2 != null && a.Options == null) };
					break;
				case "State":
					var st = new StateAttributeMetadata { OptionSet = new OptionSetMetadata { Name = t.LogicalName + "_statecode", OptionSetType = OptionSetType.State } };
					foreach (var o in a.Options ?? new List<OptionDef>())
						st.OptionSet.Options.Add(new StateOptionMetadata { Value = o.Value, Label = MakeLabel(o.Label), DefaultStatus = o.DefaultStatus, InvariantName = o.Label });
					m = st; break;
				case "Status":
					var su = new StatusAttributeMetadata { OptionSet = new OptionSetMetadata { Name = t.LogicalName + "_statuscode", OptionSetType = OptionSetType.Status } };
					foreach (var o in a.Options ?? new List<OptionDef>())
						su.OptionSet.Options.Add(new StatusOptionMetadata(o.Value, o.State) { Label = MakeLabel(o.Label) });
					m = su; break;
				case "EntityName": m = new EntityNameAttributeMetadata(); break;
				case "ManagedProperty": m = new ManagedPropertyAttributeMetadata(); break;
				case "Image": m = new ImageAttributeMetadata(); break;
				case "File": m = new FileAttributeMetadata(); break;
				default: m = new AttributeMetadata(); break;
			}
			m.LogicalName = a.Name;
			m.SchemaName = a.SchemaName ?? a.Name;
			m.MetadataId = a.MetadataId;
			m.DisplayName = MakeLabel(a.DisplayName ?? a.Name);
			m.Description = MakeLabel(a.Description ?? "");
			// A column without isAuditEnabled reports auditing as enabled, and
			// IsValidForAdvancedFind, IsCustomizable and IsRenameable below are true for every
			// column. Dataverse sets these per column.
			m.IsAuditEnabled = new BooleanManagedProperty(a.IsAuditEnabled ?? true);
			m.IsSecured = a.IsSecured ?? false;
			m.IsValidForAdvancedFind = new BooleanManagedProperty(true);
			// Only the primary name column reports ApplicationRequired, and every other column
			// reports None. In Dataverse, some columns carry other levels, for example ownerid,
			// which is SystemRequired.
			m.RequiredLevel = new AttributeRequiredLevelManagedProperty(a.Name == t.PrimaryName ? AttributeRequiredLevel.ApplicationRequired : AttributeRequiredLevel.None);
			m.SetSealedPropertyValue("EntityLogicalName", t.LogicalName);
			m.SetSealedPropertyValue("AttributeType", AttributeTypeOf(a.Type));
			var readOnly = a.ReadOnly ?? false;
			m.SetSealedPropertyValue("IsValidForCreate", !readOnly || a.Name == t.PrimaryId);
			m.SetSealedPropertyValue("IsValidForUpdate", !readOnly && a.Type != "State");
			m.SetSealedPropertyValue("IsValidForRead", true);
			m.SetSealedPropertyValue("IsCustomAttribute", a.IsCustom ?? (t.IsCustom || a.Name.Contains('_')));
			m.SetSealedPropertyValue("IsPrimaryId", a.Name == t.PrimaryId);
			m.SetSealedPropertyValue("IsPrimaryName", a.Name == t.PrimaryName);
			m.SetSealedPropertyValue("IsManaged", false);
			m.SetSealedPropertyValue("IsLogical", false);
			m.SetSealedPropertyValue("SourceType", 0);
			m.IsCustomizable = new BooleanManagedProperty(true);
			m.IsRenameable = new BooleanManagedProperty(true);
			return m;
		}

		/// <summary>Name and type only (FakeXrmEasy types query values from these).</summary>
		private AttributeMetadata LeanAttribute(TableDef t, AttrDef a)
		{
			AttributeMetadata m;
			switch (a.Type)
			{
				case "String": m = new StringAttributeMetadata(); break;
				case "Memo": m = new MemoAttributeMetadata(); break;
				case "Integer": m = new IntegerAttributeMetadata(); break;
				case "BigInt": m = new BigIntAttributeMetadata(); break;
				case "Decimal": m = new DecimalAttributeMetadata(); break;
				case "Double": m = new DoubleAttributeMetadata(); break;
				case "Money": m = new MoneyAttributeMetadata(); break;
				case "Boolean": m = new BooleanAttributeMetadata(); break;
				case "DateTime": m = new DateTimeAttributeMetadata(); break;
				case "Uniqueidentifier": m = new UniqueIdentifierAttributeMetadata(); break;
				case "Lookup": case "Owner": case "Customer": m = new LookupAttributeMetadata { Targets = (a.Targets ?? new List<string>()).ToArray() }; break;
				case "Picklist": m = new PicklistAttributeMetadata(); break;
				case "MultiSelectPicklist": m = new MultiSelectPicklistAttributeMetadata(); break;
				case "State": m = new StateAttributeMetadata(); break;
				case "Status": m = new StatusAttributeMetadata(); break;
				case "EntityName": m = new EntityNameAttributeMetadata(); break;
				case "ManagedProperty": m = new ManagedPropertyAttributeMetadata(); break;
				default: m = new AttributeMetadata(); break;
			}
			m.LogicalName = a.Name;
			m.SchemaName = a.SchemaName ?? a.Name;
			m.MetadataId = a.MetadataId;
			m.SetSealedPropertyValue("EntityLogicalName", t.LogicalName);
			m.SetSealedPropertyValue("AttributeType", AttributeTypeOf(a.Type));
			m.SetSealedPropertyValue("IsPrimaryId", a.Name == t.PrimaryId);
			m.SetSealedPropertyValue("IsPrimaryName", a.Name == t.PrimaryName);
			return m;
		}

		public static AttributeTypeCode AttributeTypeOf(string type)
		{
			switch (type)
			{
				case "String": return AttributeTypeCode.String;
				case "Memo": return AttributeTypeCode.Memo;
				case "Integer": return AttributeTypeCode.Integer;
				case "BigInt": return AttributeTypeCode.BigInt;
				case "Decimal": return AttributeTypeCode.Decimal;
				case "Double": return AttributeTypeCode.Double;
				case "Money": return AttributeTypeCode.Money;
				case "Boolean": return AttributeTypeCode.Boolean;
				case "DateTime": return AttributeTypeCode.DateTime;
				case "Uniqueidentifier": return AttributeTypeCode.Uniqueidentifier;
				case "Lookup": return AttributeTypeCode.Lookup;
				case "Owner": return AttributeTypeCode.Owner;
				case "Customer": return AttributeTypeCode.Customer;
				case "Picklist": return AttributeTypeCode.Picklist;
				case "MultiSelectPicklist": return AttributeTypeCode.Virtual;
				case "State": return AttributeTypeCode.State;
				case "Status": return AttributeTypeCode.Status;
				case "EntityName": return AttributeTypeCode.EntityName;
				case "PartyList": return AttributeTypeCode.PartyList;
				case "ManagedProperty": return AttributeTypeCode.ManagedProperty;
				default: return AttributeTypeCode.Virtual;
			}
		}

		/// <summary>The JSON type name for an attribute created at run time (CreateAttribute).</summary>
		public static AttrDef FromAttributeMetadata(AttributeMetadata m)
		{
			var a = new AttrDef { Name = m.LogicalName ?? m.SchemaName?.ToLowerInvariant(), SchemaName = m.SchemaName, DisplayName = m.DisplayName?.UserLocalizedLabel?.Label ?? m.DisplayName?.LocalizedLabels?.FirstOrDefault()?.Label, IsCustom = true };
			switch (m)
			{
				case MemoAttributeMetadata memo: a.Type = "Memo"; a.MaxLength = memo.MaxLength; break;
				case StringAttributeMetadata s: a.Type = "String"; a.MaxLength = s.MaxLength; a.Format = s.Format?.ToString(); break;
				case IntegerAttributeMetadata _: a.Type = "Integer"; break;
				case BigIntAttributeMetadata _: a.Type = "BigInt"; break;
				case DecimalAttributeMetadata d: a.Type = "Decimal"; a.Precision = d.Precision; break;
				case DoubleAttributeMetadata db: a.Type = "Double"; a.Precision = db.Precision; break;
				case MoneyAttributeMetadata mo: a.Type = "Money"; a.Precision = mo.Precision; break;
				case BooleanAttributeMetadata _: a.Type = "Boolean"; break;
				case DateTimeAttributeMetadata dt: a.Type = "DateTime"; a.Format = dt.Format?.ToString(); a.DateTimeBehavior = dt.DateTimeBehavior?.Value; break;
				case LookupAttributeMetadata l: a.Type = "Lookup"; a.Targets = l.Targets?.ToList(); break;
				case PicklistAttributeMetadata p:
					a.Type = "Picklist";
					if (p.OptionSet?.IsGlobal == true) a.OptionSet = p.OptionSet.Name;
					else a.Options = p.OptionSet?.Options.Select(o => new OptionDef { Value = o.Value ?? 0, Label = o.Label?.UserLocalizedLabel?.Label ?? o.Label?.LocalizedLabels?.FirstOrDefault()?.Label }).ToList();
					break;
				case UniqueIdentifierAttributeMetadata _: a.Type = "Uniqueidentifier"; break;
				default: a.Type = m.AttributeType?.ToString() ?? "String"; break;
			}
			if (m.IsAuditEnabled != null) a.IsAuditEnabled = m.IsAuditEnabled.Value;
			return a;
		}

		private static T? ParseEnum<T>(string s) where T : struct => s != null && Enum.TryParse<T>(s, true, out var v) ? v : (T?)null;
	}
}
