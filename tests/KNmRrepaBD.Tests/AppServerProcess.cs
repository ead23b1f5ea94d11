using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace KNmRrepaBD.Tests
{
    /// <summary>
    /// Runs the stand-in server from stubs/AppServer with mono on a free loopback port, with the
    /// account ana:secreto; the root's dotnet test builds it.
    /// </summary>
    public sealed class AppServerProcess : IDisposable
    {
        public string Port { get; }
        Process process;

        public AppServerProcess()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            Start();
        }

        void Start()
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            string exe = Path.Combine(root, "stubs/AppServer/bin/Debug/net48/AppServer.exe");
            process = Process.Start(new ProcessStartInfo("mono", $"{exe} {Port} ana:secreto") { RedirectStandardOutput = true });
            if (process.StandardOutput.ReadLine()?.Contains("listening") != true)
            {
                throw new InvalidOperationException("the stand-in server did not start");
            }
        }

        /// <summary>Kills the server and starts a new one, with an empty database, on the same port.</summary>
        public void Restart()
        {
            Dispose();
            Start();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
