/*
 * Carries one progress snapshot: a range from Minimum to Maximum, the Current position and a
 * message, all fixed at construction and read-only afterward.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;

    /// <summary>
    /// A custom event argument that tracks the progress events raised by the submission.
    /// </summary>
    public class SubmissionEventArgs : EventArgs
    {
        #region Member variables

        private int _minimum;
        private int _maximum;
        private int _current;
        private string _message;

        #endregion

        #region Constructors

        /// <summary>
        /// Values are stored as given; nothing checks that cur lies between min and max.
        /// </summary>
        internal SubmissionEventArgs(int min, int max, int cur, string msg)
        {
            _minimum = min;
            _maximum = max;
            _current = cur;
            _message = msg;
        }

        #endregion

        #region Properties

        public int Minimum { get { return _minimum; } }
        public int Maximum { get { return _maximum; } }
        public int Current { get { return _current; } }
        public string Message { get { return _message; } }

        #endregion

    }
}
