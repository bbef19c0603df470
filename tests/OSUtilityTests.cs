/*
 * Checks how operating system names and codes become OperatingSystems values: friendly names, the
 * throwing and non-throwing lookups, parsing flag lists, flag containment, and OS codes.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder.Tests
{
    using System;
    using Xunit;

    public class OSUtilityTests
    {
        [Fact]
        public void ConvertsOperatingSystemNames()
        {
            OperatingSystems os;
            string name;
            // Besides the enum value, the Ex variant returns a normalized display name.
            OSUtility.ConvertUserFriendlyEx("Windows 7 Server x64", out os, out name);
            Assert.Equal(OperatingSystems.WindowsServer2008R2X64, os);
            Assert.Equal("Windows Server 2008 Release 2 x64", name);
            // Matching ignores case.
            Assert.Equal(OperatingSystems.WindowsVistaX64, OSUtility.ConvertUserFriendly("WINDOWS VISTA CLIENT X64"));
            Assert.Throws<ArgumentOutOfRangeException>(() => OSUtility.ConvertUserFriendly("Windows 99"));
            // Where ConvertUserFriendly throws for an unknown name, the NoThrow variant reports
            // OperatingSystems.None.
            OSUtility.ConvertUserFriendlyNoThrow("Windows 99", out os, out name);
            Assert.Equal(OperatingSystems.None, os);
            // A comma-separated list of enum names parses into one value with both flags set.
            Assert.Equal(OperatingSystems.Windows7X64 | OperatingSystems.Windows8X64, OSUtility.Parse("Windows7X64, Windows8X64"));
            // Contains needs every flag of the second value in the first, while ContainsAny needs
            // only an overlap.
            Assert.True(OSUtility.Contains(OperatingSystems.AllWindows7, OperatingSystems.Windows7X86));
            Assert.False(OSUtility.Contains(OperatingSystems.Windows7X86, OperatingSystems.AllWindows7));
            Assert.True(OSUtility.ContainsAny(OperatingSystems.Windows7X86, OperatingSystems.AllWindows7));
            // Codes are matched without regard to case. An arm64 code maps to the
            // architecture-free Windows_v100, and a code with no architecture maps to the X86
            // value.
            Assert.Equal(OperatingSystems.Windows_v100, OSFamilyTranslator.GetOSEnumByOSCode("windows_v100_arm64"));
            Assert.Equal(OperatingSystems.WindowsServer2003X86, OSFamilyTranslator.GetOSEnumByOSCode("WindowsServer2003"));
            Assert.Throws<ArgumentException>(() => OSFamilyTranslator.GetOSEnumByOSCode("Windows99"));
        }
    }
}
