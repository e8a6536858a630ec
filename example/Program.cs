/*
 * A console client for one device: it parses its single argument as an IP address, opens a
 * ShellAPI on it and prints each login, GPS, digital input and COM B1 serial event it raises. Each
 * console line then becomes a login, logout or serial send, until "quit" or end of input ends the
 * loop and the using block disposes the shell.
 */
using System;
using System.Net;
using System.Text;

using log4net.Config;

using MelbeMex.Transport.PC.Shell.API;

/// <summary>
/// Reaches the device at the address in its argument, prints every event and takes commands.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: example DEVICE-IP-ADDRESS");
            return;
        }

        // log4net's BasicConfigurator attaches a console appender to the root logger before the
        // shell is created.
        BasicConfigurator.Configure();
        // IPAddress.Parse throws on a malformed address outside the try block, so a bad argument
        // ends the program with that exception.
        using (ShellAPI shell = new ShellAPI(IPAddress.Parse(args[0])))
        {
            shell.OnLoginStatusChanged += result => Console.WriteLine("login: {0} user={1} success={2} message={3}",
                result.Status, result.Username, result.IsStatusChangeSuccessful, result.FailedMessage);
            shell.GPSValueChanged += (sender, p) => Console.WriteLine("gps: {0:u} valid={1} latitude={2} longitude={3} speed={4} course={5}",
                p.Time, p.IsValid, p.Latitude, p.Longitude, p.Speed, p.Course);
            shell.InputStatusChanged += (sender, in1, in2, in3, in4) => Console.WriteLine("inputs: {0} {1} {2} {3}", in1, in2, in3, in4);
            shell.SerialDataComB1Received += (sender, data) => Console.WriteLine("COM B1: " + Encoding.ASCII.GetString(data));
            shell.SerialIOComB1Error += (sender, ex) => Console.WriteLine("COM B1 error: " + ex.Message);

            string line;
            // ReadLine gives null at end of input, which ends the loop just as "quit" does.
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                // With a count of 2, everything after the first space stays in words[1], so "send
                // a b" sends "a b"; an empty line gives words[0] == "" and prints the help.
                string[] words = line.Split(new[] { ' ' }, 2);
                try
                {
                    switch (words[0])
                    {
                        case "login":
                            // "login" alone or "login USER" leaves words[1] or credentials[1] out
                            // of range, and the catch below prints that message; two spaces
                            // between the words give an empty password.
                            string[] credentials = words[1].Split(' ');
                            shell.Login(credentials[0], credentials[1]);
                            break;
                        case "logout":
                            shell.Logout();
                            break;
                        case "send":
                            // "send" with no text passes an empty array, which the tests expect
                            // SerialComB1TxBytes to reject with ArgumentException.
                            shell.SerialComB1TxBytes(Encoding.ASCII.GetBytes(words.Length > 1 ? words[1] : ""));
                            break;
                        default:
                            Console.WriteLine("commands: login USER PASSWORD, logout, send TEXT, quit");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from a command is printed and the loop reads the next line.
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
