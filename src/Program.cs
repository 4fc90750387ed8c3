/*
 * Entry point that picks a mode from the command line. Two-argument tool modes run the self-test,
 * tuning, icon, help, UI or sound dumps and return their own exit status. With no arguments, or
 * only --accept-injected, it starts the tray application, and a per-session mutex lets just one
 * instance run. Any other argument set returns 2.
 */
using System;
using System.Threading;
using System.Windows.Forms;
namespace MixSwitch
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--selftest") return SelfTest.Run(args[1]);
            if (args.Length == 2 && args[0] == "--tune") return SelfTest.Run(args[1], true);
            if (args.Length == 2 &&
                (args[0] == "--make-ico" || args[0] == "--dump-help" || args[0] == "--dump-ui" || args[0] == "--dump-sounds"))
            {
                // Each dump or icon mode returns 0 on success and 1 on any exception, without
                // showing a UI error.
                try
                {
                    if (args[0] == "--make-ico") IconFactory.WriteIco(args[1]);
                    else if (args[0] == "--dump-help") HelpContent.Dump(args[1]);
                    else if (args[0] == "--dump-sounds") SoundCatalog.Dump(args[1]);
                    else { Application.EnableVisualStyles(); UiDump.Run(args[1]); }
                    return 0;
                }
                catch { return 1; }
            }
            bool accepted = args.Length == 1 && args[0] == "--accept-injected";
            // accepted is later handed to TrayApp. An unknown single flag or any other combination
            // exits with 2 before visual styles, language or the mutex are touched.
            if (args.Length != 0 && !accepted) return 2;
            L10n.Lang = L10n.Resolve("auto");
            Application.EnableVisualStyles();
            bool created;
            // The Local\ prefix scopes the mutex to the current session. When another process
            // already owns it, created is false and this run exits 0 silently. The using keeps
            // ownership until Application.Run returns.
            using (Mutex guard = new Mutex(true, @"Local\MixSwitch.SingleInstance.002", out created))
            {
                if (!created) return 0;
                // This catch covers failures in both TrayApp construction and the message loop. It
                // shows a localized warning and exits with 1.
                try
                {
                    using (TrayApp app = new TrayApp(accepted)) Application.Run(app);
                }
                catch
                {
                    MessageBox.Show(L10n.T("Не удалось запустить MixSwitch. Проверьте наличие русской и английской раскладок и права доступа."), "MixSwitch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }
            }
            return 0;
        }
    }
}
