/*
 * A Windows Forms setup window that installs, updates, rebinds or removes a background service
 * without running the installer itself. It reads the saved settings and the detected installation
 * state, then switches between first-install, update and rebind modes. On install it writes a JSON
 * request to a temp file that only the current user, LocalSystem and Administrators can open, and
 * relaunches the same executable elevated with that path. It waits for that process off the UI
 * thread, then re-detects the state. A shared busy flag blocks repeat clicks and closing the
 * window while a child process runs.
 */
using System;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RemoteWorkspace {
    /// <summary>
    /// Holds the whole setup UI; the three flags below decide which inputs are editable and what
    /// the install request contains.
    /// </summary>
    public sealed class SetupForm : Form {
        private readonly TextBox server=new TextBox(), name=new TextBox(), pairing=new TextBox(), workspace=new TextBox();
        private readonly Label title=new Label(), intro=new Label(), pairingLabel=new Label(), status=new Label();
        private readonly Button install=new Button(), remove=new Button(), browse=new Button(), rebind=new Button();
        /// <summary>
        /// existing comes from the detected state, busy is true while an elevated child process
        /// runs, and rebinding is set only by RebindClick and cleared by ApplyMode.
        /// </summary>
        private bool existing, busy, rebinding;

        /// <summary>
        /// The public constructor gathers real machine state, while the internal one accepts a
        /// detected state and saved settings supplied by the caller.
        /// </summary>
        public SetupForm() : this(InstallationState.Detect(), ReadPublicSettings()) { }
        internal SetupForm(InstallationState detected, System.Collections.Generic.Dictionary<string,object> saved) {
            // Setting MinimumSize and MaximumSize to the current Size makes the window
            // non-resizable.
            Text="远程工作台 · 客户端安装与更新"; ClientSize=new Size(600,640); MinimumSize=Size; MaximumSize=Size;
            StartPosition=FormStartPosition.CenterScreen; Font=new Font("Microsoft YaHei UI",10); BackColor=Color.FromArgb(245,248,248);
            title.Font=new Font(Font.FontFamily,20,FontStyle.Bold); title.AutoSize=true; title.Location=new Point(28,24); Controls.Add(title);
            intro.AutoSize=true; intro.ForeColor=Color.DimGray; intro.Location=new Point(30,70); Controls.Add(intro);
            AddField("服务器地址",server,110); server.Text=Json.String(saved,"server_url","https://www.remote-desk.example/remote/");
            AddField("设备名称",name,170); name.Text=Json.String(saved,"name",Environment.MachineName);
            pairingLabel.Location=new Point(30,230); pairingLabel.AutoSize=true; Controls.Add(pairingLabel);
            pairing.Location=new Point(30,251); pairing.Width=526; pairing.UseSystemPasswordChar=true; Controls.Add(pairing);
            AddField("默认工作目录",workspace,290); workspace.Text=Json.String(saved,"workspace",Platform.DefaultWorkspace); workspace.Width=458;
            browse.Text="…"; browse.Location=new Point(496,311); browse.Size=new Size(60,29); browse.Click+=delegate {
                // The dialog opens at the current workspace only when that folder exists, and the
                // text box changes only on OK.
                using(FolderBrowserDialog dialog=new FolderBrowserDialog()){dialog.Description="选择供后台服务读写的专用工作文件夹"; if(System.IO.Directory.Exists(workspace.Text))dialog.SelectedPath=workspace.Text; if(dialog.ShowDialog(this)==DialogResult.OK)workspace.Text=dialog.SelectedPath;}}; Controls.Add(browse);
            Controls.Add(new Label{Text="安装和更新需要 Windows 管理员授权。更新会重启后台服务，\n请先结束远程任务；已有设备身份、工作目录和文件会保留。",Location=new Point(30,360),Size=new Size(530,58),ForeColor=Color.DimGray});
            status.Location=new Point(30,426); status.Size=new Size(530,66); Controls.Add(status);
            install.Location=new Point(30,517); install.Size=new Size(170,40); install.BackColor=Color.FromArgb(13,118,110); install.ForeColor=Color.White; install.FlatStyle=FlatStyle.Flat; install.Click+=InstallClick; Controls.Add(install);
            Button open=new Button{Text="打开管理后台",Location=new Point(214,517),Size=new Size(150,40)}; open.Click+=delegate{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.remote-desk.example/remote/"){UseShellExecute=true});}; Controls.Add(open);
            remove.Text="卸载后台服务"; remove.Location=new Point(378,517); remove.Size=new Size(178,40); remove.Click+=RemoveClick; Controls.Add(remove);
            rebind.Text="重新绑定…"; rebind.Location=new Point(30,580); rebind.Size=new Size(170,32); rebind.Click+=RebindClick; Controls.Add(rebind);
            // ApplyMode runs last, after every control exists, because it sets their text,
            // visibility and enabled state; closing is cancelled while busy so the window stays
            // open during an awaited child process.
            ApplyMode(detected); FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy)e.Cancel=true;};
        }

        private static System.Collections.Generic.Dictionary<string,object> ReadPublicSettings() {
            // Any failure, such as a missing file or bad JSON, returns null instead of throwing,
            // so the form still opens.
            try { return Json.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(Platform.StateRoot,"installation.json"),System.Text.Encoding.UTF8)); }
            catch { return null; }
        }
        /// <summary>
        /// The input sits 21 pixels below its label, so a field at top 110 puts its text box at
        /// 131.
        /// </summary>
        private void AddField(string label,TextBox input,int top) { Controls.Add(new Label{Text=label,Location=new Point(30,top),AutoSize=true}); input.Location=new Point(30,top+21); input.Width=526; Controls.Add(input); }
        private void ApplyMode(InstallationState state) {
            // Re-entering a mode always drops out of rebinding, so a finished or failed action
            // returns the form to its detected mode.
            existing=state.Existing; rebinding=false; title.Text=existing?"更新或修复这台电脑":"首次连接这台电脑"; intro.Text="安装包 v"+Platform.Version+(string.IsNullOrEmpty(state.InstalledVersion)?"":" · 已安装 v"+state.InstalledVersion);
            // With an existing installation the pairing box is hidden and cleared, so no stale
            // code stays in the control.
            pairingLabel.Text=existing?"已检测到安装记录：无需填写配对码":"一次性设备配对码（仅首次安装）"; pairing.Visible=!existing; if(existing)pairing.Clear(); rebind.Visible=existing; install.Text=existing?"更新 / 修复并启动":"安装并启动";
            status.Text=existing?(state.ConfigPresent?"更新将自动使用本机原有绑定和设置，不会重新注册设备。":"发现旧安装记录，将由管理员核验原配置。若配置缺失会停止更新，请恢复原配置或明确选择重新绑定。"):"尚未检测到安装。请填写网页生成的一次性设备配对码。";
            // Calling SetBusy(false) re-applies the read-only and enabled rules for the new mode.
            SetBusy(false);
        }
        private void SetBusy(bool value) {
            busy=value; install.Enabled=!value; remove.Enabled=!value&&existing; rebind.Enabled=!value;
            // Fields lock only for a plain update; for example, existing=true and rebinding=false
            // makes server, name and workspace read-only and disables pairing and browse.
            bool locked=existing && !rebinding; server.ReadOnly=locked; name.ReadOnly=locked; workspace.ReadOnly=locked;
            server.Enabled=!value; name.Enabled=!value; workspace.Enabled=!value; pairing.Enabled=!value&&!locked; browse.Enabled=!value&&!locked; UseWaitCursor=value;
        }
        private void RebindClick(object sender, EventArgs e) {
            // Guarding on busy stops a mode switch while an install or uninstall is in progress.
            if(busy)return;
            if(MessageBox.Show(this,"重新绑定会建立新的设备身份，只用于旧绑定已撤销或配置无法恢复的情况。\n请先在管理网页撤销这台电脑的旧设备，再准备新的设备配对码。\n普通升级不需要此操作。继续进入重新绑定？", "重新绑定设备", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning)!=DialogResult.OK)return;
            rebinding=true; title.Text="重新绑定这台电脑"; pairingLabel.Text="新的设备配对码（已明确选择重新绑定）"; pairing.Visible=true; pairing.Clear(); install.Text="重新绑定并启动";
            status.Text="新绑定成功前保留原身份；旧设备未撤销时服务器将拒绝重复注册。旧工作文件和任务记录保留。"; SetBusy(false); pairing.Focus();
        }

        private async void InstallClick(object sender, EventArgs e) {
            if(busy) return;
            // A pairing code is required only for a first install or an explicit rebind, because a
            // plain update reuses the saved binding.
            if((!existing || rebinding) && String.IsNullOrWhiteSpace(pairing.Text)){status.Text="首次安装或明确重新绑定需要一次性配对码。";pairing.Focus();return;}
            SetBusy(true); status.Text=existing&&!rebinding?"正在请求管理员授权，核验原配置并更新…":"正在请求管理员授权并安装…";
            // The path starts as null so the finally block deletes only a request file whose path
            // was actually built.
            string requestPath=null;
            try {
                requestPath=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"RemoteWorkspace-install-"+Guid.NewGuid().ToString("N")+".json");
                System.Security.AccessControl.FileSecurity security=new System.Security.AccessControl.FileSecurity();
                // Inherited rules are blocked and not copied, so only the three rules added below
                // apply to the request file.
                security.SetAccessRuleProtection(true,false);
                // Full control goes to the current user, the LocalSystem SID S-1-5-18 and the
                // Administrators SID S-1-5-32-544.
                foreach(System.Security.Principal.SecurityIdentifier id in new[]{System.Security.Principal.WindowsIdentity.GetCurrent().User,new System.Security.Principal.SecurityIdentifier("S-1-5-18"),new System.Security.Principal.SecurityIdentifier("S-1-5-32-544")})
                    security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(id,System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
                System.Collections.Generic.Dictionary<string,object> request=new System.Collections.Generic.Dictionary<string,object>();
                request["expected_update"]=existing;
                request["owner_sid"]=System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
                // A plain update sends only expected_update and owner_sid, so the elevated side
                // must rely on the saved configuration.
                if(!existing || rebinding){request["server_url"]=server.Text;request["name"]=name.Text;request["pairing_code"]=pairing.Text;request["workspace"]=workspace.Text;}
                if(rebinding)request["mode"]="rebind";
                // CreateNew fails if the file already exists, and the security descriptor is
                // applied as the file is created.
                using(System.IO.FileStream stream=new System.IO.FileStream(requestPath,System.IO.FileMode.CreateNew,System.Security.AccessControl.FileSystemRights.Write,System.IO.FileShare.None,4096,System.IO.FileOptions.None,security))
                using(System.IO.StreamWriter writer=new System.IO.StreamWriter(stream,new System.Text.UTF8Encoding(false))) writer.Write(Json.Serialize(request));
                // The request path is quoted so that a temp path containing spaces reaches the
                // child process as one argument.
                System.Diagnostics.ProcessStartInfo info=new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,"install-request "+Installer.Quote(requestPath));
                // The runas verb with shell execute raises the elevation prompt; declining it
                // throws Win32Exception, which the catch reports using code 1223.
                info.UseShellExecute=true; info.Verb="runas"; info.WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden;
                int code;
                // Waiting on a thread-pool task keeps the UI responsive, and the await resumes on
                // the UI thread before ExitCode is read.
                using(System.Diagnostics.Process process=System.Diagnostics.Process.Start(info)){await System.Threading.Tasks.Task.Run(delegate(){process.WaitForExit();});code=process.ExitCode;}
                // On failure the state is detected again, because the child may have saved a
                // binding before failing.
                if(code!=0){ApplyMode(InstallationState.Detect());status.Text="安装或更新未完成（退出码 "+code+"）。已重新检测本机状态；若绑定已保存，可直接更新 / 修复，无需再次配对。";return;}
                pairing.Clear(); ApplyMode(InstallationState.Detect()); status.Text="安装 / 更新完成，后台服务已启动。后续更新无需配对码。";
            } catch(System.ComponentModel.Win32Exception exc){status.Text=exc.NativeErrorCode==1223?"已取消管理员授权，未执行安装或更新。可直接重试。":"无法启动安装程序，请检查权限后重试。";}
            catch(Exception exc){MessageBox.Show(this,exc.Message,"安装未完成",MessageBoxButtons.OK,MessageBoxIcon.Information);status.Text="安装或更新未完成，请检查提示后重试。";}
            finally{if(requestPath!=null){try{System.IO.File.Delete(requestPath);}catch(System.IO.IOException){}catch(UnauthorizedAccessException){}}SetBusy(false);}
        }
        private async void RemoveClick(object sender, EventArgs e) {
            if(busy)return; if(MessageBox.Show(this,"停止并卸载后台服务？设备身份和工作文件会保留。","卸载服务",MessageBoxButtons.OKCancel)!=DialogResult.OK)return; SetBusy(true);
            // This uses the same elevated relaunch as install, but with the uninstall-service
            // argument and no request file.
            try { System.Diagnostics.ProcessStartInfo info=new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,"uninstall-service"); info.UseShellExecute=true; info.Verb="runas"; info.WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden; int code; using(var process=System.Diagnostics.Process.Start(info)){await System.Threading.Tasks.Task.Run(delegate(){process.WaitForExit();});code=process.ExitCode;}
                // The state is re-detected whatever the exit code, so the buttons reflect whether
                // the service and binding remain.
                ApplyMode(InstallationState.Detect()); status.Text=code==0?"后台服务已卸载。原绑定保留，点击更新 / 修复可直接恢复，无需配对码。":"卸载未完成，请检查提示后重试。"; }
            catch(System.ComponentModel.Win32Exception exc){status.Text=exc.NativeErrorCode==1223?"已取消管理员授权，后台服务未卸载。":"无法启动卸载程序。";}catch(Exception exc){MessageBox.Show(this,exc.Message,"操作未完成");} finally{SetBusy(false);} }
    }
}
