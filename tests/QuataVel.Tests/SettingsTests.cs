/*
 * Checks that the settings page saves the Python path and the launch arguments to
 * config/launcher-settings.json, and that the saved values change the ComfyUI command line. Each
 * test opens the launcher through Harness and finds controls by visible text, field name, font or
 * position. It then checks the shown messages and the saved JSON. Finally it runs
 * Harness.StartServices and reads the START line in logs/comfyui.stdout.log to see which command
 * actually ran.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuataVel.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedPythonPathIsUsedByTheNextStart()
        {
            // The path differs from the default python311/python.exe shown in the box, so each
            // later assertion can tell the saved value from the default.
            string python = Path.Combine(Harness.Root, "python311", "bin", "python");
            using (var h = new Harness().Open())
            {
                h.Click("⚙  设置");
                Assert.Equal(Path.Combine(Harness.Root, "python311", "python.exe"), h.Field<TextBox>("pythonPathText").Text);
                h.Field<TextBox>("pythonPathText").Text = python;
                h.Click("保存路径");
                Assert.Contains("启动路径已保存，一键启动时会使用新的 Python 和 Git 路径。", h.Messages);
                Assert.Contains("\"pythonPath\": \"" + python + "\"", Harness.Read("config/launcher-settings.json"));
                h.Form.Close();
                // Reopening after Close proves that the path comes back from the settings file and
                // not from the old form's controls.
                h.Open().Click("⚙  设置");
                Assert.Equal(python, h.Field<TextBox>("pythonPathText").Text);
                Harness.StartServices();
                Assert.Contains("START " + python + " main.py", Harness.Read("logs/comfyui.stdout.log"));
            }
        }

        [Fact]
        public void LaunchArgumentsPreviewSaveResetAndReachComfyUI()
        {
            using (var h = new Harness().Open())
            {
                h.Click("⚙  设置");
                ComboBox[] combos = h.All<ComboBox>().ToArray();
                // Single fails the test unless exactly one text box has the Consolas font or a
                // height of 44.
                TextBox preview = h.All<TextBox>().Single(t => t.Font.Name == "Consolas" || t.Height == 44);
                combos[0].SelectedIndex = 1;
                combos[1].SelectedIndex = 2;
                combos[2].SelectedIndex = 2;
                h.All<CheckBox>().Single(c => c.Text == "禁用元数据").Checked = true;
                // The free-text arguments box has no field lookup here and is picked by its Top of
                // 212.
                h.All<TextBox>().Single(t => t.Top == 212).Text = "--preview-method auto";
                // The preview order is VRAM mode, cross-attention, allocator, a fixed
                // --windows-standalone-build, metadata, then the free text appended verbatim.
                Assert.Equal("--lowvram --disable-xformers --disable-cuda-malloc --windows-standalone-build --disable-metadata --preview-method auto", preview.Text);
                h.Click("保存参数");
                Assert.Contains("启动参数已保存。", h.Messages);
                string settings = Harness.Read("config/launcher-settings.json");
                Assert.Contains("\"vramMode\": \"lowvram\"", settings);
                Assert.Contains("\"cudaAllocator\": \"disableCudaMalloc\"", settings);
                Assert.Contains("\"crossAttentionMode\": \"disableXformers\"", settings);
                Assert.Contains("\"disableMetadata\": \"true\"", settings);
                // Resetting changes only the controls and the preview, which becomes
                // "--use-xformers " with a trailing space. It does not save, so the start below
                // still uses the saved low-VRAM settings.
                h.Click("恢复默认");
                Assert.True(combos.All(c => c.SelectedIndex == 0));
                Assert.Equal("--use-xformers ", preview.Text);
                Harness.StartServices();
                // The real command order differs from the preview: the allocator comes before
                // cross-attention, disableXformers adds --use-pytorch-cross-attention, and
                // --windows-standalone-build is absent.
                Assert.Contains("main.py --lowvram --disable-cuda-malloc --disable-xformers --use-pytorch-cross-attention --disable-metadata --preview-method auto", Harness.Read("logs/comfyui.stdout.log"));
            }
        }
    }
}
