/*
 * Maps one cow_cowialicense row onto Microsoft.Xrm.Sdk.Entity, with a typed property per column
 * that reads or writes the attribute dictionary under its logical name. The key pair keeps
 * cow_cowialicenseid and Entity.Id in step. The other columns are passed through without
 * validation, so any meaning of cow_ActivateCode, cow_ActivationStatus or cow_ValidUntil is left
 * to the code that reads them.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_cowialicense")]
	public partial class cow_cowialicense : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// The base constructor sets LogicalName from the constant, so the instance is tied to
		/// cow_cowialicense from the start.
		/// </summary>
		public cow_cowialicense() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_cowialicense";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_cowialicenseid")]
		public System.Nullable<System.Guid> cow_cowialicenseId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_cowialicenseid"); }
			set
			{
				// The column is written before base.Id so both forms of the key match; null yields
				// Guid.Empty on Id.
				this.SetAttributeValue("cow_cowialicenseid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_cowialicenseid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Assigning Id goes through the typed key property, which writes the column and
			// base.Id together.
			set { this.cow_cowialicenseId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_activatecode")]
		public string cow_ActivateCode
		{
			get { return this.GetAttributeValue<string>("cow_activatecode"); }
			set { this.SetAttributeValue("cow_activatecode", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_activationstatus")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_ActivationStatus
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_activationstatus"); }
			set { this.SetAttributeValue("cow_activationstatus", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_name")]
		public string cow_name
		{
			get { return this.GetAttributeValue<string>("cow_name"); }
			set { this.SetAttributeValue("cow_name", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_type")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_Type
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_type"); }
			set { this.SetAttributeValue("cow_type", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_validuntil")]
		public System.Nullable<System.DateTime> cow_ValidUntil
		{
			// Reads as null when no date is stored. Nothing here compares it with the current
			// time.
			get { return this.GetAttributeValue<System.Nullable<System.DateTime>>("cow_validuntil"); }
			set { this.SetAttributeValue("cow_validuntil", value); }
		}

		/// <summary>
		/// Maps the standard createdon column, not a cow_ one.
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
