// Stand-in for the tracking device and the back office that checks its logins, on 127.0.0.1 ports 11000-11002.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    /// <summary>
    /// Listens on the NEC (11000), GPS (11001) and M16 (11002) ports, prints what it receives,
    /// answers logins, and sends to the address that last spoke on a port.
    /// </summary>
    public sealed class Device : IDisposable
    {
        private const int NecPort = 11000;
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private readonly ILookup<string, string> _passwords;
        private readonly UdpClient[] _clients = new UdpClient[3];
        private readonly IPEndPoint[] _peers = new IPEndPoint[3];
        private readonly BlockingCollection<string>[] _received = new BlockingCollection<string>[3];

        /// <param name="users">name=password</param>
        public Device(params string[] users)
        {
            _passwords = users.Select(user => user.Split(new[] { '=' }, 2)).ToLookup(pair => pair[0], pair => pair[1]);
            for (int i = 0; i < 3; i++)
            {
                int index = i;
                _received[i] = new BlockingCollection<string>();
                _clients[i] = new UdpClient(new IPEndPoint(IPAddress.Loopback, NecPort + i));
                new Thread(() => receive(index)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// The next text received on the port, waiting a few seconds; null when none came.
        /// </summary>
        public string Next(int port)
        {
            string text;
            _received[port - NecPort].TryTake(out text, 5000);
            return text;
        }

        public void Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "gps":
                    send(1, rest);
                    break;
                case "inputs":
                    send(2, "INPUTS " + rest);
                    break;
                case "comb1":
                case "comb1err":
                case "logout":
                    send(0, words[0].ToUpperInvariant() + " " + rest);
                    break;
                default:
                    throw new ArgumentException("Unknown command: " + words[0]);
            }
        }

        public void Dispose()
        {
            foreach (UdpClient client in _clients)
            {
                client.Close();
            }
        }

        private void send(int index, string text)
        {
            for (int wait = 0; _peers[index] == null && wait < 50; wait++)
            {
                Thread.Sleep(100);
            }
            if (_peers[index] == null)
            {
                throw new InvalidOperationException("No HELLO on port " + (NecPort + index));
            }
            byte[] data = Latin1.GetBytes(text);
            _clients[index].Send(data, data.Length, _peers[index]);
        }

        private void receive(int index)
        {
            try
            {
                while (true)
                {
                    string text = Latin1.GetString(_clients[index].Receive(ref _peers[index]));
                    Console.WriteLine((NecPort + index) + " < " + text);
                    string[] words = text.Split(new[] { ' ' }, 3);
                    if (words[0] == "LOGIN" && words.Length == 3)
                    {
                        bool known = _passwords[words[1]].Contains(words[2]);
                        send(0, "LOGIN " + words[1] + (known ? " OK" : " FAIL Wrong user name or password"));
                    }
                    _received[index].Add(text);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            using (Device device = new Device(args))
            {
                Console.WriteLine("Device on 127.0.0.1:11000-11002. Commands: gps SENTENCE, inputs abcd, comb1 TEXT, comb1err MESSAGE, logout USER MESSAGE");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    try
                    {
                        device.Command(line);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }
    }
}
