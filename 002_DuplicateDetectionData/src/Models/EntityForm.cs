/*
 * Pairs a form's Guid with its form XML, kept as raw text.
 */
using System;

namespace DuplicateDetection.Data.Models
{
	public class EntityForm
	{
		public Guid Id { get; set; }
		public string FormXml { get; set; }
	}
}
