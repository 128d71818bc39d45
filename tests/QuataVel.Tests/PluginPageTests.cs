using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuataVel.Tests
{
    public class PluginPageTests
    {
        /// <summary>
        /// A per-user target under Root/home, which the Harness constructor deletes, so each test
        /// starts without it.
        /// </summary>
        private static readonly string Roaming = Path.Combine(Harness.Root, "home", ".config", "Adobe", "UXP", "Plugins", "External", "GALVIRIA");
        /// <summary>
        /// A Plug-ins/GALVIRIA folder nested inside the parent of Harness.PluginTarget.
        /// </summary>
        private static readonly string Nested = Path.Combine(Path.GetDirectoryName(Harness.PluginTarget), "Plug-ins", "GALVIRIA");

        private static Harness PluginPage()
        {
            var h = new Harness();
            h.Open().Click("▣  插件安装");
            return h;
        }

        [Fact]
        public void PluginFolderOpensThePluginSource()
        {
            using (var h = PluginPage())
            {
                string printed = h.Printed("插件目录", "manifest.json");
                Assert.StartsWith(Path.Combine(Harness.Root, "photoshop-uxp-plugin"), printed);
                Assert.Contains("index.html", printed);
            }
        }

        [Fact]
        public void PackagePluginMakesZipAndCcxOrSaysTheManifestIsMissing()
        {
            using (var h = PluginPage())
            {
                h.Click("生成插件包");
                // The package name takes version 0.3.11 from the stub manifest.
                string zip = Path.Combine(Harness.Root, "outputs", "packages", "GALVIRIA-plugin-v0.3.11.zip");
                using (ZipArchive archive = ZipFile.OpenRead(zip)) Assert.NotNull(archive.GetEntry("manifest.json"));
                Assert.True(File.Exists(Path.ChangeExtension(zip, ".ccx")));
                // Without manifest.json, the next click must log the refusal instead of producing
                // a package.
                File.Delete(Path.Combine(Harness.Root, "photoshop-uxp-plugin", "manifest.json"));
                h.Click("生成插件包");
                Assert.Contains("无法生成插件包，缺少 manifest.json。", Harness.Log);
            }
        }

        [Fact]
        public void InstallToPsCopiesThePluginIntoEveryTarget()
        {
            using (var h = PluginPage())
            {
                h.Click("一键安装到 PS");
                foreach (string target in new[] { Harness.PluginTarget, Nested, Roaming }) Assert.True(File.Exists(Path.Combine(target, "index.html")), target);
                Assert.Contains("已安装：" + Roaming, Harness.Log);
                // Removing the whole source folder makes the install report the missing manifest.
                Directory.Delete(Path.Combine(Harness.Root, "photoshop-uxp-plugin"), true);
                h.Click("一键安装到 PS");
                Assert.Contains("找不到插件源码（缺少 manifest.json）", Harness.Log);
            }
        }

        [Fact]
        public void PluginUpdateTakesTheServersLatestElseTheSavedUrl()
        {
            using (var h = new Harness())
            {
                string api = h.StartMemberApi();
                h.Open().Click("▣  插件安装");
                var logBox = h.Field<TextBox>("logBox");
                bool offUiThread = false;
                // InvokeRequired is true when the box changes off the UI thread, and any such
                // change sets the flag for the final assertion.
                logBox.TextChanged += delegate { offUiThread |= logBox.InvokeRequired; };
                h.Click("插件更新");
                // With no plugin zip on the server and no saved URL, there is nothing to download.
                Assert.True(h.WaitFor(() => h.Hint == "没有可下载的插件更新包"), h.Hint);
                Harness.Publish("manual-package.zip", "0.3.13");
                Harness.Write("config/member-settings.json", "{\"pluginUpdateUrl\": \"" + api + "/files/manual-package.zip\"}");
                h.Click("插件更新");
                Assert.True(h.WaitFor(() => h.Hint == "插件更新完成"), h.Hint);
                Assert.Contains("\"version\": \"0.3.13\"", Harness.Read("Program Files/Adobe/Adobe Photoshop 2025/Plug-ins/GALVIRIA/manifest.json"));
                // Once a release named like a plugin package is published, it is taken instead of
                // the saved URL, even though 0.3.12 is lower than the 0.3.13 just installed.
                Harness.Publish("GALVIRIA-plugin-v0.3.12.zip", "0.3.12");
                h.Click("插件更新");
                Assert.True(h.WaitFor(() => Harness.Log.Contains("更新包 sha256 校验通过。")), Harness.Log);
                Assert.True(h.WaitFor(() => Harness.Read("photoshop-uxp-plugin/manifest.json").Contains("0.3.12")));
                Assert.True(h.WaitFor(() => Harness.Read("Program Files/Adobe/Adobe Photoshop 2025/Plug-ins/GALVIRIA/manifest.json").Contains("0.3.12")));
                Assert.True(h.WaitFor(() => logBox.Text.Contains("插件更新完成")), logBox.Text);
                Assert.False(offUiThread, "the log box was written from a background task");
            }
        }

        [Fact]
        public void OpenInstallFolderOpensTheFirstInstalledTargetOrSaysThereIsNone()
        {
            using (var h = PluginPage())
            {
                // Before any install, no target exists, so only a log line results.
                h.Click("打开安装目录");
                Assert.Contains("没有找到已安装的插件目录", Harness.Log);
                h.Click("一键安装到 PS");
                string printed = h.Printed("打开安装目录", "manifest.json");
                // The first target listed is Harness.PluginTarget, and the started program's
                // output begins with that path.
                Assert.StartsWith(Harness.PluginTarget, printed);
            }
        }

        [Fact]
        public void ClearPluginsRemovesEveryInstalledCopy()
        {
            using (var h = PluginPage())
            {
                h.Click("一键安装到 PS");
                h.Click("一键清除插件");
                // The install created all three targets, so the count is 3; a second clear finds
                // none.
                Assert.Contains("已清除 3 个已安装的插件目录。", h.Messages);
                Assert.False(Directory.Exists(Harness.PluginTarget) || Directory.Exists(Nested) || Directory.Exists(Roaming));
                h.Click("一键清除插件");
                Assert.Contains("没有找到已安装的插件。", h.Messages);
            }
        }

        [Fact]
        public void PluginPageListsTheInstallTargets()
        {
            using (var h = PluginPage())
            {
                string targets = h.All<Label>().Single(l => l.Text.StartsWith("检测到的安装目标：")).Text;
                // Targets are listed one per line, joined with \r\n, in the order PluginTarget,
                // Nested, Roaming.
                Assert.Equal("检测到的安装目标：\r\n" + string.Join("\r\n", Harness.PluginTarget, Nested, Roaming), targets);
            }
        }

        [Fact]
        public void GuideOpensTheReadmeAndShowsTheUpdateLog()
        {
            // Open returns the same Harness, so the using block disposes it.
            using (var h = new Harness().Open())
            {
                h.Click("□  教程");
                Assert.Contains("启动器、插件和本地服务已整理到", h.All<TextBox>().Single().Text);
                // The first line of the repository README must appear in what the started program
                // prints.
                Assert.Contains(File.ReadAllLines(Path.Combine(Harness.Repo, "README.md"))[0], h.Printed("打开说明", "GALVIRIA"));
                // CHANGELOG.md sits directly in Root, outside the folders Harness resets, so the
                // test deletes it before finishing.
                File.WriteAllText(Path.Combine(Harness.Root, "CHANGELOG.md"), "v0.3.11 changelog");
                h.Click("□  教程");
                Assert.Equal("v0.3.11 changelog", h.All<TextBox>().Single().Text);
                Harness.Write("docs/更新记录.md", "v0.3.11 更新记录");
                h.Click("□  教程");
                File.Delete(Path.Combine(Harness.Root, "CHANGELOG.md"));
                Assert.Equal("v0.3.11 更新记录", h.All<TextBox>().Single().Text);
            }
        }
    }
}
