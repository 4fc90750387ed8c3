/*
 * Saves each settings tab, the help window and the program picker as PNG files, once per interface
 * language, using demo preferences and two example programs. Run switches L10n.Lang for each
 * language and restores the old one in finally, so an exception partway through still leaves the
 * language as it was. Save shows a form at the screen origin, pumps events so it can lay out and
 * paint, then captures it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MixSwitch {
    // Pictures of every window and tab in both languages, taken from the windows themselves.
    internal static class UiDump {
        /// <summary>
        /// Each name is indexed by the tab number given to SelectTab, so the order must follow the
        /// tabs of SettingsWindow.
        /// </summary>
        private static readonly string[] Tabs = { "general", "words", "programs" };

        public static void Run(string directory) {
            Directory.CreateDirectory(directory);
            string old = L10n.Lang;
            try {
                foreach (string language in L10n.Languages) {
                    L10n.Lang = language;
                    // The pair is built from the two layout constants rather than the machine's
                    // installed layouts.
                    LanguagePair pair = LanguagePair.FromLayouts(new[] { new IntPtr(Native.RU_LAYOUT), new IntPtr(Native.EN_LAYOUT) });
                    using (SettingsWindow settings = new SettingsWindow(PreferencesModel.Demo(pair), () => { })) {
                        for (int tab = 0; tab < Tabs.Length; tab++) {
                            settings.SelectTab(tab);
                            Save(settings, Path.Combine(directory, "settings-" + Tabs[tab] + "-" + language + ".png"));
                        }
                    }
                    // The help window shows the hotkey of a fresh Settings.
                    using (HelpWindow help = new HelpWindow(new Settings().Hotkey)) Save(help, Path.Combine(directory, "help-" + language + ".png"));
                    List<OpenProgram> examples = new List<OpenProgram> {
                        new OpenProgram("notes", L10n.T("Пример — Блокнот"), "notes.exe"),
                        new OpenProgram("editor", L10n.T("Пример — редактор"), "editor.exe")
                    };
                    using (ProgramPicker picker = new ProgramPicker(() => examples)) Save(picker, Path.Combine(directory, "picker-" + language + ".png"));
                }
            } finally { L10n.Lang = old; }
        }

        private static void Save(Form form, string path) {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(0, 0);
            form.Show();
            // Twenty rounds of DoEvents with 10 ms sleeps, about 200 ms in all, let the form lay
            // out and paint before it is captured.
            for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
            // Windows prints a window with its children; Mono's DrawToBitmap leaves them out, so there the window's area of the screen is copied.
            bool mono = Type.GetType("Mono.Runtime") != null;
            // On Mono only the client area is copied from the screen, so the bitmap takes the
            // client size and leaves out the frame.
            Size size = mono ? form.ClientSize : form.Size;
            using (Bitmap bitmap = new Bitmap(size.Width, size.Height)) {
                if (!mono) form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, size));
                else using (Graphics g = Graphics.FromImage(bitmap)) g.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, size);
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }
}
