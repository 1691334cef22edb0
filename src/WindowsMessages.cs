/*
 * Finds top-level windows by caption and child windows by class name through EnumWindows
 * callbacks, and sends Win32 messages to the handles found. Callers set the search properties
 * first, then call SearchForMainHandle or SearchForChildHandle. The callbacks write matches into
 * the handle fields, which the search methods reset before enumerating and return afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace UpdateService
{
    class WindowsMessages
    {
        private string m_MainWindowCaption;
        private string m_ChildWindowCaption;
        private string m_ChildWindowClass;
        private int m_MainWindowHandle;
        private int m_ChildHandle;

        /// <summary>
        /// Win32 message and command codes; PBM_GETRANGE and PBM_GETPOS derive from WM_USER, giving
        /// 0x407 and 0x408.
        /// </summary>
        public enum Messages                 // All messages to send down herre
        {
            WM_SYSCOMMAND = 0x112,
            WM_USER = 0x0400,
            SC_CLOSE = 0xF060,
            BM_CLICK = 0x00F5,
            PBM_GETRANGE = WM_USER + 7,
            PBM_GETPOS = WM_USER + 8
        }

        /// <summary>
        /// Signature shared by both enumeration callbacks; returning true continues the
        /// enumeration.
        /// </summary>
        public delegate Boolean EnumWindowsProc(Int32 hWnd, Int32 lParam);

        #region dll imports
        [DllImport("user32.Dll", EntryPoint = "EnumWindows")]
        private static extern Int32 EnumWindows(EnumWindowsProc cb, Int32 lParam);

        [DllImport("User32.Dll", EntryPoint = "GetWindowText")]
        private static extern void GetWindowText(Int32 handle, StringBuilder Str, Int32 nMaxCount);

        [DllImport("User32.Dll", EntryPoint = "GetClassName")]
        private static extern void GetClassName(Int32 handle, StringBuilder Str, Int32 nMaxCount);

        [DllImport("user32.Dll", EntryPoint = "EnumChildWindows")]
        private static extern Int32 EnumChildWindows(Int32 hWnd, EnumWindowsProc cb, Int32 lParam);

        [DllImport("user32.Dll", EntryPoint = "SendNotifyMessage")]
        private static extern Int32 SendNotifyMessage(Int32 hWnd, Int32 Msg, Int32 wParam, Int32 lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern Int32 SendMessage(Int32 hWnd, Int32 Msg, Int32 wParam, Int32 lParam);
        #endregion

        public string searchForMainCaption
        {
            set { m_MainWindowCaption = value; }
        }

        public string setChildWindowClass
        {
            set { m_ChildWindowClass = value; }
        }

        public string SearchForChildCaption
        {
            set { m_ChildWindowCaption = value; }
        }

        /// <summary>
        /// SendMessage waits until the target window has processed the message and returns its
        /// result.
        /// </summary>
        public int sendMessage(int hWnd, int Msg, int wParam, int lParam)
        {
            return SendMessage(hWnd, Msg, wParam, lParam);
        }

        /// <summary>
        /// SendNotifyMessage returns at once when the target window belongs to another thread, so
        /// its return value only reports whether the message was sent.
        /// </summary>
        public int sendNotifyMessage(int hWnd, int Msg, int wParam, int lParam)
        {
            return SendNotifyMessage(hWnd, Msg, wParam, lParam);
        }

        public int SearchForMainHandle()
        {
            m_MainWindowHandle = 0;
            EnumWindows(new EnumWindowsProc(this.findWindow), 0);
            return m_MainWindowHandle;
        }

        /// <summary>
        /// A child search needs a main window first. It returns 0 when no caption matches, and also
        /// when no child matches.
        /// </summary>
        public int SearchForChildHandle()
        {
            m_MainWindowHandle = 0;
            m_ChildHandle = 0;
            // Find the window.
            EnumWindows(new EnumWindowsProc(this.findWindow), 0);
            if (m_MainWindowHandle == 0)
            {
                return 0;
            }

            EnumChildWindows(m_MainWindowHandle, new EnumWindowsProc(this.findChildWindow), 0);

            return m_ChildHandle;
        }

        #region EnumWindow CallBackfunction
        /// <summary>
        /// Matches when the window text contains the search caption, ignoring case. Because the
        /// callback always returns true, the whole list is walked and the last matching window
        /// wins. The caption must be set before searching, since a null caption throws.
        /// </summary>
        private bool findWindow(int hWnd, int lParam)
        {
            StringBuilder Str = new StringBuilder(1024);

            GetWindowText(hWnd, Str, Str.Capacity);
            if (Str.ToString().ToLower().Contains(m_MainWindowCaption.ToLower()))
            {
                m_MainWindowHandle = hWnd;
            }
            return true;
        }

        /// <summary>
        /// Class names are compared exactly. With no child caption set, any window of that class
        /// matches; otherwise its text must also equal the caption exactly. Again the last match is
        /// kept.
        /// </summary>
        private bool findChildWindow(int hWnd, int lParam)
        {
            StringBuilder Str = new StringBuilder(256);

            GetClassName(hWnd, Str, Str.Capacity);

            if (Str.ToString() == m_ChildWindowClass)
            {
                if (m_ChildWindowCaption != null)
                {
                    StringBuilder str = new StringBuilder(1024);
                    GetWindowText(hWnd, str, str.Capacity);
                    if (str.ToString() == m_ChildWindowCaption)
                    {
                        m_ChildHandle = hWnd;
                    }
                }
                else
                {
                    m_ChildHandle = hWnd;
                }
            }
            return true;
        }


        #endregion

    }

}
