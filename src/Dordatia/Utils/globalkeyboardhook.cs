/*
 * Installs a system-wide low-level keyboard hook in the constructor and removes it only in the
 * finalizer, so the hook stays active until the object is collected. For each key event Windows
 * calls HookProc, which maps the virtual-key code to Keys and applies the filter. It then raises
 * KeyDown or KeyUp synchronously and either swallows the event by returning nonzero or passes it
 * down the hook chain.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Dordatia.Utils
{
    /// <summary>
    /// System-wide low-level keyboard hook, set while the object lives. A handler that sets
    /// Handled swallows the key.
    /// </summary>
    public class globalKeyboardHook
    {
        /// <summary>
        /// lParam is taken by ref as a struct whose sequential layout mirrors the record Windows
        /// passes to low-level keyboard hooks.
        /// </summary>
        private delegate IntPtr keyboardHookProc(int code, IntPtr wParam, ref keyboardHookStruct lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct keyboardHookStruct
        {
            public int vkCode;
            public int scanCode;
            public int flags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x101;
        private const int WM_SYSKEYDOWN = 0x104;
        private const int WM_SYSKEYUP = 0x105;

        // Held in a field so the delegate is not collected while Windows still calls it.
        private readonly keyboardHookProc hookProc;
        /// <summary>
        /// Holds the hook handle returned by SetWindowsHookEx, which is zero if installing the hook
        /// failed.
        /// </summary>
        private IntPtr hhook;

        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        public List<Keys> HookedKeys { get; } = new List<Keys>();

        /// <summary>
        /// While true only HookedKeys raise the events; while false every key does.
        /// </summary>
        public bool FilterKeys { get; set; } = true;

        public globalKeyboardHook()
        {
            hookProc = HookProc;
            // Thread id 0 with a module handle makes this a global hook that sees keys typed into
            // any application.
            hhook = SetWindowsHookEx(WH_KEYBOARD_LL, hookProc, LoadLibrary("User32"), 0);
        }

        ~globalKeyboardHook()
        {
            // Runs on the finalizer thread, so the hook lasts until the object is
            // garbage-collected.
            UnhookWindowsHookEx(hhook);
        }

        private IntPtr HookProc(int code, IntPtr wParam, ref keyboardHookStruct lParam)
        {
            var key = (Keys)lParam.vkCode;
            // A negative code must go straight to CallNextHookEx without being processed.
            if (code >= 0 && (!FilterKeys || HookedKeys.Contains(key)))
            {
                var e = new KeyEventArgs(key);
                // Alt combinations arrive as WM_SYSKEYDOWN (0x104) or WM_SYSKEYUP, so Alt+F4 still
                // raises KeyDown for F4.
                int message = wParam.ToInt32();
                if (message == WM_KEYDOWN || message == WM_SYSKEYDOWN)
                {
                    KeyDown?.Invoke(this, e);
                }
                else if (message == WM_KEYUP || message == WM_SYSKEYUP)
                {
                    KeyUp?.Invoke(this, e);
                }
                if (e.Handled)
                {
                    // A nonzero return keeps later hooks and the focused window from receiving the
                    // key. Either event's handlers can request this by setting Handled.
                    return (IntPtr)1;
                }
            }
            return CallNextHookEx(hhook, code, wParam, ref lParam);
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, keyboardHookProc callback, IntPtr hInstance, uint threadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hInstance);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, IntPtr wParam, ref keyboardHookStruct lParam);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string lpFileName);
    }
}
