using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;

using DeviceStandIn;
using MelbeMex.Sys.GPS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelbeMex.Transport.PC.Shell.API.Tests
{
    /// <summary>
    /// ShellAPI for 127.0.0.1 against the device stand-in, which listens on fixed ports.
    /// </summary>
    public class ShellAPITests
    {
        /// <summary>
        /// Waits up to ten seconds for an event and fails the test with "nothing arrived" rather
        /// than returning a default item.
        /// </summary>
        private static T Next<T>(BlockingCollection<T> arrived)
        {
            T item;
            Assert.True(arrived.TryTake(out item, 10000), "nothing arrived");
            return item;
        }

        [Fact]
        public void StartsTheRuntimeAgainstTheDeviceAddress()
        {
            using (var device = new Device())
            using (new ShellAPI(IPAddress.Loopback))
            {
                Assert.Equal("HELLO", device.Next(11000));
                Assert.Equal("HELLO", device.Next(11001));
                Assert.Equal("HELLO", device.Next(11002));
            }
            // The ports were released.
            new ShellAPI(IPAddress.Loopback).Dispose();
        }

        [Fact]
        public void RejectsMissingArguments()
        {
            // xUnit's Assert.Throws requires the exact type, so the ArgumentException expected for
            // an empty array must not be an ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new ShellAPI(null));
            using (var shell = new ShellAPI(IPAddress.Loopback))
            {
                Assert.Throws<ArgumentNullException>(() => shell.Login(null, "secret"));
                Assert.Throws<ArgumentNullException>(() => shell.Login("driver1", null));
                Assert.Throws<ArgumentNullException>(() => shell.SerialComB1TxBytes(null));
                Assert.Throws<ArgumentException>(() => shell.SerialComB1TxBytes(new byte[0]));
            }
        }

        [Fact]
        public void LogsInRefusesLogsOutAndIsForcedOut()
        {
            using (var device = new Device("driver1=secret", "driver2=pw"))
            using (var shell = new ShellAPI(IPAddress.Loopback))
            {
                var results = new BlockingCollection<LoginResult>();
                shell.OnLoginStatusChanged += results.Add;

                shell.Login("driver1", "wrong");
                LoginResult result = Next(results);
                Assert.Equal(LoginStatus.LoggedOut, result.Status);
                Assert.NotNull(result.FailedMessage);

                shell.Login("driver1", "secret");
                result = Next(results);
                Assert.Equal(LoginStatus.LoggedIn, result.Status);
                Assert.Equal("driver1", result.Username);
                Assert.True(result.IsStatusChangeSuccessful);

                shell.Login("driver2", "pw");
                result = Next(results);
                Assert.Equal(LoginStatus.LoggedOut, result.Status);
                Assert.Contains("driver1", result.FailedMessage);
                shell.Login("driver1", "secret");
                result = Next(results);
                Assert.Equal(LoginStatus.LoggedIn, result.Status);
                // A second login of driver1 still reports LoggedIn, but with a failed message, so
                // it is not successful.
                Assert.False(result.IsStatusChangeSuccessful);

                shell.Logout();
                result = Next(results);
                Assert.Equal(LoginStatus.LoggedOut, result.Status);
                Assert.Equal("driver1", result.Username);
                Assert.True(result.IsStatusChangeSuccessful);
                // A logout with nobody logged in still raises a result, with a null Username.
                shell.Logout();
                Assert.Null(Next(results).Username);

                shell.Login("driver1", "secret");
                // The result of this login is read only to empty the queue before the forced
                // logout.
                Next(results);
                device.Command("logout driver1 Shift ended");
                result = Next(results);
                Assert.Equal(LoginStatus.ForcedLoggedOut, result.Status);
                Assert.Equal("Shift ended", result.FailedMessage);
            }
        }

        [Fact]
        public void LoginInProcessRefusesLoginAndLogoutUntilItTimesOut()
        {
            // No device listens, so nothing answers. The login stays in process and blocks a
            // second login and a logout until the configured timeout raises a failed LoggedOut
            // result within Next's ten seconds.
            using (var shell = new ShellAPI(IPAddress.Loopback))
            {
                var results = new BlockingCollection<LoginResult>();
                shell.OnLoginStatusChanged += results.Add;

                shell.Login("driver1", "secret");
                Assert.Throws<InvalidOperationException>(() => shell.Login("driver1", "secret"));
                Assert.Throws<InvalidOperationException>(() => shell.Logout());
                LoginResult result = Next(results);
                Assert.Equal(LoginStatus.LoggedOut, result.Status);
                Assert.False(result.IsStatusChangeSuccessful);
            }
        }

        [Fact]
        public void SuccessDependsOnTheFailedMessageAlone()
        {
            // ShellAPI's own LoginResult takes a user name string. Success follows from the failed
            // message whatever the status: a forced logout with none succeeds, and a LoggedIn with
            // one does not.
            Assert.True(new LoginResult(null, "driver1", LoginStatus.ForcedLoggedOut).IsStatusChangeSuccessful);
            Assert.False(new LoginResult("refused", "driver1", LoginStatus.LoggedIn).IsStatusChangeSuccessful);
        }

        [Fact]
        public void RelaysGPSPositionsAndInputs()
        {
            using (var device = new Device())
            using (var shell = new ShellAPI(IPAddress.Loopback))
            {
                var arrived = new BlockingCollection<object[]>();
                shell.GPSValueChanged += (sender, position) => arrived.Add(new object[] { sender, position });
                shell.InputStatusChanged += (sender, in1, in2, in3, in4) => arrived.Add(new object[] { sender, in1, in2, in3, in4 });

                // The $GPGGA sentence raises no event, so the first item taken is the $GPRMC
                // position.
                device.Command("gps $GPGGA,081836,3751.65,S,14507.36,W,1,05,1.5,280.2,M,-34.0,M,,*75");
                device.Command("gps $GPRMC,081836,A,3751.65,S,14507.36,W,022.4,084.4,130998,011.3,E*62");
                object[] gps = Next(arrived);
                var p = (GPRMCPosition)gps[1];
                // The GPS sender is only checked not to be the shell, while input events below
                // carry the shell itself.
                Assert.NotSame(shell, gps[0]);
                // Date 130998 and time 081836 parse as ddMMyy and HHmmss into 1998-09-13 08:18:36
                // UTC.
                Assert.Equal(new DateTime(1998, 9, 13, 8, 18, 36, DateTimeKind.Utc), p.Time);
                Assert.True(p.IsValid);
                // 3751.65 gives 37 + 51.65/60 = 37.860833, negated for S; 14507.36 gives 145 +
                // 7.36/60 = 145.122667, negated for W; both are compared to six decimals.
                Assert.Equal(-37.860833, p.Latitude, 6);
                Assert.Equal(-145.122667, p.Longitude, 6);
                Assert.Equal(22.4, p.Speed);
                Assert.Equal(84.4, p.Course);

                // This arrives as "INPUTS 1000" on the M16 port, whose digits are inputs 1 to 4 in
                // order.
                device.Command("inputs 1000");
                Assert.Equal(new object[] { shell, true, false, false, false }, Next(arrived));
            }
        }

        [Fact]
        public void RelaysComB1BothWaysAndItsErrors()
        {
            using (var device = new Device())
            using (var shell = new ShellAPI(IPAddress.Loopback))
            {
                var arrived = new BlockingCollection<string>();
                shell.SerialDataComB1Received += (sender, data) => arrived.Add(Encoding.ASCII.GetString(data));
                shell.SerialIOComB1Error += (sender, ex) => arrived.Add(ex.GetType().Name + ": " + ex.Message);

                shell.SerialComB1TxBytes(Encoding.ASCII.GetBytes("hello"));
                // This test has not read the NEC queue before, so the link's HELLO comes ahead of
                // the data.
                Assert.Equal("HELLO", device.Next(11000));
                // Port data goes out as the port name, a space and the bytes as Latin-1 text.
                Assert.Equal("COMB1 hello", device.Next(11000));
                // "COMB1 ping" loses its "COMB1 " prefix, leaving the bytes of "ping".
                device.Command("comb1 ping");
                Assert.Equal("ping", Next(arrived));
                // "COMB1ERR framing error" raises an IOException whose message is the text after
                // the prefix.
                device.Command("comb1err framing error");
                Assert.Equal("IOException: framing error", Next(arrived));
            }
        }
    }
}
