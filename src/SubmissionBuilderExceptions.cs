/*
 * Defines the exception types the submission builder raises, each carrying an ErrorCode along with
 * its message. The base type can also hold an index and lists of signability errors and warnings.
 * Its internal constructors chain so that the code and message are set first and the extra values
 * after. The two sealed types are raised by WindowsFileProtection while it builds its lookup
 * table. One is thrown when the data file's hash differs from the expected value, the other wraps
 * any failure while hashing it, and both put the data file path into a fixed message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    /// <summary>
    /// The class SubmissionBuilderException is for a specific set of exceptions that are
    /// handled by the code in the Submission Builder.
    /// </summary>
    public class SubmissionBuilderException : Exception
    {
        private ErrorCode _code;
        /// <summary>
        /// Stays 0 unless an index-taking constructor is used, so a 0 from Index cannot tell "no
        /// index given" apart from index 0.
        /// </summary>
        private int _index;
        /// <summary>
        /// Both signability lists remain null unless the five-argument constructor supplies them,
        /// so readers of SignabilityErrors or SignabilityWarnings must handle null; the lists are
        /// stored by reference.
        /// </summary>
        private List<string> _signabilityWarnings;
        private List<string> _signabilityErrors;

        internal SubmissionBuilderException(ErrorCode code, string message)
            : base(message)
        {
            _code = code;
        }

        internal SubmissionBuilderException(ErrorCode code, string message, Exception innerException)
            : base(message, innerException)
        {
            _code = code;
        }

        /// <summary>
        /// Chains to the two-argument constructor so code and message are set before the index is
        /// stored.
        /// </summary>
        internal SubmissionBuilderException(ErrorCode code, string message, int index)
            : this(code, message)
        {
            _index = index;
        }

        internal SubmissionBuilderException(ErrorCode code, string message, int index, Exception innerException)
            : this(code, message, innerException)
        {
            _index = index;
        }

        /// <summary>
        /// Builds on the index constructor, so this form never carries an inner exception.
        /// </summary>
        internal SubmissionBuilderException(ErrorCode code, string message, int index, List<string> signabilityErrors, List<string> signabilityWarnings)
            : this(code, message, index)
        {
            _signabilityErrors = signabilityErrors;
            _signabilityWarnings = signabilityWarnings;
        }

        public ErrorCode Code { get { return _code; } }
        public int Index { get { return _index; } }
        public List<string> SignabilityErrors { get { return _signabilityErrors; } }
        public List<string> SignabilityWarnings { get { return _signabilityWarnings; } }
    }

    /// <summary>
    /// The exception that is thrown when the passed file checksum value is different from hardcoded checksum in source code.
    /// </summary>
    public sealed class WindowsFileProtectionDataFileIntegrityException : SubmissionBuilderException
    {
        /// <summary>
        /// The path comes from WindowsFileProtection.DataFilePath and is formatted under the
        /// invariant culture, so the text does not vary by locale.
        /// </summary>
        private const string ErrorMessageFormat = "The integrity check for the Windows file protection data file '{0}' has failed. This is most likely due to a modification of the file's contents. To fix the problem, obtain a valid copy of the file from Microsoft, restore the file to its original state, or reinstall the application.";

        public WindowsFileProtectionDataFileIntegrityException()
            :base(ErrorCode.WindowsFileProtectionDataFileIntegrityException,
                string.Format(CultureInfo.InvariantCulture, ErrorMessageFormat, WindowsFileProtection.DataFilePath))
        {

        }
    }

    /// <summary>
    /// The exception that is thrown when Windows file protection data file load failed.
    /// </summary>
    public sealed class WindowsFileProtectionDataFileLoadException : SubmissionBuilderException
    {
        private const string ErrorMessageFormat = "An error occurred loading the Windows file protection data file '{0}'. To fix the problem, obtain a valid copy of the file from Microsoft, restore the file to its original state, or reinstall the application.";

        /// <summary>
        /// Keeps the failure from the hashing step as InnerException so the original cause is not
        /// lost.
        /// </summary>
        public WindowsFileProtectionDataFileLoadException(Exception innerException)
            : base(ErrorCode.WindowsFileProtectionDataFileLoadException,
                string.Format(CultureInfo.InvariantCulture, ErrorMessageFormat, WindowsFileProtection.DataFilePath),
                innerException)
        {
        }
    }
}
