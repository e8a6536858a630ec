/*
 * Hosts a CE core inside a PC application and exposes its login, GPS, digital input and COM port
 * B1 traffic as .NET events. The constructor reads an embedded XML configuration and rewrites its
 * network endpoints for the given device address and this PC's IPv4 address. It then builds the
 * M7R and Shared sections from that XML, starts a WinCEProcess, and looks up services by name in
 * ServicesList.Instance to subscribe to them. Service callbacks are forwarded to the public
 * events, and login results are first converted to this assembly's LoginResult. Login, Logout and
 * SerialComB1TxBytes call into those same services, and Dispose detaches every subscription before
 * disposing what it holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

using log4net;

using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core;
using MelbeMex.Transport.CE.Core.M16;
using MelbeMex.Transport.CE.Core.Security;
using MelbeMex.Transport.CE.Gui;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.GPS;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.PC.Shell.API
{
    /// <summary>
    /// The main class for the PC Shell API. This will create and manage
    /// the CE Core instance in the PC application.
    /// </summary>
    public sealed class ShellAPI : IDisposable
    {
        #region private data

        /// <summary>
        /// Library logger
        /// </summary>
        static readonly ILog _log = LogManager.GetLogger(typeof(ShellAPI));

        /// <summary>
        /// Stays null if no LoginService is registered; Login and Logout need it to be present.
        /// </summary>
        private LoginService _loginService;
        private UISafeInvoker _uiSafeInvoker;
        private WinCEProcess _winCEProcess;
        /// <summary>
        /// Null when no M16 service is registered, in which case InputStatusChanged is never
        /// raised.
        /// </summary>
        private IM16Service _m16;
        /// <summary>
        /// Both sections are parsed from the same rewritten configuration stream: this one from the
        /// Shared configuration, the target one from M7R.
        /// </summary>
        private IConfigSection _configurationSection;
        private IConfigSection _targetConfigurationSection;
        private IGPSService _gpsService;

        /// <summary>
        /// Null if the COMPorts service or its COMB1 port is unavailable; SerialComB1TxBytes then
        /// throws InvalidOperationException.
        /// </summary>
        private ISerialIO _comB1;

        #endregion

        #region delegates

        /// <summary>
        /// Receives this assembly's LoginResult, built either from the CE core's result or by Login
        /// and Logout when they decide the outcome without calling the service.
        /// </summary>
        public delegate void LoginStatusChanged(LoginResult result);
        /// <summary>
        /// The four flags are passed on as reported by the M16 service, with this ShellAPI as
        /// sender.
        /// </summary>
        public delegate void InputStatusChangedHandler(object sender, bool input1, bool input2, bool input3, bool input4);
        public delegate void GPSValueChangedHandler(object sender, GPRMCPosition position);
        public delegate void SerialDataReceivedHandler(object sender, byte[] data);
        public delegate void SerialIOErrorHandler(object sender, Exception ex);

        #endregion

        #region events

        public event LoginStatusChanged OnLoginStatusChanged;
        public event InputStatusChangedHandler InputStatusChanged;
        public event GPSValueChangedHandler GPSValueChanged;
        public event SerialDataReceivedHandler SerialDataComB1Received;
        public event SerialIOErrorHandler SerialIOComB1Error;

        #endregion

        #region constructors

        /// <summary>
        /// Uses a fixed default target device address when none is given.
        /// </summary>
        public ShellAPI()
            : this(new IPAddress(new byte[] { 10, 1, 2, 1 }))
        {
        }

        /// <summary>
        /// Owned by this instance: handed to UISafeInvoker and disposed in Dispose(bool).
        /// </summary>
        private Control _ctrl = new Control();
        public ShellAPI(IPAddress ipAddress)
        {
            if (ipAddress == null)
            {
                throw new ArgumentNullException("ipAddress");
            }

            // GetManifestResourceStream returns null when the resource name does not match, and
            // loading then fails inside setIPAddresses.
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("MelbeMex.Transport.PC.Shell.API.TransportShell.config"))
            {
                // setIPAddresses returns a separate MemoryStream, so the resource stream and the
                // rewritten copy are each disposed by their own using block.
                using (System.IO.Stream configStream = setIPAddresses(ipAddress, stream))
                {
                    _targetConfigurationSection = new ConfigurationSettings(configStream, null, "M7R");
                    // The first ConfigurationSettings has read from the stream, so it is rewound
                    // to let the second one parse the same XML from the start, this time for the
                    // Shared section.
                    configStream.Position = 0;
                    _configurationSection = new ConfigurationSettings(configStream, null, "Shared");
                }
            }

            _uiSafeInvoker = new UISafeInvoker(_ctrl);

            // Gets both sections; it is created before the service lookups below and disposed in
            // Dispose(bool).
            _winCEProcess = new WinCEProcess(_targetConfigurationSection, _configurationSection);

            #region Initialising login service
            // Each service is fetched by name and cast with as, so a missing or differently typed
            // entry yields null, which is only logged and leaves that feature without events.
            _loginService = ServicesList.Instance["LoginService"] as LoginService;
			if (_loginService != null)
			{
                _loginService.OnLoginStatusChanged += loginService_OnLoginStatusChanged;
			}
			else
			{
                _log.Debug("Failed to subscribe to loginService_OnLoginStatusChanged - LoginService is null");
			}
            #endregion

            #region Initialising GPS service
			_gpsService = ServicesList.Instance["GPS"] as IGPSService;
			if (_gpsService != null)
			{
				_gpsService.Processed.GPRMCReceived += OnGPSValueChanged;
			}
			else
			{
				_log.Debug("Failed to subscribe to GPS service  - GPS service is null");
			}
            #endregion

            #region Initialising M16/MDT service
			_m16 = ServicesList.Instance["M16"] as IM16Service;
			if (_m16 != null)
			{
                _m16.OnInputStatusChanged += OnInputStatusChanged;
			}
			else
			{
				_log.Debug("Failed to subscribe to M16 service - M16 service is null");
			}
            #endregion

            #region Initialising COM Port B1 service
            // This service is only needed to obtain COMB1, so it is not kept in a field.
            ICOMPortsService comService = ServicesList.Instance["COMPorts"] as ICOMPortsService;
            if (comService != null)
			{
                _comB1 = comService.GetComPort("COMB1");
                if (_comB1 != null)
                {
                    _comB1.ErrorHandler += comB1_ErrorHandler;
                    _comB1.RxHandler += comB1_RxHandler;
                }
                else
                {
                    // Logged at Error level, while the missing-service cases are logged at Debug.
                    _log.Error("Failed to initialise COM Port B1 provider");
                }
            }
			else
			{
				_log.Debug("Failed to subscribe to COM Port service - COM Port service is null");
			}
            #endregion
         }
        #endregion

        #region utility functions
        /// <summary>
        /// Single point where login results reach subscribers; with no subscriber the result is
        /// dropped.
        /// </summary>
        private void FireOnLoginStatusChanged(LoginResult result)
        {
            if (OnLoginStatusChanged != null)
            {
                OnLoginStatusChanged(result);
            }
        }
        #endregion

        #region event handlers

        void loginService_OnLoginStatusChanged(string providerName, MelbeMex.Transport.CE.API.LoginResult result)
        {
            // The CE result is copied field by field; the status cast keeps the numeric value, so
            // it relies on both enums listing their members in the same order.
            FireOnLoginStatusChanged(new LoginResult(result.FailedMessage, result.User.UserName, (LoginStatus)result.Status));
        }

        void comB1_RxHandler(ISerialIO sender, byte[] data)
        {
            if (SerialDataComB1Received != null)
            {
                SerialDataComB1Received(sender, data);
            }
        }

        void comB1_ErrorHandler(ISerialIO sender, Exception ex)
        {
            // The error is logged even when nobody subscribes to SerialIOComB1Error.
            _log.Error("Error in COM port B1", ex);

            if (SerialIOComB1Error != null)
            {
                SerialIOComB1Error(sender, ex);
            }
        }

        private void OnGPSValueChanged(IGPSProcessed sender, GPRMCPosition position)
        {
            // The sender passed on is the GPS processing object, not this ShellAPI.
            if (GPSValueChanged != null)
            {
                GPSValueChanged(sender, position);
            }
        }

        private void OnInputStatusChanged(bool input1, bool input2, bool input3, bool input4)
        {
            if (InputStatusChanged != null)
            {
                // Unlike the GPS and serial events, the sender passed on here is this ShellAPI.
                InputStatusChanged(this, input1, input2, input3, input4);
            }
        }

        /// <summary>
        /// Only the disposing path does any work; unsubscribing first stops service callbacks from
        /// reaching this object while its resources are disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                unsubscribeEvents();
                if (_winCEProcess != null)
                {
                    _winCEProcess.Dispose();
                }

                if (_ctrl != null)
                {
                    _ctrl.Dispose();
                }

                // The login service taken from ServicesList is disposed here along with the
                // objects this instance created.
                if (_loginService != null)
                {
                    _loginService.Dispose();
                }

                if (_comB1 != null)
                {
                    _comB1.Dispose();
                }
            }
        }

        /// <summary>
        /// Mirrors the constructor's subscriptions; each one is guarded because any service may
        /// have been missing at construction.
        /// </summary>
        private void unsubscribeEvents()
        {
            if (_comB1 != null)
            {
                _comB1.ErrorHandler -= comB1_ErrorHandler;
                _comB1.RxHandler -= comB1_RxHandler;
            }

            if (_gpsService != null)
            {
                _gpsService.Processed.GPRMCReceived -= OnGPSValueChanged;
            }

            if (_loginService != null)
            {
                _loginService.OnLoginStatusChanged -= loginService_OnLoginStatusChanged;
            }

            if (_m16 != null)
            {
                _m16.OnInputStatusChanged -= OnInputStatusChanged;
            }
        }

        /// <summary>
        /// This method will set the IP addresses of the target device and of this PC in the
        /// configuration used by the embedded WinCE process, so that the configuration
        /// itself does not have to be updated for each device.
        /// </summary>
        /// <param name="ipAddress">IPAddress of the target device</param>
        /// <param name="stream">Tracking Device Configuration stream</param>
        /// <returns>Return the stream containing the configuration</returns>
        private Stream setIPAddresses(IPAddress ipAddress, Stream stream)
        {
            // The rewritten XML is saved here, and the resource stream is only read.
            Stream configStream = new System.IO.MemoryStream();

            //We will retrieve the current ip address of this PC computer and add it into the wince
            //configuration so that the transport can communicate back with the PC

            var localIP = Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(o => o.AddressFamily == AddressFamily.InterNetwork).First().ToString();
            // localIP is the first IPv4 address resolved for this host's name; First throws
            // InvalidOperationException if the host has none.
            _log.Debug("Configuring IP addresses - detected local IP: " + localIP + ", tracking device IP: " + ipAddress.ToString());
            

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities referenced by the
            // XML.
            doc.XmlResolver = null;
            doc.Load(stream);

            // All four paths lie under the M7R platform configuration; SelectSingleNode returns
            // null when a path does not match, and the value assignment after it then throws
            // NullReferenceException.
            System.Xml.XmlNode necRxEndpointNode = doc.SelectSingleNode("/configurations/configuration[@platform='M7R']" +
                    "/section[@key='Services']" +
                    "/section[@key='NEC']" +
                    "/section[@key='NECComs']" +
                    "/add[@key='RxIPEndpoint']");

            // The receive endpoint is on this PC: a local IP L becomes "L:11100".
            necRxEndpointNode.Attributes["value"].Value = localIP + ":11100";

            System.Xml.XmlNode necTxEndpointNode = doc.SelectSingleNode("/configurations/configuration[@platform='M7R']" +
                   "/section[@key='Services']" +
                   "/section[@key='NEC']" +
                   "/section[@key='NECComs']" +
                   "/add[@key='TxIPEndpoint']");

            // The send endpoint is on the device: a device address D becomes "D:11000".
            necTxEndpointNode.Attributes["value"].Value = ipAddress.ToString() + ":11000";

            System.Xml.XmlNode gpsTargetIPNode = doc.SelectSingleNode("/configurations/configuration[@platform='M7R']" +
                   "/section[@key='Services']" +
                   "/section[@key='GPS']" +
                   "/section[@key='Stream']" +
                   "/add[@key='TargetIP']");

            // Unlike the endpoints, this is the plain device address with no port.
            gpsTargetIPNode.Attributes["value"].Value = ipAddress.ToString();

            System.Xml.XmlNode m16TxEndpointNode = doc.SelectSingleNode("/configurations/configuration[@platform='M7R']" +
                   "/section[@key='Services']" +
                   "/section[@key='M16']" +
                   "/add[@key='TxIPEndpoint']");

            // Device address D becomes "D:11002".
            m16TxEndpointNode.Attributes["value"].Value = ipAddress.ToString() + ":11002";

            doc.Save(configStream);
            // Save leaves the position at the end, so the stream is rewound for the caller to read
            // it from the start.
            configStream.Position = 0;

            return configStream;
        }

        #endregion

        #region public functions



        /// <summary>
        /// Checks run in order (null data, empty array, missing port), and each failing case logs
        /// and throws before anything is sent.
        /// </summary>
        public void SerialComB1TxBytes(byte[] data)
        {
            if (data == null)
            {
                _log.Error("Data argument is null. No data to send.");
                throw new ArgumentNullException("data");
            }
            else if (data.Length <= 0)
            {
                string error = "Byte array is empty. No data to send.";
                _log.Error(error);
                throw new ArgumentException(error, "data");
            }
            else if (_comB1 == null)
            {
                // check that the com port has been initialised
                string error = "COM Port has not been initialised";
                _log.Error(error);
                throw new InvalidOperationException(error);
            }

            // send the data
            _comB1.TxBytes(data);
        }

        /// <summary>
        /// This function will login on the specified system.
        /// If any user is already logged in, no login is attempted and
        /// a failed login status change is raised instead.
        /// </summary>
        /// <param name="username">Username to login with</param>
        /// <param name="password">Password to login with</param>
        public void Login(string username, string password)
        {
            string error;
            if (username == null)
            {
                throw new ArgumentNullException("username");
            }

            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            // A login already in progress makes this call throw; it is not queued.
            if (_loginService.IsLoginInProcess("MccLoginProvider"))
            {
                error = "Login failed - A login is currently being processed";
                _log.Error(error);
                throw new InvalidOperationException(error);
            }

            // Only MccLoginProvider users are considered; the result is counted and also indexed
            // with [0] below.
            var loggedInUsers = _loginService.UsersLoggedIn("MccLoginProvider");
            if (loggedInUsers.Count() > 0)
            {
                if (loggedInUsers.Count() == 1)
                {
                    error = "Login failed - the user '" + loggedInUsers[0].UserName + "' is currently logged in.";
                }
                else
                {
                    error = "Login failed - multiple users are currently logged in.";
                }
                _log.Error(error);
                LoginResult result;
                // The status says whether the requested user is among those logged in. For
                // example, with only "a" logged in, Login("a") raises LoggedIn and Login("b")
                // raises LoggedOut, and both carry the message naming 'a'.
                if (loggedInUsers.FirstOrDefault(x => x.UserName == username) != null)
                {
                    result = new LoginResult(error, username, LoginStatus.LoggedIn);
                }
                else
                {
                    result = new LoginResult(error, username, LoginStatus.LoggedOut);
                }
                FireOnLoginStatusChanged(result);
            }
            else
            {
                // Only reached when nobody is logged in; no result is raised here, and any outcome
                // the service reports arrives through loginService_OnLoginStatusChanged.
                _loginService.Login("MccLoginProvider", username, password);
            }
        }

        /// <summary>
        /// This function will attempt to logout of the LoginService
        /// </summary>
        public void Logout()
        {
            string error;
            // Same guard as Login: a login in progress makes this call throw.
            if (_loginService.IsLoginInProcess("MccLoginProvider"))
            {
                error = "Logout failed - A login is currently being processed";
                _log.Error(error);
                throw new InvalidOperationException(error);
            }

            var loggedInUsers = _loginService.UsersLoggedIn("MccLoginProvider");
            if (loggedInUsers.Count() > 0)
            {
                // Logged-in users are checked on MccLoginProvider only, but the logout covers all
                // users of all providers.
                _loginService.LogoutAllUsersAllProviders();
            }
            else
            {
                _log.Info("Logout skipped - no users are logged in");
                // A null message makes IsStatusChangeSuccessful true, so subscribers see a
                // successful LoggedOut with a null username.
                FireOnLoginStatusChanged(new LoginResult(null, null, LoginStatus.LoggedOut));
            }
        }
         #endregion

        #region Dispose Pattern

        public void Dispose()
        {
            Dispose(true);
            // The class declares no finalizer, so Dispose(bool) is only ever called with true.
            GC.SuppressFinalize(this);
        }

        #endregion

    }
}
