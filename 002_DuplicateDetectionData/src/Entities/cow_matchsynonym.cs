/*
 * Wraps the Dataverse table cow_matchsynonym as a typed entity that exposes only its key. The key
 * property and the overridden Id stay in step because each setter passes through
 * cow_matchsynonymId.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_matchsynonym")]
	public partial class cow_matchsynonym : Microsoft.Xrm.Sdk.Entity
	{
		public cow_matchsynonym() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_matchsynonym";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_matchsynonymid")]
		public System.Nullable<System.Guid> cow_matchsynonymId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_matchsynonymid"); }
			set
			{
				this.SetAttributeValue("cow_matchsynonymid", value);
				// Without a value the base Id falls back to Guid.Empty, so it never holds a stale
				// key.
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_matchsynonymid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.cow_matchsynonymId = value; }
		}
	}
}
#pragma warning restore CS1591
