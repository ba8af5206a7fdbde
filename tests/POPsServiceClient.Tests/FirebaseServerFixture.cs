/*
 * Runs the npm server found by walking up from the test output folder until a
 * stubs/firebase-server folder appears, and installs its packages first when node_modules is
 * missing. The constructor returns once a TCP connection to port 5000 succeeds. It tries every 100
 * ms for up to 300 attempts, about 30 seconds, and returns without error even if none succeed.
 * Dispose kills the server's whole process tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace POPsServiceClient.Tests
{
    // Starts the server stand-in, stubs/firebase-server, on 127.0.0.1:5000 (npm ci first when it is not installed).
    public class FirebaseServerFixture : IDisposable
    {
        public const string Url = "http://127.0.0.1:5000/";
        private readonly Process server;

        public FirebaseServerFixture()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "firebase-server")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            dir = Path.Combine(dir, "stubs", "firebase-server");

            if (!Directory.Exists(Path.Combine(dir, "node_modules")))
                Process.Start(new ProcessStartInfo("npm", "ci") { WorkingDirectory = dir }).WaitForExit();
            server = Process.Start(new ProcessStartInfo("npm", "start") { WorkingDirectory = dir });

            for (int i = 0; i < 300; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 5000).Dispose();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the process tree, so the process that npm start launches stops too.
            server.Kill(true);
        }
    }
}
