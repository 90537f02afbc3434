/*
 * Maps the cow_duplicatedetectionmerge table onto the SDK Entity with only its key and the single
 * text column cow_idandtype. The key setter mirrors the value into Entity.Id and resets Id to
 * Guid.Empty on null.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_duplicatedetectionmerge")]
	public partial class cow_duplicatedetectionmerge : Microsoft.Xrm.Sdk.Entity
	{
		public cow_duplicatedetectionmerge() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_duplicatedetectionmerge";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionmergeid")]
		public System.Nullable<System.Guid> cow_duplicatedetectionmergeId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_duplicatedetectionmergeid"); }
			set
			{
				this.SetAttributeValue("cow_duplicatedetectionmergeid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionmergeid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Routes through the typed key setter so the column and base.Id stay equal.
			set { this.cow_duplicatedetectionmergeId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_idandtype")]
		public string cow_IdAndType
		{
			get { return this.GetAttributeValue<string>("cow_idandtype"); }
			// Plain string. This class does not split or validate it.
			set { this.SetAttributeValue("cow_idandtype", value); }
		}
	}
}
#pragma warning restore CS1591
