/*
 * Drives the launcher's environment page end to end through Harness. Each test first resets the
 * shared interpreter under Root/python311 by uninstalling tinypkg, then builds a fresh Harness,
 * optionally creates custom node folders, and clicks into the environment tab. Results are checked
 * through side effects rather than UI state: the pip and Python-check logs under logs/, and the
 * dist-info folder that Installed finds in site-packages. Wheel writes minimal tinypkg wheels to
 * outputs/wheels, and RequirementsOf points a node's requirements.txt at that folder, so installs
 * resolve from local files. Pip runs in the background, so assertions on its results go through
 * WaitFor.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuataVel.Tests
{
    public class EnvPageTests
    {
        /// <summary>
        /// Lives under outputs/, which the Harness constructor deletes, so wheels must be written
        /// after the Harness is built, as every test here does.
        /// </summary>
        private static readonly string Wheels = Path.Combine(Harness.Root, "outputs", "wheels");

        // The test root's venv, with no tinypkg, and the environment page shown.
        private static Harness EnvPage(params string[] customNodes)
        {
            // Runs before the Harness exists because site-packages is not among the folders
            // Harness resets; without it, a tinypkg left by an earlier test would make Installed()
            // report a version before any install.
            using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(Harness.Root, "python311", "python.exe"), "-m pip uninstall -y tinypkg") { UseShellExecute = false, RedirectStandardOutput = true })) p.WaitForExit();
            var h = new Harness();
            // Node folders are created after Harness has wiped ComfyUI/custom_nodes and before the
            // page opens, so the page sees them when it loads.
            foreach (string node in customNodes) Directory.CreateDirectory(Path.Combine(Harness.Root, "ComfyUI", "custom_nodes", node));
            h.Open().Click("◆  环境");
            return h;
        }

        // A tiny wheel of the package tinypkg, in outputs/wheels.
        private static string Wheel(string version)
        {
            Directory.CreateDirectory(Wheels);
            // Pip reads package and version from the wheel file name (name-version-tags.whl); for
            // example, Wheel("1.1") gives tinypkg-1.1-py3-none-any.whl.
            string path = Path.Combine(Wheels, "tinypkg-" + version + "-py3-none-any.whl");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Four entries: the module, METADATA with name and version, WHEEL marking a
                // pure-Python py3 wheel, and an empty RECORD. The version appears in the file
                // name, the module and METADATA, so pip sees one consistent release.
                foreach (var entry in new[] { new[] { "tinypkg.py", "VERSION = '" + version + "'\n" }, new[] { "tinypkg-" + version + ".dist-info/METADATA", "Metadata-Version: 2.1\nName: tinypkg\nVersion: " + version + "\n" }, new[] { "tinypkg-" + version + ".dist-info/WHEEL", "Wheel-Version: 1.0\nGenerator: tests\nRoot-Is-Purelib: true\nTag: py3-none-any\n" }, new[] { "tinypkg-" + version + ".dist-info/RECORD", "" } })
                {
                    // Disposing each writer closes its entry stream before the next entry is
                    // created, since a Create-mode archive allows only one entry open for writing
                    // at a time.
                    using (var writer = new StreamWriter(zip.CreateEntry(entry[0]).Open())) writer.Write(entry[1]);
                }
            }
            return path;
        }

        /// <summary>
        /// Returns the installed tinypkg dist-info folder name, such as tinypkg-1.0.dist-info, or
        /// an empty string when none exists. Single() requires exactly one folder under
        /// python311/lib, and SingleOrDefault throws if dist-info folders for two versions sit side
        /// by side.
        /// </summary>
        private static string Installed()
        {
            string site = Path.Combine(Directory.GetDirectories(Path.Combine(Harness.Root, "python311", "lib")).Single(), "site-packages");
            return Directory.GetDirectories(site, "tinypkg-*.dist-info").Select(Path.GetFileName).SingleOrDefault() ?? "";
        }

        private static void RequirementsOf(string node)
        {
            // A --find-links line applies to the whole requirements file, so the bare tinypkg line
            // resolves from the local wheel folder.
            Harness.Write("ComfyUI/custom_nodes/" + node + "/requirements.txt", "--find-links " + Wheels + "\ntinypkg\n");
        }

        [Fact]
        public void OverviewShowsTheEnvironmentAndCheckNowRefreshAndOverviewShowItAgain()
        {
            using (var h = EnvPage())
            {
                // The first TextBox in traversal order holds the overview. The bridge on 7868 is
                // expected to be disconnected because the Harness constructor killed its listener,
                // and the three plugin targets include Harness.PluginTarget.
                string overview = h.All<TextBox>().First().Text;
                Assert.Contains("Python 解释器：正常  " + Path.Combine(Harness.Root, "python311", "python.exe"), overview);
                Assert.Contains("ComfyUI 主程序：正常", overview);
                Assert.Contains("桥接服务 7868：未连接", overview);
                Assert.Contains("PS 插件目标：3 个  " + Harness.PluginTarget, overview);
                Assert.Contains("Python 正常    ComfyUI 正常", string.Join("\n", h.All<Label>().Select(l => l.Text)));
                h.Click("立即检测");
                // 立即检测 shows the same overview text in a message box, which AnswerDialogs records
                // in Messages and closes.
                Assert.Contains(overview, h.Messages);
                h.Click("刷新状态");
                Assert.Contains("环境状态已刷新。", Harness.Log);
                h.Click("环境总览");
                Assert.Equal("环境总览已刷新", h.Hint);
            }
        }

        [Fact]
        public void DependencyListAndConflictCheckRunPipAndThePythonCheck()
        {
            using (var h = EnvPage())
            {
                h.Click("依赖列表");
                // The second argument is the failure message, so a timeout prints the pip log as
                // captured so far.
                Assert.True(h.WaitFor(() => Harness.Read("logs/pip.stdout.log").Contains("setuptools")), Harness.Read("logs/pip.stdout.log"));
                h.Click("一键检测依赖冲突项");
                Assert.True(h.WaitFor(() => Harness.Read("logs/pip.stdout.log").Contains("No broken requirements found.")), Harness.Read("logs/pip.stdout.log"));
                // Torch is expected to be absent from the test interpreter, so the check's error
                // log holds the import failure while its normal log still carries a 3.x version.
                Assert.True(h.WaitFor(() => Harness.Read("logs/python-check.err.log").Contains("No module named 'torch'")));
                Assert.Contains("3.", Harness.Read("logs/python-check.log"));
            }
        }

        [Fact]
        public void BaseInstallRunsPipOnTheBasePackages()
        {
            using (var h = EnvPage())
            {
                h.Click("基础环境安装");
                // The install does not need to succeed; ERROR in stderr shows pip has finished,
                // and stdout must then hold the exact command with the full base package list.
                Assert.True(h.WaitFor(() => Harness.Read("logs/pip.stderr.log").Contains("ERROR:")), Harness.Read("logs/pip.stderr.log"));
                Assert.Contains("-m pip install --upgrade pip setuptools wheel pydantic numpy pillow opencv-python psutil requests websocket-client", Harness.Read("logs/pip.stdout.log"));
            }
        }

        [Fact]
        public void RepairMissingAndCoreRepairRunComfyRequirementsThenEveryCustomNodes()
        {
            using (var h = EnvPage("nodeA"))
            {
                Wheel("1.0");
                RequirementsOf("nodeA");
                // This is the exact command text for ComfyUI's own requirements file, including
                // the quoted path.
                string core = "-m pip install -r \"" + Path.Combine(Harness.Root, "ComfyUI", "requirements.txt") + "\"";
                h.Click("内核修复");
                Assert.True(h.WaitFor(() => Harness.Read("logs/pip.stdout.log").Contains(core)));
                h.Click("一键修复缺失项");
                Assert.True(h.WaitFor(() => Installed() == "tinypkg-1.0.dist-info"));
                Assert.True(h.WaitFor(() => Harness.Read("logs/pip.stdout.log").Contains("===== 全部插件依赖修复 完成")));
                // Occurrences are counted by splitting on the command: a log holding it twice
                // splits into three pieces, and 3 - 1 = 2, one run for 内核修复 and one for 一键修复缺失项. A
                // third run would fail the check.
                Assert.Equal(2, Harness.Read("logs/pip.stdout.log").Split(new[] { core }, System.StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void RepairPluginRepairsTheChosenNodeOrAllAndSaysWhatIsMissing()
        {
            using (var h = EnvPage("nodeA", "nodeB", "nodeC"))
            {
                Wheel("1.0");
                RequirementsOf("nodeA");
                // The plugin selector is identified by its 全部插件 entry; Single fails if no combo
                // box, or more than one, holds it.
                ComboBox plugins = h.All<ComboBox>().Single(c => c.Items.Contains("全部插件"));
                plugins.SelectedItem = "nodeB";
                h.Click("修复该插件");
                // nodeB has a folder but no requirements.txt.
                Assert.Equal("该插件没有 requirements.txt", h.Hint);
                // Deleting nodeC after the page has loaded leaves it selectable while its folder
                // is gone, which reaches the missing-folder hint.
                Directory.Delete(Path.Combine(Harness.Root, "ComfyUI", "custom_nodes", "nodeC"));
                plugins.SelectedItem = "nodeC";
                h.Click("修复该插件");
                Assert.Equal("找不到插件目录：nodeC", h.Hint);
                plugins.SelectedItem = "nodeA";
                h.Click("修复该插件");
                Assert.True(h.WaitFor(() => Installed() == "tinypkg-1.0.dist-info"));
                plugins.SelectedItem = "全部插件";
                h.Click("修复该插件");
                // Only nodeA has a requirements.txt at this point, so the sequential task counts
                // 1.
                Assert.Contains("已创建顺序修复任务，共 1 个 requirements.txt。", Harness.Log);
                h.Click("全部修复");
                // Three pieces after the split means the marker occurs exactly twice in the log at
                // this point.
                Assert.True(h.WaitFor(() => Harness.Read("logs/pip.stdout.log").Split(new[] { "[pip] install -r" }, System.StringSplitOptions.None).Length == 3));
                File.Delete(Path.Combine(Harness.Root, "ComfyUI", "custom_nodes", "nodeA", "requirements.txt"));
                // With nodeA's file removed, no node has a requirements.txt, so 全部修复 stops with a
                // hint instead of starting pip.
                h.Click("全部修复");
                Assert.Equal("没有找到可修复的插件依赖文件", h.Hint);
            }
        }

        [Fact]
        public void TorchInstallUsesTheChosenCudaIndexAndCheckOnlyRunsTheCheck()
        {
            using (var h = EnvPage())
            {
                // The CUDA selector is the only combo box holding the 仅检测，不安装 entry.
                ComboBox torch = h.All<ComboBox>().Single(c => c.Items.Contains("仅检测，不安装"));
                // The first click uses the initial selection and the next uses index 1; across the
                // two clicks, the log must hold both the cu128 and the cu129 index URLs.
                h.Click("一键安装");
                torch.SelectedIndex = 1;
                h.Click("一键安装");
                Assert.True(h.WaitFor(() => Harness.Read("logs/pip.stdout.log").Contains("install torch torchvision torchaudio --index-url https://download.pytorch.org/whl/cu128")));
                Assert.Contains("install torch torchvision torchaudio --index-url https://download.pytorch.org/whl/cu129", Harness.Read("logs/pip.stdout.log"));
                // Index 2 must run only the Python check, which shows up as its torch import
                // error.
                torch.SelectedIndex = 2;
                h.Click("一键安装");
                Assert.True(h.WaitFor(() => Harness.Read("logs/python-check.err.log").Contains("No module named 'torch'")));
            }
        }

        [Fact]
        public void SinglePackageInstallsUpdatesAndUninstallsAndAsksForAName()
        {
            using (var h = EnvPage())
            {
                // An empty package field gives the name prompt without running pip.
                h.Click("安装");
                Assert.Equal("请输入要安装的依赖名称。", h.Hint);
                Wheel("1.0");
                // Removes any =1.0 file left in ComfyUI by an earlier run, so the assertion below
                // only catches a file made by this install; such a file appears if >=1.0 is
                // treated as output redirection instead of being passed to pip.
                File.Delete(Path.Combine(Harness.Root, "ComfyUI", "=1.0"));
                // The whole field reaches pip as arguments, so --find-links here points pip at the
                // local wheels.
                h.Field<TextBox>("packageText").Text = "tinypkg>=1.0 --find-links " + Wheels;
                h.Click("安装");
                Assert.True(h.WaitFor(() => Installed() == "tinypkg-1.0.dist-info"));
                Assert.False(File.Exists(Path.Combine(Harness.Root, "ComfyUI", "=1.0")), "the version constraint must reach pip, not redirect its output");
                Assert.Contains("-m pip install tinypkg>=1.0 --find-links", Harness.Read("logs/pip.stdout.log"));
                Wheel("1.1");
                // With a 1.1 wheel now in the folder, 更新 must upgrade the installed 1.0.
                h.Click("更新");
                Assert.True(h.WaitFor(() => Installed() == "tinypkg-1.1.dist-info"));
                h.Field<TextBox>("packageText").Text = "tinypkg";
                h.Click("卸载");
                Assert.True(h.WaitFor(() => Installed() == ""));
            }
        }

        [Fact]
        public void WheelIsPickedAndInstalledAndABadPathIsRefused()
        {
            using (var h = EnvPage())
            {
                // Index 1 picks the second button labelled 安装 in traversal order, the wheel
                // install; index 0 is the package install used by the test above.
                h.Click("安装", 1);
                Assert.Equal("请选择 .whl 文件", h.Hint);
                h.Field<TextBox>("wheelText").Text = Path.Combine(Wheels, "missing.whl");
                h.Click("安装", 1);
                // A path to a missing file is refused, and so is an existing file that is not a
                // .whl, with the same hint.
                Assert.Equal("Wheel 文件不可用", h.Hint);
                h.Field<TextBox>("wheelText").Text = Path.Combine(Harness.Root, "QuataVel.exe");
                h.Click("安装", 1);
                Assert.Equal("Wheel 文件不可用", h.Hint);
                // FileAnswer is typed into the file dialog that 打开 shows and the dialog is
                // accepted, so the chosen path must land in wheelText.
                h.FileAnswer = Wheel("1.0");
                h.Click("打开");
                Assert.Equal(h.FileAnswer, h.Field<TextBox>("wheelText").Text);
                h.Click("安装", 1);
                Assert.True(h.WaitFor(() => Installed() == "tinypkg-1.0.dist-info"));
            }
        }

        [Fact]
        public void OpenButtonsOpenTheProjectComfyUIAndLogsFolders()
        {
            using (var h = EnvPage())
            {
                // Printed captures what the started programs write; the project folder listing
                // contains QuataVel.exe, and the ComfyUI folder listing contains main.py.
                Assert.Contains("QuataVel.exe", h.Printed("打开项目目录", "QuataVel.exe"));
                Assert.Contains("main.py", h.Printed("打开ComfyUI", "main.py"));
                Assert.StartsWith(Path.Combine(Harness.Root, "logs"), h.Printed("打开日志", "launcher-ui.log"));
            }
        }

        [Fact]
        public void InstallPsPluginShowsWhereItWasInstalled()
        {
            using (var h = EnvPage())
            {
                h.Click("一键安装PS插件");
                // Single also requires that exactly one message box was shown.
                Assert.Contains("已安装：" + Harness.PluginTarget, h.Messages.Single());
                Assert.True(File.Exists(Path.Combine(Harness.PluginTarget, "manifest.json")));
            }
        }

        [Fact]
        public void PluginInstallSwitchesToThePluginPage()
        {
            using (var h = EnvPage())
            {
                h.Click("插件安装");
                // currentPage is a private field read by reflection; Button throws if the plugin
                // page's 一键安装到 PS button is absent.
                Assert.Equal("plugin", h.Field<string>("currentPage"));
                Assert.NotNull(h.Button("一键安装到 PS"));
            }
        }
    }
}
