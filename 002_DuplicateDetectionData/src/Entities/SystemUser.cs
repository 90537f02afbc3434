/*
 * Early-bound wrapper for "systemuser" records with the key mirrored into the entity Id, a typed
 * full name, and a Fields class of column names for queries.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("systemuser")]
	public partial class SystemUser : Microsoft.Xrm.Sdk.Entity
	{
		public static class Fields
		{
			/// <summary>
			/// Same text as the FullName property's logical name, so both address one column.
			/// </summary>
			public const string FullName = "fullname";
			/// <summary>
			/// No typed property matches this name, so the value must be read through the indexer
			/// or GetAttributeValue.
			/// </summary>
			public const string IsDisabled = "isdisabled";
		}

		public SystemUser() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "systemuser";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("systemuserid")]
		public System.Nullable<System.Guid> SystemUserId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("systemuserid"); }
			set
			{
				// Storing the key also sets Id; null gives Guid.Empty.
				this.SetAttributeValue("systemuserid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("systemuserid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.SystemUserId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("fullname")]
		public string FullName
		{
			get { return this.GetAttributeValue<string>("fullname"); }
			set { this.SetAttributeValue("fullname", value); }
		}
	}
}
#pragma warning restore CS1591
