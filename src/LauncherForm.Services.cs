/*
 * Supplies the launcher's background services: logging to a file and the on-screen log box,
 * finding which process listens on ports 7868 and 8188, probing the bridge health endpoint, and
 * starting or stopping the bridge, Comfy and pip processes. Child processes run through generated
 * .cmd wrappers whose output is appended to files in logsDir. RefreshLogTail reads those same
 * files back into the log box. The followLog flag is shared by AddLog, RefreshLogTail and the log
 * toolbar toggle. The nested state classes hold control references so that event handlers for
 * layout, painting and login can reach them.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Windows.Forms;

namespace QuataVel {
public sealed partial class LauncherForm : Form {
    /// <summary>
    /// Backslashes are escaped before quotes, so a value like a"b becomes a\"b; in the reverse
    /// order, the backslash added for the quote would be doubled again. Null gives an empty string.
    /// </summary>
    private string EscapeJson(string value) {
        return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private void PackagePlugin() {
        try {
            // The plugin is packaged from a temporary copy, so a finished zip never contains files
            // from a half-deleted earlier run.
            string sourcePluginDir = PluginSourceDir();
            // Without manifest.json the method logs and stops before anything in packagesDir is
            // created or deleted.
            if (!File.Exists(Path.Combine(sourcePluginDir, "manifest.json"))) {
                AddLog("无法生成插件包，缺少 manifest.json。");
                return;
            }
            string packagesDir = Path.Combine(outputsDir, "packages");
            Directory.CreateDirectory(packagesDir);
            string zip = Path.Combine(packagesDir, "GALVIRIA-plugin-" + AppVersion + ".zip");
            string ccx = Path.Combine(packagesDir, "GALVIRIA-plugin-" + AppVersion + ".ccx");
            string temp = Path.Combine(packagesDir, "_plugin-package-temp");
            // A temp folder left over from a failed earlier run is removed first, so CopyDirectory
            // starts from an empty tree.
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            Directory.CreateDirectory(temp);
            CopyDirectory(sourcePluginDir, temp);
            // ZipFile.CreateFromDirectory throws if the target already exists, so both earlier
            // packages are deleted first.
            if (File.Exists(zip)) File.Delete(zip);
            if (File.Exists(ccx)) File.Delete(ccx);
            ZipFile.CreateFromDirectory(temp, zip);
            // The .ccx package is a byte-for-byte copy of the zip under a second extension.
            File.Copy(zip, ccx, true);
            Directory.Delete(temp, true);
            AddLog("插件包已生成：" + zip);
            AddLog("CCX 包已生成：" + ccx);
        } catch (Exception ex) {
            AddLog("生成插件包失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Each message goes to launcher-ui.log first, then to the log box, with the same HH:mm:ss
    /// prefix in both.
    /// </summary>
    private void AddLog(string message) {
        string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine;
        AddLogFileOnly(message);
        try {
            if (logBox != null && !logBox.IsDisposed) {
                // When called from a worker thread, the append is queued to the UI thread and the
                // method returns at once. Line order is still kept, because BeginInvoke runs
                // queued calls in order.
                if (logBox.InvokeRequired) { logBox.BeginInvoke(new Action(() => { logBox.AppendText(line); if (followLog) logBox.ScrollToCaret(); })); return; }
                logBox.AppendText(line);
                if (followLog) logBox.ScrollToCaret();
            }
        } catch { }
    }

    /// <summary>
    /// Writes to the file only. SetHint uses it so hints are recorded without cluttering the
    /// visible log.
    /// </summary>
    private void AddLogFileOnly(string message) {
        string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine;
        try {
            // logsDir is created on every write, so logging still works if the folder was deleted.
            Directory.CreateDirectory(logsDir);
            File.AppendAllText(Path.Combine(logsDir, "launcher-ui.log"), line, Encoding.UTF8);
        } catch { }
    }

    private void SetHint(string message) {
        if (hintText != null && !hintText.IsDisposed) hintText.Text = message;
        AddLogFileOnly("提示：" + message);
    }

    /// <summary>
    /// Each top-level .log is opened with FileMode.Truncate, which empties it to zero bytes without
    /// deleting it. FileShare.ReadWrite lets this succeed while another handle with compatible
    /// sharing keeps the file open.
    /// </summary>
    private void ClearLauncherLogs() {
        try {
            Directory.CreateDirectory(logsDir);
            foreach (string file in Directory.GetFiles(logsDir, "*.log", SearchOption.TopDirectoryOnly)) File.Open(file, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite).Dispose();
            if (logBox != null && !logBox.IsDisposed) logBox.Clear();
            // This log line is written after truncation, so it becomes the first line of the new
            // launcher-ui.log.
            AddLog("日志已清空。");
            SetHint("日志文件已清空");
        } catch (Exception ex) {
            AddLog("清空日志失败：" + ex.Message);
            SetHint("清空日志失败");
        }
    }

    /// <summary>
    /// Returns the first candidate path that exists. Otherwise it returns the bare name "node",
    /// which the command interpreter resolves through PATH when the wrapper runs.
    /// </summary>
    private string GetNodeExe() {
        string[] candidates = {
            @"C:\Program Files\Adobe\Adobe Photoshop 2026\node.exe",
            @"C:\Program Files\Adobe\Adobe Photoshop 2025\node.exe",
            @"C:\Program Files\Adobe\Adobe Photoshop (Beta)\node.exe",
            @"C:\Program Files (x86)\Microsoft Visual Studio\2022\BuildTools\MSBuild\Microsoft\VisualStudio\NodeJs\node.exe"
        };
        return candidates.FirstOrDefault(File.Exists) ?? "node";
    }

    /// <summary>
    /// Runs netstat and returns the PID of the first TCP line listening on the port, or null if
    /// there is none or anything fails.
    /// </summary>
    private int? GetPortPid(int port) {
        try {
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c netstat -ano -p tcp") {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process p = Process.Start(psi)) {
                string output = p.StandardOutput.ReadToEnd();
                // Output is read to the end before waiting, so a full stdout pipe cannot stall
                // netstat. The 3000 ms wait only bounds cleanup.
                p.WaitForExit(3000);
                string[] lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in lines) {
                    string l = item.Trim();
                    if (!l.StartsWith("TCP", StringComparison.OrdinalIgnoreCase)) continue;
                    string[] parts = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 5 && parts[1].EndsWith(":" + port, StringComparison.Ordinal) &&
                        parts[3].Equals("LISTENING", StringComparison.OrdinalIgnoreCase)) {
                        int pid;
                        if (int.TryParse(parts[4], out pid)) return pid;
                    }
                }
            }
        } catch { }
        return null;
    }

    /// <summary>
    /// Combines port ownership with the health probe into three states. Both healthy is connected.
    /// Bridge healthy alone gives the amber "waiting for Comfy" state. A listener on either port
    /// without health gives amber "starting". Nothing at all is shown as disconnected.
    /// </summary>
    private void UpdateStatus() {
        int? bridgePid = GetPortPid(7868);
        int? comfyPid = GetPortPid(8188);
        bool bridgeHealthy;
        bool comfyHealthy;
        CheckRuntimeHealth(out bridgeHealthy, out comfyHealthy);
        if (bridgeHealthy && comfyHealthy) {
            statusDot.BackColor = accent;
            statusText.Text = "已连接";
            // In the connected state, a PID that could not be found shows as "?". In the amber
            // state a missing PID shows as "-".
            pidText.Text = "C:" + (comfyPid.HasValue ? comfyPid.Value.ToString() : "?") +
                " / B:" + (bridgePid.HasValue ? bridgePid.Value.ToString() : "?");
        } else if (bridgePid.HasValue || comfyPid.HasValue || bridgeHealthy) {
            statusDot.BackColor = Color.FromArgb(231, 172, 72);
            statusText.Text = bridgeHealthy ? "等待Comfy" : "启动中";
            pidText.Text = "C:" + (comfyPid.HasValue ? comfyPid.Value.ToString() : "-") +
                " / B:" + (bridgePid.HasValue ? bridgePid.Value.ToString() : "-");
        } else {
            statusDot.BackColor = Color.FromArgb(128, 58, 45);
            statusText.Text = "未连接";
            pidText.Text = "";
        }
    }

    /// <summary>
    /// Both flags start false and are set false again in the catch. A timeout, a refused
    /// connection, or a non-success status that makes GetResponse throw all read as unhealthy.
    /// </summary>
    private void CheckRuntimeHealth(out bool bridgeHealthy, out bool comfyHealthy) {
        bridgeHealthy = false;
        comfyHealthy = false;
        try {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:7868/health");
            request.Timeout = 3500;
            request.ReadWriteTimeout = 3500;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                string text = reader.ReadToEnd();
                // Spaces and line breaks are removed so the substring checks match both compact
                // and pretty-printed JSON. For example, "ok": true becomes "ok":true.
                string compact = text.Replace(" ", "").Replace("\r", "").Replace("\n", "");
                bridgeHealthy = response.StatusCode == HttpStatusCode.OK && compact.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
                // Comfy counts as healthy only if the body has both a comfy object starting with
                // "ok":true and "rootMatches":true.
                comfyHealthy = compact.IndexOf("\"comfy\":{\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    compact.IndexOf("\"rootMatches\":true", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        } catch {
            bridgeHealthy = false;
            comfyHealthy = false;
        }
    }

    /// <summary>
    /// The session is checked before anything starts, and on failure the login page is shown
    /// instead. ServiceStarter.Start runs on a pool thread so the form stays responsive during
    /// startup.
    /// </summary>
    private void StartAll() {
        if (!EnsureLoggedIn()) return;
        ShowStartPage();
        MarkStartingStatus();
        System.Threading.Tasks.Task.Run(() => {
            string code = ServiceStarter.Start(projectRoot).ToString();
            // The IsDisposed check and the try around BeginInvoke cover the form closing while the
            // start call is still running.
            if (!IsDisposed) {
                try {
                    BeginInvoke(new Action(() => {
                        // These five result codes count as online. Any other code leaves the amber
                        // "starting" state, which UpdateStatus then replaces with the polled
                        // state.
                        bool online = code == "ALREADY_RUNNING" || code == "KEEP_COMFY" ||
                            code == "SMART_UPGRADE" || code == "ONLINE" || code == "STARTED";
                        if (online) {
                            statusDot.BackColor = Color.FromArgb(83, 210, 132);
                            statusText.Text = "已连接";
                        } else {
                            statusDot.BackColor = Color.FromArgb(231, 172, 72);
                            statusText.Text = "启动中";
                        }
                        UpdateStatus();
                        AddLog("服务启动器返回：" + code);
                    }));
                } catch { }
            }
        });
        AddLog("已发送启动命令。等待左下角变为“已连接”。如果显示“等待Comfy”，说明桥接已启动、ComfyUI 正在加载。");
        SetHint("启动中：ComfyUI 可能需要 1-3 分钟加载节点。");
        // Minimizing is queued with BeginInvoke so it runs after the current handler and its UI
        // updates finish.
        if (!autoShowWindow) BeginInvoke(new Action(() => WindowState = FormWindowState.Minimized));
    }

    /// <summary>
    /// On an expired session, both timers stop so status polling and log refreshing do not run
    /// behind the login page. mainUiStarted is reset so a later login builds the main UI again.
    /// </summary>
    private bool EnsureLoggedIn() {
        if (TryLoadValidSession()) return true;
        MessageBox.Show(this, "登录已过期，请重新登录。", "GALVIRIA 登录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        statusTimer.Stop();
        logTimer.Stop();
        mainUiStarted = false;
        ShowLoginPage();
        return false;
    }

    /// <summary>
    /// Each control is null-checked, so this works even before the main layout has created the
    /// status panel.
    /// </summary>
    private void MarkStartingStatus() {
        if (statusDot != null) statusDot.BackColor = Color.FromArgb(231, 172, 72);
        if (statusText != null) statusText.Text = "启动中";
        if (pidText != null) pidText.Text = "";
    }

    /// <summary>
    /// Does nothing if any process already listens on 8188. The process is started with its working
    /// directory at comfyRoot, and output goes to the comfyui.*.log files that RefreshLogTail
    /// reads.
    /// </summary>
    private void StartComfyUI() {
        int? existing = GetPortPid(8188);
        if (existing.HasValue) {
            AddLog("ComfyUI 已经在 8188 端口运行。");
            return;
        }
        if (!File.Exists(pythonExe)) { AddLog("找不到 Python：" + pythonExe); return; }
        if (!File.Exists(Path.Combine(comfyRoot, "main.py"))) { AddLog("找不到 ComfyUI main.py：" + comfyRoot); return; }
        string stdout = Path.Combine(logsDir, "comfyui.stdout.log");
        string stderr = Path.Combine(logsDir, "comfyui.stderr.log");
        AddLog("正在启动 ComfyUI...");
        StartDetachedProcess(pythonExe, BuildComfyArguments(), comfyRoot, stdout, stderr);
    }

    private void StartBridge() {
        int? existing = GetPortPid(7868);
        if (existing.HasValue) {
            AddLog("桥接服务已经在 7868 端口运行。");
            return;
        }
        // The bridge script path is quoted as one argument, and the process runs in bridgeDir with
        // the node path chosen by GetNodeExe.
        if (!File.Exists(bridgeServer)) { AddLog("找不到桥接服务：" + bridgeServer); return; }
        string node = GetNodeExe();
        string stdout = Path.Combine(logsDir, "bridge.stdout.log");
        string stderr = Path.Combine(logsDir, "bridge.stderr.log");
        AddLog("正在启动桥接服务...");
        StartDetachedProcess(node, Quote(bridgeServer), bridgeDir, stdout, stderr);
    }

    /// <summary>
    /// Writes a .cmd wrapper that switches to UTF-8 code page 65001, changes drive and directory
    /// with cd /d, adds a start marker to both logs, then runs the program with stdout and stderr
    /// appended. The wrapper is then launched hidden.
    /// </summary>
    private void StartDetachedProcess(string fileName, string arguments, string workingDirectory, string stdout, string stderr) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(stdout));
            // The timestamp includes milliseconds, so two launches in the same second still get
            // separate wrapper files.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            string wrapper = Path.Combine(logsDir, "run-" + SafeNameForFile(Path.GetFileNameWithoutExtension(fileName), "task") + "-" + stamp + ".cmd");
            string marker = ServiceStarter.EscapeCmd("===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " START " + fileName + " " + arguments + " =====");
            string[] wrapperLines = {
                "@echo off",
                "chcp 65001 >nul",
                "cd /d " + Quote(workingDirectory),
                "echo " + marker + ">>" + Quote(stdout),
                "echo " + marker + ">>" + Quote(stderr),
                Quote(fileName) + " " + ServiceStarter.EscapeCmd(arguments) + " >>" + Quote(stdout) + " 2>>" + Quote(stderr)
            };
            File.WriteAllLines(wrapper, wrapperLines, Encoding.UTF8);
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + Quote(wrapper)) {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            ApplyRuntimeEnvironment(psi);
            // Disposing the Process object only releases the handle; the started cmd.exe keeps
            // running.
            using (Process p = Process.Start(psi))
                AddLog("已启动进程：" + Path.GetFileName(fileName) + " PID " + (p != null ? p.Id.ToString() : "?"));
        } catch (Exception ex) {
            AddLog("启动失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Each character not allowed in file names becomes '_'. For example, "python" stays "python",
    /// and an empty or whitespace value becomes the fallback "task".
    /// </summary>
    private string SafeNameForFile(string value, string fallback) {
        string text = string.IsNullOrWhiteSpace(value) ? fallback : value;
        foreach (char c in Path.GetInvalidFileNameChars()) text = text.Replace(c, '_');
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// Editing EnvironmentVariables requires UseShellExecute to be false, which both callers set.
    /// The Git variables are added only when gitExe exists, and the CA bundle only when that file
    /// exists too.
    /// </summary>
    private void ApplyRuntimeEnvironment(ProcessStartInfo psi) {
        psi.EnvironmentVariables["HF_HOME"] = Path.Combine(projectRoot, ".cache");
        psi.EnvironmentVariables["PELRERIX_ROOT"] = projectRoot;
        if (File.Exists(gitExe)) {
            psi.EnvironmentVariables["GIT_PYTHON_GIT_EXECUTABLE"] = gitExe;
            string caBundle = Path.Combine(comfyRoot, "Git", "mingw64", "etc", "ssl", "certs", "ca-bundle.crt");
            if (File.Exists(caBundle)) psi.EnvironmentVariables["GIT_SSL_CAINFO"] = caBundle;
            psi.EnvironmentVariables["GIT_PYTHON_REFRESH"] = "quiet";
        }
    }

    /// <summary>
    /// The command is passed to cmd /c as is, so the caller must already have quoted paths and
    /// added any redirection.
    /// </summary>
    private void StartHiddenCmd(string command, string workingDirectory) {
        try {
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + command) {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            ApplyRuntimeEnvironment(psi);
            using (Process p = Process.Start(psi))
                AddLog("后台命令已启动 PID " + (p != null ? p.Id.ToString() : "?"));
        } catch (Exception ex) {
            AddLog("后台命令启动失败：" + ex.Message);
            SetHint("后台命令启动失败");
        }
    }
    /// <summary>
    /// For each managed port, kills the listening process. Only the PID that netstat reported is
    /// killed, not its child processes. A failure on one port is logged and the loop moves on to
    /// the next.
    /// </summary>
    private void StopManagedPorts() {
        int[] ports = { 7868, 8188 };
        foreach (int port in ports) {
            int? pid = GetPortPid(port);
            if (!pid.HasValue) {
                AddLog("端口 " + port + " 没有运行中的进程。");
                continue;
            }
            try {
                AddLog("正在停止端口 " + port + " 上的进程 PID " + pid.Value + "...");
                Process.GetProcessById(pid.Value).Kill();
            } catch (Exception ex) {
                AddLog("停止失败：" + ex.Message);
            }
        }
        SetHint("已发送终止命令");
    }

    private void RestartAll() {
        StopManagedPorts();
        // After 1800 ms, StartAll is marshalled back to the UI thread, because it shows dialogs
        // and touches controls.
        System.Threading.Tasks.Task.Delay(1800).ContinueWith(_ => BeginInvoke(new Action(StartAll)));
    }

    /// <summary>
    /// Runs python -m pip with the given arguments from comfyRoot, as a detached process logging to
    /// pip.stdout.log and pip.stderr.log.
    /// </summary>
    private void InvokePip(string args) {
        if (String.IsNullOrWhiteSpace(args)) {
            AddLog("没有输入 pip 参数。");
            return;
        }
        if (!File.Exists(pythonExe)) {
            AddLog("找不到 Python，无法执行 pip。");
            return;
        }
        string stdout = Path.Combine(logsDir, "pip.stdout.log");
        string stderr = Path.Combine(logsDir, "pip.stderr.log");
        AddLog("开始执行：python -m pip " + args);
        StartDetachedProcess(pythonExe, "-m pip " + args, comfyRoot, stdout, stderr);
        SetHint("pip 命令已启动，日志会写入 logs\\pip.*.log");
    }

    /// <summary>
    /// The package name is trimmed and appended to the prefix. For example, prefix "install" and "
    /// numpy " give "install numpy".
    /// </summary>
    private void InvokePipPackage(string prefix, string packageName, string emptyMessage) {
        string package = (packageName ?? "").Trim();
        if (String.IsNullOrWhiteSpace(package)) {
            AddLog(emptyMessage);
            SetHint(emptyMessage);
            return;
        }
        SetHint("pip " + prefix + " 已启动：" + package);
        InvokePip(prefix + " " + package);
    }

    private void InvokeWheelInstall(string wheelPath) {
        // Surrounding spaces and quotes are removed before the check, so a pasted "C:\a b\x.whl"
        // becomes C:\a b\x.whl, and it is then quoted again for pip.
        string path = (wheelPath ?? "").Trim().Trim('"');
        if (String.IsNullOrWhiteSpace(path)) {
            AddLog("请选择或输入 .whl 文件路径。");
            SetHint("请选择 .whl 文件");
            return;
        }
        if (!File.Exists(path) || !path.EndsWith(".whl", StringComparison.OrdinalIgnoreCase)) {
            AddLog("Wheel 文件不存在或格式不正确：" + path);
            SetHint("Wheel 文件不可用");
            return;
        }
        InvokePip("install " + Quote(path));
    }

    /// <summary>
    /// Blank items are dropped. Each remaining item becomes its own pip call in one batch file, so
    /// cmd runs them one after another rather than in parallel.
    /// </summary>
    private void InvokePipBatch(IEnumerable<string> pipArgs, string label) {
        if (!File.Exists(pythonExe)) {
            AddLog("找不到 Python，无法执行 pip。");
            return;
        }
        string[] args = pipArgs.Where(item => !String.IsNullOrWhiteSpace(item)).ToArray();
        if (args.Length == 0) {
            AddLog("没有可执行的 pip 修复项。");
            return;
        }
        Directory.CreateDirectory(logsDir);
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string batch = Path.Combine(logsDir, "pip-batch-" + stamp + ".cmd");
        List<string> lines = new List<string> {
            "@echo off",
            "chcp 65001 >nul",
            "cd /d " + Quote(comfyRoot),
            "echo ===== " + label + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====",
        };
        foreach (string item in args) {
            lines.Add("echo.");
            lines.Add("echo [pip] " + item);
            lines.Add(Quote(pythonExe) + " -m pip " + item);
        }
        // %DATE% and %TIME% are expanded by cmd when this line runs, so they record the finish
        // time, not the time the file was written.
        lines.Add("echo ===== " + label + " 完成 %DATE% %TIME% =====");
        File.WriteAllLines(batch, lines.ToArray(), Encoding.UTF8);
        string stdout = Path.Combine(logsDir, "pip.stdout.log");
        string stderr = Path.Combine(logsDir, "pip.stderr.log");
        AddLog("开始顺序执行：" + label + "，共 " + args.Length + " 项。");
        // Redirection is applied to the whole batch, so the echo lines and every pip call append
        // to the same two pip log files.
        StartHiddenCmd(Quote(batch) + " >> " + Quote(stdout) + " 2>> " + Quote(stderr), comfyRoot);
        SetHint(label + " 已启动，日志写入 logs\\pip.*.log");
    }

    /// <summary>
    /// Returns the first of the two candidates that exists. If neither does, it returns the
    /// comfyRoot path anyway, and callers must handle a missing file.
    /// </summary>
    private string ComfyRequirementsFile() {
        string[] candidates = {
            Path.Combine(comfyRoot, "requirements.txt"),
            Path.Combine(projectRoot, "requirements.txt")
        };
        foreach (string item in candidates) if (File.Exists(item)) return item;
        return Path.Combine(comfyRoot, "requirements.txt");
    }

    /// <summary>
    /// Copies config, workflows and logs into a timestamped folder and writes status.txt with paths
    /// and the current PIDs. It then zips the folder and deletes it. CopyDirectory skips any source
    /// folder that does not exist.
    /// </summary>
    private void NewDiagnosticPack() {
        try {
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string folder = Path.Combine(outputsDir, "diagnostic-" + stamp);
            string zip = Path.Combine(outputsDir, "pelrerix-diagnostic-" + stamp + ".zip");
            Directory.CreateDirectory(folder);
            CopyDirectory(Path.Combine(projectRoot, "config"), Path.Combine(folder, "config"));
            CopyDirectory(Path.Combine(projectRoot, "workflows"), Path.Combine(folder, "workflows"));
            CopyDirectory(logsDir, Path.Combine(folder, "logs"));
            File.WriteAllLines(Path.Combine(folder, "status.txt"), new[] {
                "ProjectRoot=" + projectRoot,
                "ComfyRoot=" + comfyRoot,
                "PythonExe=" + pythonExe,
                "GitExe=" + gitExe,
                "NodeExe=" + GetNodeExe(),
                "BridgePid=" + (GetPortPid(7868).HasValue ? GetPortPid(7868).Value.ToString() : ""),
                "ComfyPid=" + (GetPortPid(8188).HasValue ? GetPortPid(8188).Value.ToString() : ""),
                "Time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            }, Encoding.UTF8);
            if (File.Exists(zip)) File.Delete(zip);
            ZipFile.CreateFromDirectory(folder, zip);
            Directory.Delete(folder, true);
            AddLog("诊断包已生成：" + zip);
            SetHint("诊断包已生成");
        } catch (Exception ex) {
            AddLog("生成诊断包失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Runs only on the start page while follow mode is on. It rebuilds the whole log box from the
    /// last 50 lines of each existing log file and scrolls to the end.
    /// </summary>
    private void RefreshLogTail() {
        if (currentPage != "start") return;
        if (logBox == null || !followLog) return;
        string[] files = {
            Path.Combine(logsDir, "launcher-ui.log"),
            Path.Combine(logsDir, "service-start.log"),
            Path.Combine(logsDir, "comfyui.stdout.log"),
            Path.Combine(logsDir, "comfyui.stderr.log"),
            Path.Combine(logsDir, "bridge.stdout.log"),
            Path.Combine(logsDir, "bridge.stderr.log"),
            Path.Combine(logsDir, "pip.stdout.log"),
            Path.Combine(logsDir, "pip.stderr.log")
        };
        List<string> all = new List<string>();
        foreach (string file in files) {
            if (!File.Exists(file)) continue;
            all.Add("===== " + Path.GetFileName(file) + " =====");
            all.AddRange(Tail(file, 50));
            all.Add("");
        }
        // If no log file exists yet, the box keeps its current text instead of being blanked.
        if (all.Count > 0) {
            logBox.Text = DisplayAlias(string.Join(Environment.NewLine, all));
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
        }
    }

    private IEnumerable<string> Tail(string file, int count) {
        try {
            // ToArray forces the lazy reader to run inside the try, so read errors are caught here
            // instead of escaping later during enumeration.
            return ReadLinesShared(file, Encoding.UTF8).Reverse().Take(count).Reverse().ToArray();
        } catch {
            // On failure the file is read again with the system default encoding. If that fails
            // too, a single message line is returned instead of throwing.
            try { return ReadLinesShared(file, Encoding.Default).Reverse().Take(count).Reverse().ToArray(); }
            catch { return new[] { "无法读取日志：" + file }; }
        }
    }

    private static IEnumerable<string> ReadLinesShared(string file, Encoding encoding) {
        using (StreamReader reader = new StreamReader(OpenShared(file), encoding)) {
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine()) yield return line;
        }
    }

    /// <summary>
    /// FileShare.ReadWrite lets the file be read while child processes still have it open for
    /// writing.
    /// </summary>
    private static FileStream OpenShared(string file) { return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }

    /// <summary>
    /// Wraps the value in double quotes and escapes inner quotes with a backslash.
    /// </summary>
    private static string Quote(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }
    private static string DisplayAlias(string value) { return value; }

    /// <summary>
    /// Copies recursively and does nothing if the source is missing. Files are read through
    /// OpenShared so logs that are still being written can be copied, and File.Create overwrites
    /// existing targets.
    /// </summary>
    private static void CopyDirectory(string source, string dest) {
        if (!Directory.Exists(source)) return;
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.GetFiles(source)) using (FileStream input = OpenShared(file)) using (FileStream output = File.Create(Path.Combine(dest, Path.GetFileName(file)))) input.CopyTo(output);
        foreach (var dir in Directory.GetDirectories(source)) CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
    }

    private void OnFormClosingClearHeartbeat(object sender, System.Windows.Forms.FormClosingEventArgs e) {
        ClearLauncherHeartbeat();
    }

    /// <summary>
    /// Holds the login controls for the login page handlers. doLogin is the single entry point
    /// shared by the button and the Enter key.
    /// </summary>
    private sealed class LoginPageState {
        public System.Windows.Forms.Panel card;
        public System.Windows.Forms.TextBox user;
        public System.Windows.Forms.TextBox pass;
        public System.Windows.Forms.CheckBox remember;
        public System.Windows.Forms.Label status;
        public System.Action doLogin;
        public LauncherForm form;

        public void PaintCardBorder(object sender, System.Windows.Forms.PaintEventArgs e) {
            // One pixel is subtracted because DrawRectangle draws Width+1 pixels, so the border
            // stays inside the card.
            using (System.Drawing.Pen border = new System.Drawing.Pen(form.border)) e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
        }

        public void Login() {
            string uid;
            string err;
            // On failure, the error text from TryAuthenticate is shown and no state changes. On
            // success, the trimmed user name and code are stored, the session is written with the
            // remember choice, and the main UI starts.
            if (!form.TryAuthenticate(user.Text.Trim(), pass.Text, out uid, out err)) {
                status.Text = err;
                return;
            }
            form.currentUser = user.Text.Trim();
            form.currentUserCode = uid;
            form.WriteAuthSession(form.currentUser, form.currentUserCode, remember.Checked);
            form.StartMainUi();
        }

        public void LoginButtonClick(object sender, System.EventArgs e) {
            doLogin();
        }

        public void InputKeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
            if (e.KeyCode == Keys.Enter) {
                // SuppressKeyPress stops the Enter key from reaching the text box, which avoids
                // the system beep.
                e.SuppressKeyPress = true;
                doLogin();
            }
        }
    }
    private sealed class PlaceholderState {
        public System.Windows.Forms.Label label;
        public System.Windows.Forms.TextBox box;

        /// <summary>
        /// The label can only join the box's parent after the box has one. The label.Parent check
        /// stops it being added twice.
        /// </summary>
        public void AttachLabel(object sender, System.EventArgs e) {
            if (box.Parent != null && label.Parent == null) box.Parent.Controls.Add(label);
        }
    }
    private sealed class MainLayoutState {
        public System.Windows.Forms.Panel root;
        public System.Windows.Forms.Panel sidebar;
        public System.Windows.Forms.Panel statusPanel;
        public LauncherForm form;

        /// <summary>
        /// Keeps the status panel pinned 58 pixels above the bottom of the sidebar when its size
        /// changes.
        /// </summary>
        public void PositionStatusPanel(object sender, System.EventArgs e) {
            statusPanel.Top = sidebar.Height - 58;
        }

        public void RepositionStatusPanel(object sender, System.EventArgs e) {
            statusPanel.Top = sidebar.Height - 58;
        }

        /// <summary>
        /// Pins the hint text to the bottom of the root panel and sizes it to the width beside the
        /// sidebar, but never narrower than 200 pixels. BringToFront keeps it above other content.
        /// </summary>
        public void PositionHintText(object sender, System.EventArgs e) {
            form.hintText.Top = root.Height - form.hintText.Height;
            form.hintText.Width = Math.Max(200, root.Width - sidebar.Width);
            form.hintText.BringToFront();
        }
    }
    private sealed class PanelBorderState {
        public System.Windows.Forms.Panel panel;
        public LauncherForm form;

        public void PaintPanelBorder(object sender, System.Windows.Forms.PaintEventArgs e) {
            using (Pen border = new Pen(form.border)) e.Graphics.DrawRectangle(border, 0, 0, panel.Width - 1, panel.Height - 1);
        }
    }
    private sealed class TopBarBorderState {
        public System.Windows.Forms.Panel top;
        public LauncherForm form;

        public void PaintBottomLine(object sender, System.Windows.Forms.PaintEventArgs e) {
            using (Pen border = new Pen(form.border)) e.Graphics.DrawLine(border, 0, top.Height - 1, top.Width, top.Height - 1);
        }
    }
    private sealed class LogToolbarState {
        public System.Windows.Forms.Panel top;
        public System.Windows.Forms.Button follow;
        public System.Windows.Forms.Button[] buttons;
        public LauncherForm form;

        /// <summary>
        /// Places buttons right to left from a 12 pixel margin with 8 pixel gaps. With a top width
        /// of 600 and 100-pixel buttons, the first is at 488 and the second at 380.
        /// </summary>
        public void LayoutButtons(object sender, System.EventArgs e) {
            int x = top.Width - 12;
            foreach (Button b in buttons) { x -= b.Width; b.Left = x; b.Top = 10; x -= 8; }
        }

        /// <summary>
        /// Flips the followLog flag shared with AddLog and RefreshLogTail, then restyles the button
        /// to match the new state.
        /// </summary>
        public void ToggleFollowLog(object sender, System.EventArgs e) {
            form.followLog = !form.followLog;
            follow.Text = form.followLog ? "跟随滚动" : "停止滚动";
            follow.BackColor = form.followLog ? form.accent : Color.FromArgb(248, 251, 253);
            follow.ForeColor = form.followLog ? Color.FromArgb(22, 16, 5) : form.text;
        }
    }
    private sealed partial class EnvironmentPageState {
        public System.Windows.Forms.Panel top;
        public System.Windows.Forms.Button detect;
        public System.Windows.Forms.Button list;
        public System.Windows.Forms.Button installPlugin;
        public System.Windows.Forms.Panel scroll;
        public System.Windows.Forms.TextBox statusText;
        public System.Windows.Forms.Panel warn;
        public System.Windows.Forms.ComboBox torchCombo;
        public System.Windows.Forms.ComboBox pluginCombo;
        public LauncherForm form;

        /// <summary>
        /// Right-aligns the three buttons in the order detect, list, install plugin, with a 12
        /// pixel edge and 8 pixel gaps.
        /// </summary>
        public void LayoutTopButtons(object sender, System.EventArgs e) {
            detect.Left = top.Width - detect.Width - 12; list.Left = detect.Left - list.Width - 8; installPlugin.Left = list.Left - installPlugin.Width - 8; detect.Top = 10; list.Top = 10; installPlugin.Top = 10;
        }

        public void ResizeScrollPanels(object sender, System.EventArgs e) {
            // Only panels wider than 300 pixels are resized, to the scroll width minus 40 but at
            // least 760, so narrow child panels keep their size.
            foreach (Control c in scroll.Controls) if (c is Panel && c.Width > 300) c.Width = Math.Max(760, scroll.ClientSize.Width - 40);
        }
    }
}
}
