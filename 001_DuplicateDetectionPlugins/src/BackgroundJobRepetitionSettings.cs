/*
 * Holds whether a background job repeats and, if so, its interval as a count of a repetition unit.
 */
namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// Additional settings for a repetitive background job.
    /// </summary>
    public class BackgroundJobRepetitionSettings
    {
        public enum RepetitionTypes
        {
            /// <summary>
            /// Zero is the default, so a new instance reports Unknown until a unit is set.
            /// </summary>
            Unknown = 0,
            Minutes,
            Hours,
            Days,
            Months,
        }

        public bool IsRepeated { get; set; }

        public RepetitionTypes RepetitionType { get; set; }

        public int RepetitionValue { get; set; }
    }
}
