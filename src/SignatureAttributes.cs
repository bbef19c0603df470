namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder {
    
    
    /// <summary>
    /// Signature Attributes for Cat File Signing.
    /// </summary>
    [System.FlagsAttribute()]
    internal enum SignatureAttributes : int {
        
        /// <summary>
        /// No atributes.
        /// </summary>
        None = 0,
        
        /// <summary>
        /// DRM Attribute.
        /// </summary>
        DRM = 1,
        
        /// <summary>
        /// PETrust Attribute.
        /// </summary>
        PETrust = 2,
        
        /// <summary>
        /// HAL Attribute.
        /// </summary>
        HAL = 4,
        
        /// <summary>
        /// ELAM Attribute.
        /// </summary>
        ELAM = 8,
        
        /// <summary>
        /// Windows Hello Attribute.
        /// </summary>
        WindowsHello = 16,
    }
}
