/*
 * Builds a three-tab settings window over a PreferencesModel: general options, a list of words
 * left uncorrected, and a list of excluded programs. Every control handler writes its value into
 * the model inside TryEdit, then calls Apply or Notify, and TryEdit always finishes by calling
 * RefreshValues, which rereads the model into the controls. While RefreshValues runs, the updating
 * flag makes the handlers ignore the values it sets, so a refresh never writes back or plays a
 * preview. The window refreshes on model.Changed and on each activation, and Dispose removes the
 * Changed subscription.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MixSwitch
{
    internal sealed class SettingsWindow : AppWindow
    {
        private readonly PreferencesModel model;
        private readonly Action help;
        private readonly Label pairMessage;
        private readonly CheckBox sound;
        private readonly CheckBox autostart;
        private readonly ComboBox hotkey;
        private readonly ComboBox soundChoice;
        private readonly TrackBar soundVolume;
        private readonly Button previewSound;
        private readonly Label volumeValue;
        private readonly NumericUpDown minimum;
        private readonly ListBox words;
        private readonly ListBox exclusions;
        private readonly TabControl tabs;
        /// <summary>
        /// Set only inside RefreshValues; each change handler checks it, so programmatic value
        /// changes don't loop back into the model or replay sounds.
        /// </summary>
        private bool updating;

        public SettingsWindow(PreferencesModel model, Action help)
        {
            this.model = model;
            this.help = help;
            Text = L10n.T("MixSwitch — настройки");
            ClientSize = new Size(820, 720);
            MinimumSize = new Size(820, 740);

            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(15, 7) };
            TabPage general = Page("Основные");
            TabPage customWords = Page("Свои слова");
            TabPage programs = Page("Программы-исключения");
            tabs.TabPages.AddRange(new[] { general, customWords, programs });

            Label pair = LabelFor("Пара языков", 18, 16, 740, 26);
            pair.Font = new Font(Font, FontStyle.Bold);
            general.Controls.Add(pair);
            string[] pairs =
            {
                "Русский + Английский",
                "Украинский + Английский — скоро",
                "Украинский + Русский + Английский — скоро",
                "Казахский + Русский + Английский — скоро",
                "Белорусский + Русский + Английский — скоро"
            };
            // Only the first pair starts checked and enabled; the rest are shown disabled, and no
            // field keeps these buttons, so nothing reads them back.
            for (int index = 0; index < pairs.Length; index++)
            {
                general.Controls.Add(new RadioButton
                {
                    Text = L10n.T(pairs[index]),
                    Checked = index == 0,
                    Enabled = index == 0,
                    Location = new Point(20, 47 + index * 27),
                    Size = new Size(740, 26)
                });
            }

            pairMessage = new Label { UseMnemonic = false, Location = new Point(20, 190), Size = new Size(748, 86) };
            general.Controls.Add(pairMessage);
            sound = new CheckBox { Text = L10n.T("Щелчок при исправлении"), Location = new Point(20, 282), Size = new Size(740, 28) };
            general.Controls.Add(sound);
            general.Controls.Add(LabelFor("Звук", 20, 321, 140, 28));
            // Items are added in SoundCatalog.All order, so SelectedIndex indexes that array
            // directly in the selection handler and in RefreshValues.
            soundChoice = new PrintableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(170, 320), Width = 390, AccessibleName = L10n.T("Звук") };
            foreach (SoundDefinition definition in SoundCatalog.All) { soundChoice.Items.Add(L10n.T(definition.Title)); }
            general.Controls.Add(soundChoice);
            previewSound = ButtonFor("Прослушать", () => model.PreviewSound());
            previewSound.Location = new Point(580, 316);
            previewSound.MinimumSize = new Size(170, 34);
            general.Controls.Add(previewSound);
            general.Controls.Add(LabelFor("Громкость", 20, 364, 140, 28));
            soundVolume = new TrackBar
            {
                Minimum = 0,
                Maximum = 100,
                TickFrequency = 10,
                SmallChange = 1,
                LargeChange = 10,
                Location = new Point(165, 357),
                Size = new Size(495, 45),
                AccessibleName = L10n.T("Громкость")
            };
            volumeValue = new Label { Location = new Point(670, 364), Size = new Size(80, 28) };
            general.Controls.Add(soundVolume);
            general.Controls.Add(volumeValue);
            general.Controls.Add(LabelFor("Горячая клавиша", 20, 411, 265, 28));
            hotkey = new PrintableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, Location = new Point(295, 410), Width = 455 };
            // Owner drawing uses NoPrefix, so an ampersand in a hotkey label is drawn as-is
            // instead of becoming a mnemonic underline.
            hotkey.DrawItem += (sender, e) =>
            {
                e.DrawBackground();
                if (e.Index >= 0) { TextRenderer.DrawText(e.Graphics, hotkey.Items[e.Index].ToString(), Font, e.Bounds, e.ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter); }
                e.DrawFocusRectangle();
            };
            // Item positions match Hotkeys.Values, which the selection handler and RefreshValues
            // use as an index map.
            foreach (string key in Hotkeys.Values) { hotkey.Items.Add(Hotkeys.Label(key)); }
            general.Controls.Add(hotkey);
            general.Controls.Add(LabelFor("Shift + эта клавиша — переделать выделенный текст", 20, 445, 740, 36));
            general.Controls.Add(LabelFor("Минимальная длина слова", 20, 494, 330, 28));
            minimum = new NumericUpDown { Minimum = 2, Maximum = 6, Location = new Point(365, 492), Width = 85 };
            general.Controls.Add(minimum);
            autostart = new CheckBox { Text = L10n.T("Запускать вместе с Windows"), Location = new Point(20, 544), Size = new Size(740, 32) };
            general.Controls.Add(autostart);

            customWords.Controls.Add(LabelFor("Эти слова не исправляются. Добавьте слово без пробелов.", 18, 15, 740, 44));
            words = ListFor();
            customWords.Controls.Add(words);
            TextBox word = new TextBox { Location = new Point(20, 421), Width = 450 };
            customWords.Controls.Add(word);
            Button addWord = ButtonFor("Добавить", () =>
            {
                // Surrounding spaces are trimmed, but any inner whitespace is rejected: " word "
                // is accepted as "word", while "two words" shows the message.
                string value = word.Text.Trim();
                if (value.Length == 0 || value.Any(char.IsWhiteSpace))
                {
                    MessageBox.Show(this, L10n.T("Введите одно слово без пробелов."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The text box is cleared only after Add and Notify succeed, so on a handled
                // failure the typed word stays for another try.
                TryEdit(() => { model.Own.Add(value); model.Notify(); word.Clear(); });
            });
            customWords.Controls.Add(addWord);
            // Removal uses the displayed string; the list shows model.Own.Words sorted but
            // unchanged, so the text matches the stored word.
            Button removeWord = ButtonFor("Удалить", () => { if (words.SelectedItem != null) { TryEdit(() => { model.Own.Remove(words.SelectedItem.ToString()); model.Notify(); }); } });
            customWords.Controls.Add(removeWord);
            AlignButtons(486, 419, addWord, removeWord);
            // The button starts disabled and is enabled only while a word is selected.
            words.SelectedIndexChanged += (sender, e) => removeWord.Enabled = words.SelectedItem != null;
            removeWord.Enabled = false;

            programs.Controls.Add(LabelFor("В этих программах автоисправление и горячая клавиша отключены.", 18, 15, 740, 44));
            exclusions = ListFor();
            programs.Controls.Add(exclusions);
            Button openWindow = ButtonFor("Добавить из открытых окон…", () =>
            {
                // The picker gets OpenWindows.Read as its source; only an OK result adds the
                // chosen executable.
                using (ProgramPicker picker = new ProgramPicker(OpenWindows.Read))
                {
                    if (picker.ShowDialog(this) == DialogResult.OK) { AddExclusion(picker.SelectedExe); }
                }
            });
            programs.Controls.Add(openWindow);
            Button chooseFile = ButtonFor("Указать файл…", () =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Title = L10n.T("Указать файл…"), Filter = L10n.T("Программы (*.exe)|*.exe"), CheckFileExists = true, Multiselect = false })
                {
                    // Only the file name is kept, not its folder, so the exclusion is stored as an
                    // executable name.
                    if (dialog.ShowDialog(this) == DialogResult.OK) { AddExclusion(Path.GetFileName(dialog.FileName)); }
                }
            });
            programs.Controls.Add(chooseFile);
            // The list is rebuilt without every name equal to the selection ignoring case, so
            // "App.exe" and "app.exe" are both removed.
            Button removeExe = ButtonFor("Удалить", () => { if (exclusions.SelectedItem != null) { TryEdit(() => { model.Exclusions.Replace(model.Exclusions.Names.Where(v => !string.Equals(v, exclusions.SelectedItem.ToString(), StringComparison.OrdinalIgnoreCase))); model.Notify(); }); } });
            programs.Controls.Add(removeExe);
            AlignButtons(20, 420, openWindow, chooseFile, removeExe);
            exclusions.SelectedIndexChanged += (sender, e) => removeExe.Enabled = exclusions.SelectedItem != null;
            removeExe.Enabled = false;

            // Right-to-left flow puts the first added control, Close, at the far right, then Help,
            // then the version label.
            FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 58, Padding = new Padding(10) };
            Button close = ButtonFor("Закрыть", () => Close());
            // Makes Escape trigger the Close button.
            CancelButton = close;
            footer.Controls.Add(close);
            footer.Controls.Add(ButtonFor("Справка", help));
            footer.Controls.Add(new Label { Text = string.Format(L10n.T("Версия {0}"), AppInfo.Version), AutoSize = true, Margin = new Padding(12, 8, 22, 0) });

            Controls.Add(tabs);
            Controls.Add(footer);
            // Handlers are attached only after all controls exist, and the first RefreshValues
            // below runs with updating set, so loading initial values saves nothing.
            sound.CheckedChanged += (sender, e) => { if (!updating) { TryEdit(() => { model.Settings.Sound = sound.Checked; model.Apply(); }); } };
            // A new sound choice is saved and then played at once.
            soundChoice.SelectedIndexChanged += (sender, e) => { if (!updating && soundChoice.SelectedIndex >= 0) { TryEdit(() => { model.Settings.SoundName = SoundCatalog.All[soundChoice.SelectedIndex].Id; model.Apply(); model.PreviewSound(); }); } };
            soundVolume.ValueChanged += (sender, e) => { if (!updating) { TryEdit(() => { model.Settings.SoundVolume = soundVolume.Value; model.Apply(); }); } };
            // Preview plays on release rather than on every ValueChanged, so dragging the slider
            // doesn't play repeatedly.
            soundVolume.MouseUp += (sender, e) => { if (e.Button == MouseButtons.Left && !updating) { model.PreviewSound(); } };
            // These are the keys that move a TrackBar; preview plays when the key is released.
            soundVolume.KeyUp += (sender, e) => { if (!updating && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Home || e.KeyCode == Keys.End || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown)) { model.PreviewSound(); } };
            hotkey.SelectedIndexChanged += (sender, e) => { if (!updating && hotkey.SelectedIndex >= 0) { TryEdit(() => { model.Settings.Hotkey = Hotkeys.Values[hotkey.SelectedIndex]; model.Apply(); }); } };
            minimum.ValueChanged += (sender, e) => { if (!updating) { TryEdit(() => { model.Settings.MinWordLength = (int)minimum.Value; model.Apply(); }); } };
            // Autostart is written through model.Autostart.Set, with no Apply call.
            autostart.CheckedChanged += (sender, e) => { if (!updating) { TryEdit(() => model.Autostart.Set(autostart.Checked)); } };
            model.Changed += RefreshValues;
            RefreshValues();
            // Rereads everything whenever the window gains focus, in addition to model.Changed
            // events.
            Activated += (sender, e) => RefreshValues();
        }

        private static TabPage Page(string title) { return new TabPage(L10n.T(title)) { BackColor = SystemColors.Window }; }
        private static Label LabelFor(string text, int x, int y, int width, int height) { return new Label { UseMnemonic = false, Text = L10n.T(text), Location = new Point(x, y), Size = new Size(width, height) }; }
        private static ListBox ListFor() { return new ListBox { Location = new Point(20, 68), Size = new Size(740, 330), IntegralHeight = false }; }

        /// <summary>
        /// Measures each button in the window font, gives all of them the tallest height, and
        /// places them left to right with a 16-pixel gap; widths 120 and 110 from x=486 put the
        /// second at 486+120+16=622.
        /// </summary>
        private void AlignButtons(int x, int y, params Button[] buttons)
        {
            foreach (Button button in buttons) { button.Font = Font; }
            Size[] sizes = buttons.Select(button => button.GetPreferredSize(Size.Empty)).ToArray();
            int height = sizes.Max(size => size.Height);
            for (int index = 0; index < buttons.Length; index++)
            {
                // AutoSize is turned off so the shared height set next is kept.
                buttons[index].AutoSize = false;
                buttons[index].Size = new Size(sizes[index].Width, height);
                buttons[index].Location = new Point(x, y);
                x += sizes[index].Width + 16;
            }
        }

        internal static Button ButtonFor(string text, Action action)
        {
            // AutoSize with a 110x34 minimum: short labels get the minimum, longer ones grow. The
            // method is internal static, so other windows can build buttons the same way.
            Button button = new Button { Text = L10n.T(text), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(110, 34), Padding = new Padding(10, 2, 10, 2) };
            button.Click += (sender, e) => action();
            return button;
        }

        private void AddExclusion(string name)
        {
            // Passes the whole current list plus the new name to Replace, then notifies listeners.
            TryEdit(() => { model.Exclusions.Replace(model.Exclusions.Names.Concat(new[] { name })); model.Notify(); });
        }

        /// <summary>
        /// Only I/O, access, security and Win32 exceptions become a warning box; anything else is
        /// rethrown and skips the refresh. After success or a handled failure, RefreshValues puts
        /// the controls back to what the model holds, undoing for example a checkbox tick whose
        /// save failed.
        /// </summary>
        private void TryEdit(Action action)
        {
            try { action(); }
            catch (Exception exception)
            {
                if (!(exception is IOException || exception is UnauthorizedAccessException || exception is System.Security.SecurityException || exception is System.ComponentModel.Win32Exception)) { throw; }
                MessageBox.Show(this, L10n.T("Не удалось сохранить изменения. Проверьте доступ к файлам или автозапуску."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            RefreshValues();
        }

        public void RefreshValues()
        {
            updating = true;
            try
            {
                pairMessage.Text = model.Pair.Message;
                // One color when the pair is available and another when not.
                pairMessage.ForeColor = model.Pair.Available ? Color.FromArgb(30, 100, 96) : Color.FromArgb(154, 74, 20);
                // The stored hotkey is normalized before lookup; if it isn't in Hotkeys.Values,
                // IndexOf gives -1 and the combo shows no selection.
                sound.Checked = model.Settings.Sound; hotkey.SelectedIndex = Array.IndexOf(Hotkeys.Values, Hotkeys.Normalize(model.Settings.Hotkey));
                minimum.Value = model.Settings.MinWordLength;
                // Likewise, an unknown sound name yields -1 and leaves no sound selected.
                soundChoice.SelectedIndex = Array.FindIndex(SoundCatalog.All, item => item.Id == SoundCatalog.NormalizeName(model.Settings.SoundName));
                // The stored volume goes through NormalizeVolume before being assigned to the
                // 0–100 trackbar.
                soundVolume.Value = SoundCatalog.NormalizeVolume(model.Settings.SoundVolume);
                volumeValue.Text = soundVolume.Value + " %";
                // Sound choice, preview and volume are usable only while the click option is on.
                soundChoice.Enabled = previewSound.Enabled = soundVolume.Enabled = model.Settings.Sound;
                // If reading autostart state throws a security or access exception, the box is
                // shown unchecked and disabled instead of failing the refresh.
                try { autostart.Checked = model.Autostart.Enabled; autostart.Enabled = true; }
                catch (System.Security.SecurityException) { autostart.Checked = false; autostart.Enabled = false; }
                catch (UnauthorizedAccessException) { autostart.Checked = false; autostart.Enabled = false; }
                // Custom words are shown sorted ignoring case; exclusions are shown in model
                // order.
                Fill(words, model.Own.Words.OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToArray()); Fill(exclusions, model.Exclusions.Names);
            }
            finally { updating = false; }
        }

        private static void Fill(ListBox list, string[] items)
        {
            // The previous selection is saved before clearing and reselected by value after
            // refilling; BeginUpdate holds redrawing until the list is rebuilt.
            object selected = list.SelectedItem;
            list.BeginUpdate(); list.Items.Clear(); list.Items.AddRange(items);
            if (selected is string) { list.SelectedItem = selected; }
            list.EndUpdate();
        }

        /// <summary>
        /// Tab indexes follow the order added: 0 general, 1 custom words, 2 programs.
        /// </summary>
        internal void SelectTab(int index) { tabs.SelectedIndex = index; }
        protected override bool ProcessCmdKey(ref Message msg, Keys key)
        {
            // F1 anywhere in the window opens help and is marked handled.
            if (key == Keys.F1) { help(); return true; }
            return base.ProcessCmdKey(ref msg, key);
        }
        protected override void Dispose(bool disposing)
        {
            // Unsubscribing stops the model from holding this window and calling RefreshValues on
            // disposed controls.
            if (disposing) { model.Changed -= RefreshValues; }
            base.Dispose(disposing);
        }
    }
}
