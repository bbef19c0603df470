/*
 * Defines the numeric codes carried by SubmissionBuilderException, such as those TestResultsInfo
 * raises while reading a .cpk file. Each member has an explicit int value, so the number, not the
 * declaration order, identifies the error.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder {
    
    
    /// <summary>
    /// Error codes for submission builder exceptions.
    /// </summary>
    public enum ErrorCode : int {
        
        InconsistentCategory = 0,
        
        InconsistentSubcategory = 1,
        
        DuplicateEntry = 2,
        
        DriverNeeded = 3,
        
        IntegratedErrorVista = 4,
        
        /// <summary>
        /// Numbered 31 although declared beside the Vista code; renumbering would change the value
        /// callers see.
        /// </summary>
        IntegratedErrorWin7 = 31,
        
        InconsistentTestLogs = 5,
        
        InconsistentDriverType = 6,
        
        DuplicateDriver = 7,
        
        DuplicateLocales = 8,
        
        InconsistentSymbols = 9,
        
        QualificationLevelsMix = 10,
        
        MissingCpkFilePath = 11,
        
        MissingCpkFile = 12,
        
        WrongCpkFile = 13,
        
        /// <summary>
        /// Raised when the cabinet is invalid, lacks SubmissionInfo.xml, or holds an unparsable DTM
        /// version or OS.
        /// </summary>
        CorruptCpkFile = 14,
        
        /// <summary>
        /// Raised for DTM versions at or above 1.7, or below 1.6 build 8318 when reading a .cpk.
        /// </summary>
        OldDtmBuild = 15,
        
        MissingFields = 16,
        
        SignabilityFailed = 17,
        
        IncompleteList = 18,
        
        MissingDriverPackagePath = 19,
        
        OldXml = 20,
        
        MissingReadmeFile = 21,
        
        ServerR2Device_x64NotPresentError = 22,
        
        Not5SvvpCpks = 23,
        
        InconsistentSvvpCpks = 24,
        
        InconsistentSvvpOS = 25,
        
        DuplicateSvvpCpk = 26,
        
        ServerSubmissionsNotSupportedInVersion = 27,
        
        CPK_FilesNotAllowedInDriverPackageFolders = 28,
        
        WindowsFileProtectionDataFileLoadException = 29,
        
        WindowsFileProtectionDataFileIntegrityException = 30,
        
        Win7SubmissionsOnlySupportedInVersion = 32,
        
        ServerSystemSubmissionNotAllSameDTMVersion = 33,
        
        /// <summary>
        /// No member takes 34 or 37.
        /// </summary>
        ServerSystem_x64NotPresentError = 35,
        
        ServerR2System_x64NotPresentError = 36,
        
        InfNotInboxDriverInf = 38,
        
        /// <summary>
        /// Raised when a Systems .cpk targets any Windows Server 2003 OS.
        /// </summary>
        Server2003SystemSubmissionsNoLongerAccepted = 39,
    }
}
