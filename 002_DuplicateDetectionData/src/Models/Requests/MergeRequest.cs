using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request object for a merge operation
    /// </summary>
    [DataContract]
    public class MergeRequest
    {
        /// <summary>
        /// the schema name of the entity being merged
        /// </summary>
        [DataMember]
        public string EntitySchemaName { get; set; }


        /// <summary>
        /// the target id of the record (the record that will be merged into)
        /// </summary>
        [DataMember]
        public Guid TargetId { get; set; }

        /// <summary>
        /// the master id of the record (the record that will be deactivated)
        /// </summary>
        [DataMember]
        public Guid SourceId { get; set; }

        /// <summary>
        /// indicates if the maser should also be cloes when done with the main record merge - 
        /// to merge related records that are connected to the master record or not
        /// </summary>
        [DataMember]
        public bool IncludeRelated { get; set; }

        /// <summary>
        /// indicates if the merge operation will skip any errors when merging related records or fail fast (abort)
        /// </summary>
        [DataMember]
        public bool SkipErrors { get; set; }

        /// <summary>
        /// the state code (int) of the inactive state - if the master is to be deactivated
        /// </summary>
        [DataMember]
        public int InactiveState { get; set; }

        /// <summary>
        /// the status code (int) om the inactive state - if the master will be deactivated
        /// </summary>
        [DataMember]
        public int InactiveStatus { get; set; }

        /// <summary>
        /// if the merge runs onder a bulk opeartion this would be the id of the <see cref="DuplicateDetection.Data.BulkOperations.DuplicateBulkResult"/>
        /// </summary>
        [DataMember]
        public Guid? BulkDuplicateId { get; set; }
        
        /// <summary>
        /// an array of fields that can be used to provision the master record dynamically
        /// </summary>
        [DataMember]
        public string[] Fields { get; set; }

        /// <summary>
        /// one to many relationships that will merged
        /// </summary>
        [DataMember]
        public OneToManyRelationship[] IncludeOneToMany { get; set; }

        /// <summary>
        /// many to many relationships twill will be deactivated
        /// </summary>
        [DataMember]
        public string[] IncludeManyToMany { get; set; }

        /// <summary>
        /// a bool, indicating that field data provided by <see cref="Fields"/> 
        /// can overwrite existing values on the target
        /// </summary>
        [DataMember]
        public bool ForceFieldOverwrite { get; set; }

        /// <summary>
        /// the id of the duplicate detection job run
        /// </summary>
        [DataMember(Name = "BulkResultId")]
        public string BulkResultIdString { get; set; }

        /// <summary>
        /// a string <see cref="BulkResultIdString"/>
        /// </summary>
        public Guid? BulkResultId
        {
            // This is computed on each read and is not a DataMember, so only BulkResultIdString
            // appears in the serialized form.
            get
            {
                // The wire name BulkResultId is set explicitly on the string property, so renaming
                // that property keeps the contract. TryParse means a null, empty or malformed
                // value gives null here instead of an exception.
                if (Guid.TryParse(this.BulkResultIdString, out Guid parsed))
                {
                    // Any format Guid.TryParse accepts works here, with or without hyphens or
                    // braces.
                    return parsed;
                }
                // A string that failed to parse is indistinguishable from an absent one, so
                // callers see both as no bulk result.
                return null;
            }
        }

        /// <summary>
        /// the id of the duplicate detection JOB
        /// </summary>
        [DataMember(Name = "BulkOperationId")]
        public string BulkOperationIdString { get; set; }

        /// <summary>
        /// a string <see cref="BulkOperationIdString"/>
        /// </summary>
        public Guid? BulkOperationId
        {
            // This follows the same rule as BulkResultId. Only the string form is serialized,
            // under the wire name BulkOperationId.
            get
            {
                // A null, empty or malformed BulkOperationIdString gives null instead of throwing.
                if (Guid.TryParse(this.BulkOperationIdString, out Guid parsed))
                {
                    return parsed;
                }
                // Callers must treat null as no bulk operation, which also covers unparseable
                // input.
                return null;
            }
        }

        /// <summary>
        /// sync plugins execution bypass
        /// </summary>
        [DataMember]
        public BypassExecutionSettings BypassExecutionSettings { get; set; }

        /// <summary>
        /// if <see langword="true"/> then each operation against the SDK will be logged
        /// in the <see cref="Shared.UI.Console.ConsoleHelper"/> class
        /// </summary>
        [DataMember]
        public bool ExtraLogging { get; set; }

        /// <summary>
        /// a shared objet for all calls within a concrete bulk operation object (prefetched settings, etc)
        /// </summary>
        [DataMember]
        public MergeDataCache Cache { get; set; } = new MergeDataCache();

        /// <summary>
        /// optional info how the merge was initially initiated
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Origin { get; set; }

        /// <summary>
        /// if not set uses the organization level
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool? KeepHistory { get; set; }
    }
}
