// Stand-in for the Dataverse host's plug-in pipeline: the transaction of a request. Each platform write records how to
// reverse it; a request that fails (e.g. a post-operation plug-in refuses it) has its writes reversed, also when its
// caller goes on (ExecuteMultiple with ContinueOnError, a plug-in that catches the fault).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace DuplicateDetection.Dataverse
{
	public sealed partial class Pipeline
	{
		private readonly List<Action> undo = new List<Action>();

		/// <summary>Reads what a write is about to change; the returned action records its reversal once it succeeded.</summary>
		private Action<OrganizationResponse> PrepareUndo(OrganizationRequest request)
		{
			var message = request.RequestName ?? "";
			var p = request.Parameters;
			switch (message.ToLowerInvariant())
			{
				case "create":
					if (!(p.TryGetValue("Target", out var created) && created is Entity newRow))
						return null;
					return response =>
					{
						if (response.Results.TryGetValue("id", out var id) && id is Guid createdId)
							undo.Add(() => org.ExecuteCore(new DeleteRequest { Target = new EntityReference(newRow.LogicalName, createdId) }, org.SystemUserId));
					};
				case "update":
				{
					if (!(p.TryGetValue("Target", out var updated) && updated is Entity target))
						return null;
					var before = Snapshot(target.LogicalName, target.Id);
					var columns = target.Attributes.Keys.ToList();
					return before == null ? null : (Action<OrganizationResponse>)(_ => undo.Add(() => Restore(before, columns)));
				}
				case "setstate":
				case "setstatedynamicentity":
				{
					if (!(p.TryGetValue("EntityMoniker", out var moniker) && moniker is EntityReference reference))
						return null;
					var before = Snapshot(reference.LogicalName, reference.Id);
					return before == null ? null : (Action<OrganizationResponse>)(_ => undo.Add(() => Restore(before, new[] { "statecode", "statuscode" })));
				}
				case "delete":
				{
					if (!(p.TryGetValue("Target", out var deleted) && deleted is EntityReference reference))
						return null;
					var before = Snapshot(reference.LogicalName, reference.Id);
					return before == null ? null : (Action<OrganizationResponse>)(_ => undo.Add(() => org.ExecuteCore(new CreateRequest { Target = Organization.ToLateBound(before) }, org.SystemUserId)));
				}
				case "associate":
				case "disassociate":
				{
					var inverse = new OrganizationRequest(message.ToLowerInvariant() == "associate" ? "Disassociate" : "Associate");
					foreach (var key in new[] { "Target", "Relationship", "RelatedEntities" })
						if (p.TryGetValue(key, out var value))
							inverse.Parameters[key] = value;
					return _ => undo.Add(() => org.ExecuteCore(Organization.ToFake(inverse), org.SystemUserId));
				}
				default:
					return null;
			}
		}

		/// <summary>Puts back the stored values of the columns a write changed.</summary>
		private void Restore(Entity before, IEnumerable<string> columns)
		{
			var table = org.Metadata.Table(before.LogicalName);
			var row = new Entity(before.LogicalName, before.Id);
			foreach (var column in columns.Concat(new[] { "modifiedon", "modifiedby", "versionnumber" }).Distinct(StringComparer.OrdinalIgnoreCase))
				if (table?.Attribute(column) != null && !string.Equals(column, table.PrimaryId, StringComparison.OrdinalIgnoreCase))
					row[column] = before.Contains(column) ? before[column] : null;
			org.ExecuteCore(new UpdateRequest { Target = row }, org.SystemUserId);
		}

		/// <summary>Reverses the writes recorded since <paramref name="mark"/>, newest first.</summary>
		private void RollBack(int mark)
		{
			if (undo.Count > mark)
				catalog = null; // reversed writes may include registrations
			for (var i = undo.Count - 1; i >= mark; i--)
			{
				try
				{
					undo[i]();
				}
				catch (Exception ex)
				{
					TracingService.Write("rollback: " + ex.Message);
				}
			}
			Commit(mark);
		}

		/// <summary>The writes since <paramref name="mark"/> stay.</summary>
		private void Commit(int mark)
		{
			if (undo.Count > mark)
				undo.RemoveRange(mark, undo.Count - mark);
		}
	}
}
