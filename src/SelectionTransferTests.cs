/*
 * Drives selection transfer against a scripted in-memory clipboard and simulated virtual time,
 * then reports pass or fail results through the supplied check callback. It first checks
 * message-wait pacing directly. Then, for each named scenario, it builds a fixture, pause, layout
 * delivery and input delivery that share one virtual clock. It runs the transfer with callbacks
 * that record steps, key inputs and timings. Afterwards it checks the abort outcome, snapshot
 * restoration, modifier restoration, paste count, key pacing and bounded retries against what that
 * scenario expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MixSwitch
{
    internal static class SelectionTransferTests
    {
        /// <summary>
        /// Fake clipboard whose failure behaviour comes from the scenario string; every successful
        /// mutation increments Sequence so the copy wait can observe changes.
        /// </summary>
        private sealed class ClipboardFixture : ISelectionClipboard
        {
            public readonly string Scenario;
            /// <summary>
            /// Call counters, including failed attempts, because each counter is incremented before
            /// the scenario may throw.
            /// </summary>
            public int Captures, Clears, Reads, Writes, Restores;
            public bool PendingCopy, Copied;
            public uint Sequence { get; private set; }
            /// <summary>
            /// Starts with two entries, text and a byte array, so restoration can be checked for
            /// completeness rather than just text.
            /// </summary>
            public Dictionary<string, object> Data = new Dictionary<string, object>();

            public ClipboardFixture(string scenario)
            {
                Scenario = scenario;
                Data["text"] = "synthetic original";
                Data["extra"] = new byte[] { 1, 2, 3 };
            }

            public object Capture()
            {
                Captures++;
                if (Scenario == "capture busy") throw new ExternalException();
                // Byte arrays are cloned so later mutation of Data cannot alter the snapshot that
                // Restore hands back.
                return Data.ToDictionary(pair => pair.Key, pair => pair.Value is byte[]
                    ? (object)((byte[])pair.Value).Clone() : pair.Value);
            }

            public void Clear()
            {
                Clears++;
                if (Scenario == "clear busy") throw new ExternalException();
                Data.Clear();
                Sequence++;
            }

            /// <summary>
            /// Simulates the copy keystroke landing: the selection text replaces all data and the
            /// sequence advances.
            /// </summary>
            public void CompleteCopy()
            {
                PendingCopy = false;
                Copied = true;
                Data.Clear();
                Data["text"] = "ghbdtn";
                Sequence++;
            }

            public string Read()
            {
                Reads++;
                // "transient busy" fails the first three reads, writes and restores and then
                // succeeds, so it should still complete.
                if (Scenario == "read busy" || (Scenario == "transient busy" && Reads <= 3)) throw new ExternalException();
                return Data.ContainsKey("text") ? (string)Data["text"] : null;
            }

            public void Write(string text)
            {
                Writes++;
                if (Scenario == "write busy" || (Scenario == "transient busy" && Writes <= 3)) throw new ExternalException();
                Data.Clear();
                Data["text"] = text;
                Sequence++;
            }

            public void Restore(object saved)
            {
                Restores++;
                if (Scenario == "restore busy" || (Scenario == "transient busy" && Restores <= 3)) throw new ExternalException();
                // Adopts the saved snapshot object itself as the new contents.
                Data = (Dictionary<string, object>)saved;
                Sequence++;
            }

            /// <summary>
            /// True only when exactly the two original entries with original values are present.
            /// </summary>
            public bool OriginalRestored
            {
                get
                {
                    return Data.Count == 2 && Data.ContainsKey("text") && (string)Data["text"] == "synthetic original"
                        && Data.ContainsKey("extra") && ((byte[])Data["extra"]).SequenceEqual(new byte[] { 1, 2, 3 });
                }
            }
        }

        public static void Run(Engine engine, Action<string, bool, string> check)
        {
            long time = 0;
            int pumps = 0;
            int waits = 0;
            // Time advances by at most 3 per wait, capped at what remains, so 10 ms takes waits of
            // 3, 3, 3 and 1, which gives 4 waits and 5 pumps.
            MessageWait.Run(10, delegate { return time; }, delegate(int remaining)
            {
                time += Math.Min(3, remaining);
                waits++;
            }, delegate { pumps++; });
            check("message wait pumps before sleeping and after every early wake until deadline",
                time == 10 && waits == 4 && pumps == 5, "");
            string[] scenarios = new string[]
            {
                "success", "transient busy", "capture busy", "clear busy", "timeout", "read busy",
                "write busy", "unsafe", "focus loss", "focus after write", "release exception",
                "copy exception", "convert exception", "paste exception", "finish exception",
                "restore busy"
            };
            for (int index = 0; index < scenarios.Length; index++)
            {
                string scenario = scenarios[index];
                // Delegates to the engine conversion unless the scenario forces a failure.
                Func<string, string> convertCommand = delegate(string selected)
                {
                    if (scenario == "convert exception") throw new InvalidOperationException();
                    return TextConversion.Convert(engine, selected);
                };
                ClipboardFixture clipboard = new ClipboardFixture(scenario);
                List<string> steps = new List<string>();
                time = 0;
                int messagePumps = 0;
                int pasted = 0;
                bool aborted = false;
                // Every pause advances only virtual time, in steps of at most 3 ms, measured from
                // its own start, and pumps messages between steps.
                Action<int> pause = delegate(int milliseconds)
                {
                    long start = time;
                    MessageWait.Run(milliseconds, delegate { return time - start; }, delegate(int remaining)
                    {
                        time += Math.Min(3, remaining);
                    }, delegate
                    {
                        messagePumps++;
                        // The copy completes only inside a pump at or after 450 ms, so a transfer
                        // that never pumps messages, or the "timeout" scenario, sees no new
                        // clipboard text.
                        if (clipboard.PendingCopy && time >= 450
                            && scenario != "timeout") clipboard.CompleteCopy();
                    });
                };
                LayoutDelivery delivery = new LayoutDelivery(delegate { return time; }, pause);
                List<long> inputTimes = new List<long>();
                List<LiveNative.Input> inputs = new List<LiveNative.Input>();
                // Fractional delays round up to whole milliseconds. Each sent key is stamped with
                // the virtual time for the pacing check.
                InputDelivery input = new InputDelivery(delegate { return time; }, delegate(double delay)
                {
                    pause((int)Math.Ceiling(delay));
                }, delegate (LiveNative.Input key) { inputTimes.Add(time); inputs.Add(key); },
                    delivery.RecordSent);
                // Receives the modifiers released before copying so they can be restored later.
                List<ushort> held = new List<ushort>();
                long pasteTime = -1;
                long layoutTime = -1;
                int layoutWait = -1;
                try
                {
                    SelectionTransfer.Run(clipboard, delegate
                    {
                        // Reports unsafe always for "unsafe", after the copy lands for "focus
                        // loss", and after the first write for "focus after write".
                        return scenario != "unsafe" && !(scenario == "focus loss" && clipboard.Copied)
                            && !(scenario == "focus after write" && clipboard.Writes > 0);
                    }, delegate
                    {
                        steps.Add("release");
                        if (scenario == "release exception") throw new InvalidOperationException();
                        // Only keys 0xA0 and 0xA3 count as held modifiers here.
                        input.ReleaseModifiers(held, delegate(ushort key) { return key == 0xA0 || key == 0xA3; });
                    }, delegate
                    {
                        input.RestoreModifiers(held, 0x11);
                        steps.Add("modifiers restored");
                    }, delegate
                    {
                        if (scenario == "copy exception") throw new InvalidOperationException();
                        input.Chord(0x43);
                        // Marks a copy as pending, which a later pumped pause completes.
                        clipboard.PendingCopy = true;
                    }, delegate
                    {
                        if (scenario == "paste exception") throw new InvalidOperationException();
                        input.Chord(0x56);
                        pasteTime = time;
                        pasted++;
                        // Records the clipboard text at paste time, which is the converted text if
                        // the transfer wrote it.
                        steps.Add((string)clipboard.Data["text"]);
                    }, convertCommand, delegate(string ignoredSelection)
                    {
                        if (scenario == "finish exception") throw new InvalidOperationException();
                        long beforeLayout = time;
                        delivery.PrepareLayout(delegate { return true; }, delegate { return true; },
                            delegate { return layoutTime >= 0; }, delegate { layoutTime = time; });
                        // Virtual time spent inside PrepareLayout; zero means it needed no extra
                        // wait.
                        layoutWait = (int)(time - beforeLayout);
                    }, delegate { return time; }, pause, new SelectionLog(null));
                }
                catch (InvalidOperationException) { aborted = true; }
                // Forced exceptions and a clipboard that never accepts a restore must surface as
                // InvalidOperationException.
                bool expectAbort = scenario.EndsWith("exception", StringComparison.Ordinal)
                    || scenario == "restore busy";
                // When the snapshot cannot be taken, nothing should run: no restore and no
                // recorded steps, not even release.
                bool expectOriginal = scenario != "capture busy";
                // "restore busy" must try 20 restores. Every other scenario with a snapshot must
                // end with the original data and with modifier restoration as the final recorded
                // step.
                check("selection restores snapshot and modifiers on every exit: " + scenario,
                    aborted == expectAbort && (scenario == "restore busy"
                        ? clipboard.Restores == 20 : clipboard.OriginalRestored)
                    && (expectOriginal ? clipboard.Restores > 0 && steps.Last() == "modifiers restored"
                        : clipboard.Restores == 0 && steps.Count == 0), "");
                // Scenarios expected to reach exactly one paste; "finish exception" fails only
                // after pasting.
                bool completed = scenario == "success" || scenario == "transient busy"
                    || scenario == "finish exception" || scenario == "restore busy";
                // The copied "ghbdtn" must reach the paste as "привет", which also requires at
                // least one message pump for the copy to land.
                check("selection copy requires pumped messages and preserves converted paste: " + scenario,
                    pasted == (completed ? 1 : 0) && (!completed || (messagePumps > 0
                    && steps.Contains("привет"))), "");
                // The layout change must come at least 60 ms after the paste, yet PrepareLayout
                // itself waited zero, so the settling time was already spent before finish ran.
                if (scenario == "success")
                    check("Shift Pause changes layout after paste settling without redundant wait",
                        layoutTime - pasteTime >= 60 && layoutWait == 0, "");
                if (scenario == "success" || scenario == "paste exception")
                    check("selection protocol paces modifiers Ctrl C V and final restoration: " + scenario,
                        inputTimes.Count > 4
                        && inputTimes.Skip(1).Where((at, i) => at - inputTimes[i] < 5).Count() == 0
                        && inputs.Any(key => key.Key == 0x43) && inputs.Any(key => key.Key == 0x56) == (scenario == "success")
                        && inputs.Last().Key == 0xA3 && inputs.Last().Flags == 1u, "");
                // Persistent contention must stop after exactly 20 attempts of the failing
                // operation and within 1500 ms of virtual time.
                if (scenario == "capture busy" || scenario == "clear busy" || scenario == "write busy")
                    check("selection retries clipboard contention within bounded budget: " + scenario,
                        Math.Max(clipboard.Captures, Math.Max(clipboard.Clears, clipboard.Writes))
                        == 20
                        && time <= 1500, "");
            }
        }
    }
}
