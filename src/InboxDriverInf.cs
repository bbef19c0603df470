namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System.Collections.Generic;

    /// <summary>
    /// Collection of inf and cat files that make up OS Inbox drivers
    /// </summary>
    class InboxDriverInf
    {
        /// <summary>
        /// Static field initializers run before the static constructor, so Inf is filled when List
        /// is assigned. The name constants below are compile-time values, so their later position
        /// does not matter.
        /// </summary>
        private static readonly InboxDriverInf[] Inf = {
            new InboxDriverInf { InfFileName = NTPrintInfFileName, CatFileNames = new[] { NTPrintCatFileName } },
        };

        private const string NTPrintInfFileName = "ntprint.inf";
        private const string NTPrintCatFileName = "ntprint.cat";

        static InboxDriverInf()
        {
            List = Inf;
        }

        /// <summary>
        /// Private, so instances exist only in the table above.
        /// </summary>
        private InboxDriverInf()
        {
        }

        /// <summary>
        /// The complete list of InboxDrivers.
        /// </summary>
        public static InboxDriverInf[] List { get; private set; }

        /// <summary>
        /// The INF file name
        /// </summary>
        public string InfFileName { get; private set; }

        /// <summary>
        /// The catalog file names that belong to the INF.
        /// </summary>
        public string[] CatFileNames { get; private set; }
    }
}
