using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Zalvizo.DswsApi.Tests
{
    /// <summary>
    /// Starts the stand-in service (stubs/DswsService) on a free loopback port for the tests of the
    /// "Service" collection, trusts its certificate and points DSClient at it.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string UserName = "tester";
        public const string Password = "s3cret";
        public const int ItemLimit = 10;

        private readonly Process _service;

        public ServiceFixture()
        {
            // Port 0 lets the system choose a free port; the listener is stopped before the
            // service starts so the service can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // bin/<Configuration>/net48 of this project names the configuration the stand-in was built in.
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var root = output;
            // Walks up from the test output directory to the folder that holds the solution file.
            while (!File.Exists(Path.Combine(root.FullName, "Zalvizo.DswsApi.slnx")))
            {
                root = root.Parent;
            }
            // For example bin/Debug/net48 gives
            // stubs/DswsService/bin/Debug/net10.0/DswsService.dll.
            var service = Path.Combine(root.FullName, "stubs", "DswsService", "bin", output.Parent.Name, "net10.0", "DswsService.dll");

            _service = Process.Start(new ProcessStartInfo("dotnet",
                string.Format("\"{0}\" --port {1} --user {2} --password {3} --item-limit {4}", service, port, UserName, Password, ItemLimit))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // ReadLine blocks until the service writes its first line, so the constructor returns
            // only after the service has started; null means the output ended first.
            string line = _service.StandardOutput.ReadLine();
            if (line == null || !line.Contains(" certificate "))
            {
                throw new InvalidOperationException("The stand-in service did not start: " + line);
            }
            // The thumbprint is the last space-separated word of that line.
            Thumbprint = line.Substring(line.LastIndexOf(' ') + 1);
            ServiceUri = new Uri(string.Format("https://localhost:{0}/dswsclient/V1/DSService.svc", port));
            Trust(Thumbprint);
            DSClient.Options.Advanced.ServiceUri = ServiceUri;
        }

        public string Thumbprint { get; private set; }

        public Uri ServiceUri { get; private set; }

        public static void Trust(string thumbprint)
        {
            // Replaces the process-wide validation callback: only a certificate whose hash string
            // equals the thumbprint is accepted, and a missing certificate is rejected.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate != null && certificate.GetCertHashString() == thumbprint;
        }

        /// <summary>
        /// Puts DSClient back to a known state for a test over the given transport, with no token.
        /// </summary>
        public void Use(DSEndPointTypes endPointType)
        {
            DSClient.Options.EndPointType = endPointType;
            DSClient.Options.Advanced.ServiceUri = ServiceUri;
            DSClient.Options.UserName = UserName;
            DSClient.Options.Password = Password;
            DSClient.Options.SetCurrentToken(null, DateTime.MinValue);
            DSClient.Options.Advanced.DonotAutoLogon = false;
            DSClient.Options.Advanced.ProfileLevel = 0;
            DSClient.Options.Advanced.MaxRequestsInDataBundle = 2000;
        }

        public void Dispose()
        {
            // WaitForExit makes sure the process is gone before its handle is disposed.
            _service.Kill();
            _service.WaitForExit();
            _service.Dispose();
        }
    }

    /// <summary>
    /// Through ICollectionFixture, xUnit builds one ServiceFixture for all tests in the "Service"
    /// collection and disposes it after the last one.
    /// </summary>
    [CollectionDefinition("Service")]
    public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
