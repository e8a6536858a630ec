// Stand-in for the embedded transport runtime's login service and its login provider over the NEC link.
using System;
using System.Collections.Generic;
using System.Threading;

using MelbeMex.Sys;
using MelbeMex.Transport.CE.API;

namespace MelbeMex.Transport.CE.API
{
    public enum LoginStatus
    {
        LoggedIn,
        LoggedOut,
        ForcedLoggedOut
    }

    public class User
    {
        public User(string userName)
        {
            UserName = userName;
        }

        public string UserName { get; }
    }

    /// <summary>
    /// A login status change; a null failed message means success.
    /// </summary>
    public class LoginResult
    {
        public LoginResult(string failedMessage, User user, LoginStatus status)
        {
            FailedMessage = failedMessage;
            User = user;
            Status = status;
        }

        public string FailedMessage { get; }
        public User User { get; }
        public LoginStatus Status { get; }
    }
}

namespace MelbeMex.Transport.CE.Core.Security
{
    /// <summary>
    /// Logs users in and out through its providers, by name.
    /// </summary>
    public sealed class LoginService : IDisposable
    {
        private readonly Dictionary<string, MccLoginProvider> _providers = new Dictionary<string, MccLoginProvider>();

        public event Action<string, LoginResult> OnLoginStatusChanged;

        public void AddProvider(string providerName, MccLoginProvider provider)
        {
            _providers[providerName] = provider;
            provider.StatusChanged += result => OnLoginStatusChanged?.Invoke(providerName, result);
        }

        public bool IsLoginInProcess(string providerName)
        {
            return _providers[providerName].IsLoginInProcess;
        }

        public User[] UsersLoggedIn(string providerName)
        {
            return _providers[providerName].Users;
        }

        public void Login(string providerName, string userName, string password)
        {
            _providers[providerName].Login(userName, password);
        }

        public void LogoutAllUsersAllProviders()
        {
            foreach (MccLoginProvider provider in _providers.Values)
            {
                provider.LogoutAll();
            }
        }

        public void Dispose()
        {
            foreach (MccLoginProvider provider in _providers.Values)
            {
                provider.Dispose();
            }
        }
    }

    /// <summary>
    /// Logs in with the device over the NEC link; a login with no answer within the timeout fails.
    /// </summary>
    public sealed class MccLoginProvider : IDisposable
    {
        private readonly UdpLink _link;
        private readonly int _timeout;
        private readonly Timer _timer;
        private readonly List<User> _users = new List<User>();
        private string _pendingUserName;

        public event Action<LoginResult> StatusChanged;

        public MccLoginProvider(UdpLink link, int timeout)
        {
            _link = link;
            _timeout = timeout;
            _timer = new Timer(timedOut);
            _link.Received += received;
        }

        public bool IsLoginInProcess
        {
            get { return _pendingUserName != null; }
        }

        public User[] Users
        {
            get
            {
                lock (_users)
                {
                    return _users.ToArray();
                }
            }
        }

        public void Login(string userName, string password)
        {
            lock (_users)
            {
                _pendingUserName = userName;
                _timer.Change(_timeout, Timeout.Infinite);
            }
            _link.Send("LOGIN " + userName + " " + password);
        }

        public void LogoutAll()
        {
            foreach (User user in Users)
            {
                _link.Send("LOGOUT " + user.UserName);
                forget(user.UserName);
                raise(null, user.UserName, LoginStatus.LoggedOut);
            }
        }

        public void Dispose()
        {
            _link.Received -= received;
            _timer.Dispose();
        }

        private void received(string text)
        {
            // "LOGIN user OK", "LOGIN user FAIL message" or a forced "LOGOUT user message"
            string[] words = text.Split(new[] { ' ' }, 3);
            if (words.Length < 3)
            {
                return;
            }
            if (words[0] == "LOGIN" && endLogin(words[1]))
            {
                if (words[2] == "OK")
                {
                    lock (_users)
                    {
                        _users.Add(new User(words[1]));
                    }
                    raise(null, words[1], LoginStatus.LoggedIn);
                }
                else
                {
                    raise(words[2].Substring(4).Trim(), words[1], LoginStatus.LoggedOut);
                }
            }
            else if (words[0] == "LOGOUT" && forget(words[1]))
            {
                raise(words[2], words[1], LoginStatus.ForcedLoggedOut);
            }
        }

        private void timedOut(object state)
        {
            string userName = _pendingUserName;
            if (userName != null && endLogin(userName))
            {
                raise("Login failed - no answer from the device", userName, LoginStatus.LoggedOut);
            }
        }

        /// <summary>
        /// Ends the login of the user if it is the one in process; false when it is not.
        /// </summary>
        private bool endLogin(string userName)
        {
            lock (_users)
            {
                if (_pendingUserName != userName)
                {
                    return false;
                }
                _pendingUserName = null;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                return true;
            }
        }

        private bool forget(string userName)
        {
            lock (_users)
            {
                return _users.RemoveAll(user => user.UserName == userName) > 0;
            }
        }

        private void raise(string failedMessage, string userName, LoginStatus status)
        {
            StatusChanged?.Invoke(new LoginResult(failedMessage, new User(userName), status));
        }
    }
}
