/*
 * Converts the current selection in another program: it copies the selection through the
 * clipboard, transforms the text, pastes it back, and then puts the previous clipboard content
 * back. Clipboard calls go through Retry because the clipboard throws ExternalException while
 * another process holds it. SelectionCopy.Wait detects the copy through a sequence number change.
 * The safe check is repeated between steps and stops the transfer once it reports false. Each step
 * is written to the log.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MixSwitch
{
    internal static class SelectionTransfer
    {
        /// <summary>
        /// Up to 20 attempts are made, pausing 15 ms after every failed attempt but the last, for
        /// at most 285 ms of pauses. Exceptions other than ExternalException propagate.
        /// </summary>
        private static bool Retry(Action action, Action<int> pause)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try { action(); return true; }
                catch (ExternalException)
                {
                    if (attempt + 1 < 20) pause(15);
                }
            }
            return false;
        }

        public static void Run(ISelectionClipboard clipboard, Func<bool> safe, Action releaseModifiers, Action restoreModifiers, Action copy, Action paste,
            Func<string, string> convert, Action<string> finish, Func<long> now, Action<int> pause, SelectionLog log)
        {
            object saved = null;
            // A failed or null capture ends the transfer before modifiers are released or anything
            // is written.
            bool captured = Retry(delegate { saved = clipboard.Capture(); }, pause) && saved != null;
            log.Record(SelectionStep.Captured, captured);
            if (!captured) return;
            // The try starts only after a successful capture, so the finally block only restores
            // content that was actually saved.
            try
            {
                if (!safe()) return;
                // Held modifiers are released so they do not combine with the copy keystroke. The
                // nested finally restores them.
                releaseModifiers();
                log.Record(SelectionStep.ModifiersReleased, true);
                bool cleared = Retry(delegate { clipboard.Clear(); }, pause);
                log.Record(SelectionStep.Cleared, cleared);
                if (!cleared || !safe()) return;
                // The sequence is read after clearing, so the clear itself does not count as the
                // copy arriving.
                uint before = clipboard.Sequence;
                copy();
                log.Record(SelectionStep.CopySent, true);
                long start = now();
                string selected = SelectionCopy.Wait(before, delegate { return clipboard.Sequence; }, delegate
                {
                    try { return clipboard.Read(); }
                    catch (ExternalException) { return null; }
                }, safe, delegate { return now() - start; }, delegate { pause(10); });
                // This is logged apart from the read so the log shows whether the copy arrived
                // even when reading it failed.
                log.Record(SelectionStep.SequenceChanged, before != clipboard.Sequence);
                log.Record(SelectionStep.Read, selected != null, selected == null ? 0 : selected.Length);
                if (string.IsNullOrEmpty(selected)) return;
                string converted = convert(selected);
                if (!Retry(delegate { clipboard.Write(converted); }, pause) || !safe()) return;
                paste();
                log.Record(SelectionStep.PasteSent, true, converted.Length);
                // The 120 ms pause gives the target time to paste before the finally block
                // restores the old clipboard. finish receives the original, unconverted text.
                pause(120);
                if (safe()) finish(selected);
            }
            finally
            {
                // restoreModifiers sits in an inner finally so it still runs when the restore
                // fails and throws.
                try
                {
                    // A clipboard that cannot be restored is reported by throwing instead of
                    // silently finishing the transfer.
                    bool restored = Retry(delegate { clipboard.Restore(saved); }, pause);
                    log.Record(SelectionStep.Restored, restored);
                    if (!restored) throw new InvalidOperationException("Clipboard restore failed");
                }
                finally { restoreModifiers(); }
            }
        }
    }

}
