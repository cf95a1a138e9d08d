/*
 * Starts the main window unless another copy already holds a named mutex. In that case it brings
 * the running copy's window to the front instead. Main creates the mutex without owning it and
 * tries to take it without waiting. If that succeeds it runs the form and releases the mutex when
 * the message loop ends. If it fails, EnumWindows calls CallbackEnumWindows for each top-level
 * window. The callback restores and activates every window of another process with the same
 * process name whose title contains the application title. NativeMethods holds the user32 imports
 * these steps use.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Finder
{
    static class Program
    {
        /// <summary>
        /// On NT version 5 and later, Main puts a Global\ prefix on this name, so the check covers
        /// other logon sessions and not just the current one.
        /// </summary>
        private static string strAppConstName = "ZALLAVAN_SX_SMART_FINDER_MUTEX";

        /// <summary>
        /// Held from startup until Main returns. Ownership comes from WaitOne, not from the
        /// constructor.
        /// </summary>
        private static Mutex mutexObject;
        
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT && os.Version.Major >= 5) // the operating system is Windows 2000 or later
                strAppConstName = @"Global\" + strAppConstName;
            
            try
            {
                // Passing false means creating the mutex does not claim it. The copy that first
                // succeeds in WaitOne below is the one that runs.
                mutexObject = new Mutex(false, strAppConstName);
            }
            // A mutex created by a copy under another user may refuse us access: that copy runs.
            catch (Exception e) when (e is ApplicationException || e is UnauthorizedAccessException)
            {
                MessageBox.Show("Already running.");
                return;
            }
            // A zero timeout tests the mutex and returns at once. A second copy never blocks here.
            if (mutexObject.WaitOne(0, false))
            {
                Application.Run(new FinderMainForm());
                // Only the copy that ran the form owns the mutex, so only that branch releases it
                // before the handle is closed below.
                mutexObject.ReleaseMutex();
            }
            else
            {
                // find and wakeup running instance
                NativeMethods.EnumWindows(new EnumerateWindowsCallback(CallbackEnumWindows), 0);
            }
            mutexObject.Close();
        }

        class NativeMethods
        {
            /// <summary>
            /// Values for ShowWindowAsync: 5 shows the window in its current size, 9 restores a
            /// minimised or maximised window.
            /// </summary>
            public const int SW_SHOW = 5;
            public const int SW_RESTORE = 9;

            [DllImport("USER32", EntryPoint="EnumWindows")]
            public static extern int EnumWindows(EnumerateWindowsCallback lpEnumFunc, int lParam);
            [DllImport("USER32", EntryPoint="GetWindowTextW", CharSet = CharSet.Unicode)]
            public static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);
            [DllImport("USER32", EntryPoint="IsWindowVisible")]
            public static extern int IsWindowVisible(IntPtr hWnd);

            // 윈도우 프로세스 검사
            [DllImport("USER32.DLL")]
            public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint procId);

            // 윈도우가 최대 크기인지 확인
            [DllImport("USER32.DLL")]
            public static extern bool IsZoomed(IntPtr hWnd);

            // 윈도우 활성화
            [DllImport("USER32.DLL")]
            public static extern bool SetForegroundWindow(IntPtr hWnd);

            // 윈도우 보여주기
            [DllImport("USER32.DLL")]
            public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

            // 윈도우가 최소화 상태인지 확인
            [DllImport("USER32.DLL")]
            public static extern bool IsIconic(IntPtr hWnd);

        }

        /// <summary>
        /// Restores the window only if it is minimised, then activates it. A maximised window stays
        /// maximised.
        /// </summary>
        public static void WakeupWindow(IntPtr hWnd)
        {
            if (NativeMethods.IsIconic(hWnd))
            {
                NativeMethods.ShowWindowAsync(hWnd, NativeMethods.SW_RESTORE);
            }
            NativeMethods.SetForegroundWindow(hWnd);
        }

        /// <summary>
        /// Returns the first other running process with this process's name, or null when this is
        /// the only one.
        /// </summary>
        public static Process GetPreviousProcess()
        {
            Process currentProcess = Process.GetCurrentProcess();
            Process[] sameApps = Process.GetProcessesByName(currentProcess.ProcessName);
            
            foreach (Process process in sameApps)
            {
                if (process.Id != currentProcess.Id)
                {
                    return process;
                }
            }
            return null;
        }

        private delegate int EnumerateWindowsCallback(IntPtr hWnd, int lParam);
        /// <summary>
        /// Called once per top-level window. It always returns 1, which tells EnumWindows to keep
        /// going, so every matching window is woken and not only the first.
        /// </summary>
        public static int CallbackEnumWindows(IntPtr hWnd, int lParam)
        {
            uint pidWindow; 
            NativeMethods.GetWindowThreadProcessId(hWnd, out pidWindow);
            Process currentProcess = Process.GetCurrentProcess();
            Process windowProcess = Process.GetProcessById((int)pidWindow);

            // Skips windows of unrelated programs and windows of this very process, which is still
            // starting up.
            if (windowProcess.ProcessName != currentProcess.ProcessName || windowProcess.Id == currentProcess.Id)
            {
                return 1;
            }

            System.Text.StringBuilder buf = new System.Text.StringBuilder(512);
            
            // A return of 0 means the window has no title, so it cannot be the main form. Titles
            // longer than 512 characters are cut to that length.
            if (NativeMethods.GetWindowText(hWnd, buf, 512) == 0)
            {
                return 1;
            }

            string title = buf.ToString();

            if (!title.Contains(VersionInfo.ApplicationTitle))
            {
                return 1;
            }

            // A maximised window is only shown, so it keeps its size. Any other window, such as a
            // minimised one, is restored.
            if (NativeMethods.IsZoomed(hWnd))
            {
                NativeMethods.ShowWindowAsync(hWnd, NativeMethods.SW_SHOW);
            }
            else
            {
                NativeMethods.ShowWindowAsync(hWnd, NativeMethods.SW_RESTORE);
            }
            NativeMethods.SetForegroundWindow(hWnd);

            return 1;
        }
    }
}
