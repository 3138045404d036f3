/*
 * Installs a command-line tool for the current user from a zip embedded in the executable, either
 * through a borderless custom-drawn window or silently. Both paths run InstallCore, which extracts
 * into a folder under local application data, makes jh.exe next to obvezo.exe, optionally adds the
 * bin folder to the user PATH, creates shortcuts and records uninstall data. The window runs
 * InstallCore on a worker task, and Step carries progress back onto the UI thread when needed. The
 * _busy and _done flags turn the single main button into install, retry and finish actions.
 */
using System;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace Obvezo
{
    sealed class InstallerForm : Form
    {
        /// <summary>
        /// Root of the install under local application data; payload entries, the brand folder and
        /// the uninstaller path are all resolved against it.
        /// </summary>
        readonly string _baseDir;
        /// <summary>
        /// The bin subfolder that holds obvezo.exe and jh.exe; it is the entry added to PATH and
        /// the working directory of the shortcuts.
        /// </summary>
        readonly string _binDir;

        AccentButton _primary;
        ThinProgress _progress;
        Label _status;
        Label _pathLabel;
        Label _title;
        Label _subtitle;
        CheckRow _optPath, _optDesktop, _optLaunch;

        /// <summary>
        /// Set once InstallCore succeeds; from then on the main button only finishes, and
        /// PaintChrome draws the command cards.
        /// </summary>
        bool _done;
        /// <summary>
        /// True while an install is running, so repeated clicks during the await are ignored.
        /// </summary>
        bool _busy;

        /// <summary>
        /// Builds every control at fixed pixel positions on a 680x486 client area; PaintChrome
        /// draws boxes, cards and text at matching coordinates, so moving a control means moving
        /// its painted counterpart too.
        /// </summary>
        public InstallerForm()
        {
            _baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvezoCLI");
            _binDir = Path.Combine(_baseDir, "bin");

            Text = "norrerio CLI 安装程序";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(680, 486);
            DoubleBuffered = true;
            BackColor = Color.FromArgb(8, 17, 24);
            Font = new Font("Microsoft YaHei UI", 9f);
            KeyPreview = true;
            SetStyle(ControlStyles.ResizeRedraw, true);

            // 窗口图标
            string icoTmp = Path.Combine(Path.GetTempPath(), "obvezo-setup-icon.ico");
            // The icon resource is copied to a temp file before loading; if the resource is
            // missing or the copy fails, the catch leaves the default window icon.
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("obvezo-icon.ico"))
                using (FileStream f = File.Create(icoTmp))
                    s.CopyTo(f);
                Icon = new Icon(icoTmp);
            }
            catch { }
            try
            {
                // The PNG is only written to temp here; PaintChrome reloads it from this path on
                // every paint, and if this step fails the logo is simply not drawn.
                string pngTmp = Path.Combine(Path.GetTempPath(), "obvezo-setup-icon.png");
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("obvezo-icon.png"))
                using (FileStream f = File.Create(pngTmp))
                    s.CopyTo(f);
            }
            catch { }

            // With no system border there is no title-bar close button, so this custom button
            // takes that role.
            var closeBtn = new CloseButton { Bounds = new Rectangle(634, 16, 30, 30) };
            closeBtn.Click += (s, e) => Close();
            Controls.Add(closeBtn);

            _title = MakeLabel("norrerio CLI", new Font("Microsoft YaHei UI", 22f, FontStyle.Bold), Color.FromArgb(240, 246, 250), 140, 30, 420, 42);
            _subtitle = MakeLabel("OBVEZO CLI · 终端里的 AI 编程伙伴", new Font("Microsoft YaHei UI", 9.5f), Color.FromArgb(137, 178, 197), 142, 72, 440, 26);

            Label ver = MakeLabel("v0.2.112", new Font("Consolas", 9f), Color.FromArgb(94, 144, 164), 500, 34, 120, 22);
            ver.TextAlign = ContentAlignment.MiddleRight;

            Label pathCap = MakeLabel("安装位置", new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), Color.FromArgb(120, 158, 178), 38, 138, 200, 22);
            // Shows the bin path, which is what PATH receives, inside the rounded box that
            // PaintChrome draws at y 164.
            _pathLabel = MakeLabel(_binDir, new Font("Consolas", 9f), Color.FromArgb(198, 216, 228), 54, 172, 580, 28);

            // 选项
            _optPath = new CheckRow { Text = "将 obvezo / jh 命令添加到 PATH（推荐）", Bounds = new Rectangle(38, 222, 590, 30), Checked = true };
            _optDesktop = new CheckRow { Text = "创建桌面快捷方式", Bounds = new Rectangle(38, 254, 590, 30), Checked = false };
            _optLaunch = new CheckRow { Text = "安装完成后打开终端", Bounds = new Rectangle(38, 286, 590, 30), Checked = true };
            Controls.Add(_optPath); Controls.Add(_optDesktop); Controls.Add(_optLaunch);

            // One button serves every phase; Install_Click decides from _busy and _done whether to
            // install, retry or finish.
            _primary = new AccentButton { Text = "一键安装", Bounds = new Rectangle(38, 340, 604, 50) };
            _primary.Click += Install_Click;
            Controls.Add(_primary);

            // Value stays 0 until the first Step, and PaintChrome draws the percentage text only
            // once it is above 0.
            _progress = new ThinProgress { Bounds = new Rectangle(38, 410, 604, 8) };
            Controls.Add(_progress);
            _status = MakeLabel("准备就绪，点击「一键安装」开始。", new Font("Microsoft YaHei UI", 9f), Color.FromArgb(126, 154, 170), 38, 426, 604, 24);

            var foot = MakeLabel("安装到当前用户 · 无需管理员权限 · 仅写入 %LOCALAPPDATA%", new Font("Microsoft YaHei UI", 8f), Color.FromArgb(72, 104, 120), 38, 456, 604, 20);
            foot.TextAlign = ContentAlignment.MiddleCenter;

            // 让整个窗口可拖动（点顶部区域）
            MouseDown += DragWindow;
        }

        /// <summary>
        /// All background drawing goes through PaintChrome instead of the default fill; the
        /// ResizeRedraw style set in the constructor makes it repaint the whole form on resize.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { PaintChrome(this, e); }

        /// <summary>
        /// Creates a transparent label of fixed size and adds it to Controls itself, so callers
        /// that only need it on screen can ignore the returned label.
        /// </summary>
        Label MakeLabel(string text, Font font, Color color, int x, int y, int w, int h)
        {
            var l = new Label
            {
                Text = text, Font = font, ForeColor = color,
                BackColor = Color.Transparent,
                Bounds = new Rectangle(x, y, w, h),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                UseCompatibleTextRendering = true
            };
            Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Only left presses in the top 120 pixels, the header band above the divider line at y
        /// 128, start a window drag; capture is released first, then the message is sent to the
        /// form's own handle.
        /// </summary>
        void DragWindow(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && e.Y < 120)
            {
                Native.ReleaseCapture();
                Native.SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Clips the form to a rounded rectangle of radius 14 once the handle exists, sized from
        /// Width and Height at that moment.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            using (var path = Ui.Round(new RectangleF(0, 0, Width, Height), 14f))
                Region = new Region(path);
        }

        /// <summary>
        /// Draws one rounded card 560 by 36 pixels at x 46, with the command in a 92-pixel column
        /// from x 62 and its description from x 160; y is the card's top edge.
        /// </summary>
        void DrawCommandCard(Graphics g, int y, string cmd, Color cmdColor, string desc)
        {
            var card = new RectangleF(46, y, 560, 36);
            using (var p = Ui.Round(card, 9f))
            {
                using (var fill = new SolidBrush(Color.FromArgb(11, 26, 36)))
                    g.FillPath(fill, p);
                using (var edge = new Pen(Color.FromArgb(30, 54, 70), 1f))
                    g.DrawPath(edge, p);
            }
            using (var cf = new Font("Consolas", 12f, FontStyle.Bold))
                Ui.DrawText(g, cmd, cf, cmdColor, 62f, y, 92, 36, StringAlignment.Near, StringAlignment.Center);
            using (var df = new Font("Microsoft YaHei UI", 9f))
                Ui.DrawText(g, desc, df, Color.FromArgb(156, 182, 196), 160, y, 380, 36, StringAlignment.Near, StringAlignment.Center);
        }

        /// <summary>
        /// Paints back to front: gradient base, two translucent glow ellipses partly off the
        /// canvas, rounded border, logo, divider line, path box, then the post-install command
        /// cards and the percentage. Later layers cover earlier ones, so this order matters.
        /// </summary>
        void PaintChrome(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var rect = new RectangleF(0, 0, Width, Height);

            using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(rect, Color.FromArgb(7, 15, 22), Color.FromArgb(11, 31, 41), 55f))
                g.FillRectangle(bg, rect);

            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                path.AddEllipse(-90, -180, 460, 420);
                using (var glow = new System.Drawing.Drawing2D.PathGradientBrush(path))
                {
                    // Alpha 46 at the centre fading to alpha 0 at the edge gives a soft glow
                    // instead of a hard-edged ellipse.
                    glow.CenterColor = Color.FromArgb(46, 90, 118, 130);
                    glow.SurroundColors = new[] { Color.FromArgb(0, 90, 118, 130) };
                    g.FillPath(glow, path);
                }
            }
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                path.AddEllipse(430, -190, 420, 380);
                using (var glow = new System.Drawing.Drawing2D.PathGradientBrush(path))
                {
                    glow.CenterColor = Color.FromArgb(34, 150, 92, 130);
                    glow.SurroundColors = new[] { Color.FromArgb(0, 150, 92, 130) };
                    g.FillPath(glow, path);
                }
            }

            // The half-pixel offset and one-pixel-smaller size keep the 1-pixel pen inside the
            // rounded region set in OnHandleCreated.
            using (var borderPen = new Pen(Color.FromArgb(30, 56, 70), 1f))
            using (var borderPath = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 14f))
                g.DrawPath(borderPen, borderPath);

            // 品牌图标
            try
            {
                string pngTmp = Path.Combine(Path.GetTempPath(), "obvezo-setup-icon.png");
                // Uses the PNG the constructor wrote; if it is absent nothing is drawn, and any
                // load error is swallowed so the rest of the painting still runs.
                if (File.Exists(pngTmp))
                {
                    using (var img = Image.FromFile(pngTmp))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        var iconRect = new RectangleF(34, 28, 88, 88);
                        using (var clip = Ui.Round(iconRect, 16f))
                        {
                            // The rounded clip gives the 88-pixel logo corners of radius 16;
                            // ResetClip restores full drawing for the layers after it.
                            g.SetClip(clip);
                            g.DrawImage(img, iconRect);
                            g.ResetClip();
                        }
                    }
                }
            }
            catch { }

            // A 1-pixel-high gradient rule that leaves a 34-pixel margin on each side (Width minus
            // 68).
            var line = new RectangleF(34, 128, Width - 68, 1);
            using (var lb = Ui.Gradient(line, Color.FromArgb(50, 214, 196), Color.FromArgb(240, 150, 190)))
                g.FillRectangle(lb, line);

            // 路径框
            using (var p = Ui.Round(new RectangleF(38, 164, 604, 40), 8f))
            {
                using (var fill = new SolidBrush(Color.FromArgb(12, 27, 37)))
                    g.FillPath(fill, p);
                using (var edge = new Pen(Color.FromArgb(27, 49, 62), 1f))
                    g.DrawPath(edge, p);
            }

            // The cards sit in the rows freed when the PATH and desktop options are hidden and the
            // launch option is moved up after a successful install.
            if (_done)
            {
                DrawCommandCard(g, 254, "obvezo", Color.FromArgb(82, 226, 208), "启动槿海 CLI");
                DrawCommandCard(g, 298, "jh", Color.FromArgb(246, 166, 200), "快捷启动");
            }

            // 百分比
            if (_progress.Value > 0)
            {
                // Right-aligned in a strip ending at y 406, just above the progress bar at y 410.
                using (var f = new Font("Microsoft YaHei UI", 8.5f))
                    Ui.DrawText(g, _progress.Value + "%", f, Color.FromArgb(110, 150, 170), 560, 388, 82, 18, StringAlignment.Far, StringAlignment.Center);
            }
        }

        /// <summary>
        /// Being async lets the install run off the UI thread; code after the await resumes on the
        /// UI thread, which is why controls are updated directly there. Any failure lands in the
        /// catch and turns the button into a retry.
        /// </summary>
        async void Install_Click(object sender, EventArgs e)
        {
            if (_busy) return;
            // After success the button only finishes: it opens a terminal if that option is
            // checked, then closes the form.
            if (_done)
            {
                if (_optLaunch.Checked) LaunchTerminal();
                Close();
                return;
            }
            _busy = true;
            _primary.EnabledLook = false;
            _optPath.Enabled = _optDesktop.Enabled = _optLaunch.Enabled = false;

            try
            {
                // Checkbox values are read here on the UI thread and passed in, so the worker
                // never touches the controls.
                bool addPath = _optPath.Checked;
                bool desktop = _optDesktop.Checked;
                // An exception thrown inside InstallCore is rethrown at this await and handled by
                // the catch below.
                await System.Threading.Tasks.Task.Run(() => InstallCore(addPath, desktop));
                _done = true;
                _title.Text = "安装完成";
                _subtitle.Text = "现在可以在终端里输入 obvezo 或 jh 启动。";
                _pathLabel.Text = _binDir;
                _progress.Value = 100;
                _status.Text = "完成。新开一个终端窗口即可使用 obvezo / jh。";
                _primary.Text = "完成";
                _primary.EnabledLook = true;
                // Hides the two options that no longer apply; their rows are where PaintChrome
                // draws the command cards.
                _optPath.Visible = _optDesktop.Visible = false;
                // The terminal choice stays open until 完成 is clicked.
                _optLaunch.Enabled = true;
                _optLaunch.Text = "打开终端";
                _optLaunch.Bounds = new Rectangle(38, 220, 590, 30);
                // Forces PaintChrome to run again so the command cards, which depend on _done,
                // appear.
                Invalidate();
            }
            catch (Exception ex)
            {
                _status.Text = "安装失败：" + ex.Message;
                _status.ForeColor = Color.FromArgb(240, 130, 140);
                _primary.Text = "重试";
                _primary.EnabledLook = true;
                // Re-enabling the options lets the user change choices before retrying; _done is
                // still false, so the next click runs the full install again.
                _optPath.Enabled = _optDesktop.Enabled = _optLaunch.Enabled = true;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Reports progress from either thread: calls from the install task are posted to the UI
        /// thread with BeginInvoke, while in silent mode, where the form has no window handle, the
        /// values are set directly.
        /// </summary>
        void Step(int pct, string text)
        {
            if (IsHandleCreated && InvokeRequired)
                BeginInvoke(new Action(() => { _progress.Value = pct; _status.Text = text; }));
            else { _progress.Value = pct; _status.Text = text; }
        }

        /// <summary>
        /// Runs InstallCore on the calling thread with PATH on and no desktop shortcut, then writes
        /// either OK plus the bin path or the exception text to logPath; Program turns the result
        /// into the exit code.
        /// </summary>
        public bool SilentInstall(string logPath)
        {
            try
            {
                InstallCore(true, false);
                File.WriteAllText(logPath, "OK\r\n" + _binDir + "\r\n");
                return true;
            }
            catch (Exception ex)
            {
                // A failure to write the log is ignored, so false still reaches the caller.
                try { File.WriteAllText(logPath, ex.ToString()); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Appends a timestamped line to a trace file in the temp folder; the catch means tracing
        /// can never stop an install.
        /// </summary>
        static void Trace(string msg)
        {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "obvezo-trace.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\r\n"); } catch { }
        }

        /// <summary>
        /// Steps run in a fixed order: folders, stopping running copies, extraction, jh.exe, PATH,
        /// shortcuts and registry. jh.exe needs obvezo.exe from the payload, and the size recorded
        /// in the registry is measured after all files are in place. Exceptions from folder
        /// creation, extraction or the copy fallback reach the caller, while the PATH, shortcut and
        /// registry steps swallow their own errors.
        /// </summary>
        void InstallCore(bool addPath, bool desktop)
        {
            Trace("start");
            Step(4, "正在准备安装目录…");
            Directory.CreateDirectory(_binDir);
            string brandDir = Path.Combine(_baseDir, "brand");
            Directory.CreateDirectory(brandDir);

            // 先结束占用
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("obvezo"))
            {
                // Each running obvezo process gets up to 3 seconds to exit so its files are free
                // to overwrite; failures to kill it, such as access denied, are ignored.
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }

            Step(12, "正在解压核心程序…");
            // The GUID in the name gives each run its own temp copy, so a leftover file from
            // another run is never reused.
            string zipTmp = Path.Combine(Path.GetTempPath(), "obvezo-payload-" + Guid.NewGuid().ToString("N") + ".zip");
            // The finally removes the temp copy also when extraction fails, so a retry leaves none.
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                using (FileStream f = File.Create(zipTmp))
                    s.CopyTo(f);

                using (ZipArchive zip = ZipFile.OpenRead(zipTmp))
                {
                    int i = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        i++;
                        // Zip paths use forward slashes; they become backslashes and are resolved
                        // under _baseDir, so an entry such as bin/obvezo.exe lands in _binDir.
                        string dest = Path.Combine(_baseDir, entry.FullName.Replace('/', '\\'));
                        // Entries ending in a slash are folders only and have no data to extract.
                        if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(dest); continue; }
                        // Parent folders are created even when the archive has no separate folder
                        // entry for them.
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Overwrite is on, so a reinstall replaces existing files.
                        entry.ExtractToFile(dest, true);
                        // Extraction moves progress from 15 towards 55, updated every third entry:
                        // with 30 entries, entry 15 gives 15 + 40 * 15 / 30 = 35.
                        if (i % 3 == 0) Step(15 + (int)(40.0 * i / Math.Max(1, zip.Entries.Count)), "正在解压核心程序…");
                    }
                }
            }
            finally { try { File.Delete(zipTmp); } catch { } }

            Step(60, "正在配置 obvezo / jh 命令…");
            string exe = Path.Combine(_binDir, "obvezo.exe");
            string jh = Path.Combine(_binDir, "jh.exe");
            // Any existing jh.exe is removed first because a hard link cannot be created over an
            // existing file; if the delete fails, linking fails too and the overwriting copy below
            // replaces it.
            if (File.Exists(jh)) { try { File.Delete(jh); } catch { } }
            // A hard link makes jh.exe share obvezo.exe's data without a second copy. If linking
            // fails, for example across volumes, a full copy is made instead.
            if (!Native.CreateHardLink(jh, exe, IntPtr.Zero)) File.Copy(exe, jh, true);

            Step(72, "正在写入 PATH…");
            Trace("before path");
            // The interactive run passes the checkbox value, while silent mode always passes true.
            if (addPath) PathManager.Add(_binDir);
            Trace("after path");

            Step(82, "正在创建快捷方式…");
            Trace("before shortcut");
            string ico = Path.Combine(brandDir, "obvezo-icon.ico");
            // A Start Menu shortcut is always created, a desktop one only on request; both start
            // obvezo.exe in the bin folder with the icon from the brand folder.
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "norrerio CLI.lnk");
            Shortcut.Create(startMenu, exe, _binDir, ico, "norrerio CLI");
            Trace("after shortcut");
            if (desktop)
            {
                string desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "norrerio CLI.lnk");
                Shortcut.Create(desktopLink, exe, _binDir, ico, "norrerio CLI");
            }

            Step(90, "正在注册卸载信息…");
            Trace("before registry");
            string uninst = Path.Combine(_baseDir, "uninstall.exe");
            // EstimatedSize is in kilobytes, so the byte total is divided by 1024: 5,242,880 bytes
            // gives 5120.
            RegistryWriter.Write(uninst, _baseDir, ico, exe, DirectorySize(_baseDir) / 1024);
            Trace("after registry");

            Step(100, "安装完成");
            Trace("done");
        }

        /// <summary>
        /// Sums file sizes under dir recursively; files that cannot be read count as zero, and if
        /// listing the tree fails the result is 0.
        /// </summary>
        static long DirectorySize(string dir)
        {
            long total = 0;
            try { foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) { try { total += new FileInfo(f).Length; } catch { } } }
            catch { }
            return total;
        }

        /// <summary>
        /// Prefers Windows Terminal when its alias exists under local application data and falls
        /// back to cmd.exe, both starting in the user profile folder. cmd /k keeps the console open
        /// after obvezo exits, and the doubled quotes keep a path with spaces intact for cmd.
        /// Errors are ignored because the form closes right after.
        /// </summary>
        void LaunchTerminal()
        {
            try
            {
                string exe = Path.Combine(_binDir, "obvezo.exe");
                string workDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string wt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\WindowsApps\\wt.exe");
                if (File.Exists(wt))
                {
                    var psi = new ProcessStartInfo(wt, "-d \"" + workDir + "\" cmd /k \"\"" + exe + "\"\"");
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
                else
                {
                    Process.Start(new ProcessStartInfo("cmd.exe", "/k \"\"" + exe + "\"\"") { UseShellExecute = true, WorkingDirectory = workDir });
                }
            }
            catch { }
        }
    }

    static class PathManager
    {
        /// <summary>
        /// Appends dir to the user PATH in HKCU\Environment unless an equivalent entry exists, then
        /// broadcasts a settings change so listening programs can reload the environment. The raw
        /// value is read unexpanded and written back as an expandable string, so entries such as
        /// %USERPROFILE%\bin keep their variables.
        /// </summary>
        public static void Add(string dir)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Environment", true))
                {
                    // If the Environment key cannot be opened, nothing is written and no broadcast
                    // is sent.
                    if (key == null) return;
                    string path = (string)(key.GetValue("Path", "", Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) ?? "");
                    // Empty segments from doubled or trailing semicolons are dropped, so a rewrite
                    // also removes them.
                    var parts = new System.Collections.Generic.List<string>(path.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    bool exists = false;
                    foreach (string p in parts)
                    {
                        string expanded;
                        // Both sides are expanded and lose trailing backslashes, and the match
                        // ignores case, so %LOCALAPPDATA%\ObvezoCLI\bin\ counts as a duplicate of
                        // the expanded bin path.
                        try { expanded = Environment.ExpandEnvironmentVariables(p).TrimEnd('\\'); }
                        catch { expanded = p.TrimEnd('\\'); }
                        if (string.Equals(expanded, dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
                    }
                    if (!exists)
                    {
                        parts.Add(dir);
                        key.SetValue("Path", string.Join(";", parts.ToArray()), Microsoft.Win32.RegistryValueKind.ExpandString);
                    }
                }
                UIntPtr res;
                // The broadcast waits at most 3000 ms and does not wait on hung windows; it is
                // sent even when PATH already held the entry.
                Native.SendMessageTimeout(Native.HWND_BROADCAST, Native.WM_SETTINGCHANGE, UIntPtr.Zero, "Environment", Native.SMTO_ABORTIFHUNG, 3000, out res);
            }
            catch { }
        }
    }

    static class Shortcut
    {
        /// <summary>
        /// Creates a .lnk through the WScript.Shell COM object with late-bound calls, so no interop
        /// assembly is needed. IconLocation takes path,index, here the file's first icon, and Save
        /// writes the file. Any failure, including a missing COM class, is swallowed so a shortcut
        /// problem cannot fail the install.
        /// </summary>
        public static void Create(string path, string target, string workDir, string icon, string description)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                Type lt = link.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workDir });
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { icon + ",0" });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { description });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch { }
        }
    }

    static class RegistryWriter
    {
        /// <summary>
        /// Writes the per-user uninstall entry under Brand.UninstallKey, creating or reopening the
        /// key, so a repeated install overwrites the same values. NoModify and NoRepair set to 1
        /// leave only uninstall, and the quotes around UninstallString keep a path with spaces as
        /// one command. Registry errors are swallowed.
        /// </summary>
        public static void Write(string uninstaller, string dir, string ico, string exe, long sizeKb)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Brand.UninstallKey))
                {
                    k.SetValue("DisplayName", Brand.Product);
                    k.SetValue("DisplayVersion", Brand.Version);
                    k.SetValue("Publisher", Brand.Publisher);
                    k.SetValue("DisplayIcon", exe);
                    k.SetValue("InstallLocation", dir);
                    k.SetValue("UninstallString", "\"" + uninstaller + "\"");
                    k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("EstimatedSize", (int)sizeKb, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch { }
        }
    }
}
