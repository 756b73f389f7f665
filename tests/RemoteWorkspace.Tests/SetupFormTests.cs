using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RemoteWorkspace;
using Xunit;

namespace RemoteWorkspace.Tests
{
    public class SetupFormTests
    {
        private static bool Shows(Form form, string text)
        {
            return form.Controls.Cast<Control>().Any(delegate(Control control) { return control.Text == text; });
        }

        [Fact]
        public void FirstInstallNeedsAPairingCodeAndAnUpdateNone()
        {
            using (var form = new SetupForm(new InstallationState(), null))
            {
                form.Show();
                Assert.True(Shows(form, "首次连接这台电脑"));
                form.Controls.OfType<Button>().Single(delegate(Button button) { return button.Text == "安装并启动"; }).PerformClick();
                Assert.True(Shows(form, "首次安装或明确重新绑定需要一次性配对码。"));
                form.Close();
            }
            var saved = new Dictionary<string, object> { { "server_url", "http://127.0.0.1:1/remote/" } };
            using (var form = new SetupForm(new InstallationState { Existing = true, InstalledVersion = "0.4.2", ConfigPresent = true }, saved))
            {
                Assert.True(Shows(form, "更新或修复这台电脑"));
                Assert.True(Shows(form, "安装包 v0.4.3 · 已安装 v0.4.2"));
                Assert.True(Shows(form, "更新 / 修复并启动"));
                Assert.True(Shows(form, "已检测到安装记录：无需填写配对码"));
                Assert.True(Shows(form, "http://127.0.0.1:1/remote/"));
            }
        }
    }
}
