// Stand-in for the embedded transport runtime's GPS, digital input (M16) and serial port services.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using MelbeMex.Sys;

namespace MelbeMex.Sys.GPS
{
    public interface IGPSService
    {
        IGPSProcessed Processed { get; }
    }

    public interface IGPSProcessed
    {
        event Action<IGPSProcessed, GPRMCPosition> GPRMCReceived;
    }

    /// <summary>
    /// What one $GPRMC sentence holds: UTC time, latitude and longitude in degrees, negative to the
    /// south and west, speed in knots.
    /// </summary>
    public class GPRMCPosition
    {
        internal GPRMCPosition(string[] fields)
        {
            Time = DateTime.ParseExact(fields[9] + fields[1].Split('.')[0], "ddMMyyHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            IsValid = fields[2] == "A";
            Latitude = degrees(fields[3], fields[4] == "S");
            Longitude = degrees(fields[5], fields[6] == "W");
            Speed = double.Parse(fields[7], CultureInfo.InvariantCulture);
            Course = double.Parse(fields[8], CultureInfo.InvariantCulture);
        }

        public DateTime Time { get; }
        public bool IsValid { get; }
        public double Latitude { get; }
        public double Longitude { get; }
        public double Speed { get; }
        public double Course { get; }

        /// <summary>
        /// Degrees from (d)ddmm.mmmm.
        /// </summary>
        private static double degrees(string value, bool negative)
        {
            double number = double.Parse(value, CultureInfo.InvariantCulture);
            double whole = Math.Floor(number / 100);
            double result = whole + (number - whole * 100) / 60;
            return negative ? -result : result;
        }
    }

    /// <summary>
    /// Turns each $GPRMC sentence on the GPS link into a position; other sentences are ignored.
    /// </summary>
    public sealed class GPSService : IGPSService, IGPSProcessed
    {
        public GPSService(UdpLink link)
        {
            link.Received += received;
        }

        public event Action<IGPSProcessed, GPRMCPosition> GPRMCReceived;

        public IGPSProcessed Processed
        {
            get { return this; }
        }

        private void received(string sentence)
        {
            string[] fields = sentence.Split(',');
            if (fields[0] == "$GPRMC")
            {
                GPRMCReceived?.Invoke(this, new GPRMCPosition(fields));
            }
        }
    }
}

namespace MelbeMex.Transport.CE.Core.M16
{
    public interface IM16Service
    {
        event Action<bool, bool, bool, bool> OnInputStatusChanged;
    }

    /// <summary>
    /// Raises the four digital inputs of each "INPUTS abcd" report on the M16 link, input 1 first.
    /// </summary>
    public sealed class M16Service : IM16Service
    {
        public M16Service(UdpLink link)
        {
            link.Received += received;
        }

        public event Action<bool, bool, bool, bool> OnInputStatusChanged;

        private void received(string text)
        {
            if (text.StartsWith("INPUTS ") && text.Length == 11)
            {
                OnInputStatusChanged?.Invoke(text[7] == '1', text[8] == '1', text[9] == '1', text[10] == '1');
            }
        }
    }
}

namespace MelbeMex.Sys.IO.Serial
{
    public interface ISerialIO : IDisposable
    {
        event Action<ISerialIO, byte[]> RxHandler;
        event Action<ISerialIO, Exception> ErrorHandler;
        void TxBytes(byte[] data);
    }

    public interface ICOMPortsService
    {
        /// <summary>
        /// The port of that name, null when it is not configured.
        /// </summary>
        ISerialIO GetComPort(string name);
    }

    public sealed class COMPortsService : ICOMPortsService
    {
        private readonly UdpLink _link;
        private readonly string[] _portNames;

        public COMPortsService(UdpLink link, string[] portNames)
        {
            _link = link;
            _portNames = portNames;
        }

        public ISerialIO GetComPort(string name)
        {
            return _portNames.Contains(name) ? new TunnelledPort(_link, name) : null;
        }
    }

    /// <summary>
    /// A serial port of the device, tunnelled on the NEC link: "NAME " and bytes carry its data,
    /// "NAMEERR message" its errors.
    /// </summary>
    public sealed class TunnelledPort : ISerialIO
    {
        private readonly UdpLink _link;
        private readonly string _name;

        public TunnelledPort(UdpLink link, string name)
        {
            _link = link;
            _name = name;
            _link.Received += received;
        }

        public event Action<ISerialIO, byte[]> RxHandler;
        public event Action<ISerialIO, Exception> ErrorHandler;

        public void TxBytes(byte[] data)
        {
            _link.Send(_name + " " + UdpLink.Latin1.GetString(data));
        }

        public void Dispose()
        {
            _link.Received -= received;
        }

        private void received(string text)
        {
            if (text.StartsWith(_name + " "))
            {
                RxHandler?.Invoke(this, UdpLink.Latin1.GetBytes(text.Substring(_name.Length + 1)));
            }
            else if (text.StartsWith(_name + "ERR "))
            {
                ErrorHandler?.Invoke(this, new IOException(text.Substring(_name.Length + 4)));
            }
        }
    }
}
