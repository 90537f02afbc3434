/*
 * Records one cow_duplicatedetectionoperation as a typed entity holding an operation name, request
 * and response text, and the platform createdon timestamp. Each property reads or writes the
 * Attributes collection by logical name. The key property and the overridden Id keep the key
 * column and Entity.Id in step.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_duplicatedetectionoperation")]
	public partial class cow_duplicatedetectionoperation : Microsoft.Xrm.Sdk.Entity
	{
		public cow_duplicatedetectionoperation() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_duplicatedetectionoperation";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionoperationid")]
		public System.Nullable<System.Guid> cow_duplicatedetectionoperationId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_duplicatedetectionoperationid"); }
			set
			{
				this.SetAttributeValue("cow_duplicatedetectionoperationid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionoperationid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Assigning Id goes through the typed key setter, so a null-free Guid lands both in
			// the column and in base.Id.
			set { this.cow_duplicatedetectionoperationId = value; }
		}

		/// <summary>
		/// cow_operation, cow_Request and cow_Response are held as opaque strings. Any structure
		/// inside them is not interpreted by this class.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_operation")]
		public string cow_operation
		{
			get { return this.GetAttributeValue<string>("cow_operation"); }
			set { this.SetAttributeValue("cow_operation", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_request")]
		public string cow_Request
		{
			get { return this.GetAttributeValue<string>("cow_request"); }
			set { this.SetAttributeValue("cow_request", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_response")]
		public string cow_Response
		{
			get { return this.GetAttributeValue<string>("cow_response"); }
			set { this.SetAttributeValue("cow_response", value); }
		}

		/// <summary>
		/// Maps the platform createdon column. It reads null when that column was not retrieved.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("createdon")]
		public System.Nullable<System.DateTime> CreatedOn
		{
			get { return this.GetAttributeValue<System.Nullable<System.DateTime>>("createdon"); }
			set { this.SetAttributeValue("createdon", value); }
		}
	}
}
#pragma warning restore CS1591
