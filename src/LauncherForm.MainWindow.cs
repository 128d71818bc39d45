/*
 * Builds and styles the launcher's borderless main window and holds the helpers that its pages
 * share. BuildLayout creates a fixed title bar, a content panel, a right-hand navigation sidebar
 * with a status readout, and a bottom hint strip; each sidebar button swaps what contentPanel
 * shows by calling one of the Show*Page methods. The same file turns the launcher's saved fields
 * (comfyRoot, pythonExe, gitExe, vramMode, cudaAllocator, crossAttentionMode, the two flags and
 * customLaunchArgs) into a settings file, a main.py command line, combo-box indexes and
 * environment reports. Plugin-repair and Torch-install helpers find requirements.txt files and
 * hand pip arguments to InvokePip or InvokePipBatch. BuildLayout must run before any Show*Page
 * method, because those use the nav buttons and contentPanel that it assigns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace QuataVel
{
    public sealed partial class LauncherForm : Form
    {
        private void BuildLayout()
        {
            // Two rows: a 40-pixel title bar on top, and a second row at 100 percent that takes
            // all the remaining height.
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = bg, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0) };
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(main);

            Panel titleBar = new Panel { Dock = DockStyle.Fill, Height = 40, BackColor = titleBg, Margin = new Padding(0) };
            titleBar.MouseDown += (sender, e) =>
            {
                // Releasing mouse capture and then sending WM_NCLBUTTONDOWN (0xA1) with HTCAPTION
                // (2) makes Windows start a native drag of the window, as if the user had grabbed
                // a standard caption bar.
                if (e.Button == MouseButtons.Left) { NativeMethods.ReleaseCapture(); NativeMethods.SendMessage(Handle, 0xA1, 2, 0); }
            };
            // The 56-pixel left padding leaves room for the 28-pixel logo, which is placed by hand
            // at Left 18. The logo ends at x = 46, so the text starts 10 pixels past it.
            Label titleText = new Label
            {
                Text = "GALVIRIA 启动器",
                Dock = DockStyle.Left,
                Width = 260,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(56, 0, 0, 0),
                ForeColor = text,
                Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold)
            };
            PictureBox titleLogo = new PictureBox
            {
                Left = 18,
                Top = 7,
                Width = 28,
                Height = 28,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = LoadLauncherLogo()
            };
            titleBar.Controls.Add(titleLogo);
            titleBar.Controls.Add(titleText);
            // Both chrome buttons dock Right. Close is added first, so it takes the outermost
            // position and minimize sits to its left.
            Button close = ChromeButton("×");
            close.Dock = DockStyle.Right;
            close.Click += (sender, e) => Close();
            Button minimize = ChromeButton("—");
            minimize.Dock = DockStyle.Right;
            minimize.Click += (sender, e) => WindowState = FormWindowState.Minimized;
            titleBar.Controls.Add(close);
            titleBar.Controls.Add(minimize);
            main.Controls.Add(titleBar, 0, 0);

            Panel root = new Panel { Dock = DockStyle.Fill, BackColor = bg, Margin = new Padding(0) };
            main.Controls.Add(root, 0, 1);

            // The body has two columns: content takes the remaining width and the sidebar is fixed
            // at 136 pixels on the right.
            TableLayoutPanel bodyLayout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = bg, ColumnCount = 2, RowCount = 1, Margin = new Padding(0), Padding = new Padding(0) };
            bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136));
            root.Controls.Add(bodyLayout);

            contentPanel = new Panel { Dock = DockStyle.Fill, BackColor = bg, Margin = new Padding(0) };
            bodyLayout.Controls.Add(contentPanel, 0, 0);

            Panel sidebar = new Panel { Dock = DockStyle.Fill, Width = 136, BackColor = sidebarBg, Margin = new Padding(0) };
            bodyLayout.Controls.Add(sidebar, 1, 0);
            startNav = SideButton("▶  启动");
            envNav = SideButton("◆  环境");
            settingsNav = SideButton("⚙  设置");
            memberNav = SideButton("★  会员");
            pluginNav = SideButton("▣  插件安装");
            guideNav = SideButton("□  教程");
            // Buttons are 82 pixels tall and placed 90 pixels apart, which leaves an 8-pixel gap
            // between them. The last button ends at y = 540, so a sidebar shorter than that clips
            // it.
            startNav.Top = 8;
            envNav.Top = 98;
            settingsNav.Top = 188;
            memberNav.Top = 278;
            pluginNav.Top = 368;
            guideNav.Top = 458;
            startNav.Click += (sender, e) => ShowStartPage();
            envNav.Click += (sender, e) => ShowEnvPage();
            settingsNav.Click += (sender, e) => ShowSettingsPage();
            memberNav.Click += (sender, e) => ShowMemberPage();
            pluginNav.Click += (sender, e) => ShowPluginInstallPage();
            guideNav.Click += (sender, e) => ShowGuidePage();
            sidebar.Controls.Add(startNav);
            sidebar.Controls.Add(envNav);
            sidebar.Controls.Add(settingsNav);
            sidebar.Controls.Add(memberNav);
            sidebar.Controls.Add(pluginNav);
            sidebar.Controls.Add(guideNav);
            // The initial Left of 36 only holds until the first resize. After that, the sidebar
            // handler centres the panel, for example (136 - 94) / 2 = 21.
            Panel statusPanel = new Panel { Left = 36, Width = 94, Height = 46, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            // The panel sits 58 pixels above the sidebar's bottom edge, for example at Top 542
            // when the sidebar is 600 tall. Math.Max keeps it at 0 or more when the sidebar is
            // very short.
            statusPanel.Top = sidebar.Height - 58;
            statusPanel.Resize += (sender, e) => statusPanel.Left = Math.Max(0, (statusPanel.Parent.Width - statusPanel.Width) / 2);
            sidebar.Resize += (sender, e) => { statusPanel.Top = Math.Max(0, sidebar.Height - 58); statusPanel.Left = Math.Max(0, (sidebar.Width - statusPanel.Width) / 2); };
            // The dot starts in a dim red and the label reads "not connected". Other code is
            // expected to update statusDot, statusText and pidText through these fields.
            statusDot = new Panel { Left = 0, Top = 9, Width = 8, Height = 8, BackColor = Color.FromArgb(128, 58, 45) };
            statusText = new Label { Left = 16, Top = 0, Width = 80, Height = 24, Text = "未连接", ForeColor = muted };
            pidText = new Label { Left = 0, Top = 23, Width = 110, Height = 18, Text = "", ForeColor = Color.FromArgb(150, 138, 98), Font = new Font("Microsoft YaHei UI", 8F) };
            statusPanel.Controls.Add(statusDot);
            statusPanel.Controls.Add(statusText);
            statusPanel.Controls.Add(pidText);
            sidebar.Controls.Add(statusPanel);

            // The strip spans the root width minus the sidebar, so it sits under the content
            // column only, with a floor of 200 pixels. For example, a 1000-pixel root gives 1000 -
            // 136 = 864.
            hintText = new Label { Left = 0, Top = root.Height - 30, Width = Math.Max(200, root.Width - sidebar.Width), Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.FromArgb(216, 224, 229), ForeColor = Color.FromArgb(116, 88, 32), Text = "准备就绪", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(18, 0, 0, 0), Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold) };
            // The root is laid out by docking, so its size is not final when the strip is created.
            // This handler recomputes the strip's top and width on every resize so that it stays
            // pinned to the bottom.
            root.Resize += (sender, e) => { hintText.Top = Math.Max(0, root.Height - hintText.Height); hintText.Left = 0; hintText.Width = Math.Max(200, root.Width - sidebar.Width); };
            root.Controls.Add(hintText);
            // bodyLayout fills the whole root. Bringing the hint strip to the front keeps it drawn
            // over the bottom of the content area.
            hintText.BringToFront();
        }

        private Button ChromeButton(string label)
        {
            // Title-bar buttons use the title background as their border colour, so only the hover
            // colour shows them as buttons.
            Button button = new Button { Text = label, Width = 42, Height = 30, FlatStyle = FlatStyle.Flat, ForeColor = muted, BackColor = titleBg, Margin = new Padding(0), Font = new Font("Microsoft YaHei UI", 10F) };
            button.FlatAppearance.BorderColor = titleBg;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 238, 242);
            return button;
        }

        private Button SideButton(string label)
        {
            Button button = new Button { Text = label, Left = 18, Width = 118, Height = 82, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(18, 0, 14, 0), ForeColor = text, BackColor = Color.FromArgb(248, 251, 253), Font = new Font("Microsoft YaHei UI", 11F) };
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 238, 242);
            return button;
        }

        /// <summary>
        /// When primary is true, the button gets the accent fill and dark bold text; otherwise it
        /// gets the light style used by the sidebar. The 4-pixel margin matters only when the
        /// button is placed inside a layout panel.
        /// </summary>
        private Button ToolButton(string label, int width, bool primary)
        {
            Button button = new Button { Text = label, Width = width, Height = 48, FlatStyle = FlatStyle.Flat, BackColor = primary ? accent : Color.FromArgb(248, 251, 253), ForeColor = primary ? Color.FromArgb(22,16,5) : text, Font = new Font("Microsoft YaHei UI", 10F, primary ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(4) };
            button.FlatAppearance.BorderColor = primary ? accent : border;
            button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(239,200,124) : Color.FromArgb(232,238,242);
            return button;
        }

        private Label SectionTitle(string label) { return new Label { Text = label, ForeColor = text, Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold), Height = 28, Dock = DockStyle.Top }; }
        private Panel Card()
        {
            // FlatStyle panels draw no border of their own, so the Paint handler draws a one-pixel
            // solid border in the shared border colour.
            Panel panel = new Panel { BackColor = cardBg, Height = 84, Padding = new Padding(16), Margin = new Padding(16, 8, 16, 8) };
            panel.Paint += (sender, e) => { ControlPaint.DrawBorder(e.Graphics, panel.ClientRectangle, border, ButtonBorderStyle.Solid); };
            return panel;
        }


        private TextBox InputBox(string value) { return new TextBox { Text = value, BackColor = inputBg, ForeColor = text, BorderStyle = BorderStyle.FixedSingle, Height = 34, Font = new Font("Microsoft YaHei UI", 10F) }; }

        /// <summary>
        /// Items are added in the order given and the first one is selected. Callers can rely on
        /// SelectedIndex being 0 unless they passed no items.
        /// </summary>
        private ComboBox Combo(params string[] items) { ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = inputBg, ForeColor = text, FlatStyle = FlatStyle.Flat, Height = 34, Font = new Font("Microsoft YaHei UI", 10F) }; combo.Items.AddRange(items); if (combo.Items.Count > 0) combo.SelectedIndex = 0; return combo; }

        private Icon LoadLauncherIcon()
        {
            // If the icon file is missing or fails to load, the exception is swallowed and the
            // stock application icon is used instead.
            try
            {
                string ico = Path.Combine(projectRoot, "assets", "pelrerix-logo.ico");
                if (File.Exists(ico)) return new Icon(ico);
            }
            catch { }
            return SystemIcons.Application;
        }

        private Image LoadLauncherLogo()
        {
            try
            {
                string png = Path.Combine(projectRoot, "assets", "pelrerix-logo.png");
                // Image.FromFile keeps the PNG file open for as long as the image is alive.
                if (File.Exists(png)) return Image.FromFile(png);
            }
            catch { }
            // The fallback logo is a 28-by-28 transparent bitmap with a 24-pixel accent-coloured
            // circle inset by 2 pixels.
            Bitmap bitmap = new Bitmap(28, 28);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (SolidBrush brush = new SolidBrush(accent))
            {
                g.Clear(Color.Transparent);
                g.FillEllipse(brush, 2, 2, 24, 24);
            }
            return bitmap;
        }

        private void CreateDesktopShortcut(bool showMessage)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcut = Path.Combine(desktop, "XNH启动器.lnk");
                string exe = Path.Combine(projectRoot, "QuataVel.exe");
                string ico = Path.Combine(projectRoot, "assets", "pelrerix-logo.ico");
                // The shortcut is created through the WScript.Shell COM object in an inline
                // PowerShell script. Every path is placed inside a single-quoted PowerShell
                // literal, which is why each one goes through EscapePowerShell. IconLocation is
                // set only when the .ico file exists.
                string script =
                    "$w=New-Object -ComObject WScript.Shell; " +
                    "$s=$w.CreateShortcut('" + EscapePowerShell(shortcut) + "'); " +
                    "$s.TargetPath='" + EscapePowerShell(exe) + "'; " +
                    "$s.WorkingDirectory='" + EscapePowerShell(projectRoot) + "'; " +
                    (File.Exists(ico) ? "$s.IconLocation='" + EscapePowerShell(ico) + "'; " : "") +
                    "$s.Save()";
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command " + Quote(script))
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // The method waits up to 8000 ms. A timeout or a non-zero exit code throws, and
                // the catch below turns that into a log line and, optionally, an error dialog.
                using (Process p = Process.Start(psi)) { if (p != null && !(p.WaitForExit(8000) && p.ExitCode == 0)) throw new Exception("powershell 执行失败或超时。"); }
                AddLog("桌面快捷方式已创建：" + shortcut);
                SetHint("桌面快捷方式已创建");
                // When showMessage is false, success and failure are reported only through the log
                // (and, on success, the hint strip), with no modal dialog.
                if (showMessage) MessageBox.Show(this, "桌面已经添加快捷方式。", "快捷方式", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AddLog("创建快捷方式失败：" + ex.Message);
                if (showMessage) MessageBox.Show(this, "创建快捷方式失败：" + ex.Message, "快捷方式", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Doubling a single quote is the only escape that exists inside a PowerShell single-quoted
        /// string. For example, O'Neil becomes O''Neil. A null value becomes an empty string.
        /// </summary>
        private string EscapePowerShell(string value) { return (value ?? "").Replace("'", "''"); }

        private void SaveLauncherSettings()
        {
            string configDir = Path.Combine(projectRoot, "config");
            Directory.CreateDirectory(configDir);
            // The JSON is assembled by hand line by line. The python and git paths are each
            // written under two keys with the same value. The two booleans are written as the
            // quoted strings "true" or "false", not as JSON booleans.
            string[] lines = new string[]
            {
                "{",
                "  \"comfyRoot\": \"" + JsonEscape(comfyRoot) + "\",",
                "  \"pythonPath\": \"" + JsonEscape(pythonExe) + "\",",
                "  \"pythonExe\": \"" + JsonEscape(pythonExe) + "\",",
                "  \"gitPath\": \"" + JsonEscape(gitExe) + "\",",
                "  \"gitExe\": \"" + JsonEscape(gitExe) + "\",",
                "  \"vramMode\": \"" + JsonEscape(vramMode) + "\",",
                "  \"cudaAllocator\": \"" + JsonEscape(cudaAllocator) + "\",",
                "  \"crossAttentionMode\": \"" + JsonEscape(crossAttentionMode) + "\",",
                "  \"autoShowWindow\": \"" + (autoShowWindow ? "true" : "false") + "\",",
                "  \"disableMetadata\": \"" + (disableMetadata ? "true" : "false") + "\",",
                "  \"customLaunchArgs\": \"" + JsonEscape(customLaunchArgs) + "\",",
                "  \"savedAt\": \"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\"",
                "}"
            };
            // File.WriteAllLines with Encoding.UTF8 writes a byte-order mark at the start of the
            // file. Each call overwrites the whole file.
            File.WriteAllLines(Path.Combine(configDir, "launcher-settings.json"), lines, Encoding.UTF8);
        }

        /// <summary>
        /// Only backslashes and double quotes are escaped. For example, C:\a"b becomes C:\\a\"b.
        /// Null becomes an empty string.
        /// </summary>
        private string JsonEscape(string value) { return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

        /// <summary>
        /// Builds a single argument string for main.py from the saved fields. Example: lowvram,
        /// auto allocator, disableXformers, metadata off and a custom value of " --port 8189 " give
        /// "main.py --lowvram --disable-xformers --use-pytorch-cross-attention --disable-metadata
        /// --port 8189".
        /// </summary>
        private string BuildComfyArguments()
        {
            List<string> args = new List<string> { "main.py" };
            // Any vramMode other than the three names matched here, such as "auto", adds no VRAM
            // flag.
            if (vramMode.Equals("lowvram", StringComparison.OrdinalIgnoreCase)) args.Add("--lowvram");
            else if (vramMode.Equals("normalvram", StringComparison.OrdinalIgnoreCase)) args.Add("--normalvram");
            else if (vramMode.Equals("highvram", StringComparison.OrdinalIgnoreCase)) args.Add("--highvram");
            if (cudaAllocator.Equals("cudaMallocAsync", StringComparison.OrdinalIgnoreCase)) args.Add("--cuda-malloc");
            else if (cudaAllocator.Equals("disableCudaMalloc", StringComparison.OrdinalIgnoreCase)) args.Add("--disable-cuda-malloc");
            if (crossAttentionMode.Equals("disableXformers", StringComparison.OrdinalIgnoreCase))
            {
                args.Add("--disable-xformers");
                args.Add("--use-pytorch-cross-attention");
            }
            if (disableMetadata) args.Add("--disable-metadata");
            // The custom text is trimmed and appended as one piece without being split or quoted,
            // so it reaches the command line exactly as the user typed it.
            if (!string.IsNullOrWhiteSpace(customLaunchArgs)) args.Add(customLaunchArgs.Trim());
            return string.Join(" ", args.ToArray());
        }

        /// <summary>
        /// This function and its inverse map to combo positions 0 auto, 1 lowvram, 2 normalvram, 3
        /// highvram. An unknown name maps to 0, so a round trip turns it into "auto".
        /// </summary>
        private static int VramIndex(string value)
        {
            if (value.Equals("lowvram", StringComparison.OrdinalIgnoreCase)) return 1;
            if (value.Equals("normalvram", StringComparison.OrdinalIgnoreCase)) return 2;
            if (value.Equals("highvram", StringComparison.OrdinalIgnoreCase)) return 3;
            return 0;
        }
        private static string VramModeFromIndex(int index)
        {
            if (index == 1) return "lowvram";
            if (index == 2) return "normalvram";
            if (index == 3) return "highvram";
            return "auto";
        }
        private static int CudaIndex(string value)
        {
            if (value.Equals("cudaMallocAsync", StringComparison.OrdinalIgnoreCase)) return 1;
            if (value.Equals("disableCudaMalloc", StringComparison.OrdinalIgnoreCase)) return 2;
            return 0;
        }
        private static string CudaModeFromIndex(int index)
        {
            if (index == 1) return "cudaMallocAsync";
            if (index == 2) return "disableCudaMalloc";
            return "auto";
        }
        /// <summary>
        /// The cross-attention order differs from the other two mappings: 0 is "tryXformers", 1 is
        /// "auto" and 2 is "disableXformers". An unknown name therefore falls back to
        /// "tryXformers", not "auto".
        /// </summary>
        private static int CrossAttentionIndex(string value)
        {
            if (value.Equals("auto", StringComparison.OrdinalIgnoreCase)) return 1;
            if (value.Equals("disableXformers", StringComparison.OrdinalIgnoreCase)) return 2;
            return 0;
        }
        private static string CrossAttentionModeFromIndex(int index)
        {
            if (index == 1) return "auto";
            if (index == 2) return "disableXformers";
            return "tryXformers";
        }
        private static void SelectComboIndex(ComboBox combo, int index)
        {
            if (combo == null || combo.Items.Count == 0) return;
            // The index is clamped into the valid range. For example, index 5 with 3 items selects
            // 2, and -1 selects 0.
            combo.SelectedIndex = Math.Max(0, Math.Min(index, combo.Items.Count - 1));
        }

        /// <summary>
        /// Gives a one-line status built from three file-system checks joined by four spaces. Torch
        /// is looked for in the project's shared python311 site-packages, not next to pythonExe.
        /// </summary>
        private string EnvironmentSummary()
        {
            string pythonText = File.Exists(pythonExe) ? "Python 正常" : "Python 缺失";
            string comfyText = File.Exists(Path.Combine(comfyRoot, "main.py")) ? "ComfyUI 正常" : "ComfyUI 缺失";
            string sharedSite = Path.Combine(projectRoot, "python311", "Lib", "site-packages");
            string torchText = Directory.Exists(Path.Combine(sharedSite, "torch")) ? "Torch 已安装" : "Torch 未确认";
            return pythonText + "    " + comfyText + "    " + torchText;
        }

        private string EnvironmentDetailText()
        {
            string sharedSite = Path.Combine(projectRoot, "python311", "Lib", "site-packages");
            bool bridgeOk;
            bool comfyOk;
            // CheckRuntimeHealth fills both flags. The port numbers in the text lines below are
            // labels only and are not used in any check here.
            CheckRuntimeHealth(out bridgeOk, out comfyOk);
            List<string> lines = new List<string>();
            lines.Add("Python 解释器：" + (File.Exists(pythonExe) ? "正常  " + pythonExe : "缺失  " + pythonExe));
            lines.Add("Git 路径：" + (File.Exists(gitExe) ? "正常  " + gitExe : "缺失  " + gitExe));
            lines.Add("ComfyUI 主程序：" + (File.Exists(Path.Combine(comfyRoot, "main.py")) ? "正常  " + comfyRoot : "缺失  " + comfyRoot));
            lines.Add("Torch：" + (Directory.Exists(Path.Combine(sharedSite, "torch")) ? "已安装" : "未检测到"));
            lines.Add("xFormers：" + (Directory.Exists(Path.Combine(sharedSite, "xformers")) ? "已安装" : "未检测到"));
            lines.Add("桥接服务 7868：" + (bridgeOk ? "已连接" : "未连接"));
            lines.Add("ComfyUI 8188：" + (comfyOk ? "已连接" : "未连接"));
            List<string> targets = GetPluginInstallTargets();
            lines.Add("PS 插件目标：" + targets.Count + " 个  " + string.Join("；", targets.ToArray()));
            return string.Join("\r\n", lines.ToArray());
        }

        /// <summary>
        /// The first entry is the "all plugins" sentinel that RepairSelectedPlugin looks for.
        /// Folder names are sorted within each directory, the enabled directory is listed first,
        /// and a name already present is skipped, compared case-sensitively.
        /// </summary>
        private string[] CustomNodeItems()
        {
            List<string> items = new List<string> { "全部插件" };
            // The disabled-plugins directory is resolved under projectRoot/ComfyUI, not under
            // comfyRoot, so the two lists line up only when comfyRoot points to that folder.
            string[] dirs = { Path.Combine(comfyRoot, "custom_nodes"), Path.Combine(projectRoot, "ComfyUI", "custom_nodes.disabled-by-pelrerix") };
            foreach (string dir in dirs)
            {
                if (!Directory.Exists(dir)) continue;
                foreach (string child in Directory.GetDirectories(dir).OrderBy(Path.GetFileName))
                {
                    string name = Path.GetFileName(child);
                    if (!items.Contains(name)) items.Add(name);
                }
            }
            return items.ToArray();
        }

        private void InvokePythonCheck()
        {
            string code = "import sys; print(sys.version); import torch; print('torch', torch.__version__, 'cuda', torch.cuda.is_available())";
            // The check runs as a detached process with stdout and stderr sent to two files under
            // logsDir. The launcher does not wait for it or read its output.
            StartDetachedProcess(pythonExe, "-c " + Quote(code), projectRoot, Path.Combine(logsDir, "python-check.log"), Path.Combine(logsDir, "python-check.err.log"));
            AddLog("已启动 Python/Torch 检测，查看 logs\\python-check.log。");
            SetHint("检测命令已启动");
        }

        /// <summary>
        /// Index 2 runs the Python/Torch check instead of installing anything. Index 1 selects the
        /// cu128 wheel index, and every other index, including 0 or out-of-range values, selects
        /// cu129.
        /// </summary>
        private void InstallTorchProfile(int index)
        {
            if (index == 2) { InvokePythonCheck(); return; }
            string cuda = index == 1 ? "cu128" : "cu129";
            InvokePip("install torch torchvision torchaudio --index-url https://download.pytorch.org/whl/" + cuda);
        }

        private void RepairSelectedPlugin(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name == "全部插件") { RepairAllCustomNodeRequirements(); return; }
            // The enabled plugins folder is tried before the disabled one, so if both hold a
            // folder with this name, the enabled copy is repaired.
            string path = new[] { Path.Combine(comfyRoot, "custom_nodes", name), Path.Combine(projectRoot, "ComfyUI", "custom_nodes.disabled-by-pelrerix", name) }.FirstOrDefault(Directory.Exists);
            if (path == null) { AddLog("找不到插件目录：" + name); SetHint("找不到插件目录：" + name); return; }
            string requirements = Path.Combine(path, "requirements.txt");
            if (!File.Exists(requirements)) { AddLog("该插件没有 requirements.txt：" + name); SetHint("该插件没有 requirements.txt"); return; }
            SetHint("正在修复插件依赖：" + name);
            InvokePip("install -r " + Quote(requirements));
        }

        private void RepairAllCustomNodeRequirements()
        {
            List<string> reqs = new List<string>();
            string[] dirs = { Path.Combine(comfyRoot, "custom_nodes"), Path.Combine(projectRoot, "ComfyUI", "custom_nodes.disabled-by-pelrerix") };
            foreach (string dir in dirs)
            {
                if (!Directory.Exists(dir)) continue;
                // The search is recursive, so a requirements.txt nested anywhere inside a plugin,
                // not just at its top level, is also included.
                reqs.AddRange(Directory.GetFiles(dir, "requirements.txt", SearchOption.AllDirectories));
            }
            if (reqs.Count > 0)
            {
                // Duplicate paths are dropped. Each remaining file becomes its own "install -r"
                // command, and the commands are passed to InvokePipBatch as a single sequential
                // job.
                string[] pipArgs = reqs.Distinct().Select(req => "install -r " + Quote(req)).ToArray();
                InvokePipBatch(pipArgs, "全部插件依赖修复");
                AddLog("已创建顺序修复任务，共 " + pipArgs.Length + " 个 requirements.txt。");
            }
            else
            {
                AddLog("没有找到 custom_nodes requirements.txt。");
                SetHint("没有找到可修复的插件依赖文件");
            }
        }

        private void SetActive(Button active)
        {
            // Every nav button is first reset to the idle style. Then only the active button is
            // restyled, so exactly one of the six shows as selected.
            Button[] all = { startNav, envNav, settingsNav, memberNav, pluginNav, guideNav };
            foreach (Button b in all) { b.BackColor = Color.FromArgb(248, 251, 253); b.ForeColor = text; b.FlatAppearance.BorderColor = border; }
            active.BackColor = Color.FromArgb(96, 105, 118); active.ForeColor = Color.White; active.FlatAppearance.BorderColor = accent;
        }

        /// <summary>
        /// Removes all of the current page's controls from contentPanel before each page builds its
        /// own.
        /// </summary>
        private void ClearContent() { contentPanel.Controls.Clear(); }
        private Panel TopBar()
        {
            Panel panel = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = titleBg };
            panel.Paint += (sender, e) => ControlPaint.DrawBorder(e.Graphics, panel.ClientRectangle, border, ButtonBorderStyle.Solid);
            return panel;
        }
        private void ShowStartPage()
        {
            currentPage = "start";
            SetActive(startNav);
            ClearContent();
            Panel top = TopBar();
            Button folder = ToolButton("文件夹", 92, false);
            folder.Left = 12; folder.Top = 10;
            folder.Click += (sender, e) => Process.Start("explorer.exe", projectRoot);
            top.Controls.Add(folder);
            Button shortcut = ToolButton("快捷方式", 104, false);
            shortcut.Left = 112; shortcut.Top = 10;
            shortcut.Click += (sender, e) => CreateDesktopShortcut(true);
            top.Controls.Add(shortcut);
            Button start = ToolButton("▶  一键启动", 120, true);
            Button restart = ToolButton("重新启动", 104, false);
            Button stop = ToolButton("终止进程", 104, false);
            Button diag = ToolButton("生成诊断包", 112, false);
            Button clear = ToolButton("清空日志", 96, false);
            Button follow = ToolButton("跟随滚动", 88, true);
            Button[] buttons = { start, restart, stop, diag, clear, follow };
            // The six buttons are laid out right to left from 12 pixels inside the right edge,
            // with 8-pixel gaps. With a width of 900, start lands at 768, restart at 656, stop at
            // 544, diag at 424, clear at 320 and follow at 224.
            top.Resize += (sender, e) => { int left = Math.Max(12, top.Width - 12); foreach (Button b in buttons) { left -= b.Width; b.Left = left; left -= 8; } };
            // The same placement runs once right away, because the handler above fires only on
            // later size changes.
            int buttonLeft = Math.Max(12, top.Width - 12);
            foreach (Button b in buttons) { buttonLeft -= b.Width; b.Left = buttonLeft; buttonLeft -= 8; }
            foreach (Button b in buttons) { b.Top = 10; top.Controls.Add(b); }
            start.Click += (sender, e) => StartAll();
            restart.Click += (sender, e) => RestartAll();
            stop.Click += (sender, e) => StopManagedPorts();
            diag.Click += (sender, e) => NewDiagnosticPack();
            clear.Click += (sender, e) => ClearLauncherLogs();
            // The follow toggle gets the bar, its own button, the button row and the form through
            // a separate state object, whose ToggleFollowLog method is the click handler.
            follow.Click += new LogToolbarState { top = top, follow = follow, buttons = buttons, form = this }.ToggleFollowLog;

            contentPanel.Controls.Add(top);
            // A new log text box is created on every visit to the start page and replaces the
            // logBox field that other log code writes to.
            logBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true, BackColor = Color.FromArgb(22, 22, 22), ForeColor = Color.FromArgb(235, 229, 205), BorderStyle = BorderStyle.None, Font = new Font("Consolas", 10F), Dock = DockStyle.Fill, Margin = new Padding(8) };
            Panel logPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8), BackColor = bg };
            logPanel.Controls.Add(logBox);
            contentPanel.Controls.Add(logPanel);
            // These two BringToFront calls set the final z-order of the fill-docked log panel and
            // the top-docked toolbar inside contentPanel.
            logPanel.BringToFront();
            top.BringToFront();
            // This call comes after logBox has been replaced, so the log tail is loaded into the
            // text box that is now visible.
            RefreshLogTail();
        }
    }
}
