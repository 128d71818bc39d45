/*
 * Builds two pages of the launcher window: an environment page with buttons that start pip, plugin
 * and repair actions, and a settings page that edits the Python and Git paths and the ComfyUI
 * launch options. Each builder sets currentPage, marks its nav entry, clears the content area,
 * then adds a top bar and a scrolling panel of cards. The helpers these buttons call, such as
 * InvokePip, InstallTorchProfile and SaveLauncherSettings, do the actual work. The settings page
 * copies form fields into its controls and writes them back only when a save button is clicked.
 * Resizing a page's scroll panel calls the builder again, so every control on that page is
 * recreated.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace QuataVel
{
	public sealed partial class LauncherForm : Form
	{
	        /// <summary>
	        /// currentPage is set before any panel exists, so the resize handler below can tell
	        /// whether this page is still the one on show.
	        /// </summary>
	        private void ShowEnvPage()
	        {
	            currentPage = "env";
	            SetActive(envNav);
	            ClearContent();

			Panel top = TopBar();
	            Button overviewBtn = ToolButton("环境总览", 92, true);
		overviewBtn.Left = 12; overviewBtn.Top = 10;
		Button detect = ToolButton("一键检测依赖冲突项", 176, true);
		Button list = ToolButton("依赖列表", 96, false);
		Button installPlugin = ToolButton("插件安装", 96, false);
		// Places the three right-hand buttons from the right edge leftward: detect sits 12 px from
		// the right edge but never left of x = 12, and each button to its left sits 8 px before
		// it. With a 1000 px bar: detect.Left = 1000 - 176 - 12 = 812, list.Left = 812 - 96 - 8 =
		// 708, installPlugin.Left = 708 - 96 - 8 = 604.
		top.Resize += delegate { detect.Left = Math.Max(12, top.Width - detect.Width - 12); list.Left = detect.Left - list.Width - 8; installPlugin.Left = list.Left - installPlugin.Width - 8; };
		// The handler only runs on later size changes, so the same arithmetic is applied once here
		// to place the buttons at the bar's current width.
		detect.Left = Math.Max(12, top.Width - detect.Width - 12); list.Left = detect.Left - list.Width - 8; installPlugin.Left = list.Left - installPlugin.Width - 8;
		detect.Top = 10; list.Top = 10; installPlugin.Top = 10;
		overviewBtn.Click += delegate { ShowEnvPage(); AddLog("环境总览已刷新。"); SetHint("环境总览已刷新"); };
		installPlugin.Click += delegate { ShowPluginInstallPage(); SetHint("已切换到插件安装页"); };
		list.Click += delegate { AddLog("正在读取依赖列表，结果会写入日志。"); SetHint("正在读取依赖列表"); InvokePip("list"); };
		// Starts the Python/Torch check and then "pip check". Any results are reported by those
		// helpers, not by this page.
		detect.Click += delegate { AddLog("正在检测 Python / Torch / 依赖冲突。"); SetHint("依赖冲突检测已启动"); InvokePythonCheck(); InvokePip("check"); };
		top.Controls.Add(overviewBtn); top.Controls.Add(installPlugin); top.Controls.Add(list); top.Controls.Add(detect); contentPanel.Controls.Add(top);
		Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = bg };
		// This order of BringToFront calls leaves the top bar in front of the scroll panel in
		// z-order.
		contentPanel.Controls.Add(scroll); scroll.BringToFront(); top.BringToFront();
		// Rebuilds the page when the scroll area changes size. The currentPage check keeps a
		// handler left over from this page from redrawing it after another page has been opened.
		scroll.Resize += delegate { if (currentPage == "env") ShowEnvPage(); };
		// Running vertical offset: each card adds its height plus a 16 px gap. The cards land at y
		// = 16, 258, 306, 416, 498 and 668.
		int y = 16;

		Panel overview = Card(); overview.Left = 16; overview.Top = y; overview.Width = 1080; overview.Height = 226; overview.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		overview.Controls.Add(SectionTitle("环境总览"));
		// The detail text is read once, when the page is built. It only changes when the page is
		// rebuilt (overview button, refresh button or resize).
		TextBox statusText = new TextBox { Left = 16, Top = 46, Width = 760, Height = 118, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(10, 10, 9), ForeColor = Color.FromArgb(235, 229, 205), Font = new Font("Microsoft YaHei UI", 9.5f), Text = EnvironmentDetailText() };
		// Shows a freshly computed detail text in a dialog but does not update statusText above.
		Button check = ToolButton("立即检测", 104, true); check.Left = 800; check.Top = 46; check.Height = 36; check.Click += delegate { SetHint("环境检测完成"); MessageBox.Show(this, EnvironmentDetailText(), "环境检测结果", MessageBoxButtons.OK, MessageBoxIcon.Information); };
		Button baseInstall = ToolButton("基础环境安装", 126, false); baseInstall.Left = 800; baseInstall.Top = 88; baseInstall.Height = 36; baseInstall.Click += delegate { SetHint("基础环境安装已启动"); InvokePip("install --upgrade pip setuptools wheel pydantic numpy pillow opencv-python psutil requests websocket-client"); };
		// Reinstalls ComfyUI's own requirements file, then runs the repair for every custom node.
		// The path is quoted so that spaces in it survive on the pip command line.
		Button repairMissing = ToolButton("一键修复缺失项", 126, false); repairMissing.Left = 800; repairMissing.Top = 130; repairMissing.Height = 36; repairMissing.Click += delegate { InvokePip("install -r " + Quote(ComfyRequirementsFile())); RepairAllCustomNodeRequirements(); SetHint("已启动缺失依赖修复"); };
		Button openRoot = ToolButton("打开项目目录", 118, false); openRoot.Left = 16; openRoot.Top = 174; openRoot.Height = 34; openRoot.Click += delegate { Process.Start("explorer.exe", projectRoot); SetHint("已打开项目目录"); };
		Button openComfy = ToolButton("打开ComfyUI", 118, false); openComfy.Left = 146; openComfy.Top = 174; openComfy.Height = 34; openComfy.Click += delegate { Process.Start("explorer.exe", comfyRoot); SetHint("已打开 ComfyUI 目录"); };
		// The logs folder is created first so that Explorer has a folder to open on a first run.
		// Directory.CreateDirectory does nothing if it already exists.
		Button openLogsBtn = ToolButton("打开日志", 90, false); openLogsBtn.Left = 276; openLogsBtn.Top = 174; openLogsBtn.Height = 34; openLogsBtn.Click += delegate { Directory.CreateDirectory(logsDir); Process.Start("explorer.exe", logsDir); SetHint("已打开日志目录"); };
		// InstallAllPlugins runs before the dialog appears, because its return value is the
		// dialog's message. The hint is set before that install starts.
		Button installPlugins = ToolButton("一键安装PS插件", 138, true); installPlugins.Left = 800; installPlugins.Top = 174; installPlugins.Height = 34; installPlugins.Click += delegate { SetHint("插件安装完成"); MessageBox.Show(this, InstallAllPlugins(), "插件安装结果", MessageBoxButtons.OK, MessageBoxIcon.Information); };
		overview.Controls.Add(statusText); overview.Controls.Add(check); overview.Controls.Add(baseInstall); overview.Controls.Add(repairMissing); overview.Controls.Add(openRoot); overview.Controls.Add(openComfy); overview.Controls.Add(openLogsBtn); overview.Controls.Add(installPlugins); scroll.Controls.Add(overview); y += 226 + 16;

		// Draws a 1 px line in the warning colour along the bottom row (y = 31) of this 32 px high
		// strip.
		Panel warn = new Panel { Left = 16, Top = y, Width = 1080, Height = 32, BackColor = Color.FromArgb(54, 40, 0) }; warn.Paint += delegate(object s, PaintEventArgs e) { using (Pen p = new Pen(warning)) { e.Graphics.DrawLine(p, 0, 31, warn.Width, 31); } };
		warn.Controls.Add(new Label { Text = "△ 依赖有冲突属于正常现象，只要不影响使用不必一定要解决冲突", Dock = DockStyle.Fill, ForeColor = warning, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0) });
		scroll.Controls.Add(warn); y += 32 + 16;

		Panel torch = Card(); torch.Left = 16; torch.Top = y; torch.Width = 1080; torch.Height = 94; torch.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		torch.Controls.Add(SectionTitle("安装 PyTorch / 常用依赖"));
		// The position of the entry in this list is passed as-is to InstallTorchProfile: 0 and 1
		// select the two CUDA builds, 2 means check only.
		ComboBox torchCombo = Combo(new string[] { "Torch CUDA 12.9", "Torch CUDA 12.8", "仅检测，不安装" }); torchCombo.Left = 16; torchCombo.Top = 46; torchCombo.Width = 860;
		Button install = ToolButton("一键安装", 88, false); install.Left = 930; install.Top = 42; install.Height = 36; install.Click += delegate {
			SetHint("PyTorch / 依赖安装已启动");
			InstallTorchProfile(torchCombo.SelectedIndex);
		};
		torch.Controls.Add(torchCombo); torch.Controls.Add(install); scroll.Controls.Add(torch); y += 94 + 16;

		Panel components = Card(); components.Left = 16; components.Top = y; components.Width = 1080; components.Height = 66; components.Controls.Add(SectionTitle("基本组件"));
		Button refreshBtn = ToolButton("刷新状态", 88, false); refreshBtn.Left = 84; refreshBtn.Top = 14; refreshBtn.Height = 36; refreshBtn.Click += delegate { ShowEnvPage(); AddLog("环境状态已刷新。"); SetHint("环境状态已刷新"); };
		// The summary is computed once, at build time. The refresh button rebuilds the whole page
		// to update it.
		components.Controls.Add(new Label { Text = EnvironmentSummary(), Left = 190, Top = 22, Width = 760, Height = 28, ForeColor = muted });
		components.Controls.Add(refreshBtn);
		scroll.Controls.Add(components); y += 66 + 16;

		Panel fix = Card(); fix.Left = 16; fix.Top = y; fix.Width = 1080; fix.Height = 154; fix.Controls.Add(SectionTitle("环境修复"));
		fix.Controls.Add(new Label { Text = "修复 ComfyUI 内核依赖", Left = 16, Top = 46, Width = 220, ForeColor = muted });
		Button coreFix = ToolButton("内核修复", 88, false); coreFix.Left = 928; coreFix.Top = 36; coreFix.Height = 36; coreFix.Click += delegate { SetHint("ComfyUI 内核依赖修复已启动"); InvokePip("install -r " + Quote(ComfyRequirementsFile())); };
		// The list of custom nodes is read once, when the page is built. SelectedItem cast with
		// "as" gives null when nothing is selected, and that null is passed on to
		// RepairSelectedPlugin.
		ComboBox pluginCombo = Combo(CustomNodeItems()); pluginCombo.Left = 16; pluginCombo.Top = 86; pluginCombo.Width = 820;
		Button pluginFix = ToolButton("修复该插件", 92, false); pluginFix.Left = 850; pluginFix.Top = 82; pluginFix.Height = 36; pluginFix.Click += delegate { RepairSelectedPlugin(pluginCombo.SelectedItem as string); };
		Button repairAll = ToolButton("全部修复", 88, false); repairAll.Left = 950; repairAll.Top = 82; repairAll.Height = 36; repairAll.Click += delegate { SetHint("全部插件依赖修复已启动"); RepairAllCustomNodeRequirements(); };
		fix.Controls.Add(coreFix); fix.Controls.Add(pluginCombo); fix.Controls.Add(pluginFix); fix.Controls.Add(repairAll);
		fix.Controls.Add(new Label { Text = "注意：谨慎点击全部修复，一般情况下修复指定插件依赖即可", Left = 16, Top = 124, Width = 700, ForeColor = warning });
		scroll.Controls.Add(fix); y += 154 + 16;

		Panel packageCard = Card(); packageCard.Left = 16; packageCard.Top = y; packageCard.Width = 1080; packageCard.Height = 218; packageCard.Controls.Add(SectionTitle("单个依赖安装"));
		// packageText and wheelText are fields, not locals, so after each rebuild they refer to
		// the newest boxes. Anything typed into the old boxes is lost, because new empty boxes
		// replace them.
		packageText = InputBox(""); packageText.Left = 16; packageText.Top = 46; packageText.Width = 800;
		// The three package buttons differ only in the pip verb: "install --upgrade", "uninstall
		// -y" (no confirmation prompt) and "install". The third argument is the message
		// InvokePipPackage uses when the box is empty.
		Button update = ToolButton("更新", 70, false); update.Left = 830; update.Top = 42; update.Height = 36; update.Click += delegate { InvokePipPackage("install --upgrade", packageText.Text, "请输入要更新的依赖名称。"); };
		Button uninstall = ToolButton("卸载", 70, false); uninstall.Left = 904; uninstall.Top = 42; uninstall.Height = 36; uninstall.Click += delegate { InvokePipPackage("uninstall -y", packageText.Text, "请输入要卸载的依赖名称。"); };
		Button installPkg = ToolButton("安装", 70, false); installPkg.Left = 978; installPkg.Top = 42; installPkg.Height = 36; installPkg.Click += delegate { InvokePipPackage("install", packageText.Text, "请输入要安装的依赖名称。"); };
		packageCard.Controls.Add(packageText); packageCard.Controls.Add(update); packageCard.Controls.Add(uninstall); packageCard.Controls.Add(installPkg);
		packageCard.Controls.Add(new Label { Text = "格式说明：如 pydantic numpy==2.2.2 torch>=2.0.0，支持附加参数。", Left = 16, Top = 84, Width = 760, ForeColor = warning });
		packageCard.Controls.Add(new Label { Text = "Wheel 安装", Left = 16, Top = 118, Width = 200, Height = 24, ForeColor = text, Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold) });
		wheelText = InputBox(""); wheelText.Left = 16; wheelText.Top = 150; wheelText.Width = 860;
		// The hint reads the box after the file dialog closes, so a path typed or pasted earlier
		// also counts as selected.
		Button pickWheel = ToolButton("打开", 70, false); pickWheel.Left = 890; pickWheel.Top = 146; pickWheel.Height = 36; pickWheel.Click += delegate { PickFile(wheelText, "Wheel files (*.whl)|*.whl|All files (*.*)|*.*"); SetHint(string.IsNullOrWhiteSpace(wheelText.Text) ? "未选择 Wheel 文件" : "已选择 Wheel 文件"); };
		// Installs whatever is in the box, whether it was chosen with the file dialog or pasted
		// in.
		Button installWheel = ToolButton("安装", 70, false); installWheel.Left = 966; installWheel.Top = 146; installWheel.Height = 36; installWheel.Click += delegate { InvokeWheelInstall(wheelText.Text); };
		packageCard.Controls.Add(wheelText); packageCard.Controls.Add(pickWheel); packageCard.Controls.Add(installWheel);
		packageCard.Controls.Add(new Label { Text = "说明：支持通过打开选择本地 .whl 文件，或直接粘贴 .whl 路径后点击安装。", Left = 16, Top = 188, Width = 760, ForeColor = warning });
		scroll.Controls.Add(packageCard);
		}

		/// <summary>
		/// Uses the same top bar, scroll panel and resize-rebuild pattern as the environment page,
		/// but places its two cards at fixed offsets (24 and 202) instead of a running y.
		/// </summary>
		private void ShowSettingsPage()
	        {
	            currentPage = "settings";
	            SetActive(settingsNav);
	            ClearContent();

	            Panel top = TopBar();
	            Button settingsTopBtn = ToolButton("环境设置", 100, true);
	            settingsTopBtn.Left = 16; settingsTopBtn.Top = 10;
	            settingsTopBtn.Click += delegate { ShowSettingsPage(); AddLog("环境设置已刷新。"); SetHint("环境设置已刷新"); };
	            top.Controls.Add(settingsTopBtn);
	            contentPanel.Controls.Add(top);

	            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = bg };
	            contentPanel.Controls.Add(scroll);
	            scroll.BringToFront();
	            top.BringToFront();
	            scroll.Resize += delegate { if (currentPage == "settings") ShowSettingsPage(); };

	            Panel runPanel = Card(); runPanel.Left = 16; runPanel.Top = 24; runPanel.Width = 1080; runPanel.Height = 162;
	            runPanel.Controls.Add(SectionTitle("启动环境"));
	            runPanel.Controls.Add(new Label { Text = "Python 解释器路径", Left = 16, Top = 58, Width = 160, ForeColor = muted });
	            // The boxes start with the current pythonExe and gitExe. Edits change nothing
	            // until "保存路径" is clicked.
	            pythonPathText = InputBox(pythonExe); pythonPathText.Left = 176; pythonPathText.Top = 48; pythonPathText.Width = 820;
	            Button pythonBrowse = ToolButton("浏览", 64, false); pythonBrowse.Left = 1008; pythonBrowse.Top = 44; pythonBrowse.Height = 36; pythonBrowse.Click += delegate { PickFile(pythonPathText, "python.exe|python.exe|All files (*.*)|*.*"); };
	            runPanel.Controls.Add(new Label { Text = "Git 路径", Left = 16, Top = 104, Width = 160, ForeColor = muted });
	            gitPathText = InputBox(gitExe); gitPathText.Left = 176; gitPathText.Top = 94; gitPathText.Width = 820;
	            Button gitBrowse = ToolButton("浏览", 64, false); gitBrowse.Left = 1008; gitBrowse.Top = 90; gitBrowse.Height = 36; gitBrowse.Click += delegate { PickFile(gitPathText, "git.exe|git.exe|All files (*.*)|*.*"); };
	            // Copies both boxes into the fields without checking them, saves the settings, and
	            // only then reports success.
	            Button savePaths = ToolButton("保存路径", 88, true); savePaths.Left = 984; savePaths.Top = 126; savePaths.Height = 30; savePaths.Click += delegate { pythonExe = pythonPathText.Text; gitExe = gitPathText.Text; SaveLauncherSettings(); AddLog("启动路径已保存。"); SetHint("启动路径已保存"); MessageBox.Show(this, "启动路径已保存，一键启动时会使用新的 Python 和 Git 路径。", "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information); };
	            runPanel.Controls.Add(pythonPathText); runPanel.Controls.Add(pythonBrowse); runPanel.Controls.Add(gitPathText); runPanel.Controls.Add(gitBrowse); runPanel.Controls.Add(savePaths);
	            scroll.Controls.Add(runPanel);

	            Panel args = Card(); args.Left = 16; args.Top = 202; args.Width = 1080; args.Height = 352;
	            args.Controls.Add(SectionTitle("启动参数"));
	            ComboBox vramCombo = Combo(new string[] { "由 ComfyUI 决定", "lowvram", "normalvram", "highvram" });
	            ComboBox cudaCombo = Combo(new string[] { "由 ComfyUI 决定", "cudaMallocAsync", "禁用 cudaMallocAsync" });
	            ComboBox crossCombo = Combo(new string[] { "尝试使用 xFormers（推荐）", "由 ComfyUI 决定", "禁用 xFormers" });
	            // Converts the saved mode values into list positions so that each list opens on
	            // the stored choice.
	            SelectComboIndex(vramCombo, VramIndex(vramMode));
	            SelectComboIndex(cudaCombo, CudaIndex(cudaAllocator));
	            SelectComboIndex(crossCombo, CrossAttentionIndex(crossAttentionMode));
	            AddSettingRow(args, "显存优化", vramCombo, 50);
	            AddSettingRow(args, "CUDA 内存分配器", cudaCombo, 92);
	            AddSettingRow(args, "Cross-Attention 优化方案", crossCombo, 134);
	            CheckBox show = new CheckBox { Text = "启动后保持启动器窗口", Checked = autoShowWindow, Left = 16, Top = 176, Width = 210, ForeColor = muted, BackColor = cardBg };
	            CheckBox metadata = new CheckBox { Text = "禁用元数据", Checked = disableMetadata, Left = 250, Top = 176, Width = 160, ForeColor = muted, BackColor = cardBg };
	            TextBox custom = InputBox(customLaunchArgs); custom.Left = 216; custom.Top = 212; custom.Width = 820;
	            // The first preview comes from BuildComfyArguments and the saved fields. Later
	            // updates come from updatePreview, which works from the controls.
	            TextBox preview = new TextBox { Left = 216, Top = 254, Width = 820, Height = 44, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = inputBg, ForeColor = muted, Font = new Font("Consolas", 9f), Text = BuildComfyArguments() };
	            // Rebuilds the preview from the current control values. The VRAM, cross-attention
	            // and CUDA flags come first, then the two checkbox flags, then the trimmed custom
	            // text. In the cross-attention list, position 0 means xFormers; in the other two
	            // lists, position 0 adds nothing. Example: lowvram, xFormers, CUDA left to
	            // ComfyUI, metadata ticked, custom " --port 8189 " gives "--lowvram --use-xformers
	            // --disable-metadata --port 8189".
	            Action updatePreview = delegate {
	                preview.Text = (vramCombo.SelectedIndex == 1 ? "--lowvram " : vramCombo.SelectedIndex == 2 ? "--normalvram " : vramCombo.SelectedIndex == 3 ? "--highvram " : "") + (crossCombo.SelectedIndex == 0 ? "--use-xformers " : crossCombo.SelectedIndex == 2 ? "--disable-xformers " : "") + (cudaCombo.SelectedIndex == 1 ? "--cuda-malloc " : cudaCombo.SelectedIndex == 2 ? "--disable-cuda-malloc " : "") + (show.Checked ? "--windows-standalone-build " : "") + (metadata.Checked ? "--disable-metadata " : "") + custom.Text.Trim();
	            };
	            // Every control that feeds the preview is wired to updatePreview, so the preview
	            // tracks edits before they are saved.
	            vramCombo.SelectedIndexChanged += delegate { updatePreview(); };
	            cudaCombo.SelectedIndexChanged += delegate { updatePreview(); };
	            crossCombo.SelectedIndexChanged += delegate { updatePreview(); };
	            show.CheckedChanged += delegate { updatePreview(); };
	            metadata.CheckedChanged += delegate { updatePreview(); };
	            custom.TextChanged += delegate { updatePreview(); };
	            // Converts each list position back to a mode value, copies the checkboxes and the
	            // trimmed custom text into the fields, and saves. Only this handler changes the
	            // launch fields.
	            Button save = ToolButton("保存参数", 88, true); save.Left = 820; save.Top = 308; save.Height = 30; save.Click += delegate { vramMode = VramModeFromIndex(vramCombo.SelectedIndex); cudaAllocator = CudaModeFromIndex(cudaCombo.SelectedIndex); crossAttentionMode = CrossAttentionModeFromIndex(crossCombo.SelectedIndex); autoShowWindow = show.Checked; disableMetadata = metadata.Checked; customLaunchArgs = custom.Text.Trim(); SaveLauncherSettings(); SetHint("启动参数已保存"); MessageBox.Show(this, "启动参数已保存。", "保存完成", MessageBoxButtons.OK, MessageBoxIcon.Information); };
	            // Resets only the controls; the fields keep their values until "保存参数" is clicked.
	            // The cross-attention list goes back to position 0, the xFormers option. Change
	            // events fire only when a value actually changes, so updatePreview is called
	            // directly to refresh the preview in every case.
	            Button reset = ToolButton("恢复默认", 88, false); reset.Left = 948; reset.Top = 308; reset.Height = 30; reset.Click += delegate { vramCombo.SelectedIndex = 0; cudaCombo.SelectedIndex = 0; crossCombo.SelectedIndex = 0; show.Checked = false; metadata.Checked = false; custom.Text = ""; updatePreview(); SetHint("参数已恢复默认"); };
	            args.Controls.Add(show); args.Controls.Add(metadata);
	            args.Controls.Add(new Label { Text = "自定义启动参数", Left = 16, Top = 220, Width = 180, ForeColor = muted });
	            args.Controls.Add(new Label { Text = "启动命令预览", Left = 16, Top = 264, Width = 180, ForeColor = muted });
	            args.Controls.Add(custom); args.Controls.Add(preview); args.Controls.Add(save); args.Controls.Add(reset);
	            scroll.Controls.Add(args);
        }

        /// <summary>
        /// Adds a label in the left column and moves the editor into the shared right column at x =
        /// 216, 820 px wide, which is the same column as the custom-argument and preview boxes. Any
        /// position or width the editor had before is overwritten. The label sits 8 px lower than
        /// the editor so that their text lines up. Rows in this file are 42 px apart: 50, 92 and
        /// 134.
        /// </summary>
        private void AddSettingRow(Control parent, string label, Control editor, int top)
        {
            parent.Controls.Add(new Label { Text = label, Left = 16, Top = top + 8, Width = 200, ForeColor = muted });
            editor.Left = 216;
            editor.Top = top;
            editor.Width = 820;
            parent.Controls.Add(editor);
        }
	}
}
