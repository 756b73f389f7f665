using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using RemoteWorkspace;
using Xunit;

// The tests share the machine's state folder, the service stand-in and the agent's mutex.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteWorkspace.Tests
{
    internal static class Support
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        static Support()
        {
            // Installer finds the sc.exe stand-in on PATH, with its records in a folder of the tests.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("SC_STUB_DIR", NewFolder());
        }

        private static string FindRoot(string folder)
        {
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "rw-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void ClearState()
        {
            Directory.CreateDirectory(Platform.StateRoot);
            File.Delete(Path.Combine(Platform.StateRoot, "installation.json"));
            File.Delete(Path.Combine(Platform.StateRoot, "config.dat"));
        }

        // What Platform.SaveConfig stores, without the Windows ACL.
        public static byte[] Protect(AgentConfig config)
        {
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(config)), Encoding.UTF8.GetBytes("RemoteWorkspace.config.v1"), DataProtectionScope.LocalMachine);
        }
    }

    // Runs stubs/relay.py on a free loopback port.
    internal sealed class RelayStub : IDisposable
    {
        private readonly Process process;
        public readonly string Url;

        public RelayStub()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port + "/remote/";
            process = Process.Start(new ProcessStartInfo("python3", Path.Combine(Support.Root, "stubs", "relay.py") + " " + port) { UseShellExecute = false });
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { if (i == 100) throw; Thread.Sleep(100); }
            }
        }

        public Dictionary<string, object> Call(string path, Dictionary<string, object> body)
        {
            return AgentWorker.Relay(Url, path, null, body);
        }

        public AgentConfig Register()
        {
            string code = Json.String(Call("admin/pairing", new Dictionary<string, object>()), "code", null);
            var answer = Call("api/devices/register", new Dictionary<string, object> { { "pairing_code", code }, { "name", "test" }, { "machine_id", Platform.MachineId() } });
            string state = Support.NewFolder();
            return new AgentConfig {
                ServerUrl = Url, DeviceId = Json.String(answer, "device_id", null), Token = Json.String(answer, "token", null), MachineId = Platform.MachineId(),
                Workspace = Path.Combine(state, "workspace"), StateDirectory = Path.Combine(state, "state")
            };
        }

        public string Queue(AgentConfig config, string file, string arguments)
        {
            return Json.String(Call("admin/task", new Dictionary<string, object> { { "device_id", config.DeviceId }, { "file", file }, { "arguments", arguments } }), "id", null);
        }

        public Dictionary<string, object> WaitForResults(AgentConfig config, int count)
        {
            for (int i = 0; i < 300; i++)
            {
                var devices = (Dictionary<string, object>)Json.Parse(new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Url + "admin/state"))["devices"];
                var results = (Dictionary<string, object>)((Dictionary<string, object>)devices[config.DeviceId])["results"];
                if (results.Count >= count) return results;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no results from the agent");
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
