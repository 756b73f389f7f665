using System;
using System.Collections.Generic;
using System.IO;
using RemoteWorkspace;
using Xunit;

namespace RemoteWorkspace.Tests
{
    public class InstallerTests
    {
        private static Dictionary<string, object> Request(bool update)
        {
            return new Dictionary<string, object> { { "expected_update", update }, { "owner_sid", "S-1-5-21-1-2-3-1000" } };
        }

        [Fact]
        public void InstallStopsWithoutChangingTheIdentity()
        {
            Support.ClearState();
            var changed = Assert.Throws<InvalidOperationException>(delegate { Installer.Install(Request(true)); });
            Assert.Contains("本机安装状态已变化", changed.Message);

            File.WriteAllText(Path.Combine(Platform.StateRoot, "installation.json"), "{\"version\":\"0.4.2\"}");
            var missing = Assert.Throws<InvalidOperationException>(delegate { Installer.Install(Request(true)); });
            Assert.Contains("未找到本机原有的设备配置", missing.Message);

            Support.ClearState();
            using (var relay = new RelayStub())
            {
                var request = Request(false);
                request["server_url"] = relay.Url.TrimEnd('/');
                request["pairing_code"] = "00000000";
                var refused = Assert.Throws<RelayException>(delegate { Installer.Install(request); });
                Assert.Equal(403, refused.Status);
                Assert.Equal("配对码无效或已被使用，请在管理后台生成新的配对码。", refused.Detail);
            }
            Assert.False(File.Exists(Path.Combine(Platform.StateRoot, "config.dat")));
        }

        [Fact]
        public void ServiceRunsTheAgentUntilStopped()
        {
            using (var relay = new RelayStub())
            {
                AgentConfig config = relay.Register();
                File.WriteAllBytes(Path.Combine(Platform.StateRoot, "config.dat"), Support.Protect(config));
                Assert.Equal("后台服务未安装", Installer.ServiceStatus());
                Installer.Sc(new[] { "create", Platform.ServiceName, "binPath=", Installer.Quote(typeof(Platform).Assembly.Location) + " service", "start=", "auto" }, false);
                try
                {
                    Installer.Sc(new[] { "start", Platform.ServiceName }, false);
                    string task = relay.Queue(config, "/bin/sh", "-c \"echo served\"");
                    Assert.Contains(task, relay.WaitForResults(config, 1).Keys);
                    Assert.Equal("RUNNING", Installer.ServiceStatus());
                    Installer.StopService();
                    Assert.Equal("STOPPED", Installer.ServiceStatus());
                }
                finally { Installer.Sc(new[] { "delete", Platform.ServiceName }, true); }
            }
        }
    }
}
