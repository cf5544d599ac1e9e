// Drives the real window by button text. Mono reads HOME once at start, so the README's test command sets a temp one.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RxSetup
{
    /// <summary>
    /// Tests share real folders under the user profile. Each starts with Clean or Install to set
    /// its own starting state, and Install leaves a launcher behind.
    /// </summary>
    public class SetupFormTests
    {
        static readonly Texts T = Texts.Create();
        static string In(Environment.SpecialFolder root, string name) => Path.Combine(Environment.GetFolderPath(root), name);
        /// <summary>
        /// Mirrors the default folder in SetupForm's constructor, so Open() with no argument
        /// installs here.
        /// </summary>
        static readonly string Folder = In(Environment.SpecialFolder.LocalApplicationData, "Programs/LinuxLauncher");
        static readonly string Exe = Path.Combine(Folder, "LinuxLauncher.exe");
        static readonly string Settings = In(Environment.SpecialFolder.ApplicationData, "LinuxLauncher");
        static readonly string Shortcut = In(Environment.SpecialFolder.Desktop, "LinuxLauncher.url");

        /// <summary>
        /// Depth-first, with each parent before its children.
        /// </summary>
        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

        static void WaitUntil(Func<bool> done)
        {
            // Polls every 10 ms while pumping messages, so awaited work and progress reports run
            // on the window thread. The test fails once 30 seconds pass.
            for (var end = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(10))
            {
                Assert.True(DateTime.Now < end);
                Application.DoEvents();
            }
        }

        static Control Find(Form form, string text)
        {
            Control found = null;
            // Waits because screens are rebuilt after Start's await, not at the moment of the
            // click. Matches on the exact text.
            WaitUntil(() => (found = All(form).FirstOrDefault(c => c.Text == text)) != null);
            return found;
        }

        /// <summary>
        /// PerformClick runs the handler at once. Start runs up to its await and returns.
        /// </summary>
        static void Click(Form form, string text) => ((Button)Find(form, text)).PerformClick();

        static SetupForm Open(string uninstallFolder = null)
        {
            // The parameterless constructor installs here because the test runner's exe is not
            // named Uninstall.
            var form = uninstallFolder == null ? new SetupForm() : new SetupForm(uninstallFolder);
            form.Show();
            return form;
        }

        static void Clean()
        {
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }

        static void Install()
        {
            using (var form = Open())
            {
                // Matches the label that ShowInstall picks for an existing exe.
                Click(form, File.Exists(Exe) ? T.Upgrade : T.Install);
                Find(form, T.DoneTitle);
            }
        }

        [Fact]
        public void Window_opens_in_the_UI_language()
        {
            Clean();
            foreach (string culture in new[] { "uk-UA", "en-US" }) // English last, as the other tests expect
            {
                // The form is built after the culture change, so its own Texts use the same
                // language as t.
                CultureInfo.CurrentUICulture = new CultureInfo(culture);
                var t = Texts.Create();
                using (var form = Open())
                {
                    Find(form, string.Format(t.Subtitle, "1.0.0"));
                    // Defaults are 5 of 7, because screenshots and console start off.
                    Find(form, string.Format(t.TabsLabel, 5, 7));
                    Find(form, t.Install);
                }
            }
        }

        [Fact]
        public void Change_takes_the_picked_folder()
        {
            Install();
            using (var form = Open())
            {
                // A Forms timer ticks on the window thread even while ShowDialog runs its modal
                // loop, so it can find the dialog and press OK.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    // Any open form other than the setup window is the folder dialog.
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (dialog == null)
                        return;
                    timer.Stop();
                    Find(dialog, T.PickFolder);
                    Click(dialog, "OK"); // Mono's dialog hides .local, so it picks a folder with no launcher
                };
                timer.Start();
                Click(form, T.Change);
                // The install screen comes back for the picked folder. It shows Install because no
                // exe is there, and the old path is no longer shown.
                Find(form, T.Install);
                Assert.DoesNotContain(All(form), c => c.Text == Folder);
            }
        }

        [Fact]
        public void Tabs_keep_content_and_settings_and_install_saves_the_choice()
        {
            Clean();
            using (var form = Open())
            {
                Click(form, T.TabsCustomize);
                Find(form, T.TabsTitle);
                // Only tab boxes are on this screen, in TabNames order, so index 1 is settings.
                var boxes = All(form).OfType<CheckBox>().ToList();
                Assert.Equal(T.TabNames["settings"] + " — " + T.Always, boxes[1].Text);
                // The first two are the required content and settings boxes.
                Assert.Equal(new[] { false, false, true, true, true, true, true }, boxes.Select(b => b.Enabled));
                Assert.Equal(new[] { true, true, true, true, true, false, false }, boxes.Select(b => b.Checked));
                // Ticking the sixth box raises CheckedChanged, which updates tabs, so the summary
                // becomes 6 of 7.
                boxes[5].Checked = true;
                Click(form, T.TabsDone);
                Find(form, string.Format(T.TabsLabel, 6, 7));
                Click(form, T.Install);
                Find(form, T.DoneTitle);
            }
            // Only ticked ids are written, so console, still off, is missing.
            Assert.Equal(new[] { "content", "settings", "instances", "mods", "statistics", "screenshots" },
                         File.ReadAllLines(Path.Combine(Settings, "menu-tabs.txt")));
        }

        [Fact]
        public void Install_writes_launcher_shortcut_and_uninstaller_and_a_second_run_updates()
        {
            Clean();
            Install();
            Assert.True(File.Exists(Path.Combine(Folder, "Uninstall.exe")));
            Assert.Equal(new[] { "[InternetShortcut]", "URL=file://" + Exe }, File.ReadAllLines(Shortcut));
            // The second install must restore this file, which shows it copies over an existing
            // install.
            File.Delete(Exe + ".config");
            Install();
            Assert.True(File.Exists(Exe + ".config"));
        }

        [Fact]
        public void Launch_starts_the_launcher_and_a_running_one_is_closed_before_update()
        {
            Install();
            using (var form = Open())
            {
                Click(form, T.Upgrade);
                Click(form, T.Launch);
                // Launch calls Close, which disposes a form shown without a dialog.
                Assert.True(form.IsDisposed);
            }
            // Mono names mono processes mono-sgen: find the launch by command line, run one under a copy named LinuxLauncher.
            string launched = null;
            // Finds the started launcher by its exe path in each process's /proc command line.
            WaitUntil(() => (launched = Directory.GetDirectories("/proc").FirstOrDefault(d =>
                File.Exists(d + "/cmdline") && File.ReadAllText(d + "/cmdline").Contains(Exe))) != null);
            // The launched copy is killed so that only the renamed host below counts as running.
            Process.GetProcessById(int.Parse(Path.GetFileName(launched))).Kill();
            string host = Path.Combine(Path.GetTempPath(), "LinuxLauncher");
            File.Copy("/usr/bin/mono-sgen", host, true);
            var running = Process.Start(host, "\"" + Exe + "\"");
            WaitUntil(() => Process.GetProcessesByName("LinuxLauncher").Any());
            using (var form = Open())
            {
                Click(form, T.Upgrade);
                // Kills every process with that name and waits for each, then Start carries on to
                // the install.
                Click(form, T.CloseLauncher);
                Find(form, T.DoneTitle);
            }
            Assert.True(running.HasExited);
        }

        [Fact]
        public void Error_shows_the_code_and_retry_completes_once_the_cause_is_gone()
        {
            Clean();
            Directory.CreateDirectory(Path.GetDirectoryName(Folder));
            // A plain file at the install folder's path makes Install throw, which brings up the
            // error screen.
            File.WriteAllText(Folder, "a file where the folder goes");
            using (var form = Open())
            {
                Click(form, T.Install);
                Find(form, T.ErrorTitle);
                // Checks for the eight-digit hex code that Start formats into ErrorText.
                Assert.Contains(All(form), c => System.Text.RegularExpressions.Regex.IsMatch(c.Text, @"\(code 0x[0-9A-F]{8}\)"));
                File.Delete(Folder);
                // With the file gone, Retry runs Start again and succeeds.
                Click(form, T.Retry);
                Find(form, T.DoneTitle);
            }
        }

        [Fact]
        public void Uninstall_removes_folder_shortcut_and_settings_when_asked()
        {
            Install();
            // Passing the folder opens uninstall mode directly, without the relaunch from temp.
            using (var form = Open(Folder))
            {
                Find(form, string.Format(T.UText, Folder));
                ((CheckBox)Find(form, T.UDeleteSettings)).Checked = true;
                Click(form, T.UButton);
                Find(form, T.UDoneTextSettings);
            }
            // Folder, shortcut and settings must all be gone.
            Assert.False(Directory.Exists(Folder) || File.Exists(Shortcut) || Directory.Exists(Settings));
        }
    }
}
