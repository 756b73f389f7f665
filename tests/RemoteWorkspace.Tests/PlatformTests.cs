using System;
using System.IO;
using RemoteWorkspace;
using Xunit;

namespace RemoteWorkspace.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void DecodeConfigAcceptsOnlyThisMachinesIdentity()
        {
            var config = new AgentConfig { ServerUrl = "http://127.0.0.1:1/remote/", DeviceId = "0123456789abcdef0123456789abcdef", Token = "t", MachineId = Platform.MachineId() };
            Assert.Equal(Path.Combine(Platform.StateRoot, "state", config.DeviceId), Platform.DecodeConfig(Support.Protect(config)).StateDirectory);
            config.MachineId = new string('0', 64);
            Assert.Throws<InvalidOperationException>(delegate { Platform.DecodeConfig(Support.Protect(config)); });
            config.MachineId = Platform.MachineId();
            config.DeviceId = "../0123456789abcdef0123456789abcd";
            Assert.Throws<InvalidDataException>(delegate { Platform.DecodeConfig(Support.Protect(config)); });
        }

        [Fact]
        public void AnUnknownCommandFails()
        {
            Assert.Equal(1, Program.Main(new[] { "bogus" }));
        }
    }
}
