// Stand-in for Dataverse: record values to and from JSON — the type-tagged form of the organisation file, and the plain
// form (typed by the column's metadata) of solution records and the CLI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DuplicateDetection.Dataverse
{
	/// <summary>
	/// Converts record values to and from two JSON forms, with Newtonsoft.Json doing the reading
	/// and writing. In the type-tagged form, WriteEntity and WriteTagged write null, string, bool
	/// and int as plain JSON and every other type as {"t": tag, "v": value}; aliased values are
	/// skipped, and attributes are written in ordinal key order. Untag and EntityFromJson read that
	/// form back, and unknown tags fall back to a string. FromPlain and PlainEntity type plain JSON
	/// by the column's metadata type, and check an object's shape first: it is read as a reference,
	/// a tagged value or an entity. Ids and untyped strings pass through the caller's placeholders
	/// function. ToPlain and EntityToPlain turn typed values back into plain JSON for printing, so
	/// money and option values come out as bare numbers.
	/// </summary>
	public static class Values
	{
		// ---- organisation file: type-tagged ----

		/// <summary>Writes a record straight to the file's writer (no token tree: the whole file is written after every call).</summary>
		public static void WriteEntity(JsonWriter w, Entity e)
		{
			w.WriteStartObject();
			w.WritePropertyName("logicalName"); w.WriteValue(e.LogicalName);
			w.WritePropertyName("id"); w.WriteValue(e.Id.ToString());
			w.WritePropertyName("attributes");
			w.WriteStartObject();
			foreach (var kv in e.Attributes.OrderBy(k => k.Key, StringComparer.Ordinal))
			{
				if (kv.Value is AliasedValue) continue;
				w.WritePropertyName(kv.Key);
				WriteTagged(w, kv.Value);
			}
			w.WriteEndObject();
			w.WriteEndObject();
		}

		public static Entity EntityFromJson(JObject o)
		{
			var e = new Entity((string)o["logicalName"], Guid.Parse((string)o["id"]));
			foreach (var p in ((JObject)o["attributes"]).Properties())
				e[p.Name] = Untag(p.Value);
			return e;
		}

		/// <summary>A value in its type-tagged form: plain JSON for string/bool/int, else {"t": type, "v": value}.</summary>
		public static void WriteTagged(JsonWriter w, object v)
		{
			switch (v)
			{
				case null: w.WriteNull(); return;
				case string s: w.WriteValue(s); return;
				case bool b: w.WriteValue(b); return;
				case int i: w.WriteValue(i); return;
			}
			w.WriteStartObject();
			w.WritePropertyName("t");
			switch (v)
			{
				case long l: w.WriteValue("long"); Value(w, l.ToString(CultureInfo.InvariantCulture)); break;
				case decimal d: w.WriteValue("decimal"); Value(w, d.ToString(CultureInfo.InvariantCulture)); break;
				case double db: w.WriteValue("double"); Value(w, db.ToString("R", CultureInfo.InvariantCulture)); break;
				case Guid g: w.WriteValue("guid"); Value(w, g.ToString()); break;
				case DateTime dt: w.WriteValue("date"); Value(w, DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture)); break;
				case Money m: w.WriteValue("money"); Value(w, m.Value.ToString(CultureInfo.InvariantCulture)); break;
				case OptionSetValue o: w.WriteValue("option"); w.WritePropertyName("v"); w.WriteValue(o.Value); break;
				case OptionSetValueCollection oc:
					w.WriteValue("options"); w.WritePropertyName("v");
					w.WriteStartArray();
					foreach (var o in oc) w.WriteValue(o.Value);
					w.WriteEndArray();
					break;
				case EntityReference r:
					w.WriteValue("ref"); w.WritePropertyName("e"); w.WriteValue(r.LogicalName); Value(w, r.Id.ToString());
					if (r.Name != null) { w.WritePropertyName("n"); w.WriteValue(r.Name); }
					break;
				case EntityCollection ec:
					w.WriteValue("entities"); w.WritePropertyName("e"); w.WriteValue(ec.EntityName); w.WritePropertyName("v");
					w.WriteStartArray();
					foreach (var en in ec.Entities) WriteEntity(w, en);
					w.WriteEndArray();
					break;
				case Entity en: w.WriteValue("entity"); w.WritePropertyName("v"); WriteEntity(w, en); break;
				case byte[] bytes: w.WriteValue("bytes"); Value(w, Convert.ToBase64String(bytes)); break;
				case BooleanManagedProperty bm: w.WriteValue("managed"); w.WritePropertyName("v"); w.WriteValue(bm.Value); break;
				default: w.WriteValue("string"); Value(w, Convert.ToString(v, CultureInfo.InvariantCulture)); break;
			}
			w.WriteEndObject();
		}

		private static void Value(JsonWriter w, string v)
		{
			w.WritePropertyName("v");
			w.WriteValue(v);
		}

		public static object Untag(JToken t)
		{
			switch (t.Type)
			{
				case JTokenType.Null: return null;
				case JTokenType.String: return (string)t;
				case JTokenType.Boolean: return (bool)t;
				case JTokenType.Integer: return (int)(long)t;
				case JTokenType.Float: return (double)t;
			}
			var o = (JObject)t;
			var v = o["v"];
			switch ((string)o["t"])
			{
				case "long": return long.Parse((string)v, CultureInfo.InvariantCulture);
				case "decimal": return decimal.Parse((string)v, CultureInfo.InvariantCulture);
				case "double": return double.Parse((string)v, CultureInfo.InvariantCulture);
				case "guid": return Guid.Parse((string)v);
				case "date": return DateTime.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
				case "money": return new Money(decimal.Parse((string)v, CultureInfo.InvariantCulture));
				case "option": return new OptionSetValue((int)v);
				case "options": return new OptionSetValueCollection(((JArray)v).Select(x => new OptionSetValue((int)x)).ToList());
				case "ref": return new EntityReference((string)o["e"], Guid.Parse((string)v)) { Name = (string)o["n"] };
				case "entities": return new EntityCollection(((JArray)v).Select(x => EntityFromJson((JObject)x)).ToList()) { EntityName = (string)o["e"] };
				case "entity": return EntityFromJson((JObject)v);
				case "bytes": return Convert.FromBase64String((string)v);
				case "managed": return new BooleanManagedProperty((bool)v);
				default: return (string)v;
			}
		}

		// ---- plain JSON (solution records, CLI) ----

		/// <summary>Plain JSON value -> typed value, by the column's metadata type (or by its shape when the column is unknown).</summary>
		public static object FromPlain(MetadataStore metadata, string table, string column, JToken v, Func<string, string> placeholders)
		{
			if (v == null || v.Type == JTokenType.Null) return null;
			var type = metadata.Table(table)?.Attribute(column)?.Type;
			if (v is JObject ro && ro["logicalName"] != null && ro["id"] != null && ro["attributes"] == null)
				return new EntityReference((string)ro["logicalName"], ParseGuid(placeholders((string)ro["id"]))) { Name = (string)ro["name"] };
			if (v is JObject tagged && tagged["t"] != null) return Untag(tagged);
			if (v is JObject ent && ent["logicalName"] != null)
				return PlainEntity(metadata, ent, placeholders);
			if (v is JArray arr)
			{
				if (type == "MultiSelectPicklist") return new OptionSetValueCollection(arr.Select(x => new OptionSetValue((int)x)).ToList());
				return new EntityCollection(arr.OfType<JObject>().Select(x => PlainEntity(metadata, x, placeholders)).ToList());
			}
			switch (type)
			{
				case "Picklist": case "State": case "Status": return new OptionSetValue((int)v);
				case "Money": return new Money((decimal)v);
				case "Decimal": return (decimal)v;
				case "Double": return (double)v;
				case "BigInt": return (long)v;
				case "Integer": return (int)v;
				case "Boolean": return v.Type == JTokenType.String ? bool.Parse((string)v) : (bool)v;
				case "ManagedProperty": return new BooleanManagedProperty(v.Type == JTokenType.String ? bool.Parse((string)v) : (bool)v);
				case "DateTime": return DateTime.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
				case "Uniqueidentifier": return ParseGuid(placeholders((string)v));
				case "String": case "Memo": case "EntityName": return v.Type == JTokenType.String ? (string)v : v.ToString(Newtonsoft.Json.Formatting.None);
			}
			switch (v.Type)
			{
				case JTokenType.Integer: return (long)v >= int.MinValue && (long)v <= int.MaxValue ? (object)(int)v : (long)v;
				case JTokenType.Float: return (decimal)v;
				case JTokenType.Boolean: return (bool)v;
				case JTokenType.String: return placeholders((string)v);
				default: return v.ToString(Newtonsoft.Json.Formatting.None);
			}
		}

		public static Entity PlainEntity(MetadataStore metadata, JObject o, Func<string, string> placeholders)
		{
			var table = (string)o["logicalName"];
			var idText = (string)o["id"];
			var e = new Entity(table, string.IsNullOrEmpty(idText) ? Guid.Empty : ParseGuid(placeholders(idText)));
			if (o["attributes"] is JObject attrs)
				foreach (var p in attrs.Properties())
					e[p.Name] = FromPlain(metadata, table, p.Name, p.Value, placeholders);
			return e;
		}

		public static Guid ParseGuid(string s)
		{
			if (!Guid.TryParse(s, out var g)) throw new ArgumentException($"'{s}' is not a valid id (a GUID is expected).");
			return g;
		}

		/// <summary>Typed value -> plain JSON for printing.</summary>
		public static JToken ToPlain(object v)
		{
			switch (v)
			{
				case null: return JValue.CreateNull();
				case string s: return new JValue(s);
				case bool b: return new JValue(b);
				case int i: return new JValue(i);
				case long l: return new JValue(l);
				case decimal d: return new JValue(d);
				case double db: return new JValue(db);
				case Guid g: return new JValue(g.ToString());
				case DateTime dt: return new JValue(dt.Kind == DateTimeKind.Utc ? dt.ToString("o", CultureInfo.InvariantCulture) : dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture));
				case Money m: return new JValue(m.Value);
				case OptionSetValue o: return new JValue(o.Value);
				case OptionSetValueCollection oc: return new JArray(oc.Select(o => o.Value));
				case EntityReference r: return new JObject { ["logicalName"] = r.LogicalName, ["id"] = r.Id.ToString(), ["name"] = r.Name };
				case AliasedValue a: return ToPlain(a.Value);
				case Entity e: return EntityToPlain(e);
				case EntityCollection ec: return new JArray(ec.Entities.Select(EntityToPlain));
				case EntityReferenceCollection rc: return new JArray(rc.Select(ToPlain));
				case Enum en: return new JValue(en.ToString());
				case BooleanManagedProperty bm: return new JValue(bm.Value);
				case System.Collections.IDictionary dict:
					var jo = new JObject();
					foreach (System.Collections.DictionaryEntry de in dict) jo[Convert.ToString(de.Key, CultureInfo.InvariantCulture)] = ToPlain(de.Value);
					return jo;
				case System.Collections.IEnumerable list when !(v is string): return new JArray(list.Cast<object>().Select(ToPlain));
				default:
					try { return JToken.FromObject(v); }
					catch (Exception) { return new JValue(v.ToString()); }
			}
		}

		public static JObject EntityToPlain(Entity e)
		{
			var attrs = new JObject();
			foreach (var kv in e.Attributes.OrderBy(k => k.Key, StringComparer.Ordinal)) attrs[kv.Key] = ToPlain(kv.Value);
			return new JObject { ["logicalName"] = e.LogicalName, ["id"] = e.Id.ToString(), ["attributes"] = attrs };
		}
	}
}
