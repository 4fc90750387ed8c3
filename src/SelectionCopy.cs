using System;

namespace MixSwitch
{
    // Waits until the clipboard sequence moves past the value seen before copying and returns
    // text that was read while the sequence stayed unchanged.
    internal static class SelectionCopy
    {
        public static string Wait(uint before, Func<uint> sequence, Func<string> read,
            Func<bool> safe, Func<long> elapsed, Action pause)
        {
            while (elapsed() < 1000)
            {
                if (!safe()) return null;
                uint current = sequence();
                if (current != before)
                {
                    string copied = read();
                    if (copied != null && current == sequence()) return copied;
                }
                pause();
            }
            return null;
        }
    }
}
