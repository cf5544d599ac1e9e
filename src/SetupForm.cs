/*
 * The setup window. Each screen clears one panel and fills it again from top to bottom. The file
 * work runs on a pool thread so the window keeps painting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RxSetup
{
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// One name drives the process name that Start looks for, the exe and install folder names,
        /// the shortcut name, the settings folder and the temp uninstall folder, so changing it
        /// moves all of them together.
        /// </summary>
        const string LauncherName = "LinuxLauncher";

        // Not the entry exe, which is another program's when one hosts this form.
        static readonly string OwnExe = typeof(SetupForm).Assembly.Location;

        /// <summary>
        /// A desktop .url file rather than a .lnk: Install writes it as an InternetShortcut whose
        /// URL is the file URI of the launcher exe.
        /// </summary>
        static readonly string ShortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop), LauncherName + ".url");

        /// <summary>
        /// Install writes menu-tabs.txt here. Remove deletes the folder only when deleteSettings is
        /// ticked.
        /// </summary>
        static readonly string SettingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LauncherName);

        /// <summary>
        /// Read once at construction, so a UI culture change after the window opens does not
        /// relabel it.
        /// </summary>
        readonly Texts t = Texts.Create();
        /// <summary>
        /// Every screen rebuilds into this one panel. TopDown with WrapContents off stacks the
        /// controls in a single column in the order they are added.
        /// </summary>
        readonly FlowLayoutPanel panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(28, 24, 28, 24), BackColor = Color.White
        };
        // Kept across screens, so a trip to the tab chooser does not reset them.
        readonly CheckBox shortcut = new CheckBox { Checked = true, AutoSize = true };
        /// <summary>
        /// Read on the pool thread by Remove and afterwards by Start, so it decides both what is
        /// deleted and which done text appears.
        /// </summary>
        readonly CheckBox deleteSettings = new CheckBox { AutoSize = true };
        // Menu tab id -> enabled, in the order of Texts.TabNames.
        readonly Dictionary<string, bool> tabs = new Dictionary<string, bool>();
        /// <summary>
        /// Fixed for the window's lifetime. It picks the first screen, the eyebrow text, and
        /// whether Start calls Remove or Install.
        /// </summary>
        readonly bool uninstall;
        /// <summary>
        /// The install target, or in uninstall mode the folder to delete. ChangeFolder may replace
        /// it from the install screen.
        /// </summary>
        string folder;

        // An uninstall run gets the install folder as its one argument from RelaunchFromTempIfNeeded.
        public SetupForm() : this(IsUninstallMode() ? Environment.GetCommandLineArgs()[1] : null)
        {
        }

        // Null means an install run.
        internal SetupForm(string uninstallFolder)
        {
            uninstall = uninstallFolder != null;
            // Defaults to LocalApplicationData\Programs\LinuxLauncher.
            folder = uninstallFolder ?? Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Programs", LauncherName);
            Text = t.Title;
            ClientSize = new Size(520, 440);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(panel);
            shortcut.Text = t.Shortcut;
            deleteSettings.Text = t.UDeleteSettings;
            // Every tab starts enabled except screenshots and console; with seven tab names the
            // install screen then reports 5 of 7.
            foreach (string id in t.TabNames.Keys)
                tabs[id] = id != "screenshots" && id != "console";
            if (uninstall)
                ShowUninstall();
            else
                ShowInstall();
        }

        internal static bool IsUninstallMode()
        {
            // The Uninstall.exe that Install copies into the folder, and the temp copy made from
            // it, run in uninstall mode. Any other file name installs. The comparison ignores
            // case.
            return string.Equals(Path.GetFileNameWithoutExtension(OwnExe), "Uninstall",
                                 StringComparison.OrdinalIgnoreCase);
        }

        // True when a temp copy has been started to do the work, so this process should end.
        internal static bool RelaunchFromTempIfNeeded()
        {
            // For the installed uninstaller this is the install folder itself.
            string from = Path.GetDirectoryName(OwnExe);
            string temp = Path.Combine(Path.GetTempPath(), LauncherName + "-uninstall");
            // Already running as the temp copy, so do the work here. Otherwise hand off, so that
            // the exe being run does not sit inside the folder Remove deletes.
            if (string.Equals(from, temp, StringComparison.OrdinalIgnoreCase))
                return false;
            Directory.CreateDirectory(temp);
            string copy = Path.Combine(temp, "Uninstall.exe");
            // Overwrites a copy left by an earlier uninstall run.
            File.Copy(OwnExe, copy, true);
            // The folder is quoted so a path with spaces reaches the copy as the single argument
            // that the parameterless constructor reads as args[1].
            Process.Start(copy, "\"" + from + "\"");
            return true;
        }

        /// <summary>
        /// Derived from folder on each use, so it follows a folder change.
        /// </summary>
        string LauncherExe => Path.Combine(folder, LauncherName + ".exe");
        string Eyebrow => uninstall ? t.UEyebrow : t.Eyebrow;

        /// <summary>
        /// Callers add their buttons and checkboxes after this, below the paragraphs.
        /// </summary>
        void Screen(string eyebrow, string title, params string[] lines)
        {
            panel.Controls.Clear();
            AddLabel(eyebrow, 8, FontStyle.Bold).ForeColor = Color.Gray;
            AddLabel(title, 16, FontStyle.Bold);
            foreach (string line in lines)
                AddLabel(line);
        }

        /// <summary>
        /// A MaximumSize of 460 wide and 0 high lets AutoSize wrap at 460 px while the height grows
        /// freely. 520 client width minus 28 + 28 padding leaves 464.
        /// </summary>
        Label AddLabel(string text, float size = 9, FontStyle style = FontStyle.Regular)
        {
            var label = new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(460, 0),
                Font = new Font(Font.FontFamily, size, style), Margin = new Padding(0, 0, 0, 10)
            };
            panel.Controls.Add(label);
            return label;
        }

        void AddButton(string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true, Margin = new Padding(0, 4, 0, 10) };
            button.Click += (s, e) => click();
            panel.Controls.Add(button);
        }

        void ShowInstall()
        {
            // The folder path gets a paragraph of its own under its label.
            Screen(t.Eyebrow, t.Title, string.Format(t.Subtitle, Application.ProductVersion),
                   t.Description, t.FolderLabel, folder);
            AddButton(t.Change, ChangeFolder);
            panel.Controls.Add(shortcut);
            // Counts the enabled tabs, for example 5 of 7 with the defaults.
            AddLabel(string.Format(t.TabsLabel, tabs.Values.Count(on => on), tabs.Count));
            AddButton(t.TabsCustomize, ShowTabs);
            // Reads Upgrade when an exe already exists in the chosen folder. Both labels lead to
            // Start.
            AddButton(File.Exists(LauncherExe) ? t.Upgrade : t.Install, Start);
        }

        void ChangeFolder()
        {
            using (var dialog = new FolderBrowserDialog { Description = t.PickFolder, SelectedPath = folder })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Rebuilding shows the new path and re-chooses Install or Upgrade for it.
                    // Cancelling changes nothing.
                    folder = dialog.SelectedPath;
                    ShowInstall();
                }
        }

        void ShowTabs()
        {
            Screen(t.TabsEyebrow, t.TabsTitle, t.TabsText);
            foreach (var tab in t.TabNames)
            {
                // The launcher cannot work without these two, so they cannot be turned off.
                bool always = tab.Key == "content" || tab.Key == "settings";
                // Required tabs show their stored value, which is true from the constructor, and
                // are disabled so it cannot change.
                var box = new CheckBox
                {
                    Text = always ? tab.Value + " — " + t.Always : tab.Value,
                    Checked = tabs[tab.Key], Enabled = !always, AutoSize = true
                };
                // Writes straight into tabs with no separate save step. ShowInstall recounts the
                // tabs when Done is pressed.
                box.CheckedChanged += (s, e) => tabs[tab.Key] = box.Checked;
                panel.Controls.Add(box);
            }
            AddButton(t.TabsDone, ShowInstall);
        }

        void ShowUninstall()
        {
            Screen(t.UEyebrow, t.UTitle, string.Format(t.UText, folder));
            panel.Controls.Add(deleteSettings);
            AddButton(t.UButton, Start);
            AddButton(t.Cancel, Close);
        }

        // Installs or removes once no launcher holds the files open. Retry and CloseLauncher come
        // back here, so the check is made again each time.
        async void Start()
        {
            // Matches on process name alone, so any process called LinuxLauncher blocks the work,
            // wherever it was started from.
            if (Process.GetProcessesByName(LauncherName).Length > 0)
            {
                Screen(Eyebrow, t.RunningTitle, t.RunningText);
                AddButton(t.CloseLauncher, () =>
                {
                    foreach (var process in Process.GetProcessesByName(LauncherName))
                    {
                        process.Kill();
                        // Waiting for exit lets the processes end and release their files before
                        // Start checks again.
                        process.WaitForExit();
                    }
                    // Start checks again, so if a launcher reappears in the meantime this screen
                    // returns.
                    Start();
                });
                return;
            }
            Screen(Eyebrow, uninstall ? t.UninstallingTitle : t.InstallingTitle);
            // Left empty here. The progress callback fills in the current step.
            var step = AddLabel("");
            AddLabel(uninstall ? t.UHint : t.Hint).ForeColor = Color.Gray;
            // Created here, so that its reports come back on the window's thread.
            var progress = new Progress<string>(text => step.Text = text);
            try
            {
                // Only the file work leaves the window thread. After the await, execution resumes
                // on the window thread, so the screens below can touch controls.
                await Task.Run(() =>
                {
                    if (uninstall)
                        Remove(progress);
                    else
                        Install(progress);
                });
            }
            catch (Exception e)
            {
                // X8 prints the HResult as eight hex digits in two's complement, for example
                // -2147024893 becomes 0x80070003.
                Screen(Eyebrow, t.ErrorTitle, string.Format(t.ErrorText, "0x" + e.HResult.ToString("X8")));
                // Retry goes back through Start, running check included.
                AddButton(t.Retry, Start);
                AddButton(t.Close, Close);
                return;
            }
            if (uninstall)
                Screen(Eyebrow, t.UDoneTitle, deleteSettings.Checked ? t.UDoneTextSettings : t.UDoneText);
            else
            {
                Screen(Eyebrow, t.DoneTitle, t.DoneText);
                AddButton(t.Launch, Launch);
            }
            AddButton(t.Close, Close);
        }

        void Install(IProgress<string> progress)
        {
            progress.Report(t.Extracting);
            // A fresh random folder each run, because ExtractToDirectory throws when a target file
            // already exists.
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (var zip = new ZipArchive(typeof(SetupForm).Assembly.GetManifestResourceStream("payload.zip")))
                zip.ExtractToDirectory(temp);
            progress.Report(t.Copying);
            // Copies with overwrite instead of moving the folder, so an upgrade replaces payload
            // files in place and restores any that were deleted.
            foreach (string file in Directory.GetFiles(temp, "*", SearchOption.AllDirectories))
            {
                // Strips the temp prefix and its separator. For example temp/x/a.dll becomes
                // folder/x/a.dll.
                string target = Path.Combine(folder, file.Substring(temp.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            Directory.Delete(temp, true);
            progress.Report(t.Finishing);
            if (shortcut.Checked)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ShortcutPath));
                // Uri builds an escaped file URI from the absolute exe path.
                File.WriteAllText(ShortcutPath, "[InternetShortcut]\r\nURL=" + new Uri(LauncherExe).AbsoluteUri + "\r\n");
            }
            // The uninstaller is this same exe under the name that IsUninstallMode recognizes.
            File.Copy(OwnExe, Path.Combine(folder, "Uninstall.exe"), true);
            Directory.CreateDirectory(SettingsFolder);
            // One enabled tab id per line. Disabled ids are left out.
            File.WriteAllLines(Path.Combine(SettingsFolder, "menu-tabs.txt"),
                               tabs.Where(tab => tab.Value).Select(tab => tab.Key));
        }

        void Remove(IProgress<string> progress)
        {
            progress.Report(t.URemoving);
            // This can remove Uninstall.exe too, because the work runs from the temp copy.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            // File.Delete does nothing when the file is absent, so an install made without a
            // shortcut uninstalls cleanly.
            File.Delete(ShortcutPath);
            if (deleteSettings.Checked && Directory.Exists(SettingsFolder))
                Directory.Delete(SettingsFolder, true);
        }

        void Launch()
        {
            Process.Start(LauncherExe);
            // Launching ends setup, and the form closes right after starting the launcher.
            Close();
        }
    }
}
