namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;

    /// <summary>
    /// A custom event argument that specifies the error code of a error event as well as 
    /// allows the event handler to specify if the current submission should be cancelled.
    /// </summary>
    public class SubmissionErrorEventArgs : EventArgs
    {
        #region Member variables

        private ErrorCode _code;
        /// <summary>
        /// Starts false. A handler sets it to true to request cancellation, and the raiser reads it
        /// after handlers return. With several handlers, the last write wins.
        /// </summary>
        private bool _cancel;

        #endregion

        #region Constructors

        internal SubmissionErrorEventArgs(ErrorCode code)
        {
            _code = code;
        }

        #endregion

        #region Properties

        public ErrorCode Code { get { return _code; } }
        public bool Cancel { get { return _cancel; } set { _cancel = value; } }

        #endregion

    }
}
