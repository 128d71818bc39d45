/*
 * Starts and health-checks two local services for a desktop launcher, or opens the launcher window
 * when no start flag is given: a Node bridge on port 7868 and a Python server run from main.py on
 * port 8188. ServiceStarter.Start reads paths and options through LauncherSettings, which scans up
 * to four JSON files under config and takes the first usable string value. Each service is probed
 * over HTTP first and is launched only when the probe fails and its files exist. A launch writes a
 * .cmd wrapper into the logs folder that appends the child's output to per-service stdout and
 * stderr logs. Progress and failures go to service-start.log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Text;
using System.Windows.Forms;

namespace QuataVel
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms requires the UI thread to be single-threaded apartment, so this attribute
        /// must stay on Main.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Set before any HTTP call, because the health checks in ServiceStarter use
            // HttpWebRequest, which reads these global ServicePointManager settings.
            ConfigureNetworkSecurity();
            // The flag is matched case-insensitively and may sit anywhere in args. With it, the
            // process runs headless and its exit code is Start's result (0 or 1), so the window
            // code below never runs.
            if (args != null && args.Any(item => item.Equals("--start-services", StringComparison.OrdinalIgnoreCase)))
            {
                return ServiceStarter.Start(AppDomain.CurrentDomain.BaseDirectory);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
            return 0;
        }

        private static void ConfigureNetworkSecurity()
        {
            // Turning off Expect: 100-continue removes an extra round trip on requests that send a
            // body; the GET health probes here send none.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
        }
    }

    internal static class ServiceStarter
    {
        /// <summary>
        /// Returns 0 even when a service could not be found or started, since those cases are only
        /// logged. It returns 1 only when an exception escapes, for example from the settings reads
        /// or a process launch.
        /// </summary>
        public static int Start(string root)
        {
            root = NormalizeRoot(root);
            string logsDir = Path.Combine(root, "logs");
            // Created before the try block because the catch handler writes to this folder; if
            // creation itself throws, the exception leaves Start unhandled.
            Directory.CreateDirectory(logsDir);

            try
            {
                WriteLog(logsDir, "service-start.log", "收到启动命令，项目目录：" + root);

                string comfyRoot = LauncherSettings.Read(root, "comfyRoot", Path.Combine(root, "ComfyUI"));
                // The nested Read calls give precedence: a usable pythonPath wins, else pythonExe,
                // else the bundled python311\python.exe under root. gitExe below follows the same
                // pattern.
                string pythonExe = LauncherSettings.Read(root, "pythonPath", LauncherSettings.Read(root, "pythonExe", Path.Combine(root, "python311", "python.exe")));
                string bridgeDir = Path.Combine(root, "local-sd-bridge");
                string bridgeServer = Path.Combine(bridgeDir, "server.js");
                string gitExe = LauncherSettings.Read(root, "gitPath", LauncherSettings.Read(root, "gitExe", Path.Combine(comfyRoot, "Git", "bin", "git.exe")));

                // A healthy bridge is reused as is. Otherwise the port is cleared of any process
                // still listening on it, and a new bridge is started.
                if (IsBridgeHealthy())
                {
                    WriteLog(logsDir, "service-start.log", "桥接服务健康检查通过。");
                }
                else if (!File.Exists(bridgeServer))
                {
                    WriteLog(logsDir, "service-start.log", "找不到桥接服务：" + bridgeServer);
                }
                else
                {
                    // Reached only after the health check failed, so a listener on 7868 is taken
                    // to be an unresponsive bridge and is killed before relaunching. Starting a
                    // second bridge on the busy port would likely fail to bind.
                    int? pid = GetPortPid(7868);
                    if (pid.HasValue)
                    {
                        WriteLog(logsDir, "service-start.log", "7868 端口被无响应进程占用，正在重启 PID " + pid.Value + "。");
                        StopPortProcess(logsDir, pid.Value);
                    }

                    string nodeExe = GetNodeExe();
                    StartProcess(logsDir, "bridge", nodeExe, Quote(bridgeServer), bridgeDir, root, gitExe);
                    // Waits about three seconds, but the failure is only logged; Start carries on
                    // to the Python server either way.
                    if (!WaitForBridgeHealthy(logsDir, 3000))
                    {
                        WriteLog(logsDir, "service-start.log", "桥接服务启动后健康检查未通过，请查看 bridge.stderr.log。");
                    }
                }

                // Unlike the bridge branch, a process on 8188 that fails the probe is not killed;
                // it is left running and only logged.
                if (IsComfyHealthy(comfyRoot))
                {
                    WriteLog(logsDir, "service-start.log", "ComfyUI 健康检查通过。");
                }
                else if (!File.Exists(pythonExe))
                {
                    WriteLog(logsDir, "service-start.log", "找不到 Python：" + pythonExe);
                }
                else if (!File.Exists(Path.Combine(comfyRoot, "main.py")))
                {
                    WriteLog(logsDir, "service-start.log", "找不到 ComfyUI main.py：" + comfyRoot);
                }
                else if (IsPortOpen(8188))
                {
                    WriteLog(logsDir, "service-start.log", "8188 端口已占用，使用当前正在运行的 ComfyUI。");
                }
                else
                {
                    // Runs pythonExe with comfyRoot as working directory, so the relative main.py
                    // in the built arguments resolves inside comfyRoot.
                    StartProcess(logsDir, "comfyui", pythonExe, BuildComfyArguments(root), comfyRoot, root, gitExe);
                }

                return 0;

            }
            catch (Exception ex)
            {
                WriteLog(logsDir, "service-start.log", "启动失败：" + ex);
                return 1;
            }
        }

        private static string NormalizeRoot(string root)
        {
            // Trailing backslashes are trimmed so that GetFileName returns the last folder name.
            // Example: "D:\app\launcher-src\" becomes "D:\app\launcher-src", and the branch below
            // turns it into "D:\app".
            string value = (root ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
            if (Path.GetFileName(value).Equals("launcher-src", StringComparison.OrdinalIgnoreCase))
            {
                // Lets the launcher run from a launcher-src subfolder while paths still resolve
                // against the folder that holds config, logs and the services.
                DirectoryInfo parent = Directory.GetParent(value);
                if (parent != null) value = parent.FullName;
            }
            return value;
        }

        private static bool IsPortOpen(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    Task connect = client.ConnectAsync(IPAddress.Loopback, port);
                    // The connect gets 350 ms; a refused, timed-out or failed connect all count as
                    // closed. Disposing the client closes any connection that was made.
                    return connect.Wait(350) && client.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool IsBridgeHealthy()
        {
            // The 2200 ms timeout is used for both the connect and the read. Spaces and line
            // breaks are stripped from the body before the match, so a body like {"ok": true}
            // still contains "ok":true.
            return IsHttpHealthy("http://127.0.0.1:7868/health", "\"ok\":true", 2200);
        }

        /// <summary>
        /// Only a 200 status from /system_stats counts as healthy; the body is read but not
        /// inspected. The comfyRoot argument does not affect the result.
        /// </summary>
        private static bool IsComfyHealthy(string comfyRoot)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8188/system_stats");
                request.Timeout = 1800;
                request.ReadWriteTimeout = 1800;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    reader.ReadToEnd();
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        private static string NormalizeForCompare(string value)
        {
            // Makes two paths comparable by unifying slashes, dropping trailing slashes and
            // lowercasing. Example: "C:\A\B\" becomes "c:/a/b".
            return (value ?? "").Replace("\\", "/").TrimEnd('/').ToLowerInvariant();
        }

        private static bool IsHttpHealthy(string url, string requiredText, int timeoutMs)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // A non-2xx status makes GetResponse throw a WebException, which the catch
                    // turns into false. This check only rejects other success or redirect codes.
                    if (response.StatusCode != HttpStatusCode.OK) return false;
                    if (string.IsNullOrEmpty(requiredText)) return true;
                    string body = reader.ReadToEnd().Replace(" ", "").Replace("\r", "").Replace("\n", "");
                    return body.IndexOf(requiredText, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the PID of the first process LISTENING on the port, parsed from netstat -ano
        /// output, or null when none is found or netstat fails.
        /// </summary>
        private static int? GetPortPid(int port)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("netstat.exe", "-ano")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return null;
                    // Output is read to the end before the timed wait; waiting first could stall
                    // if netstat filled the pipe buffer.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(2000);
                    foreach (string raw in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] parts = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length < 5) continue;
                        // The ":" prefix keeps port 7868 from matching a local address ending in
                        // :17868.
                        if (!parts[1].EndsWith(":" + port, StringComparison.Ordinal)) continue;
                        if (!parts[3].Equals("LISTENING", StringComparison.OrdinalIgnoreCase)) continue;
                        int pid;
                        if (int.TryParse(parts[4], out pid)) return pid;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static void StopPortProcess(string logsDir, int pid)
        {
            try
            {
                Process process = Process.GetProcessById(pid);
                process.Kill();
                WriteLog(logsDir, "service-start.log", "已停止无响应进程 PID " + pid + "。");
                // Pause after the kill so the port can be released before the new bridge tries to
                // bind it.
                System.Threading.Thread.Sleep(900);
            }
            catch (Exception ex)
            {
                WriteLog(logsDir, "service-start.log", "停止无响应进程失败：" + ex.Message);
            }
        }

        private static bool WaitForBridgeHealthy(string logsDir, int timeoutMs)
        {
            DateTime start = DateTime.UtcNow;
            // The deadline is only checked between probes, and one probe can take up to 2200 ms.
            // So with a 3000 ms budget the total wait can run past five seconds.
            while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
            {
                if (IsBridgeHealthy())
                {
                    WriteLog(logsDir, "service-start.log", "桥接服务已通过健康检查。");
                    return true;
                }
                System.Threading.Thread.Sleep(250);
            }
            return false;
        }

        /// <summary>
        /// Nothing is awaited here; the child keeps running after this returns. Only the wrapper's
        /// start is logged, not whether the service came up.
        /// </summary>
        private static void StartProcess(string logsDir, string name, string fileName, string arguments, string workingDirectory, string root, string gitExe)
        {
            string logPath = Path.Combine(logsDir, "service-start.log");
            string stdout = Path.Combine(logsDir, name + ".stdout.log");
            string stderr = Path.Combine(logsDir, name + ".stderr.log");

            // Banner lines mark where each run begins in the shared, appended stdout and stderr
            // logs.
            WriteLog(logsDir, Path.GetFileName(stdout), "===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " START " + fileName + " " + arguments + " =====");
            WriteLog(logsDir, Path.GetFileName(stderr), "===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " START " + fileName + " " + arguments + " =====");

            // The bare name "node" is allowed through because GetNodeExe falls back to it, and cmd
            // resolves it through PATH.
            if (!File.Exists(fileName) && !fileName.Equals("node", StringComparison.OrdinalIgnoreCase))
            {
                WriteLog(logsDir, "service-start.log", "找不到可执行文件：" + fileName);
                return;
            }

            // A millisecond timestamp gives each launch its own wrapper file, so repeated starts
            // within a second do not overwrite each other.
            string wrapper = Path.Combine(logsDir, "run-" + name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".cmd");
            // chcp 65001 switches the console to UTF-8, and the file is written without a BOM,
            // which cmd would otherwise read as part of the first command. The >> and 2>>
            // redirections append the child's output to the service logs.
            File.WriteAllLines(wrapper, new[] { "@echo off", "chcp 65001 >nul", Quote(fileName) + " " + EscapeCmd(arguments) + " >>" + Quote(stdout) + " 2>>" + Quote(stderr) }, new UTF8Encoding(false));
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + Quote(wrapper))
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Applied to the cmd.exe start info; the wrapped service inherits these variables from
            // cmd.
            ApplyRuntimeEnvironment(psi, root, gitExe);
            Process process = Process.Start(psi);

            if (process != null)
            {
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (!String.IsNullOrEmpty(e.Data)) WriteLog(logsDir, Path.GetFileName(stdout), e.Data);
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (!String.IsNullOrEmpty(e.Data)) WriteLog(logsDir, Path.GetFileName(stderr), e.Data);
                };
                // Asynchronous reads drain the redirected pipes so cmd cannot block on a full
                // buffer. The handlers log any lines that reach them.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            File.AppendAllText(logPath,
                "[" + DateTime.Now.ToString("HH:mm:ss") + "] 已启动 " + name + " PID " + (process != null ? process.Id.ToString() : "?") + Environment.NewLine,
                Encoding.UTF8);
        }

        /// <summary>
        /// Example: gitExe "D:\app\ComfyUI\Git\bin\git.exe" gives gitRoot "D:\app\ComfyUI\Git" and
        /// a CA bundle path of D:\app\ComfyUI\Git\mingw64\etc\ssl\certs\ca-bundle.crt. The bundle
        /// variable is set only if that file exists.
        /// </summary>
        private static void ApplyRuntimeEnvironment(ProcessStartInfo psi, string root, string gitExe)
        {
            // A relative value, so it resolves against the child's working directory, which is
            // comfyRoot for the Python server and the bridge folder for the bridge.
            psi.EnvironmentVariables["HF_HOME"] = ".cache";
            psi.EnvironmentVariables["PELRERIX_ROOT"] = root;
            string workflowKeyEndpoint = LauncherSettings.Read(root, "workflowKeyEndpoint", "");
            if (!String.IsNullOrWhiteSpace(workflowKeyEndpoint))
            {
                psi.EnvironmentVariables["XNH_WORKFLOW_KEY_ENDPOINT"] = workflowKeyEndpoint;
            }

            if (File.Exists(gitExe))
            {
                psi.EnvironmentVariables["GIT_PYTHON_GIT_EXECUTABLE"] = gitExe;
                string gitRoot = Directory.GetParent(Directory.GetParent(gitExe).FullName).FullName;
                string cabundle = Path.Combine(gitRoot, "mingw64", "etc", "ssl", "certs", "ca-bundle.crt");
                if (File.Exists(cabundle)) psi.EnvironmentVariables["GIT_SSL_CAINFO"] = cabundle;
                psi.EnvironmentVariables["GIT_PYTHON_REFRESH"] = "quiet";
            }
        }

        /// <summary>
        /// Example: vramMode lowvram with all other keys absent gives "main.py --lowvram
        /// --disable-xformers --use-pytorch-cross-attention". The value auto, or any unrecognised
        /// value, adds no memory flag.
        /// </summary>
        private static string BuildComfyArguments(string root)
        {
            List<string> args = new List<string> { "main.py" };

            string vramMode = LauncherSettings.Read(root, "vramMode", "auto");
            if (vramMode.Equals("lowvram", StringComparison.OrdinalIgnoreCase)) args.Add("--lowvram");
            else if (vramMode.Equals("normalvram", StringComparison.OrdinalIgnoreCase)) args.Add("--normalvram");
            else if (vramMode.Equals("highvram", StringComparison.OrdinalIgnoreCase)) args.Add("--highvram");

            string allocator = LauncherSettings.Read(root, "cudaAllocator", "auto");
            if (allocator.Equals("cudaMallocAsync", StringComparison.OrdinalIgnoreCase)) args.Add("--cuda-malloc");
            else if (allocator.Equals("disableCudaMalloc", StringComparison.OrdinalIgnoreCase)) args.Add("--disable-cuda-malloc");

            // The default is disableXformers, so both attention flags are added unless the setting
            // names some other mode.
            string crossAttention = LauncherSettings.Read(root, "crossAttentionMode", "disableXformers");
            if (crossAttention.Equals("disableXformers", StringComparison.OrdinalIgnoreCase))
            {
                args.Add("--disable-xformers");
                args.Add("--use-pytorch-cross-attention");
            }

            if (ReadBool(root, "disableMetadata", false)) args.Add("--disable-metadata");

            string extra = LauncherSettings.Read(root, "customLaunchArgs", "").Trim();
            // The custom text is appended unsplit, so it can carry several space-separated flags.
            if (!String.IsNullOrWhiteSpace(extra)) args.Add(extra);

            return String.Join(" ", args.ToArray());
        }

        private static bool ReadBool(string root, string key, bool fallback)
        {
            // Any value that Boolean.TryParse rejects, such as "yes", falls back to the given
            // default.
            string value = LauncherSettings.Read(root, key, fallback ? "true" : "false");
            bool parsed;
            return Boolean.TryParse(value, out parsed) ? parsed : fallback;
        }

        private static string GetNodeExe()
        {
            string[] candidates = {
                @"C:\Program Files\Adobe\Adobe Photoshop 2026\node.exe",
                @"C:\Program Files\Adobe\Adobe Photoshop 2025\node.exe",
                @"C:\Program Files\Adobe\Adobe Photoshop (Beta)\node.exe",
                @"C:\Program Files (x86)\Microsoft Visual Studio\2022\BuildTools\MSBuild\Microsoft\VisualStudio\NodeJs\node.exe"
            };
            // The first existing path in list order wins. If none exists, the bare name "node" is
            // returned and left for PATH lookup.
            return candidates.FirstOrDefault(File.Exists) ?? "node";
        }

        private static void WriteLog(string logsDir, string fileName, string message)
        {
            File.AppendAllText(Path.Combine(logsDir, fileName),
                "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine,
                Encoding.UTF8);
        }

        private static string Quote(string value)
        {
            // Wraps the value in double quotes and puts a backslash before any embedded quote.
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Puts a caret before &amp; | &lt; &gt; and ^ outside double-quoted runs, so cmd treats
        /// them as text; characters inside quotes are copied unchanged. Example: a &amp; "b&amp;c"
        /// becomes a ^&amp; "b&amp;c".
        /// </summary>
        internal static string EscapeCmd(string value)
        {
            StringBuilder sb = new StringBuilder();
            bool quoted = false;
            foreach (char ch in value)
            {
                if (ch == '"') quoted = !quoted;
                else if (!quoted && "^&|<>".IndexOf(ch) >= 0) sb.Append('^');
                sb.Append(ch);
            }
            return sb.ToString();
        }
    }

    internal static class LauncherSettings
    {
        /// <summary>
        /// Files are tried in order, and the first non-blank value that is not a legacy desktop
        /// path is returned. Path keys are then normalized, so a value that fails normalization
        /// returns the fallback without checking later files.
        /// </summary>
        public static string Read(string root, string key, string fallback)
        {
            string[] files = new string[] {
                Path.Combine(root, "config", "settings.json"),
                Path.Combine(root, "config", "launcher-settings.json"),
                Path.Combine(root, "config", "member-settings.json"),
                Path.Combine(root, "config", "launcher-login.json")
            };

            foreach (string file in files)
            {
                string value = ReadFromFile(file, key);
                if (!String.IsNullOrWhiteSpace(value))
                {
                    if (IsLegacyDesktopPath(value)) continue;
                    return NormalizePortableValue(root, key, value, fallback);
                }
            }

            return fallback;
        }

        /// <summary>
        /// Only path keys are rewritten. Example with root D:\app: "python311\python.exe" becomes
        /// D:\app\python311\python.exe. An absolute path under root is kept, a bundled old path
        /// gives the fallback, and any other absolute path is kept only if it exists.
        /// </summary>
        private static string NormalizePortableValue(string root, string key, string value, string fallback)
        {
            if (!IsPortablePathKey(key)) return value;

            string normalized = (value ?? "").Trim();
            if (String.IsNullOrWhiteSpace(normalized)) return fallback;

            try
            {
                // The trailing separator keeps a sibling such as D:\app2 from passing as a path
                // under D:\app.
                string rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
                if (!Path.IsPathRooted(normalized))
                {
                    return Path.GetFullPath(Path.Combine(root, normalized));
                }

                string absolute = Path.GetFullPath(normalized);
                if (absolute.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return absolute;
                if (LooksLikeBundledOldPath(absolute)) return fallback;
                if (File.Exists(absolute) || Directory.Exists(absolute)) return absolute;
                return fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static bool IsPortablePathKey(string key)
        {
            return key.Equals("comfyRoot", StringComparison.OrdinalIgnoreCase)
                || key.Equals("pythonPath", StringComparison.OrdinalIgnoreCase)
                || key.Equals("pythonExe", StringComparison.OrdinalIgnoreCase)
                || key.Equals("gitPath", StringComparison.OrdinalIgnoreCase)
                || key.Equals("gitExe", StringComparison.OrdinalIgnoreCase)
                || key.Equals("checkpointDir", StringComparison.OrdinalIgnoreCase);
        }

        private static bool LooksLikeBundledOldPath(string value)
        {
            string normalized = (value ?? "").Replace('/', '\\');
            return normalized.IndexOf(@":\PELRERIX\ComfyUI", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf(@":\PELRERIX\python311", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf(@":\PELRERIX\workflows", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf(@":\PELRERIX\local-sd-bridge", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsLegacyDesktopPath(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return false;
            string normalized = value.Replace('/', '\\');
            return normalized.IndexOf(@"\Desktop\PELRERIX\02\02", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns "" when the file, key, colon or opening quote is missing, or on any read error.
        /// Example: {"comfyRoot": "D:\\x"} yields D:\x.
        /// </summary>
        private static string ReadFromFile(string file, string key)
        {
            try
            {
                if (!File.Exists(file)) return "";
                string json = File.ReadAllText(file, Encoding.UTF8);
                string keyToken = "\"" + key + "\"";
                // Takes the first case-insensitive occurrence of the quoted key anywhere in the
                // text.
                int keyPos = json.IndexOf(keyToken, StringComparison.OrdinalIgnoreCase);
                if (keyPos < 0) return "";
                int colon = json.IndexOf(':', keyPos + keyToken.Length);
                if (colon < 0) return "";
                // The value is taken from the next double quote after the colon.
                int first = json.IndexOf('"', colon + 1);
                if (first < 0) return "";

                StringBuilder sb = new StringBuilder();
                bool escape = false;
                for (int i = first + 1; i < json.Length; i++)
                {
                    char ch = json[i];
                    if (escape)
                    {
                        if (ch == '\\' || ch == '"') sb.Append(ch);
                        else if (ch == 'n') sb.Append('\n');
                        else if (ch == 'r') sb.Append('\r');
                        else if (ch == 't') sb.Append('\t');
                        else sb.Append(ch);
                        escape = false;
                        continue;
                    }
                    if (ch == '\\')
                    {
                        escape = true;
                        continue;
                    }
                    // An unescaped quote ends the value. If the text ends first, the loop exits
                    // and "" is returned.
                    if (ch == '"') return sb.ToString();
                    sb.Append(ch);
                }
            }
            catch
            {
            }
            return "";
        }
    }
}
