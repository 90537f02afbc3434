// Stand-in for Dataverse: ExecuteFetch, answered as Dataverse does (a <resultset> of <result> rows). FakeXrmEasy's own
// executor needs early-bound proxy types to find a lookup's type code, which the late-bound store does not have.
// Also the formatted values Dataverse hands out with retrieved rows (option labels, Yes/No).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Dataverse
{
	public sealed partial class Organization
	{
		/// <summary>
		/// Only option set and Yes/No columns get a formatted value here. Dataverse also returns
		/// formatted values for money, date, number and lookup columns, so a caller reading those
		/// finds nothing in this stub.
		/// </summary>
		private OrganizationResponse ExecuteFetch(OrganizationRequest r)
		{
			var fetchXml = (string)r["FetchXml"];
			if (string.IsNullOrEmpty(fetchXml)) throw Fault("You need to provide FetchXml value", -2147220989);
			var rows = ((RetrieveMultipleResponse)fake.Execute(new RetrieveMultipleRequest { Query = new FetchExpression(LookupNameConditions(fetchXml)) })).EntityCollection;
			var root = new XElement("resultset", new XAttribute("morerecords", rows.MoreRecords ? 1 : 0));
			if (rows.PagingCookie != null) root.Add(new XAttribute("paging-cookie", rows.PagingCookie));
			foreach (var row in rows.Entities)
			{
				AddFormattedValues(row);
				root.Add(new XElement("result", row.Attributes
					.Select(a => new { a.Key, Value = a.Value is AliasedValue av ? av.Value : a.Value })
					.Where(a => a.Value != null)
					.Select(a => FetchValue(a.Key, a.Value, row.FormattedValues.TryGetValue(a.Key, out var label) ? label : null))));
			}
			return Response(new ExecuteFetchResponse(), "FetchXmlResult", root.ToString());
		}

		/// <summary>Dataverse filters a lookup's name column (the lookup plus "name", e.g. "parentcustomeridname") by the referenced
		/// row's primary name; the store has no such column, so such a condition becomes one on the lookup: "in" the rows whose
		/// primary name meets it.</summary>
		private string LookupNameConditions(string fetchXml)
		{
			XDocument doc;
			try { doc = XDocument.Parse(fetchXml); }
			catch (System.Xml.XmlException) { return fetchXml; } // the query itself reports the bad FetchXML
			var changed = false;
			foreach (var condition in doc.Descendants("condition").Where(c => c.Attribute("entityname") == null).ToList())
			{
				var column = (string)condition.Attribute("attribute");
				var table = Metadata.Table((string)condition.Ancestors().FirstOrDefault(a => a.Name == "entity" || a.Name == "link-entity")?.Attribute("name"));
				if (column == null || table == null || table.Attribute(column) != null || !column.EndsWith("name", StringComparison.OrdinalIgnoreCase)) continue;
				var lookup = table.Attribute(column.Substring(0, column.Length - 4));
				if (lookup?.Targets == null || lookup.Targets.Count == 0) continue;
				changed = true;
				condition.SetAttributeValue("attribute", lookup.Name);
				var op = (string)condition.Attribute("operator");
				if (op == "null" || op == "not-null") continue;
				var ids = new List<Guid>();
				foreach (var target in lookup.Targets.Select(Metadata.Table).Where(t => t?.PrimaryName != null))
				{
					var nameCondition = new XElement(condition);
					nameCondition.SetAttributeValue("attribute", target.PrimaryName);
					var query = new XElement("fetch", new XElement("entity", new XAttribute("name", target.LogicalName),
						new XElement("attribute", new XAttribute("name", target.PrimaryId)), new XElement("filter", nameCondition)));
					ids.AddRange(fake.RetrieveMultiple(new FetchExpression(query.ToString())).Entities.Select(e => e.Id));
				}
				condition.SetAttributeValue("operator", "in");
				condition.SetAttributeValue("value", null);
				condition.RemoveNodes();
				foreach (var id in ids.DefaultIfEmpty(Guid.Empty)) condition.Add(new XElement("value", id));
			}
			return changed ? doc.ToString() : fetchXml;
		}

		private XElement FetchValue(string name, object value, string label)
		{
			var inv = CultureInfo.InvariantCulture;
			switch (value)
			{
				case EntityReference er:
					return new XElement(name, new XAttribute("name", er.Name ?? ""), new XAttribute("dsc", 0),
						new XAttribute("type", Metadata.Entity(er.LogicalName)?.ObjectTypeCode ?? 0), new XAttribute("yomi", er.Name ?? ""),
						er.Id.ToString("B").ToUpperInvariant());
				case DateTime d:
					d = d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d;
					// The date and time attributes are written in UTC with invariant formats,
					// whereas Dataverse formats them for the calling user's time zone and
					// settings.
					return new XElement(name, new XAttribute("date", d.ToString("MM/dd/yyyy", inv)), new XAttribute("time", d.ToString("h:mm tt", inv)),
						d.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF", inv) + "+00:00"); // with the fraction Retrieve gives too, so both orders agree
				case bool b:
					return new XElement(name, new XAttribute("name", label ?? (b ? "Yes" : "No")), b ? 1 : 0);
				case OptionSetValue o:
					return new XElement(name, new XAttribute("name", label ?? o.Value.ToString(inv)), new XAttribute("formattedvalue", o.Value), o.Value);
				case Money m:
					// Without a label, the money formatted value is the bare number with two
					// decimals, while Dataverse adds the currency symbol and the user's number
					// format.
					return new XElement(name, new XAttribute("formattedvalue", label ?? m.Value.ToString("0.00", inv)), m.Value.ToString(inv));
				case Guid g:
					return new XElement(name, g.ToString("B").ToUpperInvariant());
				case IFormattable f:
					return new XElement(name, f.ToString(null, inv));
				default:
					return new XElement(name, value.ToString());
			}
		}

		private readonly Dictionary<EntityMetadata, Dictionary<string, AttributeMetadata>> attributesByTable = new Dictionary<EntityMetadata, Dictionary<string, AttributeMetadata>>();

		/// <summary>Adds the labels of option set and Yes/No values to every row a response carries.</summary>
		private void AddFormattedValues(OrganizationResponse response)
		{
			foreach (var value in response.Results.Values)
			{
				if (value is Entity e) AddFormattedValues(e);
				else if (value is EntityCollection ec) foreach (var row in ec.Entities) AddFormattedValues(row);
			}
		}

		private void AddFormattedValues(Entity e)
		{
			var table = Metadata.Entity(e.LogicalName);
			if (table == null) return;
			if (!attributesByTable.TryGetValue(table, out var attributes))
				attributesByTable[table] = attributes = table.Attributes.GroupBy(a => a.LogicalName).ToDictionary(g => g.Key, g => g.First());
			foreach (var kv in e.Attributes)
			{
				if (e.FormattedValues.ContainsKey(kv.Key) || !attributes.TryGetValue(kv.Key, out var attribute)) continue;
				OptionMetadata option = null;
				if (kv.Value is OptionSetValue o && attribute is EnumAttributeMetadata en) option = en.OptionSet?.Options.FirstOrDefault(x => x.Value == o.Value);
				else if (kv.Value is bool b && attribute is BooleanAttributeMetadata bo) option = b ? bo.OptionSet?.TrueOption : bo.OptionSet?.FalseOption;
				var label = option?.Label?.UserLocalizedLabel?.Label;
				if (label != null) e.FormattedValues[kv.Key] = label;
			}
		}
	}
}
