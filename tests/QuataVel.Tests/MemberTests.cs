using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuataVel.Tests
{
    public class MemberTests
    {
        private static Harness MemberPage(string announcement = null)
        {
            var h = new Harness();
            // The server must be running before Open, because settings.json is written there and
            // the form reads it when it loads.
            h.StartMemberApi();
            // With a null announcement, Write skips the file, so the server has no announcement.
            Harness.Write("member-data/announcement.json", announcement);
            h.Open().Click("★  会员");
            return h;
        }

        /// <summary>
        /// This is the third TextBox in traversal order; it shows the results of the member
        /// actions.
        /// </summary>
        private static TextBox ResultBox(Harness h) { return h.All<TextBox>().ElementAt(2); }

        /// <summary>
        /// The update info label is found as the one sharing the 检查更新 button's parent at Top 56.
        /// </summary>
        private static Label UpdateInfo(Harness h) { return h.All<Label>().Single(l => l.Parent == h.Button("检查更新").Parent && l.Top == 56); }

        [Fact]
        public void MemberInfoShowsTheSession()
        {
            using (var h = MemberPage())
            {
                string info = string.Join("\n", h.All<Label>().Select(l => l.Text));
                Assert.Contains("用户：tester    用户码：GALVIRIA-ABC123", info);
                Assert.Contains("24小时下线时间：", info);
                Assert.Contains("公网 IP：", info);
                Assert.Contains("IP 变化警告次数：0", info);
                // The token is masked to its first ten and last six characters:
                // tok-1234567890abcdefghij gives tok-123456...efghij.
                Assert.Contains("Token：tok-123456...efghij", info);
            }
        }

        [Fact]
        public void RefreshMemberAsksTheMemberStatus()
        {
            using (var h = MemberPage())
            {
                h.Click("刷新会员");
                Assert.True(h.WaitFor(() => ResultBox(h).Text.Contains("not a member")), ResultBox(h).Text);
                Assert.Contains("会员状态", ResultBox(h).Text);
            }
        }

        [Fact]
        public void RefreshAnnouncementShowsTheAnnouncementOrTheFailure()
        {
            using (var h = MemberPage("{\"title\": \"新功能上线\", \"version\": \"0.3.12\", \"updatedAt\": \"2026-12-01\", \"content\": \"修复了批量处理。\"}"))
            {
                TextBox box = h.All<TextBox>().First();
                // The announcement file is deleted after the page has loaded, so the first refresh
                // must report a read failure.
                File.Delete(Path.Combine(Harness.Root, "member-data", "announcement.json"));
                h.Click("刷新公告");
                Assert.True(h.WaitFor(() => box.Text.Contains("公告读取失败")), box.Text);
                Harness.Write("member-data/announcement.json", "{\"title\": \"新功能上线\", \"version\": \"0.3.12\", \"updatedAt\": \"2026-12-01\", \"content\": \"修复了批量处理。\"}");
                h.Click("刷新公告");
                Assert.True(h.WaitFor(() => box.Text.Contains("修复了批量处理。")), box.Text);
                // Lines in the text box are joined with \r\n.
                Assert.Contains("新功能上线\r\n版本：0.3.12\r\n更新时间：2026-12-01", box.Text);
            }
        }

        [Fact]
        public void CheckUpdatesComparesVersionsPartByPart()
        {
            using (var h = MemberPage())
            {
                // Per-part comparison matters here: 0.3.9 is older than the installed 0.3.11
                // because 9 < 11, whereas a plain string comparison would rank "0.3.9" higher.
                Harness.Publish("GALVIRIA-plugin-v0.3.9.zip", "0.3.9");
                Harness.Publish("GALVIRIA-launcher-v0.3.11.zip", "0.3.11");
                h.Click("检查更新");
                Assert.True(h.WaitFor(() => UpdateInfo(h).Text.Contains("最新版本：0.3.9")), UpdateInfo(h).Text);
                Assert.Contains("最新版本：0.3.9\r\n已是最新版。", UpdateInfo(h).Text);
                Assert.Contains("启动器最新版本：0.3.11\r\n启动器已是最新版。", UpdateInfo(h).Text);
                Harness.Publish("GALVIRIA-plugin-v0.3.12.zip", "0.3.12");
                h.Click("检查更新");
                Assert.True(h.WaitFor(() => UpdateInfo(h).Text.Contains("最新版本：0.3.12\r\n发现新版本。")), UpdateInfo(h).Text);
            }
        }

        [Fact]
        public void UpdatePluginDownloadsChecksAndInstallsTheNewerPlugin()
        {
            using (var h = MemberPage())
            {
                // This folder marks the old install; it must survive until the save dialog is
                // answered and be gone afterwards.
                Directory.CreateDirectory(Path.Combine(Harness.PluginTarget, "old"));
                Harness.Publish("GALVIRIA-plugin-v0.3.12.zip", "0.3.12");
                h.FileAnswer = Path.Combine(Harness.Root, "outputs", "plugin-download.zip");
                bool keptUntilConfirmed = false;
                // Records whether the old install still exists while the save dialog is open.
                h.BeforeFileAnswer = () => keptUntilConfirmed = Directory.Exists(Path.Combine(Harness.PluginTarget, "old"));
                h.Click("更新插件");
                Assert.True(h.WaitFor(() => UpdateInfo(h).Text.Contains("插件更新已安装完成。")), UpdateInfo(h).Text);
                Assert.Contains("插件已安装版本：0.3.12", UpdateInfo(h).Text);
                Assert.Contains("\"version\": \"0.3.12\"", Harness.Read("photoshop-uxp-plugin/manifest.json"));
                Assert.Contains("\"version\": \"0.3.12\"", Harness.Read("Program Files/Adobe/Adobe Photoshop 2025/Plug-ins/GALVIRIA/manifest.json"));
                Assert.False(Directory.Exists(Path.Combine(Harness.PluginTarget, "old")));
                Assert.Contains("更新包 sha256 校验通过。", Harness.Log);
                Assert.True(keptUntilConfirmed, "the installed plug-in is kept while the save dialog asks");
            }
        }

        [Fact]
        public void UpdatePluginWhosePackageChangedAfterTheCheckReplacesNothing()
        {
            using (var h = MemberPage())
            {
                Harness.Publish("GALVIRIA-plugin-v0.3.12.zip", "0.3.12");
                h.FileAnswer = Path.Combine(Harness.Root, "outputs", "plugin-download.zip");
                // Appending bytes while the save dialog is open changes the package after the
                // check, so its sha256 no longer matches.
                h.BeforeFileAnswer = () => File.AppendAllText(Path.Combine(Harness.Root, "member-data", "GALVIRIA-plugin-v0.3.12.zip"), "tampered");
                h.Click("更新插件");
                Assert.True(h.WaitFor(() => Harness.Log.Contains("更新包 sha256 校验失败，未替换任何文件。")), Harness.Log);
                // After the failure, the plugin source keeps the stub's 0.3.11.
                Assert.Contains("\"version\": \"0.3.11\"", Harness.Read("photoshop-uxp-plugin/manifest.json"));
                Assert.True(h.WaitFor(() => UpdateInfo(h).Text.Contains("插件更新失败")), UpdateInfo(h).Text);
                Assert.DoesNotContain("插件更新已安装完成。", UpdateInfo(h).Text);
            }
        }

        [Fact]
        public void UpdateLauncherDownloadsAndChecksTheLauncherAndLeavesThePluginAlone()
        {
            using (var h = MemberPage())
            {
                Harness.Publish("GALVIRIA-launcher-v0.3.12.zip", "0.3.12");
                h.FileAnswer = Path.Combine(Harness.Root, "outputs", "launcher-download.zip");
                h.Click("更新启动器");
                Assert.True(h.WaitFor(() => Harness.Log.Contains("启动器更新包已下载：" + h.FileAnswer)), Harness.Log);
                Assert.Contains("更新包 sha256 校验通过。", Harness.Log);
                // The downloaded zip must hold the published launcher file unchanged.
                using (ZipArchive zip = ZipFile.OpenRead(h.FileAnswer)) Assert.Equal("launcher 0.3.12", new StreamReader(zip.GetEntry("QuataVel.exe").Open()).ReadToEnd());
                Assert.Contains("\"version\": \"0.3.11\"", Harness.Read("photoshop-uxp-plugin/manifest.json"));
            }
        }

        [Fact]
        public void RedeemActivationCodeIsRefusedAndAnEmptyCodeIsAsked()
        {
            using (var h = MemberPage())
            {
                h.Click("兑换激活码");
                Assert.Contains("请输入激活码。", h.Messages);
                // The second TextBox in traversal order is the activation code field.
                h.All<TextBox>().ElementAt(1).Text = "GALV-0000-1111";
                h.Click("兑换激活码");
                Assert.True(h.WaitFor(() => ResultBox(h).Text.Contains("激活码无效。")), ResultBox(h).Text);
                Assert.Contains("激活码兑换", ResultBox(h).Text);
            }
        }

        [Fact]
        public void LogoutDeletesTheSessionAndReturnsToLogin()
        {
            using (var h = MemberPage())
            {
                // The heartbeat file exists while signed in; logging out must delete it along with
                // the session and stop statusTimer.
                Assert.True(File.Exists(Path.Combine(Harness.Root, "config", "launcher-heartbeat.json")));
                h.Click("退出登录");
                Assert.Contains("已退出登录，插件端会同步失效。", h.Messages);
                Assert.False(File.Exists(Path.Combine(Harness.Root, "config", "auth-session.json")));
                Assert.False(File.Exists(Path.Combine(Harness.Root, "config", "launcher-heartbeat.json")));
                Assert.False(h.Field<Timer>("statusTimer").Enabled);
                Assert.NotNull(h.Button("登录"));
            }
        }
    }
}
