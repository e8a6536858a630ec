// Stand-in for the embedded transport runtime: its device link, configuration, service list and process.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.GPS;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.Core.M16;
using MelbeMex.Transport.CE.Core.Security;

namespace MelbeMex.Sys
{
    /// <summary>
    /// A UDP link from a local to a remote endpoint ("a.b.c.d:port"). It says HELLO when opened so
    /// that the device learns where to answer, and raises each datagram as Latin-1 text, which
    /// keeps every byte.
    /// </summary>
    public sealed class UdpLink : IDisposable
    {
        public static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private readonly UdpClient _client;
        private readonly IPEndPoint _remote;

        public event Action<string> Received;

        public UdpLink(string local, string remote)
        {
            _client = new UdpClient(parse(local));
            _remote = parse(remote);
            new Thread(receive) { IsBackground = true }.Start();
            Send("HELLO");
        }

        public void Send(string text)
        {
            byte[] data = Latin1.GetBytes(text);
            _client.Send(data, data.Length, _remote);
        }

        public void Dispose()
        {
            _client.Close();
        }

        private static IPEndPoint parse(string endpoint)
        {
            string[] parts = endpoint.Split(':');
            return new IPEndPoint(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
        }

        private void receive()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    string text = Latin1.GetString(_client.Receive(ref from));
                    Received?.Invoke(text);
                }
            }
            catch (SocketException)
            {
                // closed
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}

namespace MelbeMex.Sys.Config
{
    public interface IConfigSection
    {
        /// <summary>
        /// The value at a path such as "Services/NEC/NECComs/RxIPEndpoint", null when absent.
        /// </summary>
        string GetValue(string path);
    }

    /// <summary>
    /// One platform's configuration: nested sections and values by key. It reads the stream and
    /// leaves it open; a path that it lacks is asked of the defaults.
    /// </summary>
    public sealed class ConfigurationSettings : IConfigSection
    {
        private readonly XmlNode _configuration;
        private readonly IConfigSection _defaults;

        public ConfigurationSettings(Stream stream, IConfigSection defaults, string platform)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            _configuration = doc.SelectSingleNode("/configurations/configuration[@platform='" + platform + "']");
            _defaults = defaults;
        }

        public string GetValue(string path)
        {
            string[] keys = path.Split('/');
            string xpath = "";
            for (int i = 0; i < keys.Length - 1; i++)
            {
                xpath += "section[@key='" + keys[i] + "']/";
            }
            XmlNode value = _configuration?.SelectSingleNode(xpath + "add[@key='" + keys[keys.Length - 1] + "']/@value");
            return value != null ? value.Value : _defaults?.GetValue(path);
        }
    }
}

namespace MelbeMex.Sys.Services
{
    public sealed class ServicesList
    {
        public static readonly ServicesList Instance = new ServicesList();

        internal readonly ConcurrentDictionary<string, object> Services = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// The service of that name, null when there is none.
        /// </summary>
        public object this[string name]
        {
            get
            {
                object service;
                Services.TryGetValue(name, out service);
                return service;
            }
        }
    }
}

namespace MelbeMex.Transport.CE.Core
{
    /// <summary>
    /// Opens the device links that the configuration names and registers the services on them.
    /// </summary>
    public sealed class WinCEProcess : IDisposable
    {
        private readonly UdpLink _nec;
        private readonly UdpLink _gps;
        private readonly UdpLink _m16;

        public WinCEProcess(IConfigSection target, IConfigSection shared)
        {
            _nec = new UdpLink(target.GetValue("Services/NEC/NECComs/RxIPEndpoint"), target.GetValue("Services/NEC/NECComs/TxIPEndpoint"));
            _gps = new UdpLink("0.0.0.0:0", target.GetValue("Services/GPS/Stream/TargetIP") + ":" + target.GetValue("Services/GPS/Stream/Port"));
            _m16 = new UdpLink("0.0.0.0:0", target.GetValue("Services/M16/TxIPEndpoint"));

            LoginService loginService = new LoginService();
            loginService.AddProvider("MccLoginProvider", new MccLoginProvider(_nec, int.Parse(shared.GetValue("Services/LoginService/LoginTimeout"))));
            ServicesList.Instance.Services["LoginService"] = loginService;
            ServicesList.Instance.Services["GPS"] = new GPSService(_gps);
            ServicesList.Instance.Services["M16"] = new M16Service(_m16);
            ServicesList.Instance.Services["COMPorts"] = new COMPortsService(_nec, target.GetValue("Services/COMPorts/Ports").Split(','));
        }

        public void Dispose()
        {
            _nec.Dispose();
            _gps.Dispose();
            _m16.Dispose();
            ServicesList.Instance.Services.Clear();
        }
    }
}

namespace MelbeMex.Transport.CE.Gui
{
    /// <summary>
    /// Marshals calls onto a control's thread; ShellAPI only creates it.
    /// </summary>
    public sealed class UISafeInvoker
    {
        public UISafeInvoker(Control control)
        {
        }
    }
}
