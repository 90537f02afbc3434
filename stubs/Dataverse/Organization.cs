// Stand-in for Dataverse: one organisation — its records and metadata in one JSON file, held in a FakeXrmEasy context
// (late-bound, metadata injected). Access is serialised (process lock + file lock); the file is reloaded when another
// process changed it and saved when a call changed something.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Integrity;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DuplicateDetection.Dataverse
{
	public sealed partial class Organization
	{
		private readonly string path;
		private readonly object gate = new object();
		private int depth;
		private bool dirty;
		private long stampLength = -1;
		private DateTime stampTime;
		private IXrmFakedContext context;
		private IOrganizationService fake;
		/// <summary>The metadata as saved, kept while it is unchanged (every change goes through PushMetadata).</summary>
		private string metadataJson;

		public Guid OrganizationId { get; private set; }
		public Guid AdministratorId { get; private set; }
		public Guid SystemUserId { get; private set; }
		public Guid RootBusinessUnitId { get; private set; }
		public string Engine { get; private set; }
		public string Path => path;
		public MetadataStore Metadata { get; private set; } = new MetadataStore();
		public Pipeline Pipeline { get; }
		public DateTime UtcNow => DateTime.UtcNow;
		/// <summary>Counts loads of the file: a change tells that every record may have changed (another process wrote it).</summary>
		public int Generation { get; private set; }

		private Organization(string path)
		{
			this.path = System.IO.Path.GetFullPath(path);
			Pipeline = new Pipeline(this);
		}

		// ---------------------------------------------------------------- create / open

		public static Organization Open(string path)
		{
			if (!File.Exists(path))
				throw new FileNotFoundException($"No organisation file at '{path}'. Create one with: dataverse create-org {path}", path);
			var org = new Organization(path);
			lock (org.gate)
			{
				using (org.AcquireFileLock())
					org.Load();
			}
			return org;
		}

		public static Organization Create(string path, string solutionFolder, string engine)
		{
			engine = string.IsNullOrEmpty(engine) ? "service" : engine.ToLowerInvariant();
			if (engine != "service" && engine != "kickoff" && engine != "heartbeat")
				throw new ArgumentException($"Unknown engine '{engine}': use service, kickoff or heartbeat.");
			if (solutionFolder != null && !Directory.Exists(solutionFolder))
				throw new DirectoryNotFoundException($"No solution folder at '{solutionFolder}'.");
			var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
			if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

			var org = new Organization(path)
			{
				OrganizationId = Guid.NewGuid(), AdministratorId = Guid.NewGuid(), SystemUserId = Guid.NewGuid(),
				RootBusinessUnitId = Guid.NewGuid(), Engine = engine,
			};
			lock (org.gate)
			{
				using (org.AcquireFileLock())
				{
					org.Metadata.AddTables(ReadJson<List<TableDef>>(StandardTablesJson(), "standard-tables.json"));
					if (solutionFolder != null)
					{
						var optionSets = System.IO.Path.Combine(solutionFolder, "optionsets.json");
						if (File.Exists(optionSets)) org.Metadata.OptionSets.AddRange(ReadJson<List<OptionSetDef>>(File.ReadAllText(optionSets), optionSets));
						var tables = System.IO.Path.Combine(solutionFolder, "tables.json");
						if (File.Exists(tables)) org.Metadata.AddTables(ReadJson<List<TableDef>>(File.ReadAllText(tables), tables));
					}
					org.BuildContext(new List<Entity>());
					org.Seed();
					if (solutionFolder != null) org.ImportSolutionRecords(solutionFolder, engine);
					org.Save();
				}
			}
			return org;
		}

		private static T ReadJson<T>(string json, string source)
		{
			try { return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }); }
			catch (JsonException ex) { throw new InvalidDataException($"{source}: {ex.Message}", ex); }
		}

		private static string StandardTablesJson()
		{
			using (var s = typeof(Organization).Assembly.GetManifestResourceStream("DuplicateDetection.Dataverse.standard-tables.json"))
			using (var r = new StreamReader(s))
				return r.ReadToEnd();
		}

		public IOrganizationService CreateService(Guid userId) => new OrganizationService(this, userId);

		public static Guid StableGuid(string text)
		{
			using (var md5 = MD5.Create())
				return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
		}

		// ---------------------------------------------------------------- the FakeXrmEasy context

		private void BuildContext(IEnumerable<Entity> records)
		{
			context = MiddlewareBuilder.New()
				.AddCrud(new IntegrityOptions { ValidateEntityReferences = false })
				.AddFakeMessageExecutors(typeof(FakeXrmEasy.FakeMessageExecutors.WhoAmIRequestExecutor).Assembly)
				.UseCrud()
				.UseMessages()
				.SetLicense(FakeXrmEasyLicense.RPL_1_5)
				.Build();
			PushMetadata();
			var list = records.ToList();
			if (list.Count > 0) context.Initialize(list);
			context.CallerProperties.CallerId = new EntityReference("systemuser", AdministratorId);
			fake = context.GetOrganizationService();
		}

		/// <summary>Hands the (re)built metadata and N:N relationships to FakeXrmEasy.</summary>
		internal void PushMetadata()
		{
			Metadata.Invalidate();
			metadataJson = null;
			foreach (var em in Metadata.Lean.Values) context.SetEntityMetadata(em);
			foreach (var m in Metadata.AllManyToMany())
			{
				if (context.GetRelationship(m.SchemaName) != null) context.RemoveRelationship(m.SchemaName);
				context.AddRelationship(m.SchemaName, new XrmFakedRelationship(m.IntersectEntity, m.Entity1Attribute, m.Entity2Attribute, m.Entity1, m.Entity2));
			}
		}

		/// <summary>FakeXrmEasy's service, without the pipeline: for the platform's own work (seeding, executors).</summary>
		internal IOrganizationService Fake => fake;

		/// <summary>Every stored row, read from FakeXrmEasy's tables (internal; FakeXrmEasy 3.6.0).</summary>
		internal IEnumerable<Entity> AllRecords()
		{
			var tables = StoredTables();
			if (tables == null)
			{
				foreach (var t in Metadata.Tables)
					foreach (var e in context.CreateQuery(t.LogicalName).ToList()) yield return e;
				yield break;
			}
			foreach (var name in tables.Keys.Cast<string>().OrderBy(k => k, StringComparer.Ordinal).ToList())
			{
				var table = tables[name];
				var rows = table.GetType().GetProperty("Rows", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(table) as IEnumerable;
				if (rows == null) continue;
				foreach (Entity e in rows.Cast<Entity>().ToList()) yield return e;
			}
		}

		/// <summary>FakeXrmEasy's tables by logical name (internal; FakeXrmEasy 3.6.0), null when its layout differs.</summary>
		private IDictionary StoredTables()
		{
			var db = context.GetType().GetProperty("Db", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(context)
				?? context.GetType().GetField("Db", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(context);
			return db?.GetType().GetField("_tables", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(db) as IDictionary;
		}

		/// <summary>The stored rows of one table, not copied (read them, never change them): cheaper than a query.</summary>
		internal List<Entity> StoredRows(string table)
		{
			var tables = StoredTables();
			if (tables == null)
				return Metadata.Table(table) == null ? new List<Entity>() : context.CreateQuery(table).ToList();
			if (!tables.Contains(table))
				return new List<Entity>();
			var stored = tables[table];
			var rows = stored.GetType().GetProperty("Rows", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(stored) as IEnumerable;
			return rows == null ? new List<Entity>() : rows.Cast<Entity>().ToList();
		}

		// ---------------------------------------------------------------- file

		private FileStream AcquireFileLock()
		{
			var lockPath = path + ".lock";
			var deadline = DateTime.UtcNow.AddMinutes(30);
			while (true)
			{
				try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
				catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(50); }
			}
		}

		private bool FileChanged()
		{
			var fi = new FileInfo(path);
			return !fi.Exists || fi.Length != stampLength || fi.LastWriteTimeUtc != stampTime;
		}

		private void Stamp()
		{
			var fi = new FileInfo(path);
			stampLength = fi.Length;
			stampTime = fi.LastWriteTimeUtc;
		}

		private void Load()
		{
			JObject root;
			using (var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None })
				root = JObject.Load(reader);
			OrganizationId = Guid.Parse((string)root["organizationId"]);
			AdministratorId = Guid.Parse((string)root["administratorId"]);
			SystemUserId = Guid.Parse((string)root["systemUserId"]);
			RootBusinessUnitId = Guid.Parse((string)root["rootBusinessUnitId"]);
			Engine = (string)root["engine"];
			Metadata = root["metadata"].ToObject<MetadataStore>();
			BuildContext(((JArray)root["records"]).Select(r => Values.EntityFromJson((JObject)r)));
			Generation++;
			Pipeline.Invalidate();
			dirty = false;
			Stamp();
		}

		private void Save()
		{
			// Written straight to the file (no token tree, not indented): the whole file is written after every changing call.
			var temp = path + ".tmp";
			using (var writer = new StreamWriter(temp, false, new UTF8Encoding(false)))
			using (var json = new JsonTextWriter(writer))
			{
				json.WriteStartObject();
				json.WritePropertyName("organizationId"); json.WriteValue(OrganizationId.ToString());
				json.WritePropertyName("administratorId"); json.WriteValue(AdministratorId.ToString());
				json.WritePropertyName("systemUserId"); json.WriteValue(SystemUserId.ToString());
				json.WritePropertyName("rootBusinessUnitId"); json.WriteValue(RootBusinessUnitId.ToString());
				json.WritePropertyName("engine"); json.WriteValue(Engine);
				json.WritePropertyName("metadata"); json.WriteRawValue(metadataJson ??= JsonConvert.SerializeObject(Metadata));
				json.WritePropertyName("records");
				json.WriteStartArray();
				foreach (var e in AllRecords()) Values.WriteEntity(json, e);
				json.WriteEndArray();
				json.WriteEndObject();
			}
			File.Move(temp, path, true);
			dirty = false;
			Stamp();
		}

		// ---------------------------------------------------------------- execution

		/// <summary>Top-level entry of every request: serialises access, keeps the file in step, runs the pipeline.</summary>
		public OrganizationResponse Execute(OrganizationRequest request, Guid userId, object parentContext)
		{
			if (userId == Guid.Empty) userId = AdministratorId;
			lock (gate)
			{
				if (depth > 0)
				{
					depth++;
					try { return Pipeline.Execute(request, userId, parentContext); }
					finally { depth--; }
				}
				depth++;
				try
				{
					using (AcquireFileLock())
					{
						if (FileChanged()) Load();
						OrganizationResponse response;
						try
						{
							response = Pipeline.Execute(request, userId, parentContext);
						}
						catch
						{
							// The request failed: its changes are rolled back, as Dataverse's transaction would.
							if (dirty) Load();
							throw;
						}
						if (dirty) Save();
						// Asynchronous work runs after this call, on the organisation's worker.
						Pipeline.AfterTopLevel();
						return response;
					}
				}
				finally { depth--; }
			}
		}

		/// <summary>Runs <paramref name="action"/> under the organisation's locks, as one top-level call (for the timer and the CLI).</summary>
		public T Run<T>(Func<T> action)
		{
			lock (gate)
			{
				if (depth > 0) return action();
				depth++;
				try
				{
					using (AcquireFileLock())
					{
						if (FileChanged()) Load();
						T result;
						try { result = action(); }
						finally { if (dirty) Save(); }
						Pipeline.AfterTopLevel();
						return result;
					}
				}
				finally { depth--; }
			}
		}

		/// <summary>Blocks until the asynchronous work queued so far (and any it queues) has run.</summary>
		public void WaitForAsync() => Pipeline.WaitForAsync();

		/// <summary>Marks the organisation changed, so the outermost call saves it.</summary>
		public void MarkChanged() => dirty = true;

		private static readonly HashSet<string> ReadOnlyMessages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"Retrieve", "RetrieveMultiple", "WhoAmI", "RetrieveEntity", "RetrieveAttribute", "RetrieveAllEntities", "RetrieveRelationship",
			"ExecuteFetch", "QueryExpressionToFetchXml", "FetchXmlToQueryExpression", "RetrieveUserPrivileges", "RetrieveUserPrivilegeByPrivilegeName",
			"RetrievePrincipalAccess", "RetrieveCurrentOrganization", "UtcTimeFromLocalTime", "LocalTimeFromUtcTime", "CanBeReferenced",
			"CanBeReferencing", "RetrieveVersion", "RetrieveOptionSet", "ExecuteMultiple", "ExecuteTransaction", "CreateMultiple", "UpdateMultiple",
		};

		/// <summary>The platform operation (stage 30): our executors, else FakeXrmEasy's. Returns early-bound entities; faults as Dataverse does.</summary>
		public OrganizationResponse ExecuteCore(OrganizationRequest request, Guid userId, object pipelineContext = null)
		{
			if (userId == Guid.Empty) userId = AdministratorId;
			var name = request.RequestName ?? "";
			if (!ReadOnlyMessages.Contains(name)) dirty = true;
			var caller = context.CallerProperties.CallerId;
			context.CallerProperties.CallerId = new EntityReference("systemuser", userId);
			try
			{
				OrganizationResponse response;
				if (Handlers.TryGetValue(name, out var handler))
					response = handler(this, request, userId, pipelineContext);
				else
				{
					var restore = QuoteParentheses(request);
					try { response = fake.Execute(ToFake(request)); }
					finally { restore(); }
				}
				if (response != null && response.ResponseName == null) response.ResponseName = name;
				if (response != null && (name == "Retrieve" || name == "RetrieveMultiple")) AddFormattedValues(response);
				MirrorActivity(name, request, response);
				return ToEarlyBound(response);
			}
			catch (FaultException<OrganizationServiceFault>) { throw; }
			catch (Exception ex) when (IsUnsupported(ex))
			{
				throw Fault($"The request {name} is not supported (unknown message).", -2147220715);
			}
			catch (Exception ex)
			{
				// Any failure that is not already a service fault becomes one here that carries
				// only the exception's message and one of two fixed codes. Faults from Dataverse
				// can also carry trace text and an inner fault, which this stub never sets.
				throw Fault(ex.Message, ex is KeyNotFoundException ? -2147220969 : -2147220970);
			}
			finally
			{
				context.CallerProperties.CallerId = caller;
			}
		}

		private static bool IsUnsupported(Exception ex) => ex.GetType().Name == "OpenSourceUnsupportedException" || ex.GetType().Name == "PullRequestException";

		public static FaultException<OrganizationServiceFault> Fault(string message, int errorCode)
		{
			var detail = new OrganizationServiceFault { Message = message, ErrorCode = errorCode, Timestamp = DateTime.UtcNow };
			return new FaultException<OrganizationServiceFault>(detail, new FaultReason(message));
		}

		public static FaultException<OrganizationServiceFault> NotFound(string table, Guid id)
			=> Fault($"{table} With Id = {id} Does Not Exist", -2147220969);

		// ---------------------------------------------------------------- early-bound / late-bound

		private static Dictionary<string, Type> proxyTypes;

		private static Dictionary<string, Type> ProxyTypes
		{
			get
			{
				if (proxyTypes == null)
				{
					var map = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
					Type[] types;
					try { types = typeof(DuplicateDetection.Data.DataContext).Assembly.GetTypes(); }
					catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
					foreach (var t in types)
					{
						var a = t.GetCustomAttribute<EntityLogicalNameAttribute>();
						if (a != null && typeof(Entity).IsAssignableFrom(t) && !t.IsAbstract) map[a.LogicalName] = t;
					}
					proxyTypes = map;
				}
				return proxyTypes;
			}
		}

		public static Entity ToEarlyBound(Entity e)
		{
			if (e == null || e.GetType() != typeof(Entity) || e.LogicalName == null || !ProxyTypes.TryGetValue(e.LogicalName, out var type)) return e;
			var x = (Entity)Activator.CreateInstance(type);
			x.LogicalName = e.LogicalName;
			foreach (var kv in e.Attributes) x.Attributes[kv.Key] = ToEarlyBoundValue(kv.Value);
			foreach (var kv in e.FormattedValues) x.FormattedValues[kv.Key] = kv.Value;
			foreach (var kv in e.KeyAttributes) x.KeyAttributes[kv.Key] = kv.Value;
			foreach (var kv in e.RelatedEntities) x.RelatedEntities[kv.Key] = kv.Value;
			if (e.Id != Guid.Empty) x.Id = e.Id;
			x.EntityState = e.EntityState;
			x.RowVersion = e.RowVersion;
			return x;
		}

		private static object ToEarlyBoundValue(object v)
		{
			switch (v)
			{
				case Entity e: return ToEarlyBound(e);
				case EntityCollection ec: return ToEarlyBound(ec);
				default: return v;
			}
		}

		public static EntityCollection ToEarlyBound(EntityCollection ec)
		{
			var result = new EntityCollection(ec.Entities.Select(ToEarlyBound).ToList())
			{
				EntityName = ec.EntityName, MoreRecords = ec.MoreRecords, PagingCookie = ec.PagingCookie,
				TotalRecordCount = ec.TotalRecordCount, TotalRecordCountLimitExceeded = ec.TotalRecordCountLimitExceeded,
				MinActiveRowVersion = ec.MinActiveRowVersion,
			};
			return result;
		}

		private static OrganizationResponse ToEarlyBound(OrganizationResponse response)
		{
			if (response == null) return null;
			foreach (var key in response.Results.Keys.ToList())
				response.Results[key] = ToEarlyBoundValue(response.Results[key]);
			return response;
		}

		/// <summary>A plain late-bound copy (FakeXrmEasy stays late-bound; an early-bound instance would switch it to proxy mode).</summary>
		public static Entity ToLateBound(Entity e)
		{
			if (e == null) return null;
			var x = new Entity(e.LogicalName, e.Id);
			// Dataverse stores an empty string as null.
			foreach (var kv in e.Attributes) x.Attributes[kv.Key] = kv.Value is string s && s.Length == 0 ? null : ToLateBoundValue(kv.Value);
			foreach (var kv in e.KeyAttributes) x.KeyAttributes[kv.Key] = kv.Value;
			foreach (var kv in e.RelatedEntities) x.RelatedEntities[kv.Key] = kv.Value;
			x.RowVersion = e.RowVersion;
			x.EntityState = e.EntityState;
			return x;
		}

		private static object ToLateBoundValue(object v)
		{
			switch (v)
			{
				case Entity e: return ToLateBound(e);
				case EntityCollection ec: return new EntityCollection(ec.Entities.Select(ToLateBound).ToList()) { EntityName = ec.EntityName };
				default: return v;
			}
		}

		private static readonly Assembly[] SdkAssemblies =
		{
			typeof(Microsoft.Xrm.Sdk.Messages.CreateRequest).Assembly, typeof(Microsoft.Crm.Sdk.Messages.WhoAmIRequest).Assembly,
		};

		private static readonly Dictionary<string, Type> typedRequests = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

		/// <summary>The SDK's typed request class for a message name (null when there is none).</summary>
		public static Type TypedRequest(string name)
		{
			lock (typedRequests)
			{
				if (!typedRequests.TryGetValue(name, out var type))
				{
					type = SdkAssemblies.Select(a => a.GetType((a == SdkAssemblies[0] ? "Microsoft.Xrm.Sdk.Messages." : "Microsoft.Crm.Sdk.Messages.") + name + "Request", false, true))
						.FirstOrDefault(t => t != null && typeof(OrganizationRequest).IsAssignableFrom(t));
					typedRequests[name] = type;
				}
				return type;
			}
		}

		/// <summary>A copy of the request FakeXrmEasy can take: typed when the SDK has a class for it, entities late-bound.</summary>
		internal static OrganizationRequest ToFake(OrganizationRequest request)
		{
			var type = request.GetType();
			if (type == typeof(OrganizationRequest)) type = TypedRequest(request.RequestName) ?? type;
			var copy = (OrganizationRequest)Activator.CreateInstance(type);
			copy.RequestName = request.RequestName;
			copy.RequestId = request.RequestId;
			foreach (var kv in request.Parameters) copy.Parameters[kv.Key] = ToLateBoundValue(kv.Value);
			return copy;
		}
	}
}
