namespace MelbeMex.Transport.PC.Shell.API
{
    /// <summary>
    /// Result of a login status change, handed to the host. A null failed message means success.
    /// Any other message means a failure or a forced change.
    /// </summary>
    public class LoginResult
    {
        public LoginStatus Status
        {
            get { return _status; }
        }

        /// <summary>
        /// Depends only on whether a failed message is present, never on Status.
        /// </summary>
        public bool IsStatusChangeSuccessful
        {
            get
            {
                if (_failedMessage == null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public string Username
        {
            get { return _username; }
        }

        /// <summary>
        /// Get the failed message from the login status changed
        /// </summary>
        public string FailedMessage
        {
            get { return _failedMessage; }
        }

        /// <summary>
        /// Constructor 1 - status change is successful and has not been forced
        /// </summary>
        public LoginResult(string user, LoginStatus status)
        {
            _failedMessage = null;
            _username = user;
            _status = status;
        }

        /// <summary>
        /// Constructor 2 - failed status change or status has been forced
        /// </summary>
        public LoginResult(string failedMessage, string user, LoginStatus status)
        {
            // Passing a null failedMessage gives the same result as the two-argument constructor.
            _failedMessage = failedMessage;
            _username = user;
            _status = status;
        }

        string _username;
        string _failedMessage;
        private LoginStatus _status;
    }
}
