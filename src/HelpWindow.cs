using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MixSwitch {
    internal sealed class HelpTopic {
        public string Id, Title, Body;
    }

    // The help in both languages; {HK} is the hotkey's label, {VER} the version.
    internal static class HelpContent {
        private static readonly string[] Ids = { "overview", "auto", "hotkey", "undo", "selection", "settings", "words", "programs", "tray", "languages", "privacy" };

        private static readonly string[][] Ru = {
            new[] { "О программе",
                "MixSwitch {VER} исправляет слова, набранные не в той раскладке: «ghbdtn» становится «привет», а «руддщ» — «hello».\n\n" +
                "Программа работает в фоне, её значок находится в области уведомлений рядом с часами. Горячая клавиша сейчас — {HK}." },
            new[] { "Автоматическое исправление",
                "Когда вы заканчиваете слово пробелом, Enter, Tab или знаком препинания, MixSwitch сверяет его со словарями русского и английского языков. " +
                "Если слово набрано в неверной раскладке, программа стирает его, печатает заново в нужной раскладке и переключает раскладку.\n\n" +
                "Не исправляются: слова короче минимальной длины, свои слова, слова из одних заглавных букв, слова, набранные с включённым Caps Lock, " +
                "слова с цифрами, адреса и имена с символами @ _ : / \\." },
            new[] { "Горячая клавиша",
                "{HK} исправляет слово, которое вы сейчас набираете, или только что набранное слово: оно печатается в другой раскладке, и раскладка переключается. " +
                "Так можно исправить слово, которое программа не исправила сама.\n\n" +
                "Клавишу можно выбрать в настройках: Pause/Break, Scroll Lock или клавиша контекстного меню." },
            new[] { "Отмена исправления",
                "Если программа исправила слово напрасно, сразу нажмите {HK}: вернётся набранный текст и прежняя раскладка. " +
                "Слово при этом добавляется в свои слова и больше не исправляется.\n\n" +
                "Отменить можно только последнее исправление и только пока вы не продолжили набор." },
            new[] { "Выделенный текст",
                "Выделите текст и нажмите Shift + {HK}: весь выделенный текст будет переделан в другую раскладку. " +
                "Каждое слово переводится из своей раскладки: «ghbdtn руддщ» станет «привет hello».\n\n" +
                "Для этого программа на мгновение занимает буфер обмена, а затем возвращает его прежнее содержимое." },
            new[] { "Настройки",
                "Окно настроек открывается двойным щелчком по значку или пунктом «Настройки…» в его меню. Изменения сохраняются сразу. F1 в окне настроек открывает эту справку.\n\n" +
                "На вкладке «Основные»:\n" +
                "• «Щелчок при исправлении» включает звук при каждом исправлении. Звук выбирается из списка, громкость — от 0 до 100, по умолчанию 70. Кнопка «Прослушать» проигрывает выбранный звук.\n" +
                "• «Горячая клавиша» — сейчас {HK}.\n" +
                "• «Минимальная длина слова» — от 2 до 6 букв: более короткие слова автоматически не исправляются.\n" +
                "• «Запускать вместе с Windows» — MixSwitch запускается при входе в систему." },
            new[] { "Свои слова",
                "Свои слова никогда не исправляются: имена, термины, сокращения. Добавьте слово без пробелов на вкладке «Свои слова» " +
                "или отмените его исправление клавишей {HK} — тогда слово добавится само. Регистр букв не важен. Там же слово можно удалить." },
            new[] { "Программы-исключения",
                "В программах из этого списка не работают ни автоисправление, ни горячая клавиша. " +
                "На вкладке «Программы-исключения» добавьте программу из открытых окон или укажите её файл. Сохраняется только имя exe-файла, например editor.exe." },
            new[] { "Значок в области уведомлений",
                "Значок показывает состояние:\n" +
                "• бирюзовый с буквами «AЯ» — MixSwitch включён;\n" +
                "• серый — выключен;\n" +
                "• оранжевый с восклицательным знаком — нет нужных раскладок, программа не работает.\n\n" +
                "Щелчок по значку включает или выключает программу, двойной щелчок открывает настройки. " +
                "Правая кнопка открывает меню: Включено, Звук, Настройки…, Справка, Выход." },
            new[] { "Пара языков",
                "MixSwitch работает с парой русский + английский. В Windows должны быть установлены обе раскладки. " +
                "Если какой-то нет, программа не работает, значок становится оранжевым, а в настройках написано, какую раскладку добавить " +
                "(Параметры → Время и язык → Язык и регион). Другие пары языков появятся позже." },
            new[] { "Конфиденциальность",
                "MixSwitch не сохраняет и никуда не отправляет то, что вы набираете, и не обращается к сети. " +
                "Программа помнит только слово, которое вы набираете сейчас, и последнее слово. " +
                "В полях для пароля и в окнах программ, запущенных с более высокими правами, MixSwitch ничего не делает.\n\n" +
                "Настройки, свои слова и список исключений хранятся в папке %APPDATA%\\MixSwitch." }
        };

        private static readonly string[][] En = {
            new[] { "About",
                "MixSwitch {VER} fixes words typed in the wrong keyboard layout: “ghbdtn” becomes “привет” and “руддщ” becomes “hello”.\n\n" +
                "It runs in the background; its icon is in the notification area next to the clock. The hotkey is currently {HK}." },
            new[] { "Automatic correction",
                "When you finish a word with a space, Enter, Tab or a punctuation mark, MixSwitch checks it against the Russian and English dictionaries. " +
                "If the word was typed in the wrong layout, it is erased, typed again in the right layout, and the layout is switched.\n\n" +
                "Not corrected: words shorter than the minimum length, own words, words in capital letters only, words typed with Caps Lock on, " +
                "words with digits, addresses and names containing @ _ : / \\." },
            new[] { "Hotkey",
                "{HK} converts the word you are typing, or the word you have just typed: it is typed again in the other layout and the layout is switched. " +
                "Use it for a word the program did not correct by itself.\n\n" +
                "Choose the key in Settings: Pause/Break, Scroll Lock or the context menu key." },
            new[] { "Undoing a correction",
                "If a word was corrected by mistake, press {HK} right away: the text you typed and the previous layout come back. " +
                "The word is also added to your own words and is not corrected again.\n\n" +
                "Only the last correction can be undone, and only before you type on." },
            new[] { "Selected text",
                "Select text and press Shift + {HK}: all of the selected text is converted to the other layout. " +
                "Each word is converted from its own layout: “ghbdtn руддщ” becomes “привет hello”.\n\n" +
                "For this the program briefly uses the clipboard and then puts back what was there." },
            new[] { "Settings",
                "Open Settings by double-clicking the icon or with “Settings…” in its menu. Changes are saved at once. F1 in the Settings window opens this help.\n\n" +
                "On the General tab:\n" +
                "• “Play a click when correcting” turns the sound on. Choose the sound from the list; the volume goes from 0 to 100, 70 by default. The Preview button plays the chosen sound.\n" +
                "• “Hotkey” — currently {HK}.\n" +
                "• “Minimum word length” — 2 to 6 letters: shorter words are not corrected automatically.\n" +
                "• “Start with Windows” — MixSwitch starts when you sign in." },
            new[] { "Own words",
                "Own words are never corrected: names, terms, abbreviations. Add a word without spaces on the Own words tab, " +
                "or undo its correction with {HK} and the word is added by itself. Letter case does not matter. Words can be removed there too." },
            new[] { "Excluded programs",
                "Neither automatic correction nor the hotkey works in the programs on this list. " +
                "On the Excluded programs tab, add a program from the open windows or browse for its file. Only the exe name is saved, for example editor.exe." },
            new[] { "Tray icon",
                "The icon shows the state:\n" +
                "• teal with the letters “AЯ” — MixSwitch is enabled;\n" +
                "• grey — disabled;\n" +
                "• orange with an exclamation mark — keyboard layouts are missing and the program is inactive.\n\n" +
                "Clicking the icon turns the program on or off; double-clicking opens Settings. " +
                "Right-click for the menu: Enabled, Sound, Settings…, Help, Exit." },
            new[] { "Language pair",
                "MixSwitch works with the Russian + English pair. Both keyboard layouts must be installed in Windows. " +
                "If one is missing, the program is inactive, the icon turns orange and Settings tells you which layout to add " +
                "(Settings → Time & language → Language & region). Other language pairs are coming later." },
            new[] { "Privacy",
                "MixSwitch neither stores nor sends anything you type, and it does not use the network. " +
                "It only remembers the word you are typing and the last word. " +
                "In password fields and in windows of programs running with higher rights, MixSwitch does nothing.\n\n" +
                "Settings, own words and the exclusion list are kept in the %APPDATA%\\MixSwitch folder." }
        };

        public static List<HelpTopic> Topics(string language, string hotkeyLabel) {
            string[][] texts = language == "ru" ? Ru : En;
            return Ids.Select((id, i) => new HelpTopic { Id = id, Title = texts[i][0], Body = texts[i][1].Replace("{HK}", hotkeyLabel).Replace("{VER}", AppInfo.Version) }).ToList();
        }

        public static void Dump(string directory) {
            Directory.CreateDirectory(directory);
            string old = L10n.Lang;
            try {
                foreach (string language in L10n.Languages) {
                    L10n.Lang = language;
                    IEnumerable<string> topics = Topics(language, Hotkeys.Label(new Settings().Hotkey)).Select(t => t.Title + "\n\n" + t.Body + "\n");
                    File.WriteAllText(Path.Combine(directory, "help-" + language + ".txt"), "MixSwitch " + AppInfo.Version + "\n\n" + string.Join("\n", topics), new UTF8Encoding(false));
                }
            } finally { L10n.Lang = old; }
        }
    }

    internal sealed class HelpWindow : AppWindow {
        private readonly ListBox list;
        private readonly Label title;
        private readonly TextBox body;
        private List<HelpTopic> topics;

        public HelpWindow(string hotkey) {
            Text = L10n.T("MixSwitch — справка");
            ClientSize = new Size(880, 600);
            MinimumSize = new Size(640, 420);

            Padding = new Padding(12, 12, 12, 0);
            list = new ListBox { Dock = DockStyle.Left, Width = 270, IntegralHeight = false, BackColor = SystemColors.Window };
            Panel page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 8, 8, 8), BackColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle };
            title = new Label { Dock = DockStyle.Top, Height = 40, UseMnemonic = false };
            title.Font = new Font(Font.FontFamily, 13F, FontStyle.Bold);
            body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = SystemColors.Window, TabStop = false };
            page.Controls.Add(body);
            page.Controls.Add(title);

            FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 58, Padding = new Padding(10) };
            Button close = SettingsWindow.ButtonFor("Закрыть", () => Close());
            CancelButton = close;
            footer.Controls.Add(close);
            footer.Controls.Add(new Label { Text = string.Format(L10n.T("Версия {0}"), AppInfo.Version), AutoSize = true, Margin = new Padding(12, 8, 22, 0) });

            Controls.Add(page);
            Controls.Add(list);
            Controls.Add(footer);
            list.SelectedIndexChanged += (sender, e) => ShowTopic();
            RefreshHotkey(hotkey);
        }

        public void RefreshHotkey(string hotkey) {
            int selected = Math.Max(0, list.SelectedIndex);
            topics = HelpContent.Topics(L10n.Lang, Hotkeys.Label(hotkey));
            list.BeginUpdate();
            list.Items.Clear();
            foreach (HelpTopic topic in topics) list.Items.Add(topic.Title);
            list.EndUpdate();
            list.SelectedIndex = selected;
            ShowTopic();
        }

        private void ShowTopic() {
            if (list.SelectedIndex < 0) return;
            HelpTopic topic = topics[list.SelectedIndex];
            title.Text = topic.Title;
            body.Text = topic.Body.Replace("\n", Environment.NewLine);
        }
    }
}
