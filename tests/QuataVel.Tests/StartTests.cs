/*
 * Covers the launcher's startup routing by session, the service starter, the login form, sidebar
 * navigation, the title-bar buttons, and status polling with its heartbeat file. Harness(false) is
 * used where the login page is expected. The other tests open straight into the main window and
 * log the signed-in user. Service checks run Harness.StartServices, read its exit code and
 * logs/service-start.log, and compare logged PIDs with the listeners on ports 7868 and 8188.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuataVel.Tests
{
    public class StartTests
    {
        [Fact]
        public void WithoutAValidSessionTheLoginPageOpensAndWithOneTheMainWindow()
        {
            // Without a session the login button must appear. The next block shows that a session
            // expired a minute ago also leads to login.
            using (var h = new Harness(false).Open()) Assert.NotNull(h.Button("登录"));
            using (var h = new Harness(false))
            {
                Harness.Write("config/auth-session.json", Harness.Session(DateTime.UtcNow.AddMinutes(-1)));
                Assert.NotNull(h.Open().Button("登录"));
            }
            using (var h = new Harness().Open())
            {
                Assert.NotNull(h.Button("▶  一键启动"));
                Assert.Contains("GALVIRIA 启动器已登录：tester（用户码 GALVIRIA-ABC123）", Harness.Log);
            }
        }

        [Fact]
        public void StartServicesStartsBothServicesAndLeavesHealthyOnesRunning()
        {
            using (var h = new Harness())
            {
                // An exit code of 0 means the start succeeded.
                Assert.Equal(0, Harness.StartServices());
                var first = Harness.Listeners();
                string log = Harness.Read("logs/service-start.log");
                // Each logged PID is the parent of the listening process, so the listener PID is
                // mapped through Parent before comparing.
                Assert.Contains("已启动 bridge PID " + Parent(first[7868]) + Environment.NewLine, log);
                Assert.Contains("已启动 comfyui PID " + Parent(first[8188]) + Environment.NewLine, log);
                // Output must keep reaching the log files after StartServices has returned.
                Assert.True(h.WaitFor(() => Harness.Read("logs/comfyui.stdout.log").Contains("ComfyUI stand-in started on 127.0.0.1:8188"), 10), "the services' output still reaches their logs after the launcher has exited");
                Assert.Contains("START node", Harness.Read("logs/bridge.stdout.log"));
                Assert.Contains("main.py --disable-xformers --use-pytorch-cross-attention =====", Harness.Read("logs/comfyui.stderr.log"));
                // A second start finds both services healthy, logs passed health checks and leaves
                // ComfyUI on the same PID.
                Assert.Equal(0, Harness.StartServices());
                Assert.Contains("桥接服务健康检查通过。", Harness.Read("logs/service-start.log"));
                Assert.Contains("ComfyUI 健康检查通过。", Harness.Read("logs/service-start.log"));
                Assert.Equal(first[8188], Harness.Listeners()[8188]);
            }
        }

        // The wrapper (cmd.exe) that runs a service with its output sent to the service's logs.
        private static int Parent(int pid) { return int.Parse(File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Split(' ')[2]); }

        [Fact]
        public void SignInShowsTheRefusalAsksForBothFieldsAndPrefillsTheLastName()
        {
            using (var h = new Harness(false))
            {
                h.StartMemberApi();
                // The saved last username must be prefilled into the first box.
                Harness.Write("config/launcher-login.json", "{\r\n  \"lastUsername\": \"linyuan\"\r\n}\r\n");
                h.Open();
                TextBox[] boxes = h.All<TextBox>().ToArray();
                // The status label is found by its Top of 322.
                Label status = h.All<Label>().Single(l => l.Top == 322);
                Assert.Equal("linyuan", boxes[0].Text);
                h.Click("登录");
                // With the password empty, the form asks for both fields before any request is
                // made.
                Assert.Equal("请输入用户名和密码。", status.Text);
                boxes[1].Text = "secret";
                h.Click("登录");
                // When the member API refuses, the refusal is shown and no session file is
                // written.
                Assert.Equal("账号不是会员，登录被拒绝。", status.Text);
                Assert.False(File.Exists(Path.Combine(Harness.Root, "config", "auth-session.json")));
            }
        }

        [Fact]
        public void SidebarShowsEachPageAndTheTitleBarMinimisesAndCloses()
        {
            using (var h = new Harness().Open())
            {
                string[] navs = { "◆  环境", "⚙  设置", "★  会员", "▣  插件安装", "□  教程", "▶  启动" };
                string[] pages = { "env", "settings", "member", "plugin", "guide", "start" };
                // navs and pages are paired by index: each click must set currentPage to the
                // matching key.
                for (int i = 0; i < navs.Length; i++)
                {
                    h.Click(navs[i]);
                    Assert.Equal(pages[i], h.Field<string>("currentPage"));
                }
                h.Click("—");
                h.Click("×");
                // After closing, the form may be either disposed or just hidden.
                Assert.True(h.Form.IsDisposed || !h.Form.Visible);
            }
        }

        [Fact]
        public void StatusShowsTheServicesAndTheHeartbeatLastsUntilClose()
        {
            using (var h = new Harness().Open())
            {
                Assert.Equal("未连接", h.Field<Label>("statusText").Text);
                // The heartbeat file is present with running true as soon as the window is open.
                Assert.Contains("\"running\": true", Harness.Read("config/launcher-heartbeat.json"));
                Harness.StartServices();
                var pids = Harness.Listeners();
                Assert.True(h.WaitFor(() => h.Field<Label>("statusText").Text == "已连接", 10));
                Assert.Equal("C:" + pids[8188] + " / B:" + pids[7868], h.Field<Label>("pidText").Text);
                // Killing ComfyUI's listener must turn the status to the waiting state and show
                // "C:-" while the bridge PID stays.
                System.Diagnostics.Process.GetProcessById(pids[8188]).Kill();
                Assert.True(h.WaitFor(() => h.Field<Label>("statusText").Text == "等待Comfy", 10));
                Assert.Equal("C:- / B:" + pids[7868], h.Field<Label>("pidText").Text);
                h.Form.Close();
                // Closing the window deletes the heartbeat file.
                Assert.False(File.Exists(Path.Combine(Harness.Root, "config", "launcher-heartbeat.json")));
            }
        }
    }
}
