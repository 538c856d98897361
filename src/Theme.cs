using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EtikettenDruck
{
    // Colours and fonts shared by all windows.
    internal static class Theme
    {
        public static readonly Color Window = Color.FromArgb(243, 245, 248);
        public static readonly Color Surface = Color.White;
        public static readonly Color Text = Color.FromArgb(32, 36, 44);
        public static readonly Color Muted = Color.FromArgb(104, 112, 124);
        public static readonly Color Border = Color.FromArgb(210, 215, 222);
        public static readonly Color Line = Color.FromArgb(232, 235, 240);
        public static readonly Color Accent = Color.FromArgb(0, 103, 192);
        public static readonly Color AccentDown = Color.FromArgb(0, 78, 150);
        public static readonly Color Selection = Color.FromArgb(224, 236, 250);
        public static readonly Color PreviewBack = Color.FromArgb(226, 229, 234);

        // Segoe UI where installed, otherwise the system's sans-serif family.
        private static readonly string[] Families = FontFamily.Families.Select(f => f.Name).ToArray();
        private static readonly string RegularFamily = Families.Contains("Segoe UI") ? "Segoe UI" : FontFamily.GenericSansSerif.Name;

        public static Font Regular(float size)
        {
            return new Font(RegularFamily, size);
        }

        public static Font Semibold(float size)
        {
            // Without the semibold face the regular family is drawn bold.
            return Families.Contains("Segoe UI Semibold") ? new Font("Segoe UI Semibold", size)
                                                          : new Font(RegularFamily, size, FontStyle.Bold);
        }

        /// <summary>The icon of the program file, or null where none can be read.</summary>
        public static Icon AppIcon()
        {
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return null; }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        private const int EM_SETCUEBANNER = 0x1501;
        private const int CB_SETCUEBANNER = 0x1703;

        /// <summary>
        /// The grey hint of an empty text box or editable combo box. Where the platform has no
        /// such message (Mono) nothing is shown.
        /// </summary>
        public static void SetCue(Control control, string text)
        {
            int message = control is ComboBox ? CB_SETCUEBANNER : EM_SETCUEBANNER;
            Action send = delegate
            {
                try { SendMessage(control.Handle, message, (IntPtr)1, text); }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
            };
            // The message needs the window handle; before it exists the hint waits for it.
            if (control.IsHandleCreated) send();
            else control.HandleCreated += delegate { send(); };
        }
    }
}
