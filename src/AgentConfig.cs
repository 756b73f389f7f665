namespace RemoteWorkspace
{
    // Stored in config.dat by Platform.SaveConfig under these property names.
    public sealed class AgentConfig
    {
        public string ServerUrl { get; set; }
        public string DeviceId { get; set; }
        public string Token { get; set; }
        public string MachineId { get; set; }
        public string Workspace { get; set; }
        public string DeviceName { get; set; }
        public string StateDirectory { get; set; }
    }
}
