// Stand-in for Dataverse: the QueryExpressionToFetchXml message — a QueryExpression written as FetchXML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Dataverse
{
	public static class FetchXmlWriter
	{
		private static readonly Dictionary<ConditionOperator, string> Operators = new Dictionary<ConditionOperator, string>
		{
			[ConditionOperator.Equal] = "eq", [ConditionOperator.NotEqual] = "ne", [ConditionOperator.GreaterThan] = "gt",
			[ConditionOperator.GreaterEqual] = "ge", [ConditionOperator.LessThan] = "lt", [ConditionOperator.LessEqual] = "le",
			[ConditionOperator.Like] = "like", [ConditionOperator.NotLike] = "not-like", [ConditionOperator.In] = "in",
			[ConditionOperator.NotIn] = "not-in", [ConditionOperator.Null] = "null", [ConditionOperator.NotNull] = "not-null",
			[ConditionOperator.EqualUserId] = "eq-userid", [ConditionOperator.NotEqualUserId] = "ne-userid",
			[ConditionOperator.EqualBusinessId] = "eq-businessid", [ConditionOperator.NotEqualBusinessId] = "ne-businessid",
		};

		public static string ToFetchXml(QueryExpression query)
		{
			var fetch = new XElement("fetch", new XAttribute("mapping", "logical"));
			if (query.Distinct) fetch.Add(new XAttribute("distinct", "true"));
			if (query.NoLock) fetch.Add(new XAttribute("no-lock", "true"));
			if (query.TopCount != null) fetch.Add(new XAttribute("top", query.TopCount.Value));
			if (query.PageInfo != null && query.PageInfo.Count > 0)
			{
				fetch.Add(new XAttribute("count", query.PageInfo.Count), new XAttribute("page", Math.Max(1, query.PageInfo.PageNumber)));
				if (!string.IsNullOrEmpty(query.PageInfo.PagingCookie)) fetch.Add(new XAttribute("paging-cookie", query.PageInfo.PagingCookie));
				if (query.PageInfo.ReturnTotalRecordCount) fetch.Add(new XAttribute("returntotalrecordcount", "true"));
			}
			var entity = new XElement("entity", new XAttribute("name", query.EntityName));
			AddColumns(entity, query.ColumnSet);
			foreach (var order in query.Orders)
				entity.Add(new XElement("order", new XAttribute("attribute", order.AttributeName), new XAttribute("descending", order.OrderType == OrderType.Descending ? "true" : "false")));
			AddFilter(entity, query.Criteria);
			foreach (var link in query.LinkEntities) entity.Add(Link(link));
			fetch.Add(entity);
			return fetch.ToString(SaveOptions.DisableFormatting);
		}

		private static void AddColumns(XElement parent, ColumnSet columns)
		{
			if (columns == null) return;
			if (columns.AllColumns) { parent.Add(new XElement("all-attributes")); return; }
			foreach (var c in columns.Columns) parent.Add(new XElement("attribute", new XAttribute("name", c)));
		}

		private static XElement Link(LinkEntity link)
		{
			var e = new XElement("link-entity", new XAttribute("name", link.LinkToEntityName), new XAttribute("from", link.LinkToAttributeName),
				new XAttribute("to", link.LinkFromAttributeName), new XAttribute("link-type", link.JoinOperator == JoinOperator.LeftOuter ? "outer" : link.JoinOperator.ToString().ToLowerInvariant()));
			if (!string.IsNullOrEmpty(link.EntityAlias)) e.Add(new XAttribute("alias", link.EntityAlias));
			AddColumns(e, link.Columns);
			foreach (var order in link.Orders)
				e.Add(new XElement("order", new XAttribute("attribute", order.AttributeName), new XAttribute("descending", order.OrderType == OrderType.Descending ? "true" : "false")));
			AddFilter(e, link.LinkCriteria);
			foreach (var child in link.LinkEntities) e.Add(Link(child));
			return e;
		}

		private static void AddFilter(XElement parent, FilterExpression filter)
		{
			if (filter == null || (filter.Conditions.Count == 0 && filter.Filters.Count == 0)) return;
			var f = new XElement("filter", new XAttribute("type", filter.FilterOperator == LogicalOperator.Or ? "or" : "and"));
			foreach (var c in filter.Conditions)
			{
				var op = Operators.TryGetValue(c.Operator, out var known) ? known : Regex.Replace(c.Operator.ToString(), "(?<=[a-zA-Z])([A-Z])", "-$1").ToLowerInvariant();
				// ConditionExpression.CompareColumns is never read, so a column-comparison
				// condition is written with the other column's name as a literal value. Dataverse
				// writes that column as a valueof attribute instead.
				var ce = new XElement("condition", new XAttribute("attribute", c.AttributeName), new XAttribute("operator", op));
				if (!string.IsNullOrEmpty(c.EntityName)) ce.Add(new XAttribute("entityname", c.EntityName));
				if (c.Operator == ConditionOperator.In || c.Operator == ConditionOperator.NotIn || c.Values.Count > 1)
					foreach (var v in c.Values) ce.Add(new XElement("value", Text(v)));
				else if (c.Values.Count == 1) ce.Add(new XAttribute("value", Text(c.Values[0])));
				f.Add(ce);
			}
			foreach (var child in filter.Filters) AddFilter(f, child);
			parent.Add(f);
		}

		private static string Text(object v)
		{
			switch (v)
			{
				case null: return "";
				case DateTime d: return d.ToString(d.Kind == DateTimeKind.Utc ? "yyyy-MM-ddTHH:mm:ssZ" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
				case bool b: return b ? "1" : "0";
				case EntityReference r: return r.Id.ToString();
				case OptionSetValue o: return o.Value.ToString(CultureInfo.InvariantCulture);
				case Money m: return m.Value.ToString(CultureInfo.InvariantCulture);
				case Enum e: return Convert.ToInt32(e).ToString(CultureInfo.InvariantCulture);
				case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
				default: return v.ToString();
			}
		}
	}

	/// <summary>Dataverse time zone codes and the Windows ids they stand for (UtcTimeFromLocalTime, LocalTimeFromUtcTime).</summary>
	public static class TimeZones
	{
		private static readonly Dictionary<int, string> Codes = new Dictionary<int, string>
		{
			[0] = "Dateline Standard Time", [1] = "UTC-11", [2] = "Hawaiian Standard Time", [3] = "Alaskan Standard Time", [4] = "Pacific Standard Time",
			[10] = "Mountain Standard Time", [15] = "US Mountain Standard Time", [20] = "Central Standard Time", [25] = "Canada Central Standard Time",
			[29] = "Central Standard Time (Mexico)", [33] = "Central America Standard Time", [35] = "Eastern Standard Time", [40] = "US Eastern Standard Time",
			[45] = "SA Pacific Standard Time", [50] = "Atlantic Standard Time", [55] = "SA Western Standard Time", [56] = "Pacific SA Standard Time",
			[60] = "Newfoundland Standard Time", [65] = "E. South America Standard Time", [69] = "Argentina Standard Time", [70] = "SA Eastern Standard Time",
			[73] = "Greenland Standard Time", [75] = "Mid-Atlantic Standard Time", [80] = "Azores Standard Time", [83] = "Cape Verde Standard Time",
			[84] = "Morocco Standard Time", [85] = "GMT Standard Time", [90] = "Greenwich Standard Time", [92] = "UTC", [95] = "Central Europe Standard Time",
			[100] = "Central European Standard Time", [105] = "Romance Standard Time", [110] = "W. Europe Standard Time", [113] = "W. Central Africa Standard Time",
			[115] = "E. Europe Standard Time", [120] = "Egypt Standard Time", [125] = "FLE Standard Time", [130] = "GTB Standard Time", [135] = "Israel Standard Time",
			[140] = "South Africa Standard Time", [145] = "Russian Standard Time", [150] = "Arab Standard Time", [155] = "E. Africa Standard Time",
			[158] = "Arabic Standard Time", [160] = "Iran Standard Time", [165] = "Arabian Standard Time", [170] = "Caucasus Standard Time",
			[175] = "Afghanistan Standard Time", [180] = "Ekaterinburg Standard Time", [185] = "West Asia Standard Time", [190] = "India Standard Time",
			[193] = "Nepal Standard Time", [195] = "Central Asia Standard Time", [200] = "Sri Lanka Standard Time", [201] = "N. Central Asia Standard Time",
			[203] = "Myanmar Standard Time", [205] = "SE Asia Standard Time", [207] = "North Asia Standard Time", [210] = "China Standard Time",
			[215] = "Singapore Standard Time", [220] = "Taipei Standard Time", [225] = "W. Australia Standard Time", [227] = "North Asia East Standard Time",
			[230] = "Korea Standard Time", [235] = "Tokyo Standard Time", [240] = "Yakutsk Standard Time", [245] = "AUS Central Standard Time",
			[250] = "Cen. Australia Standard Time", [255] = "AUS Eastern Standard Time", [260] = "E. Australia Standard Time", [265] = "Tasmania Standard Time",
			[270] = "Vladivostok Standard Time", [275] = "West Pacific Standard Time", [280] = "Central Pacific Standard Time", [285] = "Fiji Standard Time",
			[290] = "New Zealand Standard Time", [300] = "Tonga Standard Time",
		};

		private static TimeZoneInfo Zone(int code)
		{
			if (!Codes.TryGetValue(code, out var id)) throw Organization.Fault($"Unknown time zone code {code}.", -2147220989);
			return TimeZoneInfo.FindSystemTimeZoneById(id);
		}

		public static DateTime ToUtc(int code, DateTime local) => DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), Zone(code)), DateTimeKind.Utc);

		public static DateTime ToLocal(int code, DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zone(code));
	}
}
