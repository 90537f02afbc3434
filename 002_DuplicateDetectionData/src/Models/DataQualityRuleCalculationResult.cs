/*
 * Pairs a data quality rule result with a DoNotUpdate flag; the parameterless constructor leaves
 * Result at its default and the flag false.
 */
namespace DuplicateDetection.Data.Models
{
	public class DataQualityRuleCalculationResult
	{
		public DataQualityRuleCalculationResult() { }
		public DataQualityRuleCalculationResult(cow_dataqualityruleresult result, bool doNotUpdate)
		{
			Result = result;
			DoNotUpdate = doNotUpdate;
		}

		public cow_dataqualityruleresult Result { get; set; }
		public bool DoNotUpdate { get; set; }
	}
}
