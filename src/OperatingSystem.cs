namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder { 
    using System;
    
    
    /// <summary>
    /// Operating systems enum.  Any new OSes added here must be added to IngestionSchema.cs
    /// </summary>
    [Flags()]
    public enum OperatingSystems : long {
        
        /// <summary>
        /// No OS.
        /// </summary>
        None = 0,
        
        /// <summary>
        /// Windows 2000.
        /// </summary>
        Windows2000 = 1,
        
        /// <summary>
        /// Windows XP x86.
        /// </summary>
        WindowsXPX86 = 2,
        
        /// <summary>
        /// Windows XP x64.
        /// </summary>
        WindowsXPX64 = 4,
        
        /// <summary>
        /// Windows 2003 x86.
        /// </summary>
        WindowsServer2003X86 = 8,
        
        /// <summary>
        /// Windows 2003 ia64.
        /// </summary>
        WindowsServer2003IA64 = 16,
        
        /// <summary>
        /// Windows 2003 x64.
        /// </summary>
        WindowsServer2003X64 = 32,
        
        /// <summary>
        /// Windows Vista x86.
        /// </summary>
        WindowsVistaX86 = 64,
        
        /// <summary>
        /// Windows Vista x64.
        /// </summary>
        WindowsVistaX64 = 128,
        
        /// <summary>
        /// Windows 2008 x86.
        /// </summary>
        WindowsServer2008X86 = 256,
        
        /// <summary>
        /// Windows 2008 ia64.
        /// </summary>
        WindowsServer2008IA64 = 512,
        
        /// <summary>
        /// Windows 2008 x64.
        /// </summary>
        WindowsServer2008X64 = 1024,
        
        /// <summary>
        /// Windows 7 x86.
        /// </summary>
        Windows7X86 = 2048,
        
        /// <summary>
        /// Windows 7 x64.
        /// </summary>
        Windows7X64 = 4096,
        
        /// <summary>
        /// Windows 2008 Release 2 ia64.
        /// </summary>
        WindowsServer2008R2IA64 = 8192,
        
        /// <summary>
        /// Windows 2008 Release 2 x64.
        /// </summary>
        WindowsServer2008R2X64 = 16384,
        
        /// <summary>
        /// Windows 8 x86
        /// </summary>
        Windows8X86 = 32768,
        
        /// <summary>
        /// Windows 8 x64
        /// </summary>
        Windows8X64 = 65536,
        
        /// <summary>
        /// Windows 8 ARM
        /// </summary>
        Windows8ARM = 131072,
        
        /// <summary>
        /// Windows 2012 x64
        /// </summary>
        WindowsServer2012X64 = 262144,
        
        /// <summary>
        /// Windows v6.3 x86
        /// </summary>
        Windows_v63 = 524288,
        
        /// <summary>
        /// Windows v6.3 x64
        /// </summary>
        Windows_v63_X64 = 1048576,
        
        /// <summary>
        /// Windows v6.3 ARM
        /// </summary>
        Windows_v63_ARM = 2097152,
        
        /// <summary>
        /// Windows Server v6.3
        /// </summary>
        Windows_v63_Server_X64 = 4194304,
        
        /// <summary>
        /// Windows v10.0 x86
        /// </summary>
        Windows_v100 = 8388608,
        
        /// <summary>
        /// Windows v10.0 x64
        /// </summary>
        Windows_v100_X64 = 16777216,
        
        /// <summary>
        /// WindowsServer v10.0 x64
        /// </summary>
        WindowsServer_v100_X64 = 33554432,
        
        /// <summary>
        /// WindowsServer v10.0 ARM64
        /// </summary>
        WindowsServer_v100_ARM64 = 67108864,
        
        /// <summary>
        /// Windows v 10.0 RS1 x86
        /// </summary>
        Windows_v100_RS1 = 134217728,
        
        /// <summary>
        /// Windows v 10.0 RS1 x64
        /// </summary>
        Windows_v100_X64_RS1 = 268435456,
        
        /// <summary>
        /// WindowsServer v 10.0 RS1 x64
        /// </summary>
        WindowsServer_v100_X64_RS1 = 536870912,
        
        /// <summary>
        /// Windows v10.0 RS2 x86
        /// </summary>
        Windows_v100_RS2 = 1073741824,
        
        /// <summary>
        /// Windows v10.0 RS2 x64
        /// </summary>
        Windows_v100_X64_RS2 = 2147483648,
        
        /// <summary>
        /// WindowsServer v10.0 RS2 x64
        /// </summary>
        WindowsServer_v100_X64_RS2 = 4294967296,
        
        /// <summary>
        /// Windows v10.0 RS3 x86
        /// </summary>
        Windows_v100_RS3 = 8589934592,
        
        /// <summary>
        /// Windows v10.0 RS3 x64
        /// </summary>
        Windows_v100_X64_RS3 = 17179869184,
        
        /// <summary>
        /// Windows v10.0 RS3 ARM64
        /// </summary>
        Windows_v100_ARM64_RS3 = 34359738368,
        
        /// <summary>
        /// WindowsServer v10.0 RS3 x64
        /// </summary>
        WindowsServer_v100_X64_RS3 = 68719476736,
        
        /// <summary>
        /// Windows v10.0 RS4 x86
        /// </summary>
        Windows_v100_RS4 = 137438953472,
        
        /// <summary>
        /// Windows v10.0 RS4 x64
        /// </summary>
        Windows_v100_X64_RS4 = 274877906944,
        
        /// <summary>
        /// Windows v10.0 RS4 ARM64
        /// </summary>
        Windows_v100_ARM64_RS4 = 549755813888,
        
        /// <summary>
        /// WindowsServer v10.0 RS4 x64
        /// </summary>
        WindowsServer_v100_X64_RS4 = 1099511627776,
        
        /// <summary>
        /// WindowsServer v10.0 RS4 ARM64
        /// </summary>
        WindowsServer_v100_ARM64_RS4 = 2199023255552,
        
        /// <summary>
        /// Windows v10.0 RS5 x86
        /// </summary>
        Windows_v100_RS5 = 4398046511104,
        
        /// <summary>
        /// Windows v10.0 RS5 x64
        /// </summary>
        Windows_v100_X64_RS5 = 8796093022208,
        
        /// <summary>
        /// Windows v10.0 RS5 ARM64
        /// </summary>
        Windows_v100_ARM64_RS5 = 17592186044416,
        
        /// <summary>
        /// WindowsServer v10.0 RS5 x64
        /// </summary>
        WindowsServer_v100_X64_RS5 = 35184372088832,
        
        /// <summary>
        /// WindowsServer v10.0 RS5 ARM64
        /// </summary>
        WindowsServer_v100_ARM64_RS5 = 70368744177664,
        
        /// <summary>
        /// Windows v10.0 19H1 x86
        /// </summary>
        Windows_v100_19H1 = 140737488355328,
        
        /// <summary>
        /// Windows v10.0 19H1 x64
        /// </summary>
        Windows_v100_X64_19H1 = 281474976710656,
        
        /// <summary>
        /// Windows v10.0 19H1 ARM64
        /// </summary>
        Windows_v100_ARM64_19H1 = 562949953421312,
        
        /// <summary>
        /// Windows v10.0 RS2 for Microsoft Teams x64
        /// </summary>
        Windows_v100_X64_RS2_Teams = 4503599627370496,
        
        /// <summary>
        /// Windows v10.0 VB x86
        /// </summary>
        Windows_v100_VB = 9007199254740992,
        
        /// <summary>
        /// Windows v10.0 VB x64
        /// </summary>
        Windows_v100_X64_VB = 18014398509481984,
        
        /// <summary>
        /// Windows v10.0 VB ARM64
        /// </summary>
        Windows_v100_ARM64_VB = 36028797018963968,
        
        /// <summary>
        /// All Windows XP OSes.
        /// </summary>
        AllWindowsXP = 6,
        
        /// <summary>
        /// All Windows 2003 OSes.
        /// </summary>
        AllWindowsServer2003 = 56,
        
        /// <summary>
        /// All Windows Vista OSes.
        /// </summary>
        AllWindowsVista = 192,
        
        /// <summary>
        /// All Windows Server 2008 OSes.
        /// </summary>
        AllWindowsServer2008 = 1792,
        
        /// <summary>
        /// All Windows 7 OSes.
        /// </summary>
        AllWindows7 = 6144,
        
        /// <summary>
        /// All Windows Server 2008 Release 2 OSes.
        /// </summary>
        AllWindowsServer2008R2 = 24576,
        
        /// <summary>
        /// All Windows 8 Client OSes.
        /// </summary>
        AllWindows8Client = 229376,
        
        /// <summary>
        /// All Windows Server 2012 OSes
        /// </summary>
        AllWindowsServer2012 = 262144,
        
        /// <summary>
        /// All Windows 8 OSes.
        /// </summary>
        AllWindows8 = 491520,
        
        /// <summary>
        /// All Windows 8.1 Client OSes.
        /// </summary>
        AllWindows_v63Client = 3670016,
        
        /// <summary>
        /// All Windows 8.1 Server OSes.
        /// </summary>
        AllWindows_v63Server = 4194304,
        
        /// <summary>
        /// All Windows 8.1 OSes.
        /// </summary>
        AllWindows_v63 = 7864320,
        
        /// <summary>
        /// All Client Windows 10 OSes.
        /// </summary>
        AllWindowsClient_v100 = 25165824,
        
        /// <summary>
        /// All Server Windows 10 OSes.
        /// </summary>
        AllWindowsServer_v100 = 100663296,
        
        /// <summary>
        /// All Windows 10 OSes.
        /// </summary>
        AllWindows_v100 = 125829120,
        
        /// <summary>
        /// All Client Windows 10 RS1 OSes.
        /// </summary>
        AllWindowsClient_v100_RS1 = 402653184,
        
        /// <summary>
        /// All Server Windows 10 RS1 OSes.
        /// </summary>
        AllWindowsServer_v100_RS1 = 536870912,
        
        /// <summary>
        /// All Windows 10 RS1 OSes.
        /// </summary>
        AllWindows_v100_RS1 = 939524096,
        
        /// <summary>
        /// All Client Windows 10 RS2 OSes.
        /// </summary>
        AllWindowsClient_v100_RS2 = 4503602848595968,
        
        /// <summary>
        /// All Server Windows 10 RS2 OSes.
        /// </summary>
        AllWindowsServer_v100_RS2 = 4294967296,
        
        /// <summary>
        /// All Windows 10 RS2 OSes.
        /// </summary>
        AllWindows_v100_RS2 = 4503607143563264,
        
        /// <summary>
        /// All Client Windows 10 RS3 OSes.
        /// </summary>
        AllWindowsClient_v100_RS3 = 60129542144,
        
        /// <summary>
        /// All Server Windows 10 RS3 OSes.
        /// </summary>
        AllWindowsServer_v100_RS3 = 68719476736,
        
        /// <summary>
        /// Windows 10 RS3 for ARM64
        /// </summary>
        AllWindows_v100_RS3_ARM64 = 34359738368,
        
        /// <summary>
        /// All Windows 10 RS3 OSes.
        /// </summary>
        AllWindows_v100_RS3 = 128849018880,
        
        /// <summary>
        /// All Client Windows 10 RS4 OSes.
        /// </summary>
        AllWindowsClient_v100_RS4 = 962072674304,
        
        /// <summary>
        /// All Server Windows 10 RS4 OSes.
        /// </summary>
        AllWindowsServer_v100_RS4 = 3298534883328,
        
        /// <summary>
        /// Windows 10 RS4 for ARM64.
        /// </summary>
        AllWindows_v100_RS4_ARM64 = 2748779069440,
        
        /// <summary>
        /// All Windows 10 RS4 OSes.
        /// </summary>
        AllWindows_v100_RS4 = 4260607557632,
        
        /// <summary>
        /// All Client Windows 10 RS5 OSes.
        /// </summary>
        AllWindowsClient_v100_RS5 = 30786325577728,
        
        /// <summary>
        /// All Server Windows 10 RS5 OSes.
        /// </summary>
        AllWindowsServer_v100_RS5 = 105553116266496,
        
        /// <summary>
        /// All Windows 10 RS5 ARM64
        /// </summary>
        AllWindows_v100_RS5_ARM64 = 87960930222080,
        
        /// <summary>
        /// All Windows 10 RS5 OSes.
        /// </summary>
        AllWindows_v100_RS5 = 136339441844224,
        
        /// <summary>
        /// All Client Windows 10 19H1 OSes.
        /// </summary>
        AllWindowsClient_v100_19H1 = 985162418487296,
        
        /// <summary>
        /// All Windows 10 19H1 ARM64 OSes.
        /// </summary>
        AllWindows_v100_19H1_ARM64 = 562949953421312,
        
        /// <summary>
        /// All Windows 10 19H1 OSes.
        /// </summary>
        AllWindows_v100_19H1 = 985162418487296,
        
        /// <summary>
        /// All Client Windows 10 VB OSes.
        /// </summary>
        AllWindowsClient_v100_VB = 63050394783186944,
        
        /// <summary>
        /// All Windows 10 VB ARM64 OSes.
        /// </summary>
        AllWindows_v100_VB_ARM64 = 36028797018963968,
        
        /// <summary>
        /// All Windows 10 VB OSes.
        /// </summary>
        AllWindows_v100_VB = 63050394783186944,
        
        /// <summary>
        /// All Client and Server Windows 7 OSes.
        /// </summary>
        AllWindows7AndAbove = 68679894317398016,
        
        /// <summary>
        /// All Windows 7 and Windows Server 2008 R2 OSes.
        /// </summary>
        AllWindows7andServerR2 = 30720,
        
        /// <summary>
        /// All x86 OSes.
        /// </summary>
        AllX86 = 9152482035403083,
        
        /// <summary>
        /// All IA64 OSes.
        /// </summary>
        AllIA64 = 8720,
        
        /// <summary>
        /// All x64 OSes.
        /// </summary>
        AllX64 = 22844921171236004,
        
        /// <summary>
        /// All ARM OSes.
        /// </summary>
        AllARM = 2228224,
        
        /// <summary>
        /// All ARM64 OSes.
        /// </summary>
        AllARM64 = 36682491108524032,
        
        /// <summary>
        /// All OSes.
        /// </summary>
        All = 68679894317400063,
        
        /// <summary>
        /// Windows OSes supported in the V2 Cabinet Catalog
        /// </summary>
        V2CatalogOSes = 68679894317367296,
        
        /// <summary>
        /// Windows OSes supported in the V1 Cabinet Catalog
        /// </summary>
        V1CatalogOSes = 32767,
    }
    
    /// <summary>
    /// Operating systems for submission info.  Can only contain leaf names under Link/Submission/DTMResults/ProductTested tree.
    /// </summary>
    internal static class SubmissionInfoOperatingSystems {
        
        /// <summary>
        /// String for Windows 2000 os.
        /// </summary>
        public const string Windows2000 = "Windows 2000";
        
        /// <summary>
        /// String for Windows XP x86 os.
        /// </summary>
        public const string WindowsXPx86 = "Windows XP";
        
        /// <summary>
        /// String for Windows XP x64 os.
        /// </summary>
        public const string WindowsXPx64 = "Windows XP x64";
        
        /// <summary>
        /// String for Windows 2003 x86 os.
        /// </summary>
        public const string WindowsServer2003x86 = "Windows Server 2003";
        
        /// <summary>
        /// String for Windows Home Server x86 os.
        /// </summary>
        public const string WindowsHomeServer = "Windows Home Server";
        
        /// <summary>
        /// String for Windows 2003 x64 os.
        /// </summary>
        public const string WindowsServer2003x64 = "Windows Server 2003 x64";
        
        /// <summary>
        /// String for Windows 2003 ia64 os.
        /// </summary>
        public const string WindowsServer2003ia64 = "Windows Server 2003 ia64";
        
        /// <summary>
        /// String for Windows Vista x86 os.
        /// </summary>
        public const string WindowsVistax86 = "Windows Vista Client";
        
        /// <summary>
        /// String for Windows Vista x64 os.
        /// </summary>
        public const string WindowsVistax64 = "Windows Vista Client x64";
        
        /// <summary>
        /// String for Windows 2008 x86 os.
        /// </summary>
        public const string WindowsServer2008x86 = "Windows Server 2008";
        
        /// <summary>
        /// String for Windows 2008 x64 os.
        /// </summary>
        public const string WindowsServer2008x64 = "Windows Server 2008 x64";
        
        /// <summary>
        /// String for Windows 2008 ia64 os.
        /// </summary>
        public const string WindowsServer2008ia64 = "Windows Server 2008 ia64";
        
        /// <summary>
        /// String for Windows 7 x86 os.
        /// </summary>
        public const string Windows7x86 = "Windows 7 Client";
        
        /// <summary>
        /// String for Windows 7 x64 os.
        /// </summary>
        public const string Windows7x64 = "Windows 7 Client x64";
        
        /// <summary>
        /// String for Windows 2008 R2 x64 os.
        /// </summary>
        public const string WindowsServer2008R2x64 = "Windows 7 Server x64";
        
        /// <summary>
        /// String for Windows 2008 R2 ia64 os.
        /// </summary>
        public const string WindowsServer2008R2ia64 = "Windows 7 Server ia64";
        
        /// <summary>
        /// String for Windows Server Solutions x64 os.
        /// </summary>
        public const string WindowsServerSolutionsx64 = "Windows Server Solutions x64";
    }
    
    /// <summary>
    /// Operating systems for WQReady.  Can only contain leaf names under Link/Submission/WQReady/ProductTested tree.
    /// </summary>
    internal static class WQReadyOperatingSystems {
        
        /// <summary>
        /// String for Windows 2000 os.
        /// </summary>
        public const string Windows2000 = "Windows 2000";
        
        /// <summary>
        /// String for Windows XP x86 os.
        /// </summary>
        public const string WindowsXPx86 = "Windows XP";
        
        /// <summary>
        /// String for Windows XP x64 os.
        /// </summary>
        public const string WindowsXPx64 = "Windows XP x64";
        
        /// <summary>
        /// String for Windows 2003 x86 os.
        /// </summary>
        public const string WindowsServer2003x86 = "Windows Server 2003";
        
        /// <summary>
        /// String for Windows Home Server x86 os.
        /// </summary>
        public const string WindowsHomeServer = "Windows Home Server";
        
        /// <summary>
        /// String for Windows 2003 x64 os.
        /// </summary>
        public const string WindowsServer2003x64 = "Windows Server 2003 x64";
        
        /// <summary>
        /// String for Windows 2003 ia64 os.
        /// </summary>
        public const string WindowsServer2003ia64 = "Windows Server 2003 ia64";
        
        /// <summary>
        /// String for Windows Vista x86 os.
        /// </summary>
        public const string WindowsVistax86 = "Windows Vista Client";
        
        /// <summary>
        /// String for Windows Vista x64 os.
        /// </summary>
        public const string WindowsVistax64 = "Windows Vista Client x64";
        
        /// <summary>
        /// String for Windows 2008 x86 os.
        /// </summary>
        public const string WindowsServer2008x86 = "Windows Server 2008";
        
        /// <summary>
        /// String for Windows 2008 x64 os.
        /// </summary>
        public const string WindowsServer2008x64 = "Windows Server 2008 x64";
        
        /// <summary>
        /// String for Windows 2008 ia64 os.
        /// </summary>
        public const string WindowsServer2008ia64 = "Windows Server 2008 ia64";
        
        /// <summary>
        /// String for Windows 7 x86 os.
        /// </summary>
        public const string Windows7x86 = "Windows 7 Client";
        
        /// <summary>
        /// String for Windows 7 x64 os.
        /// </summary>
        public const string Windows7x64 = "Windows 7 Client x64";
        
        /// <summary>
        /// String for Windows 2008 R2 x64 os.
        /// </summary>
        public const string WindowsServer2008R2x64 = "Windows Server 2008 Release 2 x64";
        
        /// <summary>
        /// String for Windows 2008 R2 ia64 os.
        /// </summary>
        public const string WindowsServer2008R2ia64 = "Windows Server 2008 Release 2 IA64";
        
        /// <summary>
        /// String for Windows Server Solutions x64 os.
        /// </summary>
        public const string WindowsServerSolutionsx64 = "Windows Server Solutions x64";
    }
}
