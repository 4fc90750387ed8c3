/*
 * Redraws the selected item's text when the combo box is printed into another device context,
 * painting it on top of what the base control has already drawn.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MixSwitch
{
    /// <summary>
    /// При WM_PRINT и WM_PRINTCLIENT дорисовывает текст выбранного элемента ComboBox.
    /// </summary>
    internal sealed class PrintableComboBox : ComboBox
    {
        protected override void WndProc(ref Message message)
        {
            // The base handler runs first so the text is drawn over its output.
            base.WndProc(ref message);
            if (message.Msg != 0x0317 && message.Msg != 0x0318) { return; }
            // WParam carries the target device context.
            if (message.WParam == IntPtr.Zero || SelectedIndex < 0) { return; }
            using (Graphics graphics = Graphics.FromHdc(message.WParam))
            {
                // For example, a Width of 121 with a 17-pixel scroll bar gives a box 96 wide;
                // Math.Max keeps the width at least 1 on very narrow controls.
                Rectangle text = new Rectangle(3, 2, Math.Max(1, Width - SystemInformation.VerticalScrollBarWidth - 8), Height - 4);
                graphics.FillRectangle(SystemBrushes.Window, text);
                TextRenderer.DrawText(graphics, Items[SelectedIndex].ToString(), Font, text, ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
