/*
 * Early-bound wrapper for "report" records whose reportid attribute and entity Id are kept in
 * step, plus typed access to the name column.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("report")]
	public partial class Report : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Passing EntityLogicalName sets LogicalName, so requests built from a new Report already
		/// name the "report" table.
		/// </summary>
		public Report() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "report";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("reportid")]
		public System.Nullable<System.Guid> ReportId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("reportid"); }
			set
			{
				this.SetAttributeValue("reportid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("reportid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Writes go through ReportId, so the attribute and base.Id change together.
			set { this.ReportId = value; }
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
