/*
 * Reads a JSON settings file, then tries a TCP connection to each host:port given on the command
 * line and reports each result to the console. Arguments are first turned into URIs; arguments
 * that cannot be parsed are reported and skipped. Each remaining URI's host and port are used to
 * open a TcpClient, which is closed straight away. A socket failure on one address is printed and
 * the loop moves on to the next.
 */
namespace Rentadex.Bellelor.InputOutput.ConnectivityTester
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text.RegularExpressions;
    using Microsoft.Extensions.Configuration;

    internal static class Program
    {
        private static void Main(string[] addresses)
        {
            // The settings file name comes from the executable path in the first command-line
            // argument: its file name without extension plus " Settings.json". AddJsonFile is not
            // marked optional, so a missing file makes Build throw.
            Settings settings = new ConfigurationBuilder()
                .AddJsonFile(Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs().First()) + " Settings.json")
                .Build()
                .Get<Settings>();

            if (addresses.Length == 0)
            {
                string appName = AppDomain.CurrentDomain.FriendlyName;
                Console.WriteLine($"Usage: \"{appName}\" [addresses]");
                Console.WriteLine($"Example: \"{appName}\" 192.168.0.0:8080 www.something.com:443 my.domain.net:80");
                return;
            }

            Console.WriteLine("Testing connectivity to the following addresses:");

            foreach (string address in addresses)
            {
                Console.WriteLine(address);
            }

            Regex schemadUrlOrIpAddressRegex = new($@"^(\w+{Uri.SchemeDelimiter.Replace("/", @"\/")}\w+|\d+)");

            // Select runs lazily, so parse errors are printed between connection attempts, in
            // argument order.
            foreach (Uri uri in addresses
                .Select(address =>
                {
                    try
                    {
                        return new InterprettedAddress(
                            new UriBuilder(
                                schemadUrlOrIpAddressRegex.IsMatch(address)
                                    ? address
                                    : Uri.UriSchemeHttp + Uri.SchemeDelimiter + address)
                                    .Uri,
                            true);
                    }
                    catch (UriFormatException uriFormatException)
                    {
                        Console.WriteLine();
                        Console.WriteLine($"Unable to recognize \"{address}\" as a valid URI.");
                        PrintException(uriFormatException);
                        return new InterprettedAddress(null, false);
                    }
                })
                .Where(interprettedAddress => interprettedAddress.WasParsedSuccessfully)
                .Select(interprettedAddress => interprettedAddress.Uri!)
            )
            {
                // A URI with no explicit port gets its scheme's default, for example 80 for http.
                // A scheme with no known default gives -1, which fails the range check and falls
                // back to DefaultPortNumber.
                int port = uri.Port;
                const int MIN_PORT = 0;
                const int MAX_PORT = 65535;
                int defaultPortNumber = settings.DefaultPortNumber;

                if (port < MIN_PORT || port > MAX_PORT)
                {
                    Console.WriteLine($"URI Port of {port} was not between the valid port range of {MIN_PORT} and {MAX_PORT}.  Defaulting to port {defaultPortNumber} instead.");
                    port = defaultPortNumber;
                }

                string domain = uri.Host;
                string address = $"{domain}:{port}";

                Console.WriteLine();
                Console.WriteLine($"Connecting to: {address}");

                try
                {
                    using TcpClient tcpClient = new(domain, port);
                    Console.WriteLine($"Connected to: {address}");
                    tcpClient.Close();
                    Console.WriteLine($"Disconnected from: {address}");
                    Console.WriteLine("Connectivity Successful!");
                }
                catch (SocketException socketException)
                {
                    Console.WriteLine($"Failed to connect to: {address}");
                    PrintException(socketException);
                    Console.WriteLine($"Connectivity Failed!");
                }
            }
        }

        internal static void PrintException(Exception exception)
        {
            // Only the message is printed, not the stack trace.
            Console.WriteLine(exception.Message);
        }

        readonly record struct Settings(int DefaultPortNumber);
        readonly record struct InterprettedAddress(Uri? Uri, bool WasParsedSuccessfully);
    }
}
