using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelriDor
{
    /// <summary>
    /// Adds an About item to the window's system menu and opens the About box when it is chosen.
    /// </summary>
    class CustomCtxMenu
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

        public const int WM_SYSCOMMAND = 0x112;
        private const int MF_STRING = 0x0;
        private const int MF_SEPARATOR = 0x800;
        public const int SYSMENU_ABOUT_ID = 0x1;

        public static void AppendMenuGroup(IntPtr handle)
        {
            // Where user32 can't be loaded the window simply has no About item in its menu.
            try
            {
                IntPtr hSysMenu = GetSystemMenu(handle, false);
                AppendMenu(hSysMenu, MF_SEPARATOR, 0, string.Empty);
                AppendMenu(hSysMenu, MF_STRING, SYSMENU_ABOUT_ID, "&About VelriDor Manager...");
            }
            catch
            {
            }
        }

        public static void WndProcContext(Message msg)
        {
            if (msg.Msg == WM_SYSCOMMAND && (int)msg.WParam == SYSMENU_ABOUT_ID)
            {
                using (AboutForm about = new AboutForm())
                {
                    about.ShowDialog();
                }
            }
        }
    }
}
