using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Obvezo.Tests
{
    // The README's test command gives the test host a throwaway HOME, which Mono uses for
    // %LOCALAPPDATA% and for the HKCU registry, so each test starts from a clean user there.
    public sealed class InstallerTests
    {
        readonly string _baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvezoCLI");
        readonly string _binDir;
        readonly string _log = Path.Combine(Path.GetTempPath(), "obvezo-test-" + Guid.NewGuid().ToString("N") + ".log");

        public InstallerTests()
        {
            _binDir = Path.Combine(_baseDir, "bin");
            // The tests below wipe the install folder and PATH, so never under a real HOME.
            if (!_baseDir.StartsWith(Path.GetTempPath())) throw new InvalidOperationException("Run the tests with the README's command.");
            Directory.CreateDirectory(Path.GetDirectoryName(_baseDir));
            if (File.Exists(_baseDir)) File.Delete(_baseDir);
            if (Directory.Exists(_baseDir)) Directory.Delete(_baseDir, true);
            Registry.CurrentUser.DeleteSubKeyTree(Brand.UninstallKey, false);
            // A Windows profile always has HKCU\Environment, with a PATH of its own.
            using (RegistryKey env = Registry.CurrentUser.CreateSubKey("Environment"))
                env.SetValue("Path", "/usr/bin", RegistryValueKind.ExpandString);
        }

        static string UserPath()
        {
            using (RegistryKey env = Registry.CurrentUser.OpenSubKey("Environment"))
                return (string)env.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        [Fact]
        public void SilentInstallUnpacksLinksAndRegisters()
        {
            Assert.True(new InstallerForm().SilentInstall(_log));

            Assert.Equal("OK\r\n" + _binDir + "\r\n", File.ReadAllText(_log));
            Assert.True(File.Exists(Path.Combine(_binDir, "obvezo.exe")));
            Assert.True(File.Exists(Path.Combine(_binDir, "jh.exe")));
            Assert.Equal("/usr/bin;" + _binDir, UserPath());
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Brand.UninstallKey))
            {
                Assert.Equal("norrerio CLI", k.GetValue("DisplayName"));
                Assert.Equal("0.2.112", k.GetValue("DisplayVersion"));
                Assert.Equal("Obvezo", k.GetValue("Publisher"));
                Assert.Equal("\"" + Path.Combine(_baseDir, "uninstall.exe") + "\"", k.GetValue("UninstallString"));
                Assert.True((int)k.GetValue("EstimatedSize") > 0);
            }
        }

        [Fact]
        public void SilentInstallThatCannotBeDoneReportsTheException()
        {
            // A plain file where the install folder must go.
            File.WriteAllText(_baseDir, "");

            Assert.False(new InstallerForm().SilentInstall(_log));

            string log = File.ReadAllText(_log);
            Assert.StartsWith("System.IO.IOException", log);
            Assert.Contains(_baseDir, log);
        }

        [Fact]
        public void ReinstallOverwritesFilesAndReplacesJh()
        {
            Assert.True(new InstallerForm().SilentInstall(_log));
            string exe = Path.Combine(_binDir, "obvezo.exe"), jh = Path.Combine(_binDir, "jh.exe");
            string original = File.ReadAllText(exe);
            File.Delete(jh);
            File.WriteAllText(jh, "old jh");
            File.WriteAllText(exe, "old obvezo");

            Assert.True(new InstallerForm().SilentInstall(_log));

            Assert.Equal(original, File.ReadAllText(exe));
            // jh.exe is a hard link again: a change to obvezo.exe shows in it.
            File.AppendAllText(exe, "changed");
            Assert.Equal(original + "changed", File.ReadAllText(jh));
        }

        [Theory]
        [InlineData("%OBVEZO_OTHER%/tools", "%OBVEZO_OTHER%/tools;{bin}")]
        [InlineData("%OBVEZO_OTHER%/tools;%LOCALAPPDATA%/ObvezoCLI/bin", null)]
        [InlineData("{bin}\\", null)]
        [InlineData("{BIN}", null)]
        public void PathAddKeepsEntriesAndAddsTheBinFolderOnce(string before, string after)
        {
            // Expanding %OBVEZO_OTHER% would write a literal path back instead of the entry.
            Environment.SetEnvironmentVariable("OBVEZO_OTHER", "/opt/other");
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.GetDirectoryName(_baseDir));
            before = before.Replace("{bin}", _binDir).Replace("{BIN}", _binDir.ToUpperInvariant());
            using (RegistryKey env = Registry.CurrentUser.CreateSubKey("Environment"))
                env.SetValue("Path", before, RegistryValueKind.ExpandString);

            PathManager.Add(_binDir);

            Assert.Equal(after == null ? before : after.Replace("{bin}", _binDir), UserPath());
            using (RegistryKey env = Registry.CurrentUser.OpenSubKey("Environment"))
                Assert.Equal(RegistryValueKind.ExpandString, env.GetValueKind("Path"));
        }

        [Fact]
        public void WindowInstallEndsDoneAndLeavesPathWhenUnticked()
        {
            RunShown(async form =>
            {
                // Unticks the PATH row.
                Click(Rows(form)[0]);
                await ClickInstall(form);

                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "安装完成");
                Assert.Equal("完成", Button(form).Text);
                Assert.Equal(100, form.Controls.OfType<ThinProgress>().Single().Value);
            });
            Assert.Equal("/usr/bin", UserPath());
        }

        [Fact]
        public void WindowInstallThatFailsOffersRetry()
        {
            File.WriteAllText(_baseDir, "");
            RunShown(async form =>
            {
                await ClickInstall(form);

                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text.StartsWith("安装失败"));
                Assert.Equal("重试", Button(form).Text);
                Assert.All(Rows(form), r => Assert.True(r.Enabled));
            });
        }

        [Fact]
        public void FinishClosesTheWindow()
        {
            RunShown(async form =>
            {
                // Unticked, so that no terminal is started.
                Click(Rows(form)[2]);
                await ClickInstall(form);

                Click(Button(form));

                Assert.True(form.IsDisposed);
            });
        }

        static AccentButton Button(Form form) { return form.Controls.OfType<AccentButton>().Single(); }

        // The PATH, desktop and terminal rows, in the order the form adds them.
        static CheckRow[] Rows(Form form) { return form.Controls.OfType<CheckRow>().ToArray(); }

        static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(c, new object[] { EventArgs.Empty });
        }

        // Clicks 一键安装 and waits, letting the form's own message loop run, until the install
        // has ended in either state.
        static async Task ClickInstall(Form form)
        {
            Click(Button(form));
            for (int i = 0; i < 600 && (Button(form).Text == "一键安装" || !Button(form).EnabledLook); i++)
                await Task.Delay(50);
        }

        // Mono's WindowsFormsSynchronizationContext posts to the thread that first made one, so
        // every window runs on this one UI thread, one after another, as Program.Main runs it.
        static readonly BlockingCollection<Action> UiThread = StartUiThread();

        static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var ui = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return work;
        }

        // Runs the steps once the form is shown; the form is closed after them if they did not
        // close it.
        static void RunShown(Func<InstallerForm, Task> steps)
        {
            Exception error = null;
            var closed = new ManualResetEventSlim();
            UiThread.Add(() =>
            {
                var form = new InstallerForm();
                form.Shown += async (s, e) =>
                {
                    try { await steps(form); }
                    catch (Exception ex) { error = ex; }
                    if (!form.IsDisposed) form.Close();
                };
                Application.Run(form);
                closed.Set();
            });
            Assert.True(closed.Wait(TimeSpan.FromSeconds(60)), "the window did not close");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
