/*
 * Runs the connectivity tester as a separate dotnet process with a list of addresses and checks
 * that its standard output holds expected lines in order. The tests cover usage text with no
 * arguments, success against a live loopback listener, failure against a closed port, continuing
 * after an unparsable address, and port fallback for an unknown scheme.
 */
namespace Rentadex.Bellelor.InputOutput.ConnectivityTester.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using Xunit;

    public class ProgramTests
    {
        // Starts the program as its users do, so it finds its settings file from its own first
        // argument, and checks that its output holds the given lines in that order.
        private static void AssertRunPrints(string[] addresses, params string[] lines)
        {
            // The program's assembly must sit beside the test assembly in
            // AppContext.BaseDirectory, and each address is passed as its own argument.
            ProcessStartInfo startInfo = new("dotnet", [Path.Combine(AppContext.BaseDirectory, "ConnectivityTester.dll"), .. addresses])
            {
                RedirectStandardOutput = true,
            };
            using Process process = Process.Start(startInfo)!;
            // Reading all output before WaitForExit keeps a full redirected pipe from blocking the
            // child process forever.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            int position = 0;
            foreach (string line in lines)
            {
                // Each search starts where the previous line was found, so a line that appears
                // only before its predecessor yields -1 and fails.
                position = output.IndexOf(line, position, StringComparison.Ordinal);
                Assert.True(position >= 0, $"\"{line}\" missing or out of order in:\n{output}");
            }
        }

        private static int ClosedPort()
        {
            // Port 0 lets the OS pick a free port, and stopping the listener leaves nothing
            // accepting connections there.
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            listener.Stop();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            AssertRunPrints([], "Usage: \"ConnectivityTester\" [addresses]", "Example: \"ConnectivityTester\" ");
        }

        [Fact]
        public void ReportsEachAddressSuccessOrFailure()
        {
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            // The listener stays started through the run so the connection to this port succeeds.
            int openPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            int closedPort = ClosedPort();
            AssertRunPrints(
                [$"localhost:{openPort}", $"127.0.0.1:{closedPort}"],
                $"Connecting to: localhost:{openPort}",
                "Connectivity Successful!",
                $"Failed to connect to: 127.0.0.1:{closedPort}",
                "Connectivity Failed!");
            listener.Stop();
        }

        [Fact]
        public void InvalidUriIsReportedInOrderAndTheNextAddressIsStillTested()
        {
            int closedPort = ClosedPort();
            // Port 99999 is above the TCP maximum of 65535, so that address cannot be parsed, yet
            // the next address must still be tried.
            AssertRunPrints(
                [$"127.0.0.1:{closedPort}", "localhost:99999", $"localhost:{closedPort}"],
                $"Connecting to: 127.0.0.1:{closedPort}",
                "Unable to recognize \"localhost:99999\" as a valid URI.",
                $"Connecting to: localhost:{closedPort}");
        }

        [Fact]
        public void SchemeWithoutDefaultPortUsesTheSettingsFile()
        {
            AssertRunPrints(["foo://127.0.0.1"], "Defaulting to port 80 instead.", "Connecting to: 127.0.0.1:80");
        }
    }
}
