/*
 * Shared machine-level helpers and the program entry point. The helpers are a hashed machine
 * identity, named global mutex leases that keep single instances, machine-bound encrypted
 * configuration storage, atomic file writes and a size-rotated log. DecodeConfig compares the
 * stored MachineId with MachineId(), so a config.dat copied from another computer fails to load.
 * Program dispatches on the first argument: with no argument it opens the setup form under the UI
 * lock, and the other modes are service, run, identity, status, install-request and
 * uninstall-service. Any exception is logged and reported by dialog or stderr, with exit code 1.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace RemoteWorkspace
{
    public static class Platform
    {
        public const string ServiceName = "RemoteWorkspaceAgent";
        public const string Version = "0.4.3";
        /// <summary>
        /// Parent of config.dat and the per-device state directory, and by default of the log
        /// directory.
        /// </summary>
        public static readonly string StateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteWorkspace");
        public static readonly string DefaultWorkspace = Path.Combine(StateRoot, "Workspace");
        public static readonly string ProgramDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RemoteWorkspace");
        /// <summary>
        /// Not readonly, so it can be reassigned; Log reads it again on each call.
        /// </summary>
        public static string LogDirectory = Path.Combine(StateRoot, "logs");
        private static readonly object LogLock = new object();
        /// <summary>
        /// Passed to both Protect and Unprotect, so changing it makes existing config.dat files
        /// undecryptable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RemoteWorkspace.config.v1");

        public static string MachineId()
        {
            // The 64-bit registry view is opened explicitly so a 32-bit process still reads the
            // real MachineGuid instead of the redirected one.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey crypt = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string raw = crypt == null ? null : crypt.GetValue("MachineGuid") as string;
                Guid machineGuid;
                // A missing, blank or non-GUID value aborts; there is no fallback identifier.
                if (string.IsNullOrWhiteSpace(raw) || !Guid.TryParse(raw, out machineGuid))
                    throw new InvalidOperationException("无法读取 Windows 固定设备标识，已停止运行。");
                // Formatting with "D" normalizes case and braces, so the same MachineGuid always
                // yields the same 64-character lowercase hex SHA-256 digest.
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("RemoteWorkspace.v1:" + machineGuid.ToString("D")))).Replace("-", "").ToLowerInvariant();
            }
        }

        public static IDisposable AcquireSingleInstance()
        {
            return AcquireMutex(@"Global\RemoteWorkspaceAgent.v1");
        }

        public static IDisposable AcquireSetupLock()
        {
            return AcquireMutex(@"Global\RemoteWorkspaceSetup.v1");
        }

        public static IDisposable AcquireUiLock()
        {
            return AcquireMutex(@"Global\RemoteWorkspaceSetupUI.v1");
        }

        private static IDisposable AcquireMutex(string name)
        {
            Mutex mutex = null;
            try
            {
                bool owned;
                // With initiallyOwned true, owned comes back false when the mutex already exists,
                // and this process does not hold it; the handle is then disposed before throwing.
                mutex = new Mutex(true, name, out owned);
                if (!owned) { mutex.Dispose(); throw new InvalidOperationException("这台电脑上已有实例正在运行；本次启动不会抢占连接。"); }
                return new MutexLease(mutex);
            }
            catch (UnauthorizedAccessException)
            {
                // This is thrown when the named mutex exists but its security blocks opening it
                // from this context, such as another session or a service; it is treated as
                // another instance.
                if (mutex != null) mutex.Dispose();
                throw new InvalidOperationException("已有其他用户会话或系统服务持有客户端实例，已停止重复启动。");
            }
        }

        /// <summary>
        /// ReleaseMutex only succeeds on the thread that acquired the mutex, so a lease must be
        /// disposed on that thread; nulling the field makes a second Dispose a no-op.
        /// </summary>
        private sealed class MutexLease : IDisposable
        {
            private Mutex mutex;
            public MutexLease(Mutex value) { mutex = value; }

            public void Dispose()
            {
                if (mutex == null) return;
                try { mutex.ReleaseMutex(); } finally { mutex.Dispose(); mutex = null; }
            }
        }

        public static AgentConfig LoadConfig()
        {
            // A missing file makes File.ReadAllBytes throw; there is no default configuration.
            return DecodeConfig(File.ReadAllBytes(Path.Combine(StateRoot, "config.dat")));
        }

        public static AgentConfig DecodeConfig(byte[] encrypted)
        {
            // LocalMachine scope ties decryption to this computer rather than to the account that
            // saved the file.
            byte[] bytes = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
            try
            {
                var values = Json.Parse(Encoding.UTF8.GetString(bytes));
                // Absent keys fall back: Workspace to DefaultWorkspace, DeviceName to the machine
                // name, and the other strings to null; StateDirectory is replaced below once
                // DeviceId is validated.
                var config = new AgentConfig {
                    ServerUrl = Json.String(values, "ServerUrl", null),
                    DeviceId = Json.String(values, "DeviceId", null),
                    Token = Json.String(values, "Token", null),
                    MachineId = Json.String(values, "MachineId", null),
                    Workspace = Json.String(values, "Workspace", DefaultWorkspace),
                    DeviceName = Json.String(values, "DeviceName", Environment.MachineName),
                    StateDirectory = Path.Combine(StateRoot, "state")
                };
                // A null stored MachineId also fails here, because MachineId() either returns a
                // digest or throws.
                if (config.MachineId != MachineId()) throw new InvalidOperationException("此配置属于另一台电脑，不能复制设备身份。");
                if (string.IsNullOrEmpty(config.Token) || string.IsNullOrEmpty(config.DeviceId)) throw new InvalidDataException("设备配置不完整，请重新安装绑定。");
                // DeviceId must be exactly 32 lowercase hex characters, so it contains no path
                // separators when used as a directory name below; a "N"-format GUID passes, but an
                // uppercase one fails.
                if (!System.Text.RegularExpressions.Regex.IsMatch(config.DeviceId, "^[a-f0-9]{32}$")) throw new InvalidDataException("设备 ID 无效。");
                config.StateDirectory = Path.Combine(StateRoot, "state", config.DeviceId);
                return config;
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        public static void SaveConfig(AgentConfig config)
        {
            Directory.CreateDirectory(StateRoot);
            byte[] plain = Encoding.UTF8.GetBytes(Json.Serialize(config));
            byte[] encrypted;
            // The plaintext is cleared whether Protect succeeds or throws.
            try { encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine); }
            finally { Array.Clear(plain, 0, plain.Length); }
            string path = Path.Combine(StateRoot, "config.dat");
            // The temp file sits beside the target with a unique name, which keeps it on the same
            // volume, as File.Replace requires.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temp, encrypted);
                // The restricted ACL is applied before the file takes the final name, and it is
                // applied again to config.dat after the swap.
                SecureConfigFile(temp);
                // The file being replaced is kept as config.dat.previous.
                if (File.Exists(path)) File.Replace(temp, path, path + ".previous");
                else File.Move(temp, path);
                SecureConfigFile(path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }


        public static void RefreshConfigPermissions()
        {
            SecureConfigFile(Path.Combine(StateRoot, "config.dat"));
        }

        /// <summary>
        /// Builds a DACL that disables inheritance and drops inherited rules, grants full control
        /// to Local System (S-1-5-18) and the built-in Administrators group (S-1-5-32-544), and
        /// gives read access to the service's virtual account. If that account cannot be resolved,
        /// the read rule is skipped.
        /// </summary>
        private static void SecureConfigFile(string path)
        {
            FileSecurity security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (string sid in new[] { "S-1-5-18", "S-1-5-32-544" })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.FullControl, AccessControlType.Allow));
            try {
                var serviceSid = (SecurityIdentifier)new NTAccount(@"NT SERVICE\" + ServiceName).Translate(typeof(SecurityIdentifier));
                security.AddAccessRule(new FileSystemAccessRule(serviceSid, FileSystemRights.Read, AccessControlType.Allow));
            } catch (IdentityNotMappedException) { }
            // This overwrites the whole DACL of the file.
            File.SetAccessControl(path, security);
        }

        public static void AtomicWrite(string path, string contents)
        {
            // GetFullPath comes first so that a bare file name resolves to the current directory
            // instead of an empty directory name.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // The text is written as UTF-8 without a BOM.
                byte[] data = new UTF8Encoding(false).GetBytes(contents);
                // CreateNew fails if the temp name exists, and Flush(true) pushes the data to disk
                // before the swap, so readers see either the old file or the complete new one.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); }
                // Passing null keeps no backup, unlike SaveConfig.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        public static void Log(string message)
        {
            // LogLock only serializes callers inside this process.
            lock (LogLock) {
                try {
                    Directory.CreateDirectory(LogDirectory);
                    string path = Path.Combine(LogDirectory, "agent.log");
                    // Once agent.log exceeds 2 MiB (2,097,152 bytes), it becomes agent.log.1 and
                    // replaces any older .1 file, so at most two log files exist.
                    if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024) {
                        string old = path + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                     }
                    // Each entry is one line, an ISO 8601 UTC timestamp followed by the message
                    // with CR and LF turned into spaces.
                    File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + message.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine, new UTF8Encoding(false));
                } catch { }
            }
        }

        public static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public static class Program
    {
        /// <summary>
        /// WinForms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 0)
                {
                    System.Windows.Forms.Application.EnableVisualStyles();
                    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                    // The UI lock is held for the form's whole lifetime, so a second launch throws
                    // and shows the error dialog.
                    using (Platform.AcquireUiLock()) System.Windows.Forms.Application.Run(new SetupForm());
                    return 0;
                }
                if (args[0] == "service") { System.ServiceProcess.ServiceBase.Run(new AgentService()); return 0; }
                if (args[0] == "run") {
                    ConsoleCancelEventHandler cancelHandler = null;
                    using (CancellationTokenSource stop = new CancellationTokenSource()) {
                        // Setting e.Cancel keeps Ctrl+C from killing the process; the token is
                        // cancelled instead so Run can return.
                        cancelHandler = delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Cancel(); };
                        Console.CancelKeyPress += cancelHandler;
                        try { new AgentWorker(Platform.LoadConfig()).Run(stop.Token); }
                        finally { Console.CancelKeyPress -= cancelHandler; }
                    }
                    return 0;
                }
                if (args[0] == "identity") { Console.WriteLine(Platform.MachineId()); return 0; }
                if (args[0] == "status") { Console.WriteLine(Installer.ServiceStatus()); return 0; }
                if (args[0] == "install-request" && args.Length == 2)
                {
                    if (!Platform.IsAdministrator()) throw new InvalidOperationException("安装系统服务需要管理员权限。");
                    string requestPath = Path.GetFullPath(args[1]);
                    // Only files named like RemoteWorkspace-install-*.json are accepted; for
                    // example, RemoteWorkspace-install-1.json passes, but install.json or a .txt
                    // file is rejected.
                    if (!Path.GetFileName(requestPath).StartsWith("RemoteWorkspace-install-", StringComparison.Ordinal) || Path.GetExtension(requestPath) != ".json")
                        throw new InvalidOperationException("无效的安装请求路径。");
                    System.Collections.Generic.Dictionary<string, object> values;
                    try { values = Json.Parse(File.ReadAllText(requestPath, Encoding.UTF8)); }
                    finally { File.Delete(requestPath); }
                    Installer.Install(values);
                    System.Windows.Forms.MessageBox.Show("安装完成，后台服务已启动。电脑重新开机后会自动连接，无需登录桌面。", "远程工作台", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return 0;
                }
                if (args[0] == "uninstall-service")
                {
                    if (!Platform.IsAdministrator()) throw new InvalidOperationException("卸载系统服务需要管理员权限。");
                    // The setup lock keeps this from running alongside another setup operation
                    // while the service is stopped and removed.
                    using (Platform.AcquireSetupLock()) { Installer.StopService(); Installer.Sc(new[] { "delete", Platform.ServiceName }, true); }
                    System.Windows.Forms.MessageBox.Show("后台服务已卸载。设备身份、工作文件和日志已保留；重新安装可继续使用原身份。", "远程工作台");
                    return 0;
                }
                throw new ArgumentException("支持的命令：service、run、identity、status。双击程序打开安装界面。");
            }
            catch (Exception exception)
            {
                Platform.Log("Fatal: " + exception.GetType().Name + ": " + exception.Message);
                // The GUI-facing modes show a dialog, with a RelayException showing its Detail
                // instead of its Message; the console modes write to stderr.
                if (args.Length == 0 || args[0] == "install-request" || args[0] == "uninstall-service")
                    System.Windows.Forms.MessageBox.Show(exception is RelayException ? ((RelayException)exception).Detail : exception.Message, "远程工作台", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                else Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}
