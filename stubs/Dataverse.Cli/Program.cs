// Stand-in for Dataverse's own tools: a command line over an organisation file. Creates an organisation with the
// solution imported, creates/updates/deletes/retrieves/lists records, executes any request by name, runs the timer.
// Prints JSON; a mistake prints {"error": ...} and exits with 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DuplicateDetection.Dataverse.Cli
{
	public static class Program
	{
		private const string Usage = @"dataverse [--as <userid>] <command> ...
  create-org <file> [--engine service|kickoff|heartbeat] [--solution <folder>|none]
  create   <file> <table> '<json attributes>'
  update   <file> <table> <id> '<json attributes>'
  delete   <file> <table> <id>
  retrieve <file> <table> <id> [column,column,...]
  list     <file> <table> [--filter column=value]... [--top N]
  execute  <file> <RequestName> '<json parameters>'
  whoami   <file>
  timer    <file>";

		/// <summary>The organisation the command opened: its asynchronous work ends before the program does.</summary>
		private static Organization opened;

		public static int Main(string[] args)
		{
			try
			{
				return Execute(args.ToList());
			}
			finally
			{
				opened?.WaitForAsync();
			}
		}

		private static int Execute(List<string> list)
		{
			try
			{
				var asUser = Option(list, "--as");
				if (list.Count == 0 || list[0] == "--help" || list[0] == "-h" || list[0] == "help")
				{
					Console.WriteLine(Usage);
					return list.Count == 0 ? 1 : 0;
				}
				var command = list[0];
				list.RemoveAt(0);
				var result = Run(command, list, asUser);
				Console.WriteLine(result.ToString(Formatting.Indented));
				return 0;
			}
			catch (FaultException<OrganizationServiceFault> fault)
			{
				return Error(fault.Detail?.Message ?? fault.Message, fault.Detail?.ErrorCode);
			}
			catch (Exception ex) when (ex is ArgumentException || ex is FileNotFoundException || ex is DirectoryNotFoundException
				|| ex is InvalidDataException || ex is JsonException || ex is FormatException || ex is InvalidCastException || ex is UsageException)
			{
				return Error(ex.Message, null);
			}
			catch (Exception ex)
			{
				return Error(ex.GetType().Name + ": " + ex.Message, null, ex.ToString());
			}
		}

		private sealed class UsageException : Exception
		{
			public UsageException(string message) : base(message + Environment.NewLine + Usage) { }
		}

		private static int Error(string message, int? code, string detail = null)
		{
			var error = new JObject { ["error"] = message };
			if (code != null) error["code"] = code.Value;
			if (detail != null) error["detail"] = detail;
			Console.Error.WriteLine(error.ToString(Formatting.Indented));
			return 1;
		}

		/// <summary>Removes "--name value" from the arguments and returns the value (null when absent).</summary>
		private static string Option(List<string> args, string name)
		{
			var i = args.IndexOf(name);
			if (i < 0) return null;
			if (i + 1 >= args.Count) throw new UsageException($"{name} needs a value.");
			var value = args[i + 1];
			args.RemoveRange(i, 2);
			return value;
		}

		private static List<string> Options(List<string> args, string name)
		{
			var values = new List<string>();
			string v;
			while ((v = Option(args, name)) != null) values.Add(v);
			return values;
		}

		private static string Arg(List<string> args, int index, string what)
		{
			if (index >= args.Count) throw new UsageException($"Missing {what}.");
			return args[index];
		}

		private static JToken Json(string text, string what)
		{
			try
			{
				using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
					return JToken.ReadFrom(reader);
			}
			catch (JsonException ex)
			{
				throw new ArgumentException($"The {what} is not valid JSON: {ex.Message}");
			}
		}

		private static JToken Run(string command, List<string> args, string asUser)
		{
			if (command == "create-org") return CreateOrg(args);
			var file = Arg(args, 0, "organisation file");
			var org = opened = Organization.Open(file);
			var userId = asUser == null ? org.AdministratorId : Values.ParseGuid(asUser);
			var service = new OrganizationService(org, userId);
			switch (command)
			{
				case "create":
				{
					var table = Table(org, Arg(args, 1, "table"));
					var entity = Record(org, table, null, Arg(args, 2, "JSON attributes"));
					var id = service.Create(entity);
					return new JObject { ["id"] = id.ToString() };
				}
				case "update":
				{
					var table = Table(org, Arg(args, 1, "table"));
					var id = Values.ParseGuid(Arg(args, 2, "record id"));
					service.Update(Record(org, table, id, Arg(args, 3, "JSON attributes")));
					return new JObject { ["updated"] = id.ToString() };
				}
				case "delete":
				{
					var table = Table(org, Arg(args, 1, "table"));
					var id = Values.ParseGuid(Arg(args, 2, "record id"));
					service.Delete(table, id);
					return new JObject { ["deleted"] = id.ToString() };
				}
				case "retrieve":
				{
					var table = Table(org, Arg(args, 1, "table"));
					var id = Values.ParseGuid(Arg(args, 2, "record id"));
					var columns = args.Count > 3 ? new ColumnSet(args[3].Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToArray()) : new ColumnSet(true);
					return Values.EntityToPlain(service.Retrieve(table, id, columns));
				}
				case "list":
				{
					var filters = Options(args, "--filter");
					var top = Option(args, "--top");
					var table = Table(org, Arg(args, 1, "table"));
					var query = new QueryExpression(table) { ColumnSet = new ColumnSet(true) };
					if (top != null) query.TopCount = int.TryParse(top, out var n) && n > 0 ? n : throw new ArgumentException($"--top needs a positive number, not '{top}'.");
					foreach (var f in filters)
					{
						var eq = f.IndexOf('=');
						if (eq <= 0) throw new ArgumentException($"--filter needs column=value, not '{f}'.");
						var column = f.Substring(0, eq).Trim();
						var text = f.Substring(eq + 1);
						if (text.Length == 0 || text == "null") query.Criteria.AddCondition(column, ConditionOperator.Null);
						else query.Criteria.AddCondition(column, ConditionOperator.Equal, ConditionValue(org, table, column, text));
					}
					var rows = service.RetrieveMultiple(query).Entities;
					return new JObject { ["count"] = rows.Count, ["records"] = new JArray(rows.Select(Values.EntityToPlain)) };
				}
				case "execute":
				{
					var name = Arg(args, 1, "request name");
					var parameters = args.Count > 2 ? Json(args[2], "request parameters") : new JObject();
					if (!(parameters is JObject po)) throw new ArgumentException("The request parameters must be a JSON object.");
					var response = service.Execute(Request(org, name, po));
					return ResponseJson(response);
				}
				case "whoami":
					return ResponseJson(service.Execute(new WhoAmIRequest()));
				case "timer":
					org.Pipeline.RunTimer();
					return new JObject { ["timer"] = "ran" };
				default:
					throw new UsageException($"Unknown command '{command}'.");
			}
		}

		private static JToken CreateOrg(List<string> args)
		{
			var engine = Option(args, "--engine") ?? "service";
			var solution = Option(args, "--solution");
			var file = Arg(args, 0, "organisation file");
			if (solution == null) solution = FindSolutionFolder();
			else if (solution == "none") solution = null;
			if (File.Exists(file)) throw new ArgumentException($"'{file}' already exists; delete it first or choose another file.");
			var org = Organization.Create(file, solution, engine);
			return new JObject
			{
				["file"] = Path.GetFullPath(file),
				["organizationId"] = org.OrganizationId.ToString(),
				["administratorId"] = org.AdministratorId.ToString(),
				["systemUserId"] = org.SystemUserId.ToString(),
				["engine"] = org.Engine,
				["solution"] = solution == null ? null : Path.GetFullPath(solution),
			};
		}

		/// <summary>The repository's solution/ folder, looked for above the working directory and above the program.</summary>
		private static string FindSolutionFolder()
		{
			foreach (var start in new[] { Directory.GetCurrentDirectory(), System.AppContext.BaseDirectory })
				for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
				{
					var candidate = Path.Combine(dir.FullName, "solution");
					if (File.Exists(Path.Combine(candidate, "tables.json"))) return candidate;
				}
			return null;
		}

		private static string Table(Organization org, string table)
		{
			if (org.Metadata.Table(table) == null)
				throw new ArgumentException($"Unknown table '{table}'.");
			return org.Metadata.Table(table).LogicalName;
		}

		private static Entity Record(Organization org, string table, Guid? id, string json)
		{
			var attributes = Json(json, "JSON attributes");
			if (!(attributes is JObject)) throw new ArgumentException("The attributes must be a JSON object, e.g. '{\"name\":\"Contoso\"}'.");
			var entity = Values.PlainEntity(org.Metadata, new JObject { ["logicalName"] = table, ["id"] = id?.ToString() ?? "", ["attributes"] = attributes }, org.Placeholder);
			return entity;
		}

		private static object ConditionValue(Organization org, string table, string column, string text)
		{
			var type = org.Metadata.Table(table)?.Attribute(column)?.Type;
			switch (type)
			{
				case "Lookup": case "Owner": case "Customer": case "Uniqueidentifier": return Values.ParseGuid(org.Placeholder(text));
				case "Picklist": case "State": case "Status": case "Integer": return int.Parse(text);
				case "BigInt": return long.Parse(text);
				case "Money": case "Decimal": return decimal.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
				case "Double": return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
				case "Boolean": return bool.Parse(text);
				case "DateTime": return DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
				default: return text;
			}
		}

		/// <summary>A request by name: the SDK's typed class when there is one (parameters converted to its property types), else a plain OrganizationRequest.</summary>
		private static OrganizationRequest Request(Organization org, string name, JObject parameters)
		{
			var type = Organization.TypedRequest(name);
			var request = type != null ? (OrganizationRequest)Activator.CreateInstance(type) : new OrganizationRequest(name);
			if (type != null) name = request.RequestName ?? name;
			request.RequestName = name;
			foreach (var p in parameters.Properties())
			{
				var property = type?.GetProperty(p.Name);
				request[p.Name] = property != null ? Typed(org, property.PropertyType, p.Value) : Plain(org, p.Value);
			}
			return request;
		}

		private static object Plain(Organization org, JToken v)
		{
			if (v is JObject o && o["logicalName"] != null)
				return o["attributes"] != null ? (object)Values.PlainEntity(org.Metadata, o, org.Placeholder) : new EntityReference((string)o["logicalName"], Values.ParseGuid(org.Placeholder((string)o["id"])));
			return Values.FromPlain(org.Metadata, null, null, v, org.Placeholder);
		}

		private static object Typed(Organization org, Type type, JToken v)
		{
			if (v == null || v.Type == JTokenType.Null) return null;
			var t = Nullable.GetUnderlyingType(type) ?? type;
			if (t == typeof(string)) return v.Type == JTokenType.String ? (string)v : v.ToString(Formatting.None);
			if (t == typeof(Guid)) return Values.ParseGuid(org.Placeholder((string)v));
			if (t == typeof(int)) return (int)v;
			if (t == typeof(long)) return (long)v;
			if (t == typeof(bool)) return (bool)v;
			if (t == typeof(decimal)) return (decimal)v;
			if (t == typeof(double)) return (double)v;
			if (t == typeof(DateTime)) return DateTime.Parse((string)v, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
			if (t == typeof(OptionSetValue)) return new OptionSetValue((int)v);
			if (t == typeof(Money)) return new Money((decimal)v);
			if (t == typeof(EntityReference)) return new EntityReference((string)v["logicalName"], Values.ParseGuid(org.Placeholder((string)v["id"])));
			if (t == typeof(Entity)) return Values.PlainEntity(org.Metadata, (JObject)v, org.Placeholder);
			if (t == typeof(EntityReferenceCollection))
				return new EntityReferenceCollection(((JArray)v).Select(x => (EntityReference)Typed(org, typeof(EntityReference), x)).ToList());
			// Only the schema name is set. The SDK's Relationship also has PrimaryEntityRole,
			// which self-referencing relationships need and which this conversion leaves unset.
			if (t == typeof(Relationship)) return new Relationship((string)v);
			if (t == typeof(ColumnSet))
				return v.Type == JTokenType.Boolean ? new ColumnSet((bool)v) : new ColumnSet(((JArray)v).Select(x => (string)x).ToArray());
			// Any query parameter is read as FetchXML text and becomes a FetchExpression. The
			// SDK's QueryBase also covers QueryExpression and QueryByAttribute, which this tool
			// never builds from JSON.
			if (t == typeof(QueryBase)) return new FetchExpression((string)v);
			if (t.IsEnum) return v.Type == JTokenType.String ? Enum.Parse(t, (string)v, true) : Enum.ToObject(t, (int)v);
			if (t == typeof(string[])) return ((JArray)v).Select(x => (string)x).ToArray();
			if (t == typeof(Guid[])) return ((JArray)v).Select(x => Values.ParseGuid((string)x)).ToArray();
			return v.ToObject(t);
		}

		private static JObject ResponseJson(OrganizationResponse response)
		{
			var results = new JObject();
			foreach (var kv in response.Results) results[kv.Key] = Values.ToPlain(kv.Value);
			return new JObject { ["responseName"] = response.ResponseName, ["results"] = results };
		}
	}
}
