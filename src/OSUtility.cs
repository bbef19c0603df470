/*
 * Converts the OS names users type into OperatingSystems values, and tests OperatingSystems values
 * as bit sets. ConvertUserFriendlyNoThrow does all the name matching and reports a failure as
 * OperatingSystems.None. ConvertUserFriendly, ConvertUserFriendlyEx and ValidateDTMResultsOS build
 * on it and turn that None into an exception. Contains, ContainsAny and Is64BitArchitecture
 * combine values with bitwise AND, so a single OperatingSystems value can stand for several
 * systems at once.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
   using System;

   public static class OSUtility
   {
      /// <summary>
      /// Returns only the enum value. Null, empty and unmatched names all throw
      /// ArgumentOutOfRangeException, because the non-throwing matcher gives None for each of them.
      /// </summary>
      public static OperatingSystems ConvertUserFriendly(string os)
      {
         OperatingSystems osEnum;
         string osTranslated;

         // The translated name is not used here; ConvertUserFriendlyEx is the variant that passes
         // it back.
         ConvertUserFriendlyNoThrow(os, out osEnum, out osTranslated);

         // None is the failure marker. No matched name yields None, so this check catches only
         // input the matcher rejected.
         if (osEnum == OperatingSystems.None)
         {
             throw new ArgumentOutOfRangeException("os", os, "The supplied operating system was not handled by the Convert method.");
         }

         return osEnum;
      }

      /// <summary>
      /// Same check as ConvertUserFriendly, but it also hands back the canonical
      /// WQReadyOperatingSystems spelling for the name it matched.
      /// </summary>
      public static void ConvertUserFriendlyEx(string os, out OperatingSystems osEnum, out string osTranslated)
      {
          ConvertUserFriendlyNoThrow(os, out osEnum, out osTranslated);

          if (osEnum == OperatingSystems.None)
          {
              throw new ArgumentOutOfRangeException("os", os, "The supplied operating system was not handled by the Convert method.");
          }
      }

      /// <summary>
      /// Each branch compares the input, ignoring case, with two spellings: one from
      /// SubmissionInfoOperatingSystems and one from WQReadyOperatingSystems. The first match wins,
      /// and osTranslated is always the WQReady spelling. Two names share an enum value with
      /// another name but keep their own translated name. WindowsHomeServer gives
      /// WindowsServer2003X86, and WindowsServerSolutionsx64 gives WindowsServer2008R2X64. No
      /// branch matches names newer than Windows 7 and Server 2008 R2, so those fall through to
      /// None.
      /// </summary>
      public static void ConvertUserFriendlyNoThrow(string os, out OperatingSystems osEnum, out string osTranslated)
      {
         // Null and empty are handled before any comparison and give the same result as an unknown
         // name.
         if (string.IsNullOrEmpty(os))
         {
            osEnum = OperatingSystems.None;
            osTranslated = string.Empty;
         }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.Windows2000, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.Windows2000, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.Windows2000; osTranslated = WQReadyOperatingSystems.Windows2000; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsXPx86, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsXPx86, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsXPX86; osTranslated = WQReadyOperatingSystems.WindowsXPx86; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsXPx64, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsXPx64, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsXPX64; osTranslated = WQReadyOperatingSystems.WindowsXPx64; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsServer2003x86, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsServer2003x86, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsServer2003X86; osTranslated = WQReadyOperatingSystems.WindowsServer2003x86; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsHomeServer, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsHomeServer, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsServer2003X86; osTranslated = WQReadyOperatingSystems.WindowsHomeServer; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsServer2003x64, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsServer2003x64, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsServer2003X64; osTranslated = WQReadyOperatingSystems.WindowsServer2003x64; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsServer2003ia64, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsServer2003ia64, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsServer2003IA64; osTranslated = WQReadyOperatingSystems.WindowsServer2003ia64; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsVistax86, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsVistax86, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsVistaX86; osTranslated = WQReadyOperatingSystems.WindowsVistax86; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsVistax64, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsVistax64, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsVistaX64; osTranslated = WQReadyOperatingSystems.WindowsVistax64; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsServer2008x86, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsServer2008x86, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsServer2008X86; osTranslated = WQReadyOperatingSystems.WindowsServer2008x86; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsServer2008x64, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsServer2008x64, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsServer2008X64; osTranslated = WQReadyOperatingSystems.WindowsServer2008x64; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsServer2008ia64, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsServer2008ia64, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsServer2008IA64; osTranslated = WQReadyOperatingSystems.WindowsServer2008ia64; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.Windows7x86, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.Windows7x86, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.Windows7X86; osTranslated = WQReadyOperatingSystems.Windows7x86; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.Windows7x64, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.Windows7x64, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.Windows7X64; osTranslated = WQReadyOperatingSystems.Windows7x64; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsServer2008R2x64, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsServer2008R2x64, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsServer2008R2X64; osTranslated = WQReadyOperatingSystems.WindowsServer2008R2x64; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsServer2008R2ia64, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsServer2008R2ia64, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsServer2008R2IA64; osTranslated = WQReadyOperatingSystems.WindowsServer2008R2ia64; }
         else if (string.Equals(os, SubmissionInfoOperatingSystems.WindowsServerSolutionsx64, StringComparison.OrdinalIgnoreCase) || string.Equals(os, WQReadyOperatingSystems.WindowsServerSolutionsx64, StringComparison.OrdinalIgnoreCase)) { osEnum = OperatingSystems.WindowsServer2008R2X64; osTranslated = WQReadyOperatingSystems.WindowsServerSolutionsx64; }
         else
         {
            // Check for invalid/unhandled OSes
            osEnum = OperatingSystems.None;
            // Both out parameters are assigned on every path; a failed match pairs None with an
            // empty string.
            osTranslated = string.Empty;
         }
      }

      /// <summary>
      /// Used only for its exception: an unknown name throws ArgumentOutOfRangeException, and the
      /// converted value is discarded.
      /// </summary>
      public static void ValidateDTMResultsOS(string os)
      {
         ConvertUserFriendly(os);
      }

      /// <summary>
      /// True when every bit of operatingSystems2 is also set in operatingSystems1. For example,
      /// with 1 = Windows7X86|Windows7X64 and 2 = Windows7X64 it returns true, while 2 =
      /// Windows7X64|Windows8X64 gives false. If operatingSystems2 is None (zero), it is always
      /// true.
      /// </summary>
      public static bool Contains(OperatingSystems operatingSystems1, OperatingSystems operatingSystems2)
      {
         return ((operatingSystems1 & operatingSystems2) == operatingSystems2);
      }

      /// <summary>
      /// True when the two values share at least one bit. If either value is None, the AND is zero
      /// and the result is false.
      /// </summary>
      public static bool ContainsAny(OperatingSystems operatingSystems1, OperatingSystems operatingSystems2)
      {
         return ((operatingSystems1 & operatingSystems2) != 0);
      }

      /// <summary>
      /// Case-sensitive, unlike GetOSEnumByOSCode. Enum.Parse also accepts comma-separated names
      /// such as "Windows7X86, Windows7X64" and ORs them together. It throws for null or for any
      /// name OperatingSystems does not define.
      /// </summary>
      public static OperatingSystems Parse(string operatingSystem)
      {
         return (OperatingSystems)Enum.Parse(typeof(OperatingSystems), operatingSystem);
      }

      /// <summary>
      /// Returns true if the input shares any bit with the listed x64, IA64 and ARM64 values. For
      /// example, Windows7X86|Windows7X64 gives true through the Windows7X64 bit. Values not in the
      /// list, such as Windows8ARM, Windows_v63_ARM and plain Windows_v100, count as not 64-bit.
      /// </summary>
      internal static bool Is64BitArchitecture(OperatingSystems operatingSystems)
      {
         return OSUtility.ContainsAny(operatingSystems,
                                      OperatingSystems.WindowsXPX64 |
                                      OperatingSystems.WindowsServer2003IA64 |
                                      OperatingSystems.WindowsServer2003X64 |
                                      OperatingSystems.WindowsVistaX64 |
                                      OperatingSystems.WindowsServer2008IA64 |
                                      OperatingSystems.WindowsServer2008X64 |
                                      OperatingSystems.Windows7X64 |
                                      OperatingSystems.WindowsServer2008R2IA64 |
                                      OperatingSystems.WindowsServer2008R2X64 |
                                      OperatingSystems.Windows8X64 |
                                      OperatingSystems.WindowsServer2012X64 |
                                      OperatingSystems.Windows_v63_X64 |
                                      OperatingSystems.Windows_v63_Server_X64 |
                                      OperatingSystems.Windows_v100_X64 | 
                                      OperatingSystems.WindowsServer_v100_X64 |
                                      OperatingSystems.WindowsServer_v100_ARM64 |
                                      OperatingSystems.Windows_v100_X64_RS1 |
                                      OperatingSystems.WindowsServer_v100_X64_RS1 |
                                      OperatingSystems.Windows_v100_X64_RS2 |
                                      OperatingSystems.WindowsServer_v100_X64_RS2 |
                                      OperatingSystems.Windows_v100_X64_RS3 |
                                      OperatingSystems.Windows_v100_ARM64_RS3 |
                                      OperatingSystems.WindowsServer_v100_X64_RS3 |
                                      OperatingSystems.Windows_v100_X64_RS4 |
                                      OperatingSystems.Windows_v100_ARM64_RS4 |
                                      OperatingSystems.WindowsServer_v100_X64_RS4 |
                                      OperatingSystems.WindowsServer_v100_ARM64_RS4 |
                                      OperatingSystems.Windows_v100_X64_RS5 |
                                      OperatingSystems.Windows_v100_ARM64_RS5 |
                                      OperatingSystems.WindowsServer_v100_X64_RS5 |
                                      OperatingSystems.WindowsServer_v100_ARM64_RS5 |
                                      OperatingSystems.Windows_v100_X64_19H1 |
                                      OperatingSystems.Windows_v100_ARM64_19H1 |
                                      OperatingSystems.Windows_v100_X64_RS2_Teams |
                                      OperatingSystems.Windows_v100_X64_VB |
                                      OperatingSystems.Windows_v100_ARM64_VB);
      }
   }
}
