/*
 * Describes one pending write of a rule result: the target record, its primary ID column and the
 * result column; every member starts as null.
 */
using DuplicateDetection.Data.Models;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Data.Models
{
	public class DataQualityRuleRequiredUpdate
	{
		public EntityReference TargetRef { get; set; } = null;
		public string PrimaryIdAttribute { get; set; } = null;
		public string RuleResultField { get; set; } = null;
		public cow_dataqualityruleresult? Result { get; set; } = null;
	}
}
