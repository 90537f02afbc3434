/*
 * Early-bound wrapper for "team" records: the teamid key is kept equal to the entity Id, and the
 * name column is reachable as a property or by the Fields constant.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("team")]
	public partial class Team : Microsoft.Xrm.Sdk.Entity
	{
		public static class Fields
		{
			/// <summary>
			/// Matches the logical name used by the Name property, so both refer to one column.
			/// </summary>
			public const string Name = "name";
		}

		public Team() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "team";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("teamid")]
		public System.Nullable<System.Guid> TeamId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("teamid"); }
			set
			{
				this.SetAttributeValue("teamid", value);
				// A null key sets Id to Guid.Empty.
				if (value.HasValue)
				{
					base.Id = value.Value;
				}
				else
				{
					base.Id = System.Guid.Empty;
				}
			}
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("teamid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.TeamId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("name")]
		public string Name
		{
			get { return this.GetAttributeValue<string>("name"); }
			set { this.SetAttributeValue("name", value); }
		}
	}
}
#pragma warning restore CS1591
