// Stand-in for user32.dll's SendMessage: the managed side that the native libuser32.dll.so hands
// every call to. EM_SETCHARFORMAT with CFM_COLOR colours the selection of the RichTextBox the
// handle belongs to; every other message (EM_SETREDRAW among them) does nothing.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace User32StandIn
{
    public static class SendMessageHandler
    {
        private const int EM_SETCHARFORMAT = 0x0444;
        private const uint CFM_COLOR = 0x40000000;
        // CHARFORMAT2: cbSize, dwMask, dwEffects, yHeight, yOffset, then crTextColor.
        private const int MaskOffset = 4;
        private const int TextColorOffset = 20;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr Handler(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        // Kept in a static field so the delegate the native side calls is never collected.
        private static readonly Handler _handler = Handle;

        [DllImport("user32.dll")]
        private static extern void SetSendMessageHandler(Handler handler);

        public static void Register()
        {
            SetSendMessageHandler(_handler);
        }

        private static IntPtr Handle(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == EM_SETCHARFORMAT && Control.FromHandle(hWnd) is RichTextBox box)
            {
                uint mask = (uint)Marshal.ReadInt32(lParam, MaskOffset);
                if ((mask & CFM_COLOR) != 0)
                    box.SelectionColor = ColorTranslator.FromWin32(Marshal.ReadInt32(lParam, TextColorOffset));
            }
            return IntPtr.Zero;
        }
    }
}
