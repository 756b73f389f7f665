using System.IO;

namespace RemoteWorkspace
{
    public sealed class InstallationState
    {
        public bool Existing { get; internal set; }
        public string InstalledVersion { get; internal set; }
        public bool ConfigPresent { get; internal set; }

        public static InstallationState Detect()
        {
            // installation.json and config.dat outlive uninstall-service, so an uninstalled
            // service still counts as an existing installation that can be updated.
            string settings = Path.Combine(Platform.StateRoot, "installation.json");
            var state = new InstallationState { ConfigPresent = File.Exists(Path.Combine(Platform.StateRoot, "config.dat")) };
            state.Existing = state.ConfigPresent || File.Exists(settings);
            try { state.InstalledVersion = Json.String(Json.Parse(File.ReadAllText(settings)), "version", null); }
            catch { }
            return state;
        }
    }
}
