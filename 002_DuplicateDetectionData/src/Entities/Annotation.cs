/*
 * Early-bound wrapper for an annotation record: each property reads or writes one column in the
 * inherited attribute collection by logical name, and the AnnotationId and Id setters keep the
 * annotationid column and the base Id equal.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("annotation")]
	public partial class Annotation : Microsoft.Xrm.Sdk.Entity
	{
		public Annotation() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "annotation";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("annotationid")]
		public System.Nullable<System.Guid> AnnotationId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("annotationid"); }
			set
			{
				// The column is written before Id so both hold the same value; a null clears the
				// column and sets Id to Guid.Empty rather than leaving the old Id in place.
				this.SetAttributeValue("annotationid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("annotationid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Setting Id goes through AnnotationId, so one assignment updates both the column and
			// base Id.
			set { this.AnnotationId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("documentbody")]
		public string DocumentBody
		{
			get { return this.GetAttributeValue<string>("documentbody"); }
			set { this.SetAttributeValue("documentbody", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("filename")]
		public string FileName
		{
			get { return this.GetAttributeValue<string>("filename"); }
			set { this.SetAttributeValue("filename", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("isdocument")]
		public System.Nullable<bool> IsDocument
		{
			// Nullable so an absent isdocument column reads as null instead of false.
			get { return this.GetAttributeValue<System.Nullable<bool>>("isdocument"); }
			set { this.SetAttributeValue("isdocument", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("notetext")]
		public string NoteText
		{
			get { return this.GetAttributeValue<string>("notetext"); }
			set { this.SetAttributeValue("notetext", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("objectid")]
		public Microsoft.Xrm.Sdk.EntityReference ObjectId
		{
			// Reference made of a logical name plus an id pointing at another record; reads null
			// when objectid is not in the attribute collection.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("objectid"); }
			set { this.SetAttributeValue("objectid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("subject")]
		public string Subject
		{
			get { return this.GetAttributeValue<string>("subject"); }
			set { this.SetAttributeValue("subject", value); }
		}
	}
}
#pragma warning restore CS1591
