/*
 * Closes windows and ends processes. KillWindow looks up a top-level window by class name and
 * title and sends it the system close command, as if its close box were clicked. KillProcess asks
 * a responding program to close its main window, ends an unresponsive one outright, and ignores
 * any failure.
 */
using System.Web;
using System.Runtime.InteropServices;
using BravaLor.Sleuth;
using System.Diagnostics;

namespace BravaLor.Sleuth
{
    public class WindowHandler
    {
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(int hWnd, uint Msg, int wParam, int lParam);

        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_CLOSE = 0xF060;
        
        public WindowHandler()
        {
        }

        public void KillWindow(string classStr, string winStr)
        {
            int iHandle = FindWindow(classStr, winStr);
            SendMessage(iHandle, WM_SYSCOMMAND, SC_CLOSE, 0);
        }

        public void KillProcess(Process p)
        {
            try
            {
                // CloseMainWindow only requests closing, so a responding program can still refuse
                // or prompt; Kill ends the process at once.
                if (p.Responding)
                {
                    p.CloseMainWindow();
                }
                else
                {
                    p.Kill();
                }
            }
            catch
            {
                // ignore exceptions - couldn't kill the process
            }
        }
    }
}
