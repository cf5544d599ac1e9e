/*
 * Starts the setup window and supplies all of its wording in one of two languages. Main first asks
 * SetupForm whether this is an uninstall run and, only then, whether a relaunch has taken over; if
 * both hold, the process ends without showing any window. Otherwise Main prepares Windows Forms
 * rendering and runs a SetupForm until it closes. Texts.Create reads the UI culture on each call
 * and returns a new object whose strings and menu tab map are filled from one of two parallel
 * branches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace RxSetup
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for COM-based features such as folder
        /// pickers and the clipboard.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Uninstall must not run from inside the very directory it is about
            // to delete, so the uninstaller runs a temp copy instead.
            if (SetupForm.IsUninstallMode() && SetupForm.RelaunchFromTempIfNeeded())
                return;
            // Both rendering settings must come before the first form is created.
            // SetCompatibleTextRenderingDefault throws if any window already exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks on the form's message loop, so Main returns only after the setup window
            // closes.
            Application.Run(new SetupForm());
        }
    }

    /// <summary>
    /// Plain holder of display strings. A caller gets a filled instance from Create instead of the
    /// constructor, which leaves every string field null.
    /// </summary>
    internal sealed class Texts
    {
        /// <summary>
        /// Several entries are composite format strings. Subtitle, ErrorText and UText take one
        /// argument, and TabsLabel takes two. For example, filling TabsLabel with 5 and 7 gives
        /// "Menu tabs: 5 of 7" in English. Entries prefixed with U belong to the uninstall flow.
        /// </summary>
        public string Eyebrow, Title, Subtitle, Description, FolderLabel, Change, Shortcut,
                      Install, InstallingTitle, Extracting, Copying, Finishing, Hint,
                      DoneTitle, DoneText, Launch, Close, ErrorTitle, ErrorText, Retry,
                      RunningTitle, RunningText, CloseLauncher, PickFolder, Upgrade,
                      TabsLabel, TabsCustomize, TabsEyebrow, TabsTitle, TabsText, TabsDone, Always,
                      UEyebrow, UTitle, UText, UDeleteSettings, UButton, Cancel,
                      UninstallingTitle, URemoving, UDoneTitle, UDoneText, UDoneTextSettings, UHint;

        // Menu tab id -> label, in the installer language.
        public Dictionary<string, string> TabNames = new Dictionary<string, string>();

        /// <summary>
        /// Builds a new, independent instance on every call. Each of the two branches assigns the
        /// same 44 string fields and the same seven tab keys, so no field is left null whichever
        /// language is chosen.
        /// </summary>
        public static Texts Create()
        {
            // This is the UI language, not the regional format culture. A UI culture of "uk-UA"
            // yields "uk", and the invariant culture yields "iv", which falls through to English.
            string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // The four listed language codes share the Russian strings; any other code, including
            // an unrecognized one, gets English.
            bool ru = lang == "ru" || lang == "uk" || lang == "be" || lang == "kk";
            var t = new Texts();
            if (ru)
            {
                t.Eyebrow = "УСТАНОВКА";
                // The product name is the same in both languages.
                t.Title = "LinuxLauncher";
                t.Subtitle = "Версия {0} · лаунчер Minecraft";
                t.Description = "Сборки, моды с Modrinth, друзья и статистика — в одном минималистичном лаунчере.";
                t.FolderLabel = "Папка установки";
                t.Change = "Изменить";
                t.Shortcut = "Ярлык на рабочем столе";
                t.Install = "Установить";
                t.Upgrade = "Обновить";
                t.InstallingTitle = "Устанавливаем…";
                t.Extracting = "Распаковываем установщик";
                t.Copying = "Копируем файлы лаунчера";
                t.Finishing = "Создаём ярлыки";
                t.Hint = "Обычно это занимает меньше минуты";
                t.DoneTitle = "Готово";
                t.DoneText = "LinuxLauncher установлен. Можно играть.";
                t.Launch = "Запустить LinuxLauncher";
                t.Close = "Закрыть";
                t.ErrorTitle = "Не получилось";
                t.ErrorText = "Операция прервалась (код {0}). Попробуйте ещё раз.";
                t.Retry = "Повторить";
                t.RunningTitle = "Лаунчер запущен";
                t.RunningText = "Сначала нужно закрыть LinuxLauncher. Если вы сейчас в игре — выйдите из мира.";
                t.CloseLauncher = "Закрыть и продолжить";
                t.PickFolder = "Папка для LinuxLauncher";
                // The tab count shown here is supplied when the string is formatted, not computed
                // here.
                t.TabsLabel = "Вкладки в меню: {0} из {1}";
                t.TabsCustomize = "Настроить";
                t.TabsEyebrow = "НАСТРОЙКА";
                t.TabsTitle = "Вкладки меню";
                t.TabsText = "Что будет в боковом меню. Это можно поменять и потом — в настройках лаунчера.";
                t.TabsDone = "Готово";
                t.Always = "всегда";
                t.UEyebrow = "УДАЛЕНИЕ";
                t.UTitle = "Удалить LinuxLauncher?";
                t.UText = "Лаунчер будет удалён из папки {0}. Миры, моды и сборки в папке игры останутся.";
                t.UDeleteSettings = "Удалить также настройки и аккаунты лаунчера";
                t.UButton = "Удалить";
                t.Cancel = "Отмена";
                t.UninstallingTitle = "Удаляем…";
                t.URemoving = "Удаляем файлы лаунчера";
                t.UDoneTitle = "LinuxLauncher удалён";
                t.UDoneText = "Спасибо, что играли! Миры и сборки в папке игры сохранены.";
                t.UDoneTextSettings = "Лаунчер и его настройки удалены. Миры и сборки в папке игры сохранены.";
                t.UHint = "Это займёт несколько секунд";

                // These keys must match the menu tab ids that the rest of the setup looks up. A
                // missing key would make a dictionary indexer lookup throw KeyNotFoundException.
                t.TabNames["content"] = "Главная";
                t.TabNames["settings"] = "Настройки";
                t.TabNames["instances"] = "Сборки";
                t.TabNames["mods"] = "Моды";
                t.TabNames["statistics"] = "Статистика";
                t.TabNames["screenshots"] = "Скриншоты";
                t.TabNames["console"] = "Консоль";
            }
            else
            {
                t.Eyebrow = "SETUP";
                t.Title = "LinuxLauncher";
                t.Subtitle = "Version {0} · Minecraft launcher";
                t.Description = "Instances, Modrinth mods, friends and stats — in one minimal launcher.";
                t.FolderLabel = "Install folder";
                t.Change = "Change";
                t.Shortcut = "Desktop shortcut";
                t.Install = "Install";
                t.Upgrade = "Update";
                t.InstallingTitle = "Installing…";
                t.Extracting = "Unpacking the installer";
                t.Copying = "Copying launcher files";
                t.Finishing = "Creating shortcuts";
                t.Hint = "This usually takes less than a minute";
                t.DoneTitle = "All set";
                t.DoneText = "LinuxLauncher is installed. Time to play.";
                t.Launch = "Launch LinuxLauncher";
                t.Close = "Close";
                t.ErrorTitle = "Something went wrong";
                t.ErrorText = "The operation stopped (code {0}). Please try again.";
                t.Retry = "Try again";
                t.RunningTitle = "The launcher is running";
                t.RunningText = "LinuxLauncher has to be closed first. If you are playing, leave your world.";
                t.CloseLauncher = "Close it and continue";
                t.PickFolder = "Folder for LinuxLauncher";
                t.TabsLabel = "Menu tabs: {0} of {1}";
                t.TabsCustomize = "Customize";
                // Unlike the Russian branch, which uses a separate word for the tab screen, the
                // English branch reuses the install eyebrow text.
                t.TabsEyebrow = "SETUP";
                t.TabsTitle = "Menu tabs";
                t.TabsText = "What appears in the sidebar. You can change it later in the launcher settings.";
                t.TabsDone = "Done";
                t.Always = "always";
                t.UEyebrow = "UNINSTALL";
                t.UTitle = "Remove LinuxLauncher?";
                t.UText = "The launcher will be removed from {0}. Worlds, mods and instances in the game folder stay.";
                t.UDeleteSettings = "Also delete launcher settings and accounts";
                t.UButton = "Remove";
                t.Cancel = "Cancel";
                t.UninstallingTitle = "Removing…";
                t.URemoving = "Removing launcher files";
                t.UDoneTitle = "LinuxLauncher removed";
                t.UDoneText = "Thanks for playing! Worlds and instances in the game folder are kept.";
                t.UDoneTextSettings = "The launcher and its settings are removed. Worlds and instances in the game folder are kept.";
                t.UHint = "This takes a few seconds";

                // The English branch uses the same seven keys as the Russian branch, so the same
                // lookups work in either language.
                t.TabNames["content"] = "Home";
                t.TabNames["settings"] = "Settings";
                t.TabNames["instances"] = "Instances";
                t.TabNames["mods"] = "Mods";
                t.TabNames["statistics"] = "Statistics";
                t.TabNames["screenshots"] = "Screenshots";
                t.TabNames["console"] = "Console";
            }
            // The caller receives the only reference to this object, so later edits to its fields
            // or TabNames do not affect other Create results.
            return t;
        }
    }

}
