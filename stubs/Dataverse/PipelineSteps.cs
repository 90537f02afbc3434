// Stand-in for the Dataverse host's plug-in pipeline: the registered steps, images and custom APIs, read from the
// sdkmessageprocessingstep / sdkmessageprocessingstepimage / sdkmessagefilter / sdkmessage / plugintype / customapi
// rows of the organisation, and the plug-in types they name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Dataverse
{
	internal sealed class StepImage
	{
		public string Key;
		public int ImageType; // 0 pre, 1 post, 2 both
		public string[] Attributes; // null: all columns

		public bool IsPre => ImageType == 0 || ImageType == 2;
		public bool IsPost => ImageType == 1 || ImageType == 2;
	}

	internal sealed class Step
	{
		public Guid Id;
		public string Name;
		public string Message;
		public string Entity; // null: every table
		public int Stage;
		public int Mode;
		public int Rank;
		public DateTime CreatedOn;
		public HashSet<string> FilteringAttributes; // null: any column
		public string Configuration;
		public string SecureConfiguration;
		public string TypeName;
		public List<StepImage> Images = new List<StepImage>();
	}

	internal sealed class CustomApi
	{
		public string UniqueName;
		public string TypeName;
	}

	/// <summary>The step registrations of one organisation, loaded once and reloaded when marked stale.</summary>
	internal sealed class StepCatalog
	{
		/// <summary>Writes to these tables change the registrations.</summary>
		internal static readonly HashSet<string> RegistrationTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"sdkmessageprocessingstep", "sdkmessageprocessingstepimage", "sdkmessagefilter", "sdkmessage", "plugintype",
			"sdkmessageprocessingstepsecureconfig", "customapi"
		};

		private static readonly string[] SetStateMessages = { "SetState", "SetStateDynamicEntity" };

		public List<Step> Steps = new List<Step>();
		public Dictionary<string, CustomApi> CustomApis = new Dictionary<string, CustomApi>(StringComparer.OrdinalIgnoreCase);

		public static StepCatalog Load(Organization org)
		{
			var catalog = new StepCatalog();
			var messages = ReadAll(org, "sdkmessage").ToDictionary(e => e.Id, e => e.GetAttributeValue<string>("name"));
			var filters = ReadAll(org, "sdkmessagefilter").ToDictionary(e => e.Id, e => e.Contains("primaryobjecttypecode") ? e["primaryobjecttypecode"]?.ToString() : null);
			var types = ReadAll(org, "plugintype").ToDictionary(e => e.Id, e => e.GetAttributeValue<string>("typename") ?? e.GetAttributeValue<string>("name"));
			var secure = ReadAll(org, "sdkmessageprocessingstepsecureconfig").ToDictionary(e => e.Id, e => e.GetAttributeValue<string>("secureconfig"));

			foreach (var row in ReadAll(org, "sdkmessageprocessingstep"))
			{
				// Disabled steps (statecode 1) and steps for the offline client only (supporteddeployment 1) never run here.
				if (Int(row, "statecode", 0) != 0 || Int(row, "supporteddeployment", 0) == 1)
					continue;
				var messageRef = row.GetAttributeValue<EntityReference>("sdkmessageid");
				var typeRef = row.GetAttributeValue<EntityReference>("plugintypeid") ?? row.GetAttributeValue<EntityReference>("eventhandler");
				// A step whose handler is not a plugintype row, such as one that sends the event
				// to a service endpoint, is dropped here, while Dataverse posts that event to the
				// endpoint.
				if (messageRef == null || typeRef == null || !messages.TryGetValue(messageRef.Id, out var message) || !types.TryGetValue(typeRef.Id, out var typeName))
					continue;
				string entity = null;
				var filterRef = row.GetAttributeValue<EntityReference>("sdkmessagefilterid");
				if (filterRef != null)
				{
					if (!filters.TryGetValue(filterRef.Id, out entity))
						continue;
					if (string.IsNullOrEmpty(entity) || entity == "none")
						entity = null;
				}
				var filtering = row.GetAttributeValue<string>("filteringattributes");
				var secureRef = row.GetAttributeValue<EntityReference>("sdkmessageprocessingstepsecureconfigid");
				catalog.Steps.Add(new Step
				{
					Id = row.Id,
					Name = row.GetAttributeValue<string>("name"),
					Message = message,
					Entity = entity,
					Stage = Int(row, "stage", 40),
					Mode = Int(row, "mode", 0),
					Rank = Int(row, "rank", 1),
					CreatedOn = row.GetAttributeValue<DateTime?>("createdon") ?? DateTime.MinValue,
					FilteringAttributes = string.IsNullOrWhiteSpace(filtering)
						? null
						: new HashSet<string>(filtering.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0), StringComparer.OrdinalIgnoreCase),
					Configuration = row.GetAttributeValue<string>("configuration"),
					SecureConfiguration = secureRef != null && secure.TryGetValue(secureRef.Id, out var s) ? s : null,
					TypeName = typeName
				});
			}

			var byId = catalog.Steps.ToDictionary(s => s.Id);
			foreach (var row in ReadAll(org, "sdkmessageprocessingstepimage"))
			{
				var stepRef = row.GetAttributeValue<EntityReference>("sdkmessageprocessingstepid");
				if (stepRef == null || !byId.TryGetValue(stepRef.Id, out var step))
					continue;
				var attributes = row.GetAttributeValue<string>("attributes");
				step.Images.Add(new StepImage
				{
					Key = row.GetAttributeValue<string>("entityalias") ?? row.GetAttributeValue<string>("name") ?? "Image",
					ImageType = Int(row, "imagetype", 0),
					Attributes = string.IsNullOrWhiteSpace(attributes)
						? null
						: attributes.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray()
				});
			}

			// Steps of equal stage and rank are ordered here by creation time and then by name,
			// while Dataverse does not guarantee any order among steps of the same rank.
			catalog.Steps = catalog.Steps.OrderBy(s => s.Stage).ThenBy(s => s.Rank).ThenBy(s => s.CreatedOn).ThenBy(s => s.Name, StringComparer.Ordinal).ToList();

			foreach (var row in ReadAll(org, "customapi"))
			{
				var name = row.GetAttributeValue<string>("uniquename");
				var typeRef = row.GetAttributeValue<EntityReference>("plugintypeid");
				if (string.IsNullOrEmpty(name))
					continue;
				catalog.CustomApis[name] = new CustomApi
				{
					UniqueName = name,
					TypeName = typeRef != null && types.TryGetValue(typeRef.Id, out var typeName) ? typeName : null
				};
			}
			return catalog;
		}

		/// <summary>Steps of one stage for a message on a table, in rank order.</summary>
		public IEnumerable<Step> For(string message, string entity, int stage)
		{
			return Steps.Where(s => s.Stage == stage && SameMessage(s.Message, message)
				&& (s.Entity == null || string.Equals(s.Entity, entity, StringComparison.OrdinalIgnoreCase)));
		}

		internal static bool SameMessage(string registered, string requested)
		{
			if (string.Equals(registered, requested, StringComparison.OrdinalIgnoreCase))
				return true;
			// SetState and SetStateDynamicEntity are one operation: steps on either run for both.
			return SetStateMessages.Contains(registered, StringComparer.OrdinalIgnoreCase) && SetStateMessages.Contains(requested, StringComparer.OrdinalIgnoreCase);
		}

		private static int Int(Entity row, string attribute, int fallback)
		{
			if (!row.Contains(attribute) || row[attribute] == null)
				return fallback;
			switch (row[attribute])
			{
				case OptionSetValue o: return o.Value;
				case int i: return i;
				case long l: return (int)l;
				case bool b: return b ? 1 : 0;
				default: return fallback;
			}
		}

		/// <summary>The rows of a registration table as stored (no query: the catalog is rebuilt after every registration write).</summary>
		private static List<Entity> ReadAll(Organization org, string table) => org.StoredRows(table);
	}

	/// <summary>Finds plug-in classes by type name among the loaded assemblies.</summary>
	internal static class PluginTypes
	{
		private static readonly Dictionary<string, Type> found = new Dictionary<string, Type>(StringComparer.Ordinal);
		private static bool loaded;

		/// <summary>
		/// Types are looked up only among the assemblies already loaded in this process, after one
		/// attempt to load DuplicateDetection.Plugins by name, while Dataverse loads the plug-in
		/// assembly registered in the organisation's pluginassembly rows.
		/// </summary>
		public static Type Find(string typeName)
		{
			lock (found)
			{
				if (found.TryGetValue(typeName, out var known))
					return known;
				if (!loaded)
				{
					loaded = true;
					try
					{
						Assembly.Load("DuplicateDetection.Plugins");
					}
					catch (Exception)
					{
						// A host without the plug-ins assembly runs no plug-ins of it.
					}
				}
				var type = AppDomain.CurrentDomain.GetAssemblies()
					.Select(a => a.GetType(typeName, false))
					.FirstOrDefault(t => t != null && typeof(IPlugin).IsAssignableFrom(t));
				if (type != null)
					found[typeName] = type;
				return type;
			}
		}

		/// <summary>A new instance; configuration goes to a (string unsecure, string secure) constructor when there is one.</summary>
		public static IPlugin Create(string typeName, string unsecure, string secure)
		{
			var type = Find(typeName);
			if (type == null)
				throw new InvalidPluginExecutionException($"The plug-in type {typeName} could not be found among the loaded assemblies.");
			try
			{
				var withConfig = type.GetConstructor(new[] { typeof(string), typeof(string) });
				if (withConfig != null)
					return (IPlugin)withConfig.Invoke(new object[] { unsecure, secure });
				return (IPlugin)Activator.CreateInstance(type);
			}
			catch (TargetInvocationException e) when (e.InnerException != null)
			{
				throw e.InnerException;
			}
		}
	}
}
