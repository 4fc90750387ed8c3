/*
 * Lists visible, titled top-level windows of other processes so the user can pick one and keep
 * only its executable name. OpenWindows.Read walks windows with EnumWindows and builds one
 * OpenProgram per window. Several windows of one process therefore give several rows with the same
 * exe. ProgramPicker takes any list source as a delegate and shows name, title and exe columns. On
 * Add or double-click it stores the row's exe in SelectedExe and closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MixSwitch
{
    internal sealed class OpenProgram
    {
        /// <summary>
        /// Exe is built as ProcessName plus ".exe" in Read, not taken from the image path. For a
        /// process named "notepad" it becomes "notepad.exe".
        /// </summary>
        public string Name, Title, Exe;
        public OpenProgram(string name, string title, string exe) { Name = name; Title = title; Exe = exe; }
    }

    internal static class OpenWindows
    {
        private delegate bool EnumCallback(IntPtr window, IntPtr parameter);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumCallback callback, IntPtr parameter);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr window, StringBuilder text, int max);

        public static List<OpenProgram> Read()
        {
            List<OpenProgram> result = new List<OpenProgram>();
            // Windows owned by this process, such as the picker itself, are excluded by comparing
            // against this id.
            int own = Process.GetCurrentProcess().Id;
            EnumWindows(delegate(IntPtr window, IntPtr unused)
            {
                if (!IsWindowVisible(window)) return true;
                uint owner;
                LiveNative.GetWindowThreadProcessId(window, out owner);
                if (owner == own) return true;
                // The buffer holds 1024 characters, and GetWindowText truncates longer titles to
                // fit.
                StringBuilder titleBuffer = new StringBuilder(1024);
                if (GetWindowText(window, titleBuffer, titleBuffer.Capacity) <= 0) return true;
                string title = titleBuffer.ToString();
                if (string.IsNullOrWhiteSpace(title)) return true;
                // The owning process can exit between enumeration and lookup, or refuse access to
                // its details. Such windows are skipped instead of ending the enumeration.
                try
                {
                    using (Process owning = Process.GetProcessById((int)owner))
                        result.Add(new OpenProgram(owning.ProcessName, title, owning.ProcessName + ".exe"));
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
                // Returning true keeps EnumWindows going to the next window, and every path in the
                // callback does so.
                return true;
            }, IntPtr.Zero);
            return result;
        }
    }

    internal sealed class ProgramPicker : AppWindow
    {
        /// <summary>
        /// The source is invoked on every Reload, so the Refresh button re-reads the current
        /// windows.
        /// </summary>
        private readonly Func<List<OpenProgram>> source;
        private readonly ListView list;
        private readonly Label hint;
        private readonly Button add;
        /// <summary>
        /// SelectedExe stays null unless Choose ran with exactly one selected row.
        /// </summary>
        public string SelectedExe;

        public ProgramPicker(Func<List<OpenProgram>> source)
        {
            this.source = source;
            Text = L10n.T("MixSwitch — выбрать программу");
            ClientSize = new Size(860, 410);
            MinimumSize = new Size(800, 420);

            hint = new Label { Text = L10n.T("Выберите открытое окно. Сохраняется только имя exe."), Dock = DockStyle.Top, Height = 52, Padding = new Padding(14) };
            list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            list.Columns.Add(L10n.T("Программа"), 160);
            list.Columns.Add(L10n.T("Заголовок окна"), 430);
            list.Columns.Add(L10n.T("Имя exe"), 220);
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8)
            };
            // With RightToLeft flow, Cancel sits at the right edge, Add next to it and Refresh
            // leftmost.
            Button cancel = SettingsWindow.ButtonFor("Отмена", delegate() { Close(); });
            cancel.DialogResult = DialogResult.Cancel;
            add = SettingsWindow.ButtonFor("Добавить", Choose);
            add.Enabled = false;
            Button refresh = SettingsWindow.ButtonFor("Обновить", Reload);
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(add);
            buttons.Controls.Add(refresh);
            // The list is added first so its Fill docking gets only the space left after the top
            // hint and the bottom buttons dock.
            Controls.Add(list);
            Controls.Add(hint);
            Controls.Add(buttons);
            CancelButton = cancel;
            AcceptButton = add;
            // Add is enabled only while exactly one row is selected.
            list.SelectedIndexChanged += delegate { add.Enabled = list.SelectedItems.Count == 1; };
            list.DoubleClick += delegate { Choose(); };
            // The list is filled before the window is first shown.
            Reload();
        }

        private void Reload()
        {
            list.Items.Clear();
            foreach (OpenProgram program in source())
            {
                ListViewItem item = new ListViewItem(new string[] { program.Name, program.Title, program.Exe });
                // The exe name is kept in Tag so Choose reads it without depending on column
                // order.
                item.Tag = program.Exe;
                list.Items.Add(item);
            }
            hint.Text = L10n.T(list.Items.Count == 0
                ? "Нет доступных окон. Можно указать файл программы в настройках."
                : "Выберите открытое окно. Сохраняется только имя exe.");
            // Clearing the items drops any selection, so Add stays disabled until a new row is
            // picked.
            add.Enabled = false;
        }

        private void Choose()
        {
            // A double-click on empty space can arrive with no selection, and this guard ignores
            // it.
            if (list.SelectedItems.Count != 1) return;
            SelectedExe = (string)list.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
