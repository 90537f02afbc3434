// Stand-in for the Dataverse host's plug-in pipeline: the execution context, service provider, tracing service and
// organisation service factory that the host hands to a plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Dataverse
{
	/// <summary>The context one plug-in execution sees (IPluginExecutionContext).</summary>
	internal sealed class PluginExecutionContext : IPluginExecutionContext
	{
		public int Stage { get; set; }
		public IPluginExecutionContext ParentContext { get; set; }
		public int Mode { get; set; }
		public int IsolationMode { get; set; } = 2;
		public int Depth { get; set; } = 1;
		public string MessageName { get; set; }
		public string PrimaryEntityName { get; set; }
		public Guid? RequestId { get; set; } = Guid.NewGuid();
		public string SecondaryEntityName { get; set; } = "none";
		public ParameterCollection InputParameters { get; set; } = new ParameterCollection();
		public ParameterCollection OutputParameters { get; set; } = new ParameterCollection();
		public ParameterCollection SharedVariables { get; set; } = new ParameterCollection();
		public Guid UserId { get; set; }
		public Guid InitiatingUserId { get; set; }
		public Guid BusinessUnitId { get; set; }
		public Guid OrganizationId { get; set; }
		public string OrganizationName { get; set; }
		public Guid PrimaryEntityId { get; set; }
		public EntityImageCollection PreEntityImages { get; set; } = new EntityImageCollection();
		public EntityImageCollection PostEntityImages { get; set; } = new EntityImageCollection();
		public EntityReference OwningExtension { get; set; }
		public Guid CorrelationId { get; set; } = Guid.NewGuid();
		public bool IsExecutingOffline { get; set; }
		public bool IsOfflinePlayback { get; set; }
		public bool IsInTransaction { get; set; }
		public Guid OperationId { get; set; }
		public DateTime OperationCreatedOn { get; set; } = DateTime.UtcNow;

		/// <summary>How many synchronous requests are nested on the stack above this one (the host's loop guard).</summary>
		internal int Nesting { get; set; }

		/// <summary>A copy for one step: same parameter collections, its own images, stage and mode.</summary>
		internal PluginExecutionContext ForStep(int stage, int mode, string messageName, EntityReference owningExtension)
		{
			var copy = (PluginExecutionContext)MemberwiseClone();
			copy.Stage = stage;
			copy.Mode = mode;
			copy.MessageName = messageName;
			copy.OwningExtension = owningExtension;
			copy.PreEntityImages = new EntityImageCollection();
			copy.PostEntityImages = new EntityImageCollection();
			return copy;
		}

		/// <summary>A detached copy for an asynchronous step: its own collections, no parent, out of the transaction.</summary>
		internal PluginExecutionContext Detach()
		{
			var copy = (PluginExecutionContext)MemberwiseClone();
			copy.InputParameters = CopyOf(InputParameters);
			copy.OutputParameters = CopyOf(OutputParameters);
			copy.SharedVariables = CopyOf(SharedVariables);
			copy.ParentContext = null;
			copy.IsInTransaction = false;
			copy.Nesting = 0;
			return copy;
		}

		internal static ParameterCollection CopyOf(ParameterCollection source)
		{
			var copy = new ParameterCollection();
			if (source != null)
				foreach (var pair in source)
					copy[pair.Key] = pair.Value;
			return copy;
		}
	}

	/// <summary>What a plug-in gets from IServiceProvider: context, tracing and the organisation service factory.</summary>
	internal sealed class PluginServiceProvider : IServiceProvider
	{
		private readonly PluginExecutionContext context;
		private readonly TracingService tracing;
		private readonly OrganizationServiceFactory factory;

		public PluginServiceProvider(Organization org, PluginExecutionContext context, TracingService tracing)
		{
			this.context = context;
			this.tracing = tracing;
			factory = new OrganizationServiceFactory(org, context);
		}

		public object GetService(Type serviceType)
		{
			if (serviceType == typeof(IPluginExecutionContext) || serviceType == typeof(IExecutionContext))
				return context;
			if (serviceType == typeof(ITracingService))
				return tracing;
			if (serviceType == typeof(IOrganizationServiceFactory))
				return factory;
			return null;
		}
	}

	/// <summary>CreateOrganizationService(null) acts as SYSTEM; any other id impersonates that user.</summary>
	internal sealed class OrganizationServiceFactory : IOrganizationServiceFactory
	{
		private readonly Organization org;
		private readonly PluginExecutionContext context;

		public OrganizationServiceFactory(Organization org, PluginExecutionContext context)
		{
			this.org = org;
			this.context = context;
		}

		public IOrganizationService CreateOrganizationService(Guid? userId)
		{
			return new OrganizationService(org, userId ?? org.SystemUserId, context);
		}
	}

	/// <summary>Plug-in trace: kept in memory, written to standard error when DATAVERSE_TRACE=1.</summary>
	internal sealed class TracingService : ITracingService
	{
		private const int Kept = 1000;
		private static readonly bool ToConsole = Environment.GetEnvironmentVariable("DATAVERSE_TRACE") == "1";
		private static readonly List<string> lines = new List<string>();

		private readonly string source;

		public TracingService(string source)
		{
			this.source = source;
		}

		internal static IReadOnlyList<string> Lines
		{
			get { lock (lines) return lines.ToList(); }
		}

		public void Trace(string format, params object[] args)
		{
			string text;
			try
			{
				text = args == null || args.Length == 0 ? format : string.Format(format ?? "", args);
			}
			catch (FormatException)
			{
				text = format;
			}
			Write(source + ": " + text);
		}

		internal static void Write(string line)
		{
			if (ToConsole)
				Console.Error.WriteLine("[trace] " + line);
			lock (lines)
			{
				lines.Add(line);
				if (lines.Count > Kept)
					lines.RemoveRange(0, lines.Count - Kept);
			}
		}
	}
}
