/*
 * Declares the virtual-key codes, constants and Win32 imports used by the program. Native holds
 * the layout calls, and LiveNative holds the calls for hooks, input injection, focus, messages,
 * process tokens and timer resolution. The structs copy native layouts field by field with
 * sequential layout, so their field order and sizes must not change. Gui is passed by reference
 * with its size set, KeyboardHook is read from a hook's data pointer, and Input arrays go to
 * SendInput.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MixSwitch {
    /// <summary>
    /// These are Windows virtual-key codes, which fit in a byte. LiveInput casts them to int for
    /// GetAsyncKeyState and GetKeyState.
    /// </summary>
    internal enum VK : byte {
        BACK = 0x08, SHIFT = 0x10, CONTROL = 0x11, MENU = 0x12, PAUSE = 0x13, CAPITAL = 0x14,
        LWIN = 0x5B, RWIN = 0x5C, APPS = 0x5D, SCROLL = 0x91,
        LSHIFT = 0xA0, RSHIFT = 0xA1, LCONTROL = 0xA2, RCONTROL = 0xA3, LMENU = 0xA4, RMENU = 0xA5
    }

    // Keyboard layouts and their tables, read without changing the keyboard's state.
    internal static class Native {
        /// <summary>
        /// These values are compared with the low word of a layout handle, which holds the language
        /// identifier.
        /// </summary>
        public const int RU_LAYOUT = 0x0419, EN_LAYOUT = 0x0409;
        /// <summary>
        /// WM_INPUTLANGCHANGEREQUEST asks a window to change its input language. The SMTO flags go
        /// to SendMessageTimeout, where abort-if-hung keeps the call from waiting on a hung window.
        /// </summary>
        public const uint WM_INPUTLANGCHANGEREQUEST = 0x0050, SMTO_NORMAL = 0x0000, SMTO_ABORTIFHUNG = 0x0002;
        public const ushort VK_C = 0x43, VK_V = 0x56, VK_SPACE = 0x20;
        /// <summary>
        /// Called with count 0, it returns the number of installed layouts; otherwise it fills up
        /// to count handles.
        /// </summary>
        [DllImport("user32.dll")] public static extern int GetKeyboardLayoutList(int count, [Out] IntPtr[] layouts);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int ToUnicodeEx(uint key, uint scan, byte[] state, StringBuilder text, int size, uint flags, IntPtr layout);
    }

    // Input, focus, hook and message declarations used by live input.
    internal static class LiveNative {
        /// <summary>
        /// TokenIntegrityLevel is the information class passed to GetTokenInformation, and
        /// GWL_STYLE with ES_PASSWORD tests a field's style bits.
        /// </summary>
        public const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, GWL_STYLE = -16, ES_PASSWORD = 0x0020, TokenIntegrityLevel = 25;
        public const uint INPUT_KEYBOARD = 1, KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_UNICODE = 0x0004;
        /// <summary>
        /// LLKHF_INJECTED marks events that did not come from the keyboard itself, such as those
        /// made by SendInput, and LiveInput copies it into KeyEvent.Injected.
        /// </summary>
        public const uint LLKHF_EXTENDED = 0x01, LLKHF_INJECTED = 0x10;
        /// <summary>
        /// WM_APP is the first value free for private messages. PM_REMOVE makes PeekMessage take
        /// the message off the queue, and QS_ALLINPUT is a wake mask for MsgWaitForMultipleObjects.
        /// </summary>
        public const uint WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207, WM_QUIT = 0x0012, WM_APP = 0x8000, PM_REMOVE = 0x0001, QS_ALLINPUT = 0x04FF;
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, TOKEN_QUERY = 0x0008;

        // INPUT with its keyboard member; Type fills the pointer-sized slot before the union and
        // Padding makes up the larger mouse member, as on 32 and 64 bit Windows.
        [StructLayout(LayoutKind.Sequential)]
        public struct Input {
            public nuint Type;
            public ushort Key, Scan;
            public uint Flags, Time;
            /// <summary>
            /// Extra is pointer-sized like dwExtraInfo, so the struct's size follows the platform.
            /// </summary>
            public nuint Extra;
            private uint padding1, padding2;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct KeyboardHook { public uint Key, Scan, Flags, Time; public nuint Extra; }
        [StructLayout(LayoutKind.Sequential)]
        public struct Message { public IntPtr Window; public uint Id; public UIntPtr WParam; public IntPtr LParam; public uint Time; public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        public struct Gui {
            public int Size, Flags;
            public IntPtr Active, Focus, Capture, MenuOwner, MoveSize, Caret;
            public int Left, Top, Right, Bottom;
        }
        /// <summary>
        /// Any delegate handed to SetWindowsHookEx must stay alive while the hook is installed.
        /// </summary>
        public delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

        /// <summary>
        /// size is the size of one Input, so the struct must match the native INPUT exactly or the
        /// call rejects the array.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] public static extern uint SendInput(uint count, Input[] inputs, int size);
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] public static extern short GetKeyState(int key);
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessageTimeout(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam, uint flags, uint timeout, out UIntPtr result);
        [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("user32.dll")] public static extern bool GetGUIThreadInfo(uint thread, ref Gui info);
        [DllImport("user32.dll")] public static extern IntPtr GetKeyboardLayout(uint thread);
        /// <summary>
        /// The W entry point returns 32 bits, which is enough for the style bits on both 32 and 64
        /// bit.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] public static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int hook, HookProc proc, IntPtr module, uint thread);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("user32.dll")] public static extern int GetMessage(out Message message, IntPtr window, uint min, uint max);
        [DllImport("user32.dll")] public static extern bool PeekMessage(out Message message, IntPtr window, uint min, uint max, uint remove);
        [DllImport("user32.dll")] public static extern bool TranslateMessage(ref Message message);
        [DllImport("user32.dll")] public static extern IntPtr DispatchMessage(ref Message message);
        [DllImport("user32.dll")] public static extern bool PostThreadMessage(uint thread, uint message, UIntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern uint MsgWaitForMultipleObjects(uint count, IntPtr[] handles, bool all, uint milliseconds, uint wake);
        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll")] public static extern IntPtr OpenProcess(uint access, bool inherit, uint process);
        [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr handle);
        [DllImport("advapi32.dll")] public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll")]
        public static extern bool GetTokenInformation(IntPtr token, int type, IntPtr buffer, int size, out int needed);
        /// <summary>
        /// These two calls must be made in matching pairs. Between them, the system timer runs at
        /// the finer resolution, which shortens sleeps and waits.
        /// </summary>
        [DllImport("winmm.dll")] public static extern uint timeBeginPeriod(uint period);
        [DllImport("winmm.dll")] public static extern uint timeEndPeriod(uint period);
    }
}
