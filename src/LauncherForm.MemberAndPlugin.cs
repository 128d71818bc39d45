/*
 * Builds the member, plug-in install and guide pages of the launcher window, and runs the network
 * and file work behind their buttons. Each page builder clears the content area, lays out a fixed
 * top bar above a scrolling column of cards, and wires button clicks to helpers. Those helpers
 * read the saved session, call the member API through HttpJson on background tasks, and post
 * results back to the UI thread with BeginInvoke. Update checks compare the server's version text
 * with the local version. A chosen update package is downloaded, checked against an optional
 * SHA-256 hash and, if it carries a root manifest, unpacked over the plug-in source and copied to
 * every install target. All requests share currentToken, and logout clears it along with the
 * session file and the timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuataVel
{
    public sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Rebuilds the member page from scratch each time it is shown. Session details are read
        /// from disk once during the build, so the info card shows what was on file then and only
        /// changes when the page is built again.
        /// </summary>
        private void ShowMemberPage()
        {
            // currentPage and the active nav item are set before the content is cleared, so the
            // navigation state already matches the page being built.
            currentPage = "member";
            SetActive(memberNav);
            ClearContent();

            var page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = bg,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // Row 0 is the fixed 68-pixel top bar, and row 1 takes all remaining height for the
            // scrolling card column.
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            contentPanel.Controls.Add(page);

            Panel top = TopBar();
            top.Controls.Add(new Label { Text = "会员中心", Left = 18, Top = 20, Width = 260, Height = 28, ForeColor = text, Font = new Font("Microsoft YaHei UI", 13, FontStyle.Bold) });
            Button refreshButton = ToolButton("刷新会员", 104, true);
            Button logoutButton = ToolButton("退出登录", 104, false);
            // Order matters: layoutButtons places buttons from the right edge leftward, so the
            // first entry (logout) ends up rightmost and refresh sits to its left.
            var buttons = new[] { logoutButton, refreshButton };
            // Places each button right to left with an 8-pixel gap, starting 6 pixels in from the
            // right edge, and centres a 40-pixel band vertically. Example: a client size of 1000
            // by 68 gives buttonTop 14, logout at Left 1000 - 6 - 104 = 890, then refresh at 890 -
            // 8 - 104 = 778.
            Action layoutButtons = () =>
            {
                int cursor = top.ClientSize.Width - 6;
                // Math.Max keeps the buttons at least 2 pixels from the top when the bar is
                // shorter than the 40-pixel band.
                int buttonTop = Math.Max(2, (top.ClientSize.Height - 40) / 2);
                for (int index = 0; index < buttons.Length; index++)
                {
                    var button = buttons[index];
                    button.Left = cursor - button.Width;
                    button.Top = buttonTop;
                    cursor = button.Left - 8;
                }
            };
            // Runs on every resize so the buttons stay pinned to the right edge. The explicit call
            // after the bar is added handles the first layout, before any resize has fired.
            top.Resize += (sender, args) => layoutButtons();
            foreach (var button in buttons) top.Controls.Add(button);
            page.Controls.Add(top, 0, 0);
            layoutButtons();

            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = bg };
            page.Controls.Add(scroll, 0, 1);
            // Stretches every card to the scroll width minus 36 pixels, never below 320. Only the
            // card panels widen; the labels and boxes inside keep their fixed widths.
            scroll.Resize += (sender, args) =>
            {
                foreach (Control card in scroll.Controls) card.Width = Math.Max(320, scroll.ClientSize.Width - 36);
            };

            // A missing session file gives an empty string, so every field extracted below comes
            // back blank and the labels fall back to their placeholder text.
            string sessionJson = File.Exists(AuthSessionPath()) ? File.ReadAllText(AuthSessionPath(), Encoding.UTF8) : "";
            string token = ExtractJsonString(sessionJson, "token");
            string loginAt = ExtractJsonString(sessionJson, "loginAt");
            string expiresAt = ExtractJsonString(sessionJson, "expiresAt");
            string publicIp = ExtractJsonString(sessionJson, "publicIp");
            string warningCount = ExtractJsonNumberText(sessionJson, "warningCount");
            // The API base comes from launcher settings, with MemberApiBaseUrl as the default.
            // Every handler wired below captures it, so a changed setting only takes effect after
            // the page is rebuilt.
            string apiBaseUrl = LauncherSettings.Read(projectRoot, "apiBaseUrl", MemberApiBaseUrl);

            // Member info section
            Panel infoCard = Card();
            // Cards sit at fixed vertical offsets (18, 264, 510, 716), each just below the
            // previous card's bottom plus a 16-pixel gap. Changing a card's height means shifting
            // the Top of every later card.
            infoCard.Left = 16;
            infoCard.Top = 18;
            infoCard.Width = 1080;
            infoCard.Height = 230;
            infoCard.Controls.Add(SectionTitle("当前会员"));
            infoCard.Controls.Add(new Label { Text = "用户：" + (string.IsNullOrWhiteSpace(currentUser) ? "未登录" : currentUser) + "    用户码：" + (string.IsNullOrWhiteSpace(currentUserCode) ? "未生成" : currentUserCode), Left = 16, Top = 48, Width = 1020, Height = 26, ForeColor = accent, Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold) });
            // The token is masked before it is shown, and the warning count reads as 0 when the
            // session has no such number.
            infoCard.Controls.Add(new Label { Text = "登录时间：" + DisplayDate(loginAt) + "\r\n24小时下线时间：" + DisplayDate(expiresAt) + "\r\n公网 IP：" + (string.IsNullOrWhiteSpace(publicIp) ? "未检测到" : publicIp) + "    IP 变化警告次数：" + (string.IsNullOrWhiteSpace(warningCount) ? "0" : warningCount) + "\r\nToken：" + MaskToken(token), Left = 16, Top = 86, Width = 1020, Height = 110, ForeColor = muted, Font = new Font("Microsoft YaHei UI", 10) });
            scroll.Controls.Add(infoCard);

            // Announcement section
            Panel announcementCard = Card();
            announcementCard.Left = 16;
            announcementCard.Top = 264;
            announcementCard.Width = 1080;
            announcementCard.Height = 230;
            announcementCard.Controls.Add(SectionTitle("公告"));
            Button refreshAnnouncementButton = ToolButton("刷新公告", 104, true);
            refreshAnnouncementButton.Left = 940;
            refreshAnnouncementButton.Top = 16;
            refreshAnnouncementButton.Height = 34;
            announcementCard.Controls.Add(refreshAnnouncementButton);
            // Starts with placeholder text; RefreshAnnouncement replaces it later from a
            // background task.
            var announcementBox = new TextBox { Left = 16, Top = 56, Width = 1028, Height = 146, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = cardBg, ForeColor = text, Font = new Font("Microsoft YaHei UI", 11), Text = "暂无公告。" };
            announcementCard.Controls.Add(announcementBox);
            scroll.Controls.Add(announcementCard);

            // Update section
            Panel updateCard = Card();
            updateCard.Left = 16;
            updateCard.Top = 510;
            updateCard.Width = 1080;
            updateCard.Height = 190;
            updateCard.Controls.Add(SectionTitle("最新更新包"));
            // Both the automatic check below and the button clicks overwrite this label, so
            // whichever background check finishes last decides what it shows.
            var updateInfo = new Label { Text = "正在等待检查更新。", Left = 16, Top = 56, Width = 690, Height = 92, ForeColor = muted, Font = new Font("Microsoft YaHei UI", 10) };
            Button checkUpdateButton = ToolButton("检查更新", 104, true);
            checkUpdateButton.Left = 740;
            checkUpdateButton.Top = 54;
            checkUpdateButton.Height = 38;
            Button updatePluginButton = ToolButton("更新插件", 104, false);
            updatePluginButton.Left = 860;
            updatePluginButton.Top = 54;
            updatePluginButton.Height = 38;
            Button updateLauncherButton = ToolButton("更新启动器", 120, false);
            updateLauncherButton.Left = 740;
            updateLauncherButton.Top = 106;
            updateLauncherButton.Height = 38;
            updateCard.Controls.Add(updateInfo);
            updateCard.Controls.Add(checkUpdateButton);
            updateCard.Controls.Add(updatePluginButton);
            updateCard.Controls.Add(updateLauncherButton);
            scroll.Controls.Add(updateCard);

            // Activation section
            Panel actionCard = Card();
            actionCard.Left = 16;
            actionCard.Top = 716;
            actionCard.Width = 1080;
            actionCard.Height = 300;
            actionCard.Controls.Add(SectionTitle("会员操作"));
            actionCard.Controls.Add(new Label { Text = "激活码", Left = 16, Top = 58, Width = 130, ForeColor = muted });
            var codeInput = InputBox("");
            codeInput.Left = 160;
            codeInput.Top = 48;
            codeInput.Width = 520;
            Button redeemButton = ToolButton("兑换激活码", 120, true);
            redeemButton.Left = 700;
            redeemButton.Top = 46;
            redeemButton.Height = 38;
            // Holds the echoed request and response text from the refresh and redeem actions.
            // RunMemberRequest replaces its whole contents on each call.
            var resultBox = new TextBox { Left = 16, Top = 104, Width = 1028, Height = 164, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(22, 22, 22), ForeColor = Color.FromArgb(235, 229, 205), BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9.5f), Text = "本地会员栏已就绪。启动后插件端会读取 auth-session.json，同步显示用户码和登录状态。" };
            actionCard.Controls.Add(codeInput);
            actionCard.Controls.Add(redeemButton);
            actionCard.Controls.Add(resultBox);
            scroll.Controls.Add(actionCard);

            // Each handler captures apiBaseUrl and its target control; the helpers do the network
            // work on background tasks, so the clicks return at once.
            refreshButton.Click += (sender, args) => RefreshMemberStatus(apiBaseUrl, resultBox);
            refreshAnnouncementButton.Click += (sender, args) => RefreshAnnouncement(apiBaseUrl, announcementBox);
            checkUpdateButton.Click += (sender, args) => CheckMemberUpdates(apiBaseUrl, updateInfo, false);
            updatePluginButton.Click += (sender, args) => CheckMemberUpdates(apiBaseUrl, updateInfo, true);
            updateLauncherButton.Click += (sender, args) => CheckLauncherUpdate(apiBaseUrl, updateInfo, true);
            redeemButton.Click += (sender, args) => RedeemActivationCode(apiBaseUrl, codeInput.Text, resultBox);
            // Both calls start background requests as soon as the page is built, so opening the
            // page causes network traffic without any click.
            RefreshAnnouncement(apiBaseUrl, announcementBox);
            CheckMemberUpdates(apiBaseUrl, updateInfo, false);

            // Logout button
            logoutButton.Click += (sender, args) =>
            {
                // Resets both the on-disk and the in-memory login state before returning to the
                // login page. Clearing mainUiStarted also stops a running plug-in install task
                // from posting its result to the update label (see CheckMemberUpdates).
                if (File.Exists(AuthSessionPath())) File.Delete(AuthSessionPath());
                currentUser = "";
                currentUserCode = "";
                currentToken = "";
                statusTimer.Stop();
                logTimer.Stop();
                ClearLauncherHeartbeat();
                mainUiStarted = false;
                MessageBox.Show(this, "已退出登录，插件端会同步失效。", "会员", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ShowLoginPage();
            };
        }

        /// <summary>
        /// Parses with RoundtripKind so a trailing Z or an offset is honoured, then shows local
        /// time. Text without a zone has Unspecified kind, which ToLocalTime treats as UTC.
        /// Non-blank text that will not parse is shown unchanged, and blank text shows a
        /// placeholder.
        /// </summary>
        private string DisplayDate(string value)
        {
            DateTime parsed;
            if (DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out parsed))
            {
                return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }
            return String.IsNullOrWhiteSpace(value) ? "未记录" : value;
        }

        /// <summary>
        /// Hides most of a token. Blank gives a placeholder. Up to 16 characters shows the first
        /// six (or fewer) followed by three stars. Longer tokens show the first 10 characters,
        /// "..." and the last 6, so a 40-character token displays as 10 + 3 + 6 = 19 characters.
        /// </summary>
        private string MaskToken(string token)
        {
            if (String.IsNullOrWhiteSpace(token)) return "未保存";
            if (token.Length <= 16) return token.Substring(0, Math.Min(6, token.Length)) + "***";
            return token.Substring(0, 10) + "..." + token.Substring(token.Length - 6);
        }

        /// <summary>
        /// Joins base and path with exactly one slash: trailing slashes on the base are trimmed,
        /// and a slash is added to the path if it lacks one. A blank base falls back to
        /// MemberApiBaseUrl, and a blank path returns the base alone. Example: a base ending in "/"
        /// plus "api/config" yields the base without its slash followed by "/api/config".
        /// </summary>
        private string CombineUrl(string baseUrl, string path)
        {
            string apiBase = (baseUrl ?? "").Trim().TrimEnd('/');
            if (String.IsNullOrWhiteSpace(apiBase)) apiBase = MemberApiBaseUrl;
            if (String.IsNullOrWhiteSpace(path)) return apiBase;
            return apiBase + (path.StartsWith("/") ? path : "/" + path);
        }

        /// <summary>
        /// Writes member-settings.json under the config folder, holding the base URL, each endpoint
        /// derived from it through CombineUrl, the plug-in update URL and a local save time. The
        /// file is overwritten on each call. Because the JSON is assembled by hand line by line,
        /// every free-form value must pass through JsonEscape.
        /// </summary>
        private void SaveMemberSettings(string apiBaseUrl, string pluginUpdateUrl)
        {
            string configDir = Path.Combine(projectRoot, "config");
            Directory.CreateDirectory(configDir);
            // Uses the same normalisation as CombineUrl, so the stored apiBaseUrl has no trailing
            // slash and matches the prefix of every endpoint written below.
            string apiBase = (apiBaseUrl ?? "").Trim().TrimEnd('/');
            if (String.IsNullOrWhiteSpace(apiBase)) apiBase = MemberApiBaseUrl;
            string[] lines = {
                "{",
                "  \"apiBaseUrl\": \"" + JsonEscape(apiBase) + "\",",
                "  \"authEndpoint\": \"" + JsonEscape(CombineUrl(apiBase, "/api/auth/login")) + "\",",
                "  \"memberStatusEndpoint\": \"" + JsonEscape(CombineUrl(apiBase, "/api/member/status")) + "\",",
                "  \"activationEndpoint\": \"" + JsonEscape(CombineUrl(apiBase, "/api/activation/redeem")) + "\",",
                "  \"onlineConfigEndpoint\": \"" + JsonEscape(CombineUrl(apiBase, "/api/config")) + "\",",
                "  \"pluginVersionEndpoint\": \"" + JsonEscape(CombineUrl(apiBase, "/api/plugin/version/latest")) + "\",",
                "  \"workflowKeyEndpoint\": \"" + JsonEscape(CombineUrl(apiBase, "/api/workflow/key")) + "\",",
                "  \"pluginUpdateUrl\": \"" + JsonEscape((pluginUpdateUrl ?? "").Trim()) + "\",",
                "  \"savedAt\": \"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\"",
                "}"
            };
            File.WriteAllLines(Path.Combine(configDir, "member-settings.json"), lines, Encoding.UTF8);
            AddLog("会员接口已保存：" + apiBase);
        }

        /// <summary>
        /// Posts the raw status reply into resultBox; the token, if any, goes along as a Bearer
        /// header through HttpJson.
        /// </summary>
        private void RefreshMemberStatus(string apiBaseUrl, TextBox resultBox)
        {
            RunMemberRequest(resultBox, "会员状态", "GET", CombineUrl(apiBaseUrl, "/api/member/status"), "");
        }

        /// <summary>
        /// Tries the plural endpoint first and falls back to the singular one only when the first
        /// returns a blank body. An HTTP error status throws from HttpJson and goes straight to the
        /// catch, with no fallback attempt. Fields absent from the reply are skipped, so an empty
        /// reply still shows the ready line.
        /// </summary>
        private void RefreshAnnouncement(string apiBaseUrl, TextBox announcementBox)
        {
            Task.Run(() =>
            {
                try
                {
                    string body = HttpJson(CombineUrl(apiBaseUrl, "/api/announcements"), "GET", "", currentToken);
                    if (string.IsNullOrWhiteSpace(body)) body = HttpJson(CombineUrl(apiBaseUrl, "/api/announcement"), "GET", "", currentToken);
                    string title = ExtractJsonString(body, "title");
                    string content = ExtractJsonString(body, "content");
                    string version = ExtractJsonString(body, "version");
                    string updatedAt = ExtractJsonString(body, "updatedAt");
                    string text = "本地会员栏已就绪。\r\n\r\n";
                    if (!string.IsNullOrWhiteSpace(title)) text += title + "\r\n";
                    if (!string.IsNullOrWhiteSpace(version)) text += "版本：" + version + "\r\n";
                    if (!string.IsNullOrWhiteSpace(updatedAt)) text += "更新时间：" + updatedAt + "\r\n";
                    if (!string.IsNullOrWhiteSpace(content)) text += "\r\n" + content;
                    // The task runs on a pool thread, so the box is updated through BeginInvoke on
                    // its owning UI thread.
                    announcementBox.BeginInvoke(new Action(() => announcementBox.Text = text));
                }
                catch (Exception ex)
                {
                    announcementBox.BeginInvoke(new Action(() => announcementBox.Text = "公告读取失败。\r\n线上服务可能尚未配置此接口。\r\n\r\n详情：" + ex.Message));
                }
            });
        }

        /// <summary>
        /// Blank input is rejected locally without a request. Otherwise the trimmed code is sent as
        /// a "code" field, and JsonEscape keeps quotes or backslashes in the code from breaking the
        /// JSON body.
        /// </summary>
        private void RedeemActivationCode(string apiBaseUrl, string code, TextBox resultBox)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show(this, "请输入激活码。", "会员", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            RunMemberRequest(resultBox, "激活码兑换", "POST", CombineUrl(apiBaseUrl, "/api/activation/redeem"), "{\"code\":\"" + JsonEscape(code.Trim()) + "\"}");
        }

        /// <summary>
        /// On a background task, this fetches the latest plug-in version, builds the status text
        /// (adding a launcher summary from a second request), and may install the update. It
        /// installs only when installIfAvailable is set and a newer version with a download link
        /// exists. The server may name the link download_url or downloadUrl; the first non-blank
        /// one wins.
        /// </summary>
        private void CheckMemberUpdates(string apiBaseUrl, Label updateInfo, bool installIfAvailable)
        {
            Task.Run(() =>
            {
                try
                {
                    string body = HttpJson(CombineUrl(apiBaseUrl, "/api/plugin/version/latest"), "GET", "", currentToken);
                    string version = ExtractJsonString(body, "version");
                    string url = ExtractJsonString(body, "download_url");
                    if (string.IsNullOrWhiteSpace(url)) url = ExtractJsonString(body, "downloadUrl");
                    string notes = ExtractJsonString(body, "notes");
                    string notesAt = ExtractJsonString(body, "notesAt");
                    string sha = ExtractJsonString(body, "sha256");
                    // available needs a non-blank server version strictly greater than the local
                    // one. For example, "1.4.0" against "1.3.9" is true, while equal versions are
                    // false.
                    bool available = !string.IsNullOrWhiteSpace(version) && CompareVersionText(version, PluginVersion()) > 0;
                    // Runs synchronously inside this task, so the label shows nothing new until
                    // both requests have finished or timed out.
                    string launcherInfo = LauncherUpdateSummary(apiBaseUrl);
                    string text = "插件当前版本：" + PluginVersion() + "\r\n最新版本：" + (string.IsNullOrWhiteSpace(version) ? "未发布" : version) + (available ? "\r\n发现新版本。" : "\r\n已是最新版。") + (String.IsNullOrWhiteSpace(notes) ? "" : "\r\n更新内容：" + notes + (String.IsNullOrWhiteSpace(version) ? "" : " (" + version + (String.IsNullOrWhiteSpace(notesAt) ? "" : ", " + notesAt) + ")")) + launcherInfo;
                    updateInfo.BeginInvoke(new Action(() => updateInfo.Text = text));
                    if (installIfAvailable && available && !string.IsNullOrWhiteSpace(url))
                    {
                        var dialog = new SaveFileDialog { FileName = "PELRERIX-Photoshop-UXP-Plugin-" + version + ".zip", Filter = "Plugin ZIP|*.zip|All Files|*.*" };
                        // The save dialog has to run on the UI thread, so Invoke shows it there
                        // and blocks this task until the user closes it. Invoke returns object,
                        // hence the cast.
                        if ((DialogResult)Invoke(new Func<DialogResult>(() => dialog.ShowDialog(this))) == DialogResult.OK)
                        {
                            // Existing installs are removed first without a message box. Failures
                            // are swallowed so the download still goes ahead.
                            try { ClearInstalledPhotoshopPlugins(false); } catch { }
                            bool updated = UpdatePluginFromServerUrl(url, dialog.FileName, version, sha);
                            // Logout sets mainUiStarted to false, so no install result is written
                            // to the label once the user has left the session.
                            if (mainUiStarted)
                            {
                                string installVersion = InstalledPhotoshopPluginVersion();
                                string installInfo = "插件当前版本：" + PluginVersion() + "\r\n插件已安装版本：" + (string.IsNullOrWhiteSpace(installVersion) ? "未知" : installVersion) + "\r\n最新版本：" + (string.IsNullOrWhiteSpace(version) ? "未发布" : version) + (updated ? "\r\n插件更新已安装完成。" : "\r\n插件更新失败，详情见日志。");
                                updateInfo.BeginInvoke(new Action(() => updateInfo.Text = installInfo));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    updateInfo.BeginInvoke(new Action(() => updateInfo.Text = "插件更新检查失败。\r\n后台接口可能尚未配置，请把 apiBaseUrl / pluginVersionEndpoint 填入配置。\r\n详情：" + ex.Message));
                }
            });
        }

        /// <summary>
        /// Returns extra lines to append to the plug-in update text. Any failure, including an
        /// unreachable endpoint, becomes a single not-yet-published line instead of failing the
        /// whole plug-in check.
        /// </summary>
        private string LauncherUpdateSummary(string apiBaseUrl)
        {
            try
            {
                string body = HttpJson(CombineUrl(apiBaseUrl, "/api/launcher/version/latest"), "GET", "", currentToken);
                string version = ExtractJsonString(body, "version");
                string url = ExtractJsonString(body, "download_url");
                if (string.IsNullOrWhiteSpace(url)) url = ExtractJsonString(body, "downloadUrl");
                bool newer = !String.IsNullOrWhiteSpace(version) && CompareVersionText(version, AppVersion) > 0;
                return "\r\n启动器当前版本：" + AppVersion + "\r\n启动器最新版本：" + (String.IsNullOrWhiteSpace(version) ? "未发布" : version) + (newer ? "\r\n发现启动器新版本。" : "\r\n启动器已是最新版。");
            }
            catch
            {
                return "\r\n启动器最新版本：暂未发布";
            }
        }

        /// <summary>
        /// Mirrors CheckMemberUpdates for the launcher's own package, comparing against AppVersion
        /// instead of PluginVersion and without any prior clean-up of installed folders.
        /// </summary>
        private void CheckLauncherUpdate(string apiBaseUrl, Label updateInfo, bool installIfAvailable)
        {
            Task.Run(() =>
            {
                try
                {
                    string body = HttpJson(CombineUrl(apiBaseUrl, "/api/launcher/version/latest"), "GET", "", currentToken);
                    string version = ExtractJsonString(body, "version");
                    string url = ExtractJsonString(body, "download_url");
                    if (string.IsNullOrWhiteSpace(url)) url = ExtractJsonString(body, "downloadUrl");
                    string notes = ExtractJsonString(body, "notes");
                    string notesAt = ExtractJsonString(body, "notesAt");
                    string sha = ExtractJsonString(body, "sha256");
                    bool available = !string.IsNullOrWhiteSpace(version) && CompareVersionText(version, AppVersion) > 0;
                    string text = "启动器当前版本：" + AppVersion + "\r\n最新版本：" + (string.IsNullOrWhiteSpace(version) ? "未发布" : version) + (available ? "\r\n发现启动器新版本。" : "\r\n启动器已是最新版。") + (String.IsNullOrWhiteSpace(notes) ? "" : "\r\n更新内容：" + notes + (String.IsNullOrWhiteSpace(version) ? "" : " (" + version + (String.IsNullOrWhiteSpace(notesAt) ? "" : ", " + notesAt) + ")"));
                    updateInfo.BeginInvoke(new Action(() => updateInfo.Text = text));
                    if (installIfAvailable && available && !string.IsNullOrWhiteSpace(url))
                    {
                        var dialog = new SaveFileDialog { FileName = "GALVIRIA-Launcher-" + version + ".zip", Filter = "Launcher ZIP|*.zip|All Files|*.*" };
                        if ((DialogResult)Invoke(new Func<DialogResult>(() => dialog.ShowDialog(this))) == DialogResult.OK)
                        {
                            // Reuses the download-and-verify routine. When the archive has no root
                            // manifest.json, that routine returns true without touching plug-in
                            // files, leaving the zip where the user saved it.
                            if (UpdatePluginFromServerUrl(url, dialog.FileName, version, sha))
                                AddLog("启动器更新包已下载：" + dialog.FileName + "，解压覆盖后即可完成替换。");
                        }
                    }
                }
                catch (Exception ex)
                {
                    updateInfo.BeginInvoke(new Action(() => updateInfo.Text = "启动器更新检查失败。\r\n后台接口可能还没开启，先保留手动下载入口。\r\n详情：" + ex.Message));
                }
            });
        }

        /// <summary>
        /// Must be called on the UI thread, because it writes resultBox directly before starting
        /// the task. The response body is shown raw; on failure the exception message is shown
        /// instead.
        /// </summary>
        private void RunMemberRequest(TextBox resultBox, string title, string method, string url, string body)
        {
            resultBox.Text = "[" + DateTime.Now.ToString("HH:mm:ss") + "] 正在请求：" + title + "\r\n" + url;
            Task.Run(() =>
            {
                try
                {
                    // currentToken is read when the task runs. If logout has already cleared it,
                    // the request goes out without an Authorization header.
                    string output = HttpJson(url, method, body, currentToken);
                    resultBox.BeginInvoke(new Action(() => resultBox.Text = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + title + "\r\n" + url + "\r\n\r\n" + output));
                }
                catch (Exception ex)
                {
                    resultBox.BeginInvoke(new Action(() => resultBox.Text = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + title + "失败：\r\n" + url + "\r\n\r\n" + ex.Message));
                }
            });
        }

        /// <summary>
        /// Sends a synchronous request with 8-second timeouts for the response and for stream reads
        /// and writes, always declaring a JSON content type. A non-blank token adds a Bearer
        /// header, and the full response is read as UTF-8 text. Non-success status codes make
        /// GetResponse throw WebException, which every caller here catches.
        /// </summary>
        private string HttpJson(string url, string method, string body, string token)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 8000;
            req.ReadWriteTimeout = 8000;
            req.ContentType = "application/json; charset=utf-8";
            if (!String.IsNullOrWhiteSpace(token)) req.Headers["Authorization"] = "Bearer " + token;
            // A body is written only for non-GET methods, since writing a request body on a GET
            // throws ProtocolViolationException. A body passed with GET is dropped silently.
            if (!String.IsNullOrWhiteSpace(body) && method != "GET")
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (var sr = new StreamReader(s, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Builds the plug-in install page with the same two-row layout as the member page: six
        /// tool buttons packed from the right and one card describing the actions and listing the
        /// detected install targets.
        /// </summary>
        private void ShowPluginInstallPage()
        {
            currentPage = "plugin";
            SetActive(pluginNav);
            ClearContent();

            var page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = bg,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            contentPanel.Controls.Add(page);

            Panel top = TopBar();
            top.Controls.Add(new Label { Text = "插件安装", Left = 18, Top = 20, Width = 260, Height = 28, ForeColor = text, Font = new Font("Microsoft YaHei UI", 13, FontStyle.Bold) });
            Button sourceButton = ToolButton("插件目录", 96, false);
            Button packageButton = ToolButton("生成插件包", 112, false);
            Button installButton = ToolButton("一键安装到 PS", 132, true);
            Button updateButton = ToolButton("插件更新", 104, false);
            Button openInstallButton = ToolButton("打开安装目录", 120, false);
            Button clearButton = ToolButton("一键清除插件", 132, false);
            // layoutButtons walks this array from the right edge, so clearButton sits rightmost
            // and sourceButton leftmost. Unlike the member page, the cursor starts at the exact
            // right edge with no margin.
            var buttons = new[] { clearButton, openInstallButton, updateButton, packageButton, installButton, sourceButton };
            Action layoutButtons = () =>
            {
                int cursor = top.ClientSize.Width;
                int buttonTop = Math.Max(2, (top.ClientSize.Height - 40) / 2);
                for (int index = 0; index < buttons.Length; index++)
                {
                    var button = buttons[index];
                    button.Left = cursor - button.Width;
                    button.Top = buttonTop;
                    cursor = button.Left - 8;
                }
            };
            top.Resize += (sender, args) => layoutButtons();
            top.Controls.Add(sourceButton);
            top.Controls.Add(packageButton);
            top.Controls.Add(installButton);
            top.Controls.Add(updateButton);
            top.Controls.Add(openInstallButton);
            top.Controls.Add(clearButton);
            sourceButton.Click += (sender, args) => OpenPluginSource();
            packageButton.Click += (sender, args) => PackagePlugin();
            installButton.Click += (sender, args) => InstallPluginToPhotoshop();
            updateButton.Click += (sender, args) => UpdatePluginFromServer();
            openInstallButton.Click += (sender, args) => OpenPluginInstallRoot();
            clearButton.Click += (sender, args) => ClearInstalledPhotoshopPlugins();
            page.Controls.Add(top, 0, 0);
            layoutButtons();

            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = bg };
            page.Controls.Add(scroll, 0, 1);

            var card = Card();
            card.Left = 16;
            card.Top = 18;
            card.Width = 1080;
            card.Height = 430;
            card.Controls.Add(SectionTitle("Photoshop UXP 插件安装"));
            card.Controls.Add(new Label
            {
                Text = "当前插件格式：GALVIRIA Photoshop UXP 插件，可直接安装到新版 Photoshop。",
                Left = 16,
                Top = 46,
                Width = 1020,
                Height = 26,
                ForeColor = accent,
                Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold)
            });
            card.Controls.Add(new Label
            {
                Text = "源目录：" + Path.Combine(projectRoot, "photoshop-uxp-plugin") + "\r\n\r\n点击“一键安装到 PS”会自动寻找本机所有 Photoshop 版本，并直接覆盖每个 Plug-ins\\GALVIRIA。\r\n\r\n点击“插件更新”会优先读取线上会员后台发布的插件更新包，下载 zip 后自动覆盖插件源码并安装。\r\n\r\n点击“生成插件包”会在 outputs\\packages 里生成 zip 和 ccx 两种包。换电脑时保留整个 D 盘项目，然后在新电脑启动器里点“一键安装到 PS”。\r\n\r\n安装后如果 Photoshop 已经打开，请重启 Photoshop，再从插件菜单打开“星野的AI修图平台”。",
                Left = 16,
                Top = 88,
                Width = 1020,
                Height = 170,
                ForeColor = Color.FromArgb(235, 229, 205),
                Font = new Font("Microsoft YaHei UI", 10.5f)
            });
            // Targets are computed once when the page is built. Folders for newly added host
            // installs appear only after the page is opened again.
            var targetLabel = new Label
            {
                Text = "检测到的安装目标：\r\n" + String.Join("\r\n", GetPluginInstallTargets().ToArray()),
                Left = 16,
                Top = 276,
                Width = 1020,
                Height = 130,
                ForeColor = muted,
                Font = new Font("Microsoft YaHei UI", 9.5f)
            };
            card.Controls.Add(targetLabel);
            // Only this single card is stretched; its labels keep their fixed 1020-pixel width.
            scroll.Resize += (sender, args) => card.Width = Math.Max(320, scroll.ClientSize.Width - 36);
            scroll.Controls.Add(card);
        }

        /// <summary>
        /// Builds the guide page: a top bar with a button that opens the readme, a usage card, and
        /// a card showing the changelog text read when the page is built.
        /// </summary>
        private void ShowGuidePage()
        {
            currentPage = "guide";
            SetActive(guideNav);
            ClearContent();

            var page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = bg,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            contentPanel.Controls.Add(page);

            Panel top = TopBar();
            top.Controls.Add(new Label { Text = "教程", Left = 18, Top = 20, Width = 260, Height = 28, ForeColor = text, Font = new Font("Microsoft YaHei UI", 13, FontStyle.Bold) });
            Button readmeButton = ToolButton("打开说明", 100, false);
            // The first Left uses the bar's width before the bar is placed in the table. The
            // Resize handler below re-anchors the button 116 pixels from the right edge whenever
            // the bar's size changes.
            readmeButton.Left = top.Width - 116;
            readmeButton.Top = 10;
            top.Resize += (sender, args) => readmeButton.Left = top.ClientSize.Width - 116;
            // Opens README.md from the project root in Notepad. The file's existence is not
            // checked first.
            readmeButton.Click += (sender, args) => Process.Start("notepad.exe", Path.Combine(projectRoot, "README.md"));
            top.Controls.Add(readmeButton);
            page.Controls.Add(top, 0, 0);

            var wrap = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0), BackColor = bg };
            var guide = Card();
            guide.Left = 16;
            guide.Top = 16;
            guide.Width = 1080;
            guide.Height = 250;
            guide.Margin = new Padding(16);
            guide.Controls.Add(SectionTitle("使用流程"));
            guide.Controls.Add(new Label { Text = "版本：" + AppVersion + "    联系方式：QQ" + ContactQq, Left = 16, Top = 40, Width = 760, Height = 26, ForeColor = accent, Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold) });
            guide.Controls.Add(new Label { Left = 16, Top = 78, Width = 1040, Height = 140, ForeColor = Color.FromArgb(235, 229, 205), Font = new Font("Microsoft YaHei UI", 11), Text = "1. 点击“一键启动”，等待左下角显示“已连接”。\r\n\r\n2. 打开 Photoshop 的“增效工具/插件”菜单，进入“星野的AI修图平台”。\r\n\r\n3. 图生图先点“导出当前画布”，再选择功能并开始绘制；批量处理会按当前打开文档逐张回写。\r\n\r\n4. 如遇错误，先看启动器日志，再生成诊断包。"});
            wrap.Controls.Add(guide);

            var updates = Card();
            updates.Left = 16;
            updates.Top = 284;
            updates.Width = 1080;
            updates.Height = 330;
            updates.Controls.Add(SectionTitle("更新记录"));
            string updateText = ReadUpdateLog();
            updates.Controls.Add(new TextBox { Left = 16, Top = 42, Width = 1040, Height = 260, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = cardBg, ForeColor = Color.FromArgb(235, 229, 205), Font = new Font("Microsoft YaHei UI", 10.5f), Text = updateText });
            wrap.Controls.Add(updates);
            // Keeps both cards at the wrapper width minus 36 pixels, with the same 320-pixel floor
            // as the other pages.
            wrap.Resize += (sender, args) =>
            {
                guide.Width = Math.Max(320, wrap.ClientSize.Width - 36);
                updates.Width = Math.Max(320, wrap.ClientSize.Width - 36);
            };
            page.Controls.Add(wrap, 0, 1);
        }

        /// <summary>
        /// Returns the contents of the first changelog that exists, checking the docs file before
        /// CHANGELOG.md. If neither exists, it builds a one-entry note stamped with today's date
        /// and AppVersion; the note is not written to disk.
        /// </summary>
        private string ReadUpdateLog()
        {
            string[] candidates = {
                Path.Combine(projectRoot, "docs", "更新记录.md"),
                Path.Combine(projectRoot, "CHANGELOG.md")
            };
            foreach (string file in candidates)
            {
                if (File.Exists(file)) return File.ReadAllText(file, Encoding.UTF8);
            }
            return DateTime.Now.ToString("yyyy-MM-dd") + "  " + AppVersion + "\r\n- 启动器、插件和本地服务已整理到 D:\\PELRERIX。";
        }

        /// <summary>
        /// Writes the chosen path into target only on OK, so cancelling leaves the box unchanged.
        /// The using block disposes the dialog either way.
        /// </summary>
        private void PickFile(TextBox target, string filter)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = filter;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    target.Text = dialog.FileName;
                }
            }
        }

        private string PluginSourceDir()
        {
            return Path.Combine(projectRoot, "photoshop-uxp-plugin");
        }

        private string PluginId()
        {
            return "com.galviria.photoshop.xingye-retouch";
        }

        /// <summary>
        /// Strips any leading v or V, so "v2.3.1" becomes "2.3.1". Display text elsewhere still
        /// uses AppVersion with its prefix.
        /// </summary>
        private string PluginVersion()
        {
            return AppVersion.TrimStart('v', 'V');
        }

        /// <summary>
        /// Yields two candidate folders per detected host install, one directly under Plug-ins and
        /// one under a nested Plug-ins\Plug-ins; neither needs to exist yet. Duplicates are removed
        /// case-insensitively, as Windows paths are.
        /// </summary>
        private List<string> GetPhotoshopPluginTargets()
        {
            var targets = new List<string>();
            foreach (string root in PhotoshopApplicationRoots())
            {
                string parent = Path.Combine(root, "Plug-ins");
                targets.Add(Path.Combine(parent, "GALVIRIA"));
                targets.Add(Path.Combine(parent, "Plug-ins", "GALVIRIA"));
            }
            return targets.Where(item => !String.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Adds folders under common program files (a plain and an Administrator variant) and under
        /// the roaming profile. Each base is skipped if GetFolderPath returns nothing for it.
        /// </summary>
        private List<string> GetUxpExternalPluginTargets()
        {
            var targets = new List<string>();
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!String.IsNullOrWhiteSpace(common))
            {
                targets.Add(Path.Combine(common, "Adobe", "UXP", "Plugins", "External", "GALVIRIA"));
                targets.Add(Path.Combine(common, "Adobe", "UXP", "Plugins", "Administrator", "External", "GALVIRIA"));
            }
            if (!String.IsNullOrWhiteSpace(roaming)) targets.Add(Path.Combine(roaming, "Adobe", "UXP", "Plugins", "External", "GALVIRIA"));
            return targets.Where(item => !String.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Lists the application folders matching the pattern under ProgramFiles. It returns an
        /// empty array when the variable is blank or the vendor folder is missing, because
        /// GetDirectories would throw on a missing path.
        /// </summary>
        private IEnumerable<string> PhotoshopApplicationRoots()
        {
            string programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            if (String.IsNullOrWhiteSpace(programFiles) || !Directory.Exists(Path.Combine(programFiles, "Adobe"))) return new string[0];
            return Directory.GetDirectories(Path.Combine(programFiles, "Adobe"), "Adobe Photoshop*");
        }

        /// <summary>
        /// Host folders come first, then the UXP folders. InstalledPhotoshopPluginVersion and
        /// OpenPluginInstallRoot both take the first matching entry, so this order decides which
        /// copy they see.
        /// </summary>
        private List<string> GetPluginInstallTargets()
        {
            return GetPhotoshopPluginTargets().Concat(GetUxpExternalPluginTargets()).ToList();
        }

        /// <summary>
        /// Copies the plug-in source to every target and returns a line-per-target report. The
        /// source must contain manifest.json. Each existing target is deleted before copying, so
        /// files removed from the source do not linger. A failure on one target is recorded and the
        /// loop moves on to the next.
        /// </summary>
        private string InstallAllPlugins()
        {
            string source = PluginSourceDir();
            if (!File.Exists(Path.Combine(source, "manifest.json"))) return "找不到插件源码（缺少 manifest.json）：" + source;
            List<string> targets = GetPluginInstallTargets();
            if (targets.Count == 0) return "没有检测到 Photoshop 插件安装目录。";
            var lines = new List<string>();
            foreach (string target in targets)
            {
                try
                {
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    CopyDirectory(source, target);
                    lines.Add("已安装：" + target);
                }
                catch (Exception ex)
                {
                    lines.Add("安装失败：" + target + "  " + ex.Message);
                }
            }
            return String.Join("\r\n", lines.ToArray());
        }

        private void InstallPluginToPhotoshop()
        {
            // The multi-line report goes to the log, and the hint reports completion even when
            // some targets failed.
            AddLog("插件安装结果：\r\n" + InstallAllPlugins());
            SetHint("插件安装完成");
        }

        /// <summary>
        /// The update path passes false so no modal box appears from a background task. Only
        /// targets that exist are visited, and removed counts successful deletions only; failed
        /// ones are logged.
        /// </summary>
        private void ClearInstalledPhotoshopPlugins(bool showMessage = true)
        {
            int removed = 0;
            foreach (string target in GetPluginInstallTargets().Where(Directory.Exists))
            {
                try
                {
                    Directory.Delete(target, true);
                    AddLog("已清除插件：" + target);
                    removed++;
                }
                catch (Exception ex)
                {
                    AddLog("清除插件失败：" + target + "  " + ex.Message);
                }
            }
            string message = removed == 0 ? "没有找到已安装的插件。" : "已清除 " + removed + " 个已安装的插件目录。";
            AddLog(message);
            if (showMessage) MessageBox.Show(this, message, "清除插件", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reads the version from the first manifest.json found in target order, returning an empty
        /// string when no install has one.
        /// </summary>
        private string InstalledPhotoshopPluginVersion()
        {
            string manifest = GetPluginInstallTargets().Select(item => Path.Combine(item, "manifest.json")).FirstOrDefault(File.Exists);
            return manifest == null ? "" : ExtractJsonString(File.ReadAllText(manifest, Encoding.UTF8), "version");
        }

        private void OpenPluginSource()
        {
            Process.Start("explorer.exe", PluginSourceDir());
            SetHint("已打开插件目录");
        }

        private void OpenPluginInstallRoot()
        {
            // Opens the first install folder that actually exists; with none, it logs a hint and
            // opens nothing.
            string target = GetPluginInstallTargets().FirstOrDefault(Directory.Exists);
            if (target == null)
            {
                AddLog("没有找到已安装的插件目录，请先点击“一键安装到 PS”。");
                return;
            }
            Process.Start("explorer.exe", target);
            SetHint("已打开插件安装目录");
        }

        /// <summary>
        /// Downloads url to savePath, creating the folder first, and returns whether the update
        /// counts as done. A mismatched hash returns false before any file is replaced, while a
        /// blank hash skips verification. An archive without a root manifest.json returns true with
        /// nothing extracted. Otherwise the plug-in source folder is replaced by the archive and
        /// reinstalled to all targets. Any exception is logged and gives false.
        /// </summary>
        private bool UpdatePluginFromServerUrl(string url, string savePath, string version, string sha256)
        {
            try
            {
                AddLog("正在下载更新包 " + version + "：" + url);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(savePath)));
                using (var client = new WebClient()) client.DownloadFile(url, savePath);
                AddLog("更新包已下载：" + savePath);
                if (!String.IsNullOrWhiteSpace(sha256))
                {
                    string actual;
                    using (SHA256 sha = SHA256.Create())
                    using (Stream stream = File.OpenRead(savePath)) actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (!actual.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        AddLog("更新包 sha256 校验失败，未替换任何文件。");
                        return false;
                    }
                    AddLog("更新包 sha256 校验通过。");
                }
                using (ZipArchive zip = ZipFile.OpenRead(savePath))
                {
                    // Opens the archive only to look for a root manifest, and closes it before
                    // extraction.
                    if (zip.GetEntry("manifest.json") == null) return true;
                }
                string source = PluginSourceDir();
                // ExtractToDirectory throws when a destination file already exists, so the old
                // source tree is deleted before unpacking.
                if (Directory.Exists(source)) Directory.Delete(source, true);
                ZipFile.ExtractToDirectory(savePath, source);
                AddLog("插件源码已替换：" + source);
                AddLog("插件安装结果：\r\n" + InstallAllPlugins());
                return true;
            }
            catch (Exception ex)
            {
                AddLog("插件更新失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Unlike the member page, this reads the API base from settings at click time. A failed
        /// server lookup is only logged, after which the pluginUpdateUrl setting serves as the
        /// fallback link. A hash from a successful lookup is still applied to a fallback download.
        /// </summary>
        private void UpdatePluginFromServer()
        {
            string apiBaseUrl = LauncherSettings.Read(projectRoot, "apiBaseUrl", MemberApiBaseUrl);
            SetHint("正在检查插件更新");
            Task.Run(() =>
            {
                string url = "";
                string version = "";
                string sha = "";
                try
                {
                    string body = HttpJson(CombineUrl(apiBaseUrl, "/api/plugin/version/latest"), "GET", "", currentToken);
                    version = ExtractJsonString(body, "version");
                    sha = ExtractJsonString(body, "sha256");
                    url = ExtractJsonString(body, "download_url");
                    if (string.IsNullOrWhiteSpace(url)) url = ExtractJsonString(body, "downloadUrl");
                }
                catch (Exception ex)
                {
                    AddLog("读取线上插件版本失败：" + ex.Message);
                }
                if (string.IsNullOrWhiteSpace(url)) url = LauncherSettings.Read(projectRoot, "pluginUpdateUrl", "");
                string hint = "没有可下载的插件更新包";
                if (!string.IsNullOrWhiteSpace(url))
                {
                    // The package goes to outputs\packages, with the server version appended to
                    // the name when one was returned.
                    string savePath = Path.Combine(outputsDir, "packages", "GALVIRIA-plugin-update" + (string.IsNullOrWhiteSpace(version) ? "" : "-" + version) + ".zip");
                    hint = UpdatePluginFromServerUrl(url, savePath, version, sha) ? "插件更新完成" : "插件更新失败";
                }
                AddLog(hint);
                // The hint label is updated through BeginInvoke because this runs on a pool
                // thread.
                BeginInvoke(new Action(() => SetHint(hint)));
            });
        }

        /// <summary>
        /// Compares dot-separated numeric parts after trimming and stripping a leading v. Missing
        /// parts count as 0, and parts that fail int.TryParse also become 0. Examples: "v1.2.10"
        /// against "1.2.9" gives 1 (10 &gt; 9, not string order), and "1.2" against "1.2.0" gives
        /// 0.
        /// </summary>
        private static int CompareVersionText(string left, string right)
        {
            string[] a = (left ?? "").Trim().TrimStart('v', 'V').Split('.');
            string[] b = (right ?? "").Trim().TrimStart('v', 'V').Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x;
                int y;
                int.TryParse(i < a.Length ? a[i] : "0", out x);
                int.TryParse(i < b.Length ? b[i] : "0", out y);
                // The first differing part decides the result; later parts are never read.
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }
    }
}
