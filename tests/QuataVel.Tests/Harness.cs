using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace QuataVel.Tests
{
    // Drives the real launcher window: the test root (the folder that holds QuataVel.exe) starts from a clean config/,
    // logs/ and outputs/, with a valid session written as a sign-in writes it; then the form is shown, its buttons
    // clicked, and its modal dialogs answered: message boxes recorded and closed, file dialogs accepted.
    internal sealed class Harness : IDisposable
    {
        public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Five levels above the test output folder; stub files and README.md are read from here.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Root, "..", "..", "..", "..", ".."));
        /// <summary>
        /// Kept under Root so installs never touch a real Photoshop folder; the constructor deletes
        /// its parent folder and recreates it empty.
        /// </summary>
        public static readonly string PluginTarget = Path.Combine(Root, "Program Files", "Adobe", "Adobe Photoshop 2025", "Plug-ins", "GALVIRIA");
        /// <summary>
        /// Holds the text of each message box closed by AnswerDialogs, in the order they were
        /// answered.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// When null, the file dialog is accepted with whatever file name it already shows.
        /// </summary>
        public string FileAnswer;
        /// <summary>
        /// Runs while a file dialog is open, before it is accepted, which lets tests inspect or
        /// change files at that moment.
        /// </summary>
        public Action BeforeFileAnswer = delegate { };
        public LauncherForm Form;
        /// <summary>
        /// Its ticks run only when the UI thread pumps messages, so dialogs are answered during
        /// Pump and WaitFor.
        /// </summary>
        private readonly System.Windows.Forms.Timer dialogs = new System.Windows.Forms.Timer { Interval = 150 };
        private Process memberApi;

        public Harness(bool session = true)
        {
            // Runs first so that files held by services from an earlier test can be deleted and
            // their ports are free.
            KillServices();
            foreach (string dir in new[] { "config", "logs", "outputs", "home", "photoshop-uxp-plugin", "ComfyUI/custom_nodes", "member-data", "docs", Path.GetDirectoryName(PluginTarget) })
            {
                if (Directory.Exists(Path.Combine(Root, dir))) Directory.Delete(Path.Combine(Root, dir), true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(PluginTarget));
            Directory.CreateDirectory(Path.Combine(Root, "photoshop-uxp-plugin"));
            // Seeds the plugin source from the stubs, so each test starts from the same manifest
            // version.
            foreach (string file in Directory.GetFiles(Path.Combine(Repo, "stubs", "photoshop-uxp-plugin"))) File.Copy(file, Path.Combine(Root, "photoshop-uxp-plugin", Path.GetFileName(file)));
            // When session is false, Write receives null and writes nothing, so no session file
            // exists.
            Write("config/auth-session.json", session ? Session(DateTime.UtcNow.AddHours(24)) : null);
            dialogs.Tick += AnswerDialogs;
        }

        public static string Session(DateTime expiresAt)
        {
            // The session JSON holds a fixed user and token; loginAt is the current time and
            // expiresAt is the caller's value.
            return "{\"username\": \"tester\", \"userCode\": \"GALVIRIA-ABC123\", \"token\": \"tok-1234567890abcdefghij\", \"loginAt\": \"" + DateTime.UtcNow.ToString("o") + "\", \"expiresAt\": \"" + expiresAt.ToString("o") + "\"}";
        }

        public static void Write(string path, string content)
        {
            // A null content writes nothing, which lets callers pass an optional file straight
            // through.
            if (content == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, path)));
            File.WriteAllText(Path.Combine(Root, path), content);
        }

        public static string Read(string path)
        {
            // A missing file or folder is reported as an empty string, so WaitFor conditions can
            // poll logs that do not exist yet.
            try { return File.ReadAllText(Path.Combine(Root, path)); }
            catch (IOException) { return ""; }
        }

        public Harness Open()
        {
            // The form is built only after the constructor has reset the folders, so it loads the
            // clean config.
            Form = new LauncherForm();
            Form.Show();
            dialogs.Start();
            // The 300 ms pump lets the form finish its first layout and startup events before the
            // test looks at controls.
            Pump(300);
            return this;
        }

        // Starts the member API stand-in on a free port, with member-data/ as its data folder, and points settings.json at it.
        public string StartMemberApi()
        {
            // Port 0 makes the OS pick a free port, which is read and then released for the server
            // to bind.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(Path.Combine(Root, "member-data"));
            memberApi = Process.Start(new ProcessStartInfo("node", "\"" + Path.Combine(Repo, "stubs", "member-api", "server.js") + "\" " + port + " \"" + Path.Combine(Root, "member-data") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, so requests are not made before it is
            // ready.
            memberApi.StandardOutput.ReadLine();
            Write("config/settings.json", "{\"apiBaseUrl\": \"http://127.0.0.1:" + port + "\"}");
            return "http://127.0.0.1:" + port;
        }

        // A zip in the member API's data folder: a launcher package, or a plug-in package (manifest.json at its root).
        public static void Publish(string name, string version)
        {
            // A name containing "launcher" yields a zip holding a QuataVel.exe text file, and any
            // other name yields a manifest.json with the plug-in id and the given version. The zip
            // is stored in member-data under that name; ZipFile.CreateFromDirectory throws if that
            // zip already exists.
            string dir = Path.Combine(Root, "outputs", "publish-" + name);
            Directory.CreateDirectory(dir);
            if (name.Contains("launcher")) File.WriteAllText(Path.Combine(dir, "QuataVel.exe"), "launcher " + version);
            else File.WriteAllText(Path.Combine(dir, "manifest.json"), "{\"id\": \"com.galviria.photoshop.xingye-retouch\", \"version\": \"" + version + "\"}");
            System.IO.Compression.ZipFile.CreateFromDirectory(dir, Path.Combine(Root, "member-data", name));
        }

        /// <summary>
        /// Depth-first traversal starting at the form: each control comes before its children, in
        /// Controls order, so positional lookups such as ElementAt(2) depend on that order.
        /// </summary>
        public IEnumerable<T> All<T>(Control parent = null) where T : Control
        {
            foreach (Control child in (parent ?? Form).Controls)
            {
                if (child is T) yield return (T)child;
                foreach (T inner in All<T>(child)) yield return inner;
            }
        }

        /// <summary>
        /// index counts only buttons with this exact text; ElementAt throws when fewer exist.
        /// </summary>
        public Button Button(string text, int index = 0) { return All<Button>().Where(b => b.Text == text).ElementAt(index); }

        /// <summary>
        /// The 100 ms pump after the click lets the handler's follow-up messages and the dialog
        /// timer run.
        /// </summary>
        public void Click(string text, int index = 0) { Button(text, index).PerformClick(); Pump(100); }

        /// <summary>
        /// Reads a private instance field of LauncherForm by reflection; a wrong name makes
        /// GetField return null and GetValue fails.
        /// </summary>
        public T Field<T>(string name) { return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }

        public string Hint { get { return Field<Label>("hintText").Text; } }

        public static string Log { get { return Read("logs/launcher-ui.log"); } }

        public void Pump(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            // Sleeping 15 ms between DoEvents calls keeps the loop from spinning while still
            // handling timer ticks.
            while (watch.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(15); }
        }

        public bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds) Pump(100);
            // The condition is evaluated once more after the loop, so the result reflects the
            // final state even when the time ran out.
            return condition();
        }

        // What the programs that a click starts print on standard output (explorer.exe, notepad.exe), once it holds the expected text.
        public string Printed(string button, string expected)
        {
            string file = Path.Combine(Root, "logs", "printed.txt");
            // Flushing first keeps earlier buffered console output out of the capture file.
            Console.Out.Flush();
            // Saves the current descriptor 1, points it at printed.txt while the click runs, and
            // closes the extra descriptor; programs started during the click write there. The
            // finally block restores the saved descriptor even if the click throws.
            int saved = dup(1);
            int fd = open(file, 0x241, 420);
            dup2(fd, 1);
            close(fd);
            try { Click(button); }
            finally { dup2(saved, 1); close(saved); }
            // Started programs print after the click returns, so the file is polled for up to 10 s
            // for the expected text.
            WaitFor(() => Read("logs/printed.txt").Contains(expected), 10);
            return Read("logs/printed.txt");
        }

        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int target);
        [DllImport("libc")] private static extern int open(string path, int flags, int mode);
        [DllImport("libc")] private static extern int close(int fd);

        private void AnswerDialogs(object sender, EventArgs e)
        {
            // The snapshot via ToArray is needed because closing a form changes OpenForms during
            // the loop.
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToArray())
            {
                // Forms with a private msgbox_text field are treated as message boxes, and forms
                // whose private owner field is a FileDialog as file dialogs; any other form is
                // left open.
                FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo owner = open.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null)
                {
                    Messages.Add((string)text.GetValue(open));
                    open.Close();
                }
                else if (owner != null && owner.GetValue(open) is FileDialog)
                {
                    object dialog = owner.GetValue(open);
                    BeforeFileAnswer();
                    // Reads the dialog's private child controls by field name to fill in the file
                    // name and press its accept button.
                    Func<string, Control> part = name => (Control)typeof(FileDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                    if (FileAnswer != null) part("fileNameComboBox").Text = FileAnswer;
                    ((Button)part("openSaveButton")).PerformClick();
                }
            }
        }

        /// <summary>
        /// Maps each listening port to the owning process id from netstat -ano. Only five-column
        /// rows in the LISTENING state count, and the port is the text after the last colon, which
        /// also handles IPv6 addresses; a port listed twice keeps its last pid.
        /// </summary>
        public static Dictionary<int, int> Listeners()
        {
            var psi = new ProcessStartInfo("netstat.exe", "-ano") { UseShellExecute = false, RedirectStandardOutput = true };
            var result = new Dictionary<int, int>();
            using (Process p = Process.Start(psi))
            {
                foreach (string line in p.StandardOutput.ReadToEnd().Split('\n'))
                {
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 5 && parts[3] == "LISTENING") result[int.Parse(parts[1].Substring(parts[1].LastIndexOf(':') + 1))] = int.Parse(parts[4]);
                }
            }
            return result;
        }

        // Runs "mono QuataVel.exe --start-services" in the test root, as a user does, and waits for both services to listen.
        public static int StartServices()
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "QuataVel.exe") + "\" --start-services") { UseShellExecute = false, WorkingDirectory = Root };
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit(60000);
                var watch = Stopwatch.StartNew();
                while (!(Listeners().ContainsKey(7868) && Listeners().ContainsKey(8188)) && watch.ElapsedMilliseconds < 15000) Thread.Sleep(100);
                return p.ExitCode;
            }
        }

        public static void KillServices()
        {
            foreach (var pair in Listeners().Where(item => item.Key == 7868 || item.Key == 8188))
            {
                // ArgumentException means the process has already exited.
                try { Process.GetProcessById(pair.Value).Kill(); } catch (ArgumentException) { }
            }
            var watch = Stopwatch.StartNew();
            while (Listeners().Keys.Any(port => port == 7868 || port == 8188) && watch.ElapsedMilliseconds < 5000) Thread.Sleep(100);
        }

        public void Dispose()
        {
            // The dialog timer is stopped first, so closing the form does not trigger further
            // answers.
            dialogs.Stop();
            if (Form != null && !Form.IsDisposed) { Form.Close(); Form.Dispose(); }
            // The form's private status and log timers are stopped by reflection, so they cannot
            // tick after the test.
            if (Form != null) { Field<System.Windows.Forms.Timer>("statusTimer").Stop(); Field<System.Windows.Forms.Timer>("logTimer").Stop(); }
            if (memberApi != null && !memberApi.HasExited) memberApi.Kill();
            KillServices();
            // Drains pending messages left by the close.
            Application.DoEvents();
        }
    }
}
