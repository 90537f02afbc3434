/*
 * Early-bound wrapper for "solution" records offering just the solutionid key, mirrored into the
 * entity Id.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("solution")]
	public partial class Solution : Microsoft.Xrm.Sdk.Entity
	{
		public Solution() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "solution";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("solutionid")]
		public System.Nullable<System.Guid> SolutionId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("solutionid"); }
			set
			{
				this.SetAttributeValue("solutionid", value);
				if (value.HasValue)
				{
					// A present key becomes the Id; a cleared key sets Id to Guid.Empty.
					base.Id = value.Value;
				}
				else
				{
					base.Id = System.Guid.Empty;
				}
			}
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("solutionid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Goes through SolutionId so the attribute collection and base.Id stay equal.
			set { this.SolutionId = value; }
		}
	}
}
#pragma warning restore CS1591
