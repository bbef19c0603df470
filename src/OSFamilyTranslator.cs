/*
 * Turns an OS code name into an OperatingSystems value in two steps: GetOSEnumByOSCode parses the
 * string case-insensitively into an OSCode, then looks that code up in a static table built once
 * when the type is first used. The table maps many codes onto one value, so the result cannot be
 * turned back into the code that produced it. Any code without a table entry makes the lookup
 * throw.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics.CodeAnalysis;
   using Microsoft.MarketplaceServices.Ingestion.HardwareDomainData;

   public static class OSFamilyTranslator
   {
      public static OperatingSystems GetOSEnumByOSCode(string osCodeEnum)
      {
         // Enum.Parse with ignoreCase true accepts "windows7x64" as well as "Windows7X64", and
         // also accepts numeric strings, which give an OSCode that may not be in the table. It
         // throws ArgumentNullException for null and ArgumentException for a name OSCode does not
         // define.
         var osCode = (OSCode)Enum.Parse(typeof(OSCode), osCodeEnum, true);
         // The dictionary indexer throws KeyNotFoundException for any OSCode with no entry below,
         // so a parsed but unlisted code fails here and not at the parse.
         return osCodeToOSEnum[osCode];
      }

      /// <summary>
      /// Keys are unique, but values repeat. WindowsXP goes to WindowsXPX86, WindowsServer2003 to
      /// WindowsServer2003X86, WindowsServerSolutions to WindowsServer2008R2X64, WindowsServer2012
      /// to WindowsServer2012X64, and the TH2 and Preview codes to the matching Windows_v100,
      /// Windows_v100_X64 or WindowsServer_v100_X64 value. Windows_v100_ARM64 goes to Windows_v100.
      /// A new OSCode needs an entry here, or GetOSEnumByOSCode throws for it.
      /// </summary>
      private static IDictionary<OSCode, OperatingSystems> osCodeToOSEnum = new Dictionary<OSCode, OperatingSystems>()
      { 
                {OSCode.Windows2000, OperatingSystems.Windows2000},
                {OSCode.WindowsXPX86, OperatingSystems.WindowsXPX86},
                {OSCode.WindowsXPX64, OperatingSystems.WindowsXPX64},
                {OSCode.WindowsXP, OperatingSystems.WindowsXPX86},
                {OSCode.WindowsServer2003X86, OperatingSystems.WindowsServer2003X86},
                {OSCode.WindowsServer2003X64, OperatingSystems.WindowsServer2003X64},
                {OSCode.WindowsServer2003IA64, OperatingSystems.WindowsServer2003IA64},
                {OSCode.WindowsServer2003, OperatingSystems.WindowsServer2003X86},
                {OSCode.WindowsVistaX86, OperatingSystems.WindowsVistaX86},
                {OSCode.WindowsVistaX64, OperatingSystems.WindowsVistaX64},
                {OSCode.WindowsServer2008X86, OperatingSystems.WindowsServer2008X86},
                {OSCode.WindowsServer2008X64, OperatingSystems.WindowsServer2008X64},
                {OSCode.WindowsServer2008IA64, OperatingSystems.WindowsServer2008IA64},
                {OSCode.Windows7X86, OperatingSystems.Windows7X86},
                {OSCode.Windows7X64, OperatingSystems.Windows7X64},
                {OSCode.WindowsServer2008R2X64, OperatingSystems.WindowsServer2008R2X64},
                {OSCode.WindowsServer2008R2IA64, OperatingSystems.WindowsServer2008R2IA64},
                {OSCode.WindowsServerSolutions, OperatingSystems.WindowsServer2008R2X64},
                {OSCode.Windows8X86, OperatingSystems.Windows8X86},
                {OSCode.Windows8X64, OperatingSystems.Windows8X64},
                {OSCode.Windows8ARM, OperatingSystems.Windows8ARM},
                {OSCode.WindowsServer2012, OperatingSystems.WindowsServer2012X64},
                {OSCode.Windows_v63, OperatingSystems.Windows_v63},
                {OSCode.Windows_v63_X64, OperatingSystems.Windows_v63_X64},
                {OSCode.Windows_v63_ARM, OperatingSystems.Windows_v63_ARM},
                {OSCode.Windows_v63_Server_X64, OperatingSystems.Windows_v63_Server_X64},
                {OSCode.Windows_v100, OperatingSystems.Windows_v100},
                {OSCode.Windows_v100_X64, OperatingSystems.Windows_v100_X64},
                {OSCode.WindowsServer_v100_ARM64, OperatingSystems.WindowsServer_v100_ARM64 },
                {OSCode.WindowsServer_v100_X64, OperatingSystems.WindowsServer_v100_X64 },
                {OSCode.Windows_v100_ARM64, OperatingSystems.Windows_v100 },
                {OSCode.Windows_v100_X64_TH2, OperatingSystems.Windows_v100_X64 },
                {OSCode.WindowsServer_v100_X64_TH2, OperatingSystems.WindowsServer_v100_X64 },
                {OSCode.Windows_v100_Preview, OperatingSystems.Windows_v100 },
                {OSCode.Windows_v100_X64_Preview, OperatingSystems.Windows_v100_X64 },
                {OSCode.WindowsServer_v100_X64_Preview, OperatingSystems.WindowsServer_v100_X64 },
                {OSCode.Windows_v100_RS1, OperatingSystems.Windows_v100_RS1},
                {OSCode.Windows_v100_X64_RS1, OperatingSystems.Windows_v100_X64_RS1 },
                {OSCode.WindowsServer_v100_X64_RS1, OperatingSystems.WindowsServer_v100_X64_RS1 },
                {OSCode.Windows_v100_RS2, OperatingSystems.Windows_v100_RS2 },
                {OSCode.Windows_v100_X64_RS2, OperatingSystems.Windows_v100_X64_RS2 },
                {OSCode.Windows_v100_RS3, OperatingSystems.Windows_v100_RS3 },
                {OSCode.Windows_v100_X64_RS3, OperatingSystems.Windows_v100_X64_RS3 },
                {OSCode.Windows_v100_ARM64_RS3, OperatingSystems.Windows_v100_ARM64_RS3 },
                {OSCode.WindowsServer_v100_X64_RS3, OperatingSystems.WindowsServer_v100_X64_RS3 },
                {OSCode.Windows_v100_RS4, OperatingSystems.Windows_v100_RS4 },
                {OSCode.Windows_v100_X64_RS4, OperatingSystems.Windows_v100_X64_RS4 },
                {OSCode.WindowsServer_v100_X64_RS4, OperatingSystems.WindowsServer_v100_X64_RS4 },
                {OSCode.Windows_v100_ARM64_RS4, OperatingSystems.Windows_v100_ARM64_RS4},
                {OSCode.WindowsServer_v100_ARM64_RS4, OperatingSystems.WindowsServer_v100_ARM64_RS4},
                {OSCode.Windows_v100_RS5, OperatingSystems.Windows_v100_RS5 },
                {OSCode.Windows_v100_X64_RS5, OperatingSystems.Windows_v100_X64_RS5 },
                {OSCode.WindowsServer_v100_X64_RS5, OperatingSystems.WindowsServer_v100_X64_RS5 },
                {OSCode.Windows_v100_ARM64_RS5, OperatingSystems.Windows_v100_ARM64_RS5},
                {OSCode.WindowsServer_v100_ARM64_RS5, OperatingSystems.WindowsServer_v100_ARM64_RS5},
                {OSCode.Windows_v100_19H1, OperatingSystems.Windows_v100_19H1 },
                {OSCode.Windows_v100_X64_19H1, OperatingSystems.Windows_v100_X64_19H1 },
                {OSCode.Windows_v100_ARM64_19H1, OperatingSystems.Windows_v100_ARM64_19H1},
                {OSCode.Windows_v100_X64_RS2_Teams, OperatingSystems.Windows_v100_X64_RS2_Teams },
                {OSCode.Windows_v100_VB, OperatingSystems.Windows_v100_VB },
                {OSCode.Windows_v100_X64_VB, OperatingSystems.Windows_v100_X64_VB },
                {OSCode.Windows_v100_ARM64_VB, OperatingSystems.Windows_v100_ARM64_VB},
      };
   }
}
