// Stand-in for the SmartHotKey library, which is not served here. It does the library's work:
// a system-wide hotkey registered with user32's RegisterHotKey on a hidden message window, under
// the id it is added with (a number given as text, the hotkey id RegisterHotKey takes); each
// WM_HOTKEY raises HotKeyPressed with that id. Keys are written
// "Key+Modifier" in any order ("F9+Control", "Q+Control+Alt"); modifiers are Alt, Control (Ctrl),
// Shift and Win. Windows only: user32 does not exist under Mono.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SmartHotKey
{
    public class HotKeyEventArgs : EventArgs
    {
        public HotKeyEventArgs(int buttonId)
        {
            ButtonId = buttonId;
        }

        public int ButtonId { get; private set; }
    }

    public class HotKey
    {
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public delegate void HotKeyEventHandler(object sender, HotKeyEventArgs e);

        public event HotKeyEventHandler HotKeyPressed;

        private readonly List<int> ids = new List<int>();
        private readonly MessageWindow window;

        public HotKey()
        {
            window = new MessageWindow(this);
        }

        public void AddHotKey(string keys, string id)
        {
            uint modifiers = 0, vk = 0;
            foreach (var part in keys.Split(new[] { '+', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                switch (part.Trim().ToLowerInvariant())
                {
                    case "alt": modifiers |= MOD_ALT; break;
                    case "control": case "ctrl": modifiers |= MOD_CONTROL; break;
                    case "shift": modifiers |= MOD_SHIFT; break;
                    case "win": case "windows": modifiers |= MOD_WIN; break;
                    default: vk = (uint)(Keys)Enum.Parse(typeof(Keys), part.Trim(), true); break;
                }
            }
            if (vk == 0)
                throw new ArgumentException("No key in hotkey '" + keys + "'.");

            int hotKeyId = int.Parse(id);
            if (!RegisterHotKey(window.Handle, hotKeyId, modifiers, vk))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to register hotkey '" + keys + "'.");
            ids.Add(hotKeyId);
        }

        public void RemoveAllKeys()
        {
            foreach (var hotKeyId in ids)
                UnregisterHotKey(window.Handle, hotKeyId);
            ids.Clear();
        }

        /// <summary>The hidden window that receives this HotKey's WM_HOTKEY messages.</summary>
        private class MessageWindow : NativeWindow
        {
            private readonly HotKey owner;

            public MessageWindow(HotKey owner)
            {
                this.owner = owner;
                CreateHandle(new CreateParams());
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_HOTKEY)
                    owner.HotKeyPressed?.Invoke(owner, new HotKeyEventArgs(m.WParam.ToInt32()));
                base.WndProc(ref m);
            }
        }
    }
}
