/*
 * Translates Russian interface strings into English on demand. The Russian text itself is the
 * lookup key, so T returns it untouched when Lang is "ru" and otherwise looks it up in En, falling
 * back to the Russian key when there is no entry. Resolve turns a saved setting into a language
 * code, accepting only the codes in Languages and otherwise falling back to the current UI
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MixSwitch {
    // Hand-written translations; keys are Russian strings, resolved straight from the built-in table.
    internal static class L10n {
        /// <summary>
        /// Keys must match the text passed to T character for character under the default ordinal
        /// comparer, including "…", "—" and "ё", or the Russian string shows through in English
        /// mode. The initializer calls Add, so a duplicated key throws during type initialization.
        /// Placeholders such as {0} appear in both key and value, so a string formatted after
        /// translation still has its slot.
        /// </summary>
        internal static readonly Dictionary<string, string> En =
            new Dictionary<string, string> {
            { "Включено", "Enabled" }, { "Выключено", "Disabled" },
            { "Звук", "Sound" }, { "Выход", "Exit" },
      {"Не удалось запустить MixSwitch. Проверьте наличие русской и английской раскладок и права доступа.",
       "MixSwitch could not start. Check that Russian and English layouts are installed and access is permitted."},
            { "Настройки…", "Settings…" }, { "Справка", "Help" },
            { "Закрыть", "Close" },
            { "MixSwitch — настройки", "MixSwitch — Settings" },
            { "MixSwitch — справка", "MixSwitch — Help" },
            { "Пара языков", "Language pair" }, { "Основные", "General" },
            { "Свои слова", "Own words" },
            { "Программы-исключения", "Excluded programs" },
            { "Русский + Английский", "Russian + English" },
            { "Украинский + Английский — скоро", "Ukrainian + English — coming soon" },
            { "Украинский + Русский + Английский — скоро", "Ukrainian + Russian + English — coming soon" },
            { "Казахский + Русский + Английский — скоро", "Kazakh + Russian + English — coming soon" },
            { "Белорусский + Русский + Английский — скоро", "Belarusian + Russian + English — coming soon" },
            {"Русская и английская раскладки установлены. MixSwitch готов к работе.",
              "Russian and English keyboard layouts are installed. MixSwitch is ready."},
            { "русская и английская", "Russian and English" },
            { "русская", "Russian" }, { "английская", "English" },
            {"MixSwitch не работает. Не установлена раскладка: {0}. Добавьте её в Windows: Параметры → Время и язык → Язык и регион.",
              "MixSwitch is inactive. Missing keyboard layout: {0}. Add it in Windows: Settings → Time & language → Language & region."},
            {"MixSwitch не работает. Не установлены раскладки: русская и английская. Добавьте их в Windows: Параметры → Время и язык → Язык и регион.",
              "MixSwitch is inactive. Missing keyboard layouts: Russian and English. Add them in Windows: Settings → Time & language → Language & region."},
            { "Нет языковой пары", "Language pair unavailable" },
            { "Щелчок при исправлении", "Play a click when correcting" },
            { "Горячая клавиша", "Hotkey" }, { "Прослушать", "Preview" },
            { "Громкость", "Volume" },
            { "Щелчок", "Click" }, { "Тик", "Tick" }, { "Капля", "Drop" },
            { "Пузырёк", "Bubble" }, { "Деревянный стук", "Wood tap" },
            { "Колокольчик", "Bell" }, { "Два тона вверх", "Two tones up" },
            { "Два тона вниз", "Two tones down" }, { "Мягкий блип", "Soft blip" },
            { "Короткий аккорд", "Short chord" },
            { "Pause/Break", "Pause/Break" }, { "Scroll Lock", "Scroll Lock" },
            { "Клавиша контекстного меню", "Context menu key" },
            { "Shift + эта клавиша — переделать выделенный текст",
              "Shift + this key converts selected text" },
            { "Минимальная длина слова", "Minimum word length" },
            { "Запускать вместе с Windows", "Start with Windows" },
            { "Добавить", "Add" }, { "Удалить", "Remove" },
            { "Указать файл…", "Browse for a file…" },
            { "Добавить из открытых окон…", "Add from open windows…" },
            { "Эти слова не исправляются. Добавьте слово без пробелов.",
              "These words are never corrected. Enter a word without spaces." },
            { "В этих программах автоисправление и горячая клавиша отключены.",
              "Automatic correction and the hotkey are disabled in these programs." },
            { "Введите одно слово без пробелов.",
              "Enter one word without spaces." },
            {"Не удалось сохранить изменения. Проверьте доступ к файлам или автозапуску.",
              "Could not save changes. Check access to the files or the startup setting."},
            { "MixSwitch — выбрать программу", "MixSwitch — Choose a program" },
            { "Выберите открытое окно. Сохраняется только имя exe.",
              "Choose an open window. Only the exe name is saved." },
            { "Программа", "Program" }, { "Заголовок окна", "Window title" },
            { "Имя exe", "Exe name" }, { "Обновить", "Refresh" },
            { "Отмена", "Cancel" }, { "Программы (*.exe)|*.exe", "Programs (*.exe)|*.exe" },
            {"Нет доступных окон. Можно указать файл программы в настройках.",
              "No windows available. You can browse for the program file in Settings."},
            {"MixSwitch работает. Слова в неверной раскладке исправляются сами. {0} — исправить вручную. Щёлкните значок правой кнопкой для настроек.",
              "MixSwitch is running. Words typed in the wrong layout are corrected automatically. {0} corrects manually. Right-click the icon for Settings."},
            {"MixSwitch не работает: нет языковой пары. Откройте настройки, чтобы узнать, какие раскладки нужно добавить.",
              "MixSwitch is inactive: the language pair is unavailable. Open Settings to see which keyboard layouts to add."},
            { "Версия {0}", "Version {0}" },
            { "Пример — Блокнот", "Example — Notepad" },
            { "Пример — редактор", "Example — Editor" }};
        // Settings values must be culture codes, never display text.
        public static readonly string[] Languages = { "ru", "en" };
        /// <summary>
        /// Maps any code other than exactly "ru" to "en"; for example "uk" or null becomes "en".
        /// </summary>
        public static string ResolveCulture(string code) {
            return code == "ru" ? "ru" : "en";
        }
        /// <summary>
        /// A setting listed in Languages is kept as is; anything else, such as null, empty or
        /// display text like "Русский", falls back to the UI culture's two-letter code. For example
        /// a setting of "de" resolves to "ru" under a Russian UI culture and to "en" under any
        /// other.
        /// </summary>
        public static string Resolve(string setting) {
            return Array.IndexOf(Languages, setting) >= 0 ? setting
                : ResolveCulture(System.Globalization.CultureInfo
                .CurrentUICulture.TwoLetterISOLanguageName);
        }
        /// <summary>
        /// Mutable and unsynchronized; T reads it on every call, so a change affects only strings
        /// fetched afterwards. Until it is set, the "en" default makes T translate.
        /// </summary>
        public static string Lang = "en";
        /// <summary>
        /// Any Lang other than "ru" yields English. For example T("Звук") gives "Sound" in English
        /// mode, while a string missing from En, such as "Тест", comes back as the Russian key.
        /// </summary>
        public static string T(string ru) {
            if (Lang == "ru") return ru;
            string translated;
            return En.TryGetValue(ru, out translated) ? translated : ru;
        }
    }
}
