using System.Collections.Generic;
using System.IO;
using System.Threading;
using RemoteWorkspace;
using Xunit;

namespace RemoteWorkspace.Tests
{
    public class AgentWorkerTests
    {
        private static Dictionary<string, object> Field(Dictionary<string, object> values, string key)
        {
            return (Dictionary<string, object>)values[key];
        }

        [Fact]
        public void RunReportsTasksUntilTheDeviceIsRevoked()
        {
            using (var relay = new RelayStub())
            {
                AgentConfig config = relay.Register();
                string wrote = relay.Queue(config, "/bin/sh", "-c \"echo done > out.txt; echo wrote\"");
                string failed = relay.Queue(config, "/bin/sh", "-c \"echo broken >&2; exit 3\"");
                Dictionary<string, object> results;
                using (var stop = new CancellationTokenSource())
                {
                    var run = new Thread(delegate() { new AgentWorker(config).Run(stop.Token); });
                    run.Start();
                    results = relay.WaitForResults(config, 2);
                    stop.Cancel();
                    Assert.True(run.Join(10000));
                }
                Assert.Equal(0, Field(results, wrote)["exit_code"]);
                Assert.Equal("wrote\n", Field(results, wrote)["output"]);
                Assert.Equal(3, Field(results, failed)["exit_code"]);
                Assert.Equal("broken\n", Field(results, failed)["output"]);
                Assert.Equal("done\n", File.ReadAllText(Path.Combine(config.Workspace, "out.txt")));
                Assert.Equal(3, Json.Parse(File.ReadAllText(Path.Combine(config.StateDirectory, "tasks", failed + ".json")))["exit_code"]);

                relay.Call("admin/revoke", new Dictionary<string, object> { { "device_id", config.DeviceId } });
                RelayException refused;
                using (var timeout = new CancellationTokenSource(10000))
                    refused = Assert.Throws<RelayException>(delegate { new AgentWorker(config).Run(timeout.Token); });
                Assert.Equal(401, refused.Status);
            }
        }

        [Fact]
        public void RunRetriesAFailedPoll()
        {
            string logs = Platform.LogDirectory;
            Platform.LogDirectory = Support.NewFolder();
            try
            {
                string state = Support.NewFolder();
                var config = new AgentConfig { ServerUrl = "http://127.0.0.1:9/remote/", DeviceId = "0123456789abcdef0123456789abcdef", Token = "t", Workspace = state, StateDirectory = state };
                using (var stop = new CancellationTokenSource(3500)) new AgentWorker(config).Run(stop.Token);
                string log = File.ReadAllText(Path.Combine(Platform.LogDirectory, "agent.log"));
                Assert.Contains("Agent error (2): RelayException: api/agent/poll", log);
                Assert.Contains("Agent stopped.", log);
            }
            finally { Platform.LogDirectory = logs; }
        }
    }
}
