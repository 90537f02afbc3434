/*
 * Builds the data quality score field name by appending a fixed postfix to a constant prefix.
 */
namespace DuplicateDetection.Plugins.DataQualityRule
{
    public class ScoreFieldHelper
    {
        public static readonly string ScoreFieldPostfix = "d5801f4a898b4ad180c6683d46b41d27";

        public static string GetScoreFieldName()
        {
            return "dd_data_quality_score_" + ScoreFieldPostfix;
        }
    }
}
