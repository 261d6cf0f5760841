/*
 * Exercises UpdateManager end to end against a Python stub server that is started for each test on
 * a free loopback port and serves MSI files from a fresh temp folder. Each test writes
 * update.config pointing at that server, adds releases named by version, and checks what
 * CheckUpdate and DownloadUpdate return. Dispose stops the server and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace WpfWebApp.Tests
{
    // One class: the tests share update.config beside the test assembly and the MSI in the temp folder.
    public class UpdateManagerTests : IDisposable
    {
        private static readonly Assembly App = typeof(UpdateManager).Assembly;
        /// <summary>
        /// The app assembly's GUID names the release subfolder, and the server is given only that
        /// subfolder's parent.
        /// </summary>
        private static readonly string Guid = ((GuidAttribute)App.GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;
        /// <summary>
        /// A release with exactly this version must not be reported as new, as the first assertion
        /// of the check test shows.
        /// </summary>
        private static readonly string AppVersion = App.GetName().Version.ToString();

        private readonly string _releases = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), Guid);
        private readonly Process _server;
        private readonly string _serverUrl;

        public UpdateManagerTests()
        {
            Directory.CreateDirectory(_releases);
            int port = FreePort();
            // Climbs four levels from the test output folder to reach the stub script.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "update_server.py");
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port {port} --releases \"{Path.GetDirectoryName(_releases)}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server prints its first line, so no request is sent before the
            // server says it is listening.
            Assert.StartsWith("listening", _server.StandardOutput.ReadLine());
            _serverUrl = $"http://127.0.0.1:{port}/update/webapp";
        }

        public void Dispose()
        {
            _server.Kill();
            // Waiting for exit keeps the folder from being deleted while the server is still
            // running.
            _server.WaitForExit();
            Directory.Delete(Path.GetDirectoryName(_releases), true);
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, which is released again before the caller
            // uses it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WriteConfig(string updateUrl, bool withLastUpdateCheck = true)
        {
            string lastUpdateCheck = withLastUpdateCheck ? @"<add key=""LastUpdateCheck"" value=""2023-10-15T14:30:00"" />" : "";
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.config"),
$@"<configuration>
  <appSettings>
    {lastUpdateCheck}
    <add key=""UpdateUrl"" value=""{updateUrl}"" />
  </appSettings>
</configuration>");
        }

        private void AddRelease(string version, byte[] msi) => File.WriteAllBytes(Path.Combine(_releases, version + ".msi"), msi);

        [Fact]
        public async Task CheckUpdate_ReturnsNewestNewerRelease_ElseEmpty()
        {
            WriteConfig(_serverUrl);
            AddRelease(AppVersion, new byte[] { 1 });
            Assert.Equal("", await new UpdateManager().CheckUpdate());

            AddRelease("1.0.1.0", new byte[] { 2 });
            AddRelease("1.1.0.0", new byte[] { 3 });
            Assert.Equal("1.1.0.0", await new UpdateManager().CheckUpdate());

            // No record of a last check (as when update.config could not be created or loaded): check anyway.
            WriteConfig(_serverUrl, withLastUpdateCheck: false);
            Assert.Equal("1.1.0.0", await new UpdateManager().CheckUpdate());
        }

        [Fact]
        public async Task DownloadUpdate_SavesMsi_AndDefersNextCheck()
        {
            WriteConfig(_serverUrl);
            var msi = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 42 };
            AddRelease("1.1.0.0", msi);

            Assert.True(await new UpdateManager().DownloadUpdate());
            Assert.Equal(msi, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "update_syvaren.msi")));
            Assert.Equal("", await new UpdateManager().CheckUpdate());
        }

        [Fact]
        public async Task ServerUnreachable_CheckEmpty_DownloadFalse()
        {
            // A freshly freed port has no listener, so every request fails, and both methods must
            // report that as empty or false rather than throw.
            WriteConfig($"http://127.0.0.1:{FreePort()}/update/webapp");
            var manager = new UpdateManager();

            Assert.Equal("", await manager.CheckUpdate());
            Assert.False(await manager.DownloadUpdate());
        }
    }
}
