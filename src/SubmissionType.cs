namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder {
    using Microsoft.UniversalStore.HardwareWorkflow.Catalogs;
    
    
    /// <summary>
    /// Enum for determining the submissiontype to assign to an Inf during submission building.
    /// </summary>
    public enum SubmissionType : int {
        
        /// <summary>
        /// Initial submission type.
        /// </summary>
        Initial = 0,
        
        /// <summary>
        /// Dua submission type.
        /// </summary>
        Dua = 1,
    }
}
