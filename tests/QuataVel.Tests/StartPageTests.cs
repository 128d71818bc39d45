/*
 * Drives each start-page button and checks its effect on disk, in the UI log (Harness.Log), on
 * status labels and on the processes listening on ports 8188 and 7868. The buttons are folder,
 * shortcut, one-click start, restart, stop, diagnostic pack, clear logs and follow-log. Port 8188
 * is ComfyUI, shown as "C:" in the PID label, and 7868 is the bridge, shown as "B:". Several tests
 * start the services with Harness.StartServices first and then read Harness.Listeners, a
 * port-to-PID map, to know which processes the buttons must stop or replace.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuataVel.Tests
{
    public class StartPageTests
    {
        [Fact]
        public void FolderOpensTheProjectRoot()
        {
            using (var h = new Harness().Open())
            {
                // The printed path must start at the project root and name QuataVel.exe.
                string printed = h.Printed("文件夹", "QuataVel.exe");
                Assert.StartsWith(Harness.Root, printed);
                Assert.Contains("QuataVel.exe", printed);
            }
        }

        [Fact]
        public void ShortcutIsWrittenOnTheDesktop()
        {
            using (var h = new Harness().Open())
            {
                h.Click("快捷方式");
                Assert.Contains("桌面已经添加快捷方式。", h.Messages);
                // Here the .lnk is read as plain text, and the assertions expect it to hold
                // TargetPath= and WorkingDirectory= lines.
                string shortcut = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "XNH启动器.lnk"));
                Assert.Contains("TargetPath=" + Path.Combine(Harness.Root, "QuataVel.exe"), shortcut);
                Assert.Contains("WorkingDirectory=" + Harness.Root, shortcut);
            }
        }

        [Fact]
        public void OneClickStartStartsBothServicesAndAnExpiredSessionGoesBackToLogin()
        {
            using (var h = new Harness().Open())
            {
                h.Click("▶  一键启动");
                // Harness.Log is passed as the failure message, so a timeout shows what the
                // launcher logged.
                Assert.True(h.WaitFor(() => Harness.Log.Contains("服务启动器返回：0")), Harness.Log);
                Assert.True(h.WaitFor(() => h.Field<Label>("statusText").Text == "已连接", 15));
                var pids = Harness.Listeners();
                // With ComfyUI on PID 1234 and the bridge on PID 5678, the label must read "C:1234
                // / B:5678".
                Assert.Equal("C:" + pids[8188] + " / B:" + pids[7868], h.Field<Label>("pidText").Text);
                // A session that expired one second ago makes the next start click refuse with the
                // expiry message and return to the login page.
                Harness.Write("config/auth-session.json", Harness.Session(DateTime.UtcNow.AddSeconds(-1)));
                h.Click("▶  一键启动");
                Assert.Contains("登录已过期，请重新登录。", h.Messages);
                Assert.NotNull(h.Button("登录"));
            }
        }

        [Fact]
        public void RestartStopsAndStartsTheServicesAgain()
        {
            using (var h = new Harness().Open())
            {
                Harness.StartServices();
                var before = Harness.Listeners();
                h.Click("重新启动");
                // The stop message quotes the old bridge PID taken before the restart.
                Assert.Contains("正在停止端口 7868 上的进程 PID " + before[7868], Harness.Log);
                Assert.True(h.WaitFor(() => Harness.Log.Contains("服务启动器返回：0")), Harness.Log);
                // ContainsKey guards the read of port 8188 while ComfyUI is still coming back.
                // Both ports must end up with PIDs different from the originals.
                Assert.True(h.WaitFor(() => { var now = Harness.Listeners(); return now.ContainsKey(8188) && now[8188] != before[8188] && now[7868] != before[7868]; }, 15));
            }
        }

        [Fact]
        public void StopKillsWhatListensOnBothPorts()
        {
            using (var h = new Harness().Open())
            {
                Harness.StartServices();
                var pids = Harness.Listeners();
                h.Click("终止进程");
                Assert.Contains("正在停止端口 8188 上的进程 PID " + pids[8188], Harness.Log);
                // Both ports must be free within 10 seconds.
                Assert.True(h.WaitFor(() => !Harness.Listeners().ContainsKey(7868) && !Harness.Listeners().ContainsKey(8188), 10));
                h.Click("终止进程");
                // A second stop with nothing listening logs a no-process message for the port
                // instead of failing.
                Assert.Contains("端口 7868 没有运行中的进程。", Harness.Log);
            }
        }

        [Fact]
        public void DiagnosticPackZipsConfigLogsAndStatus()
        {
            using (var h = new Harness().Open())
            {
                h.Click("生成诊断包");
                // Single requires exactly one diagnostic zip in outputs.
                string zip = Directory.GetFiles(Path.Combine(Harness.Root, "outputs"), "pelrerix-diagnostic-*.zip").Single();
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    // Backslashes are turned into slashes so entry names compare the same
                    // whichever separator the zip used.
                    string[] names = archive.Entries.Select(e => e.FullName.Replace('\\', '/')).ToArray();
                    Assert.Contains("config/auth-session.json", names);
                    Assert.Contains("logs/launcher-ui.log", names);
                    // status.txt must record the project root on a ProjectRoot= line.
                    Assert.Contains("ProjectRoot=" + Harness.Root, new StreamReader(archive.GetEntry("status.txt").Open()).ReadToEnd());
                }
                Assert.Equal("诊断包已生成", h.Hint);
            }
        }

        [Fact]
        public void ClearLogsEmptiesEveryLog()
        {
            using (var h = new Harness().Open())
            {
                Harness.Write("logs/bridge.stdout.log", "old bridge line");
                h.Click("清空日志");
                Assert.Equal("", Harness.Read("logs/bridge.stdout.log"));
                // Clearing empties the log files and the UI log as well. The login line written at
                // startup disappears, leaving only the cleared notice.
                Assert.DoesNotContain("已登录", Harness.Log);
                Assert.Contains("日志已清空。", Harness.Log);
            }
        }

        [Fact]
        public void FollowLogStopsAndResumesTheLogTail()
        {
            using (var h = new Harness().Open())
            {
                TextBox logBox = h.Field<TextBox>("logBox");
                h.Click("跟随滚动");
                Assert.Equal("停止滚动", h.Button("停止滚动").Text);
                Harness.Write("logs/service-start.log", "line written while stopped");
                // The UI is pumped for three seconds so the tail timer has a chance to run while
                // following is stopped.
                h.Pump(3000);
                Assert.DoesNotContain("line written while stopped", logBox.Text);
                h.Click("停止滚动");
                // After resuming, the line written during the pause must appear within six
                // seconds.
                Assert.True(h.WaitFor(() => logBox.Text.Contains("line written while stopped"), 6));
                Assert.NotNull(h.Button("跟随滚动"));
            }
        }
    }
}
