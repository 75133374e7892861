using System;
using System.Threading;
using System.Globalization;
using NativeMethods;
using System.Reflection;
using System.Diagnostics;


namespace Utility
{
    static class SingletonApp
    {
        public enum AppScope
        {
            Local = 0,
            Global = 1
        }

        [Flags]
        public enum AppOptions
        {
            None = 0x00,
            SwitchToPreviousInstance = 0x01
        }


        #region Run
        public static bool Run()
        {
            return InternalRun(AppScope.Local, AppOptions.None, GetDefaultApplicationName());
        }


        public static bool Run(AppScope scope)
        {
            return InternalRun(scope, AppOptions.None, GetDefaultApplicationName());
        }


        public static bool Run(AppScope scope, AppOptions options)
        {
            return InternalRun(scope, options, GetDefaultApplicationName());
        }


        public static bool Run(AppScope scope, AppOptions options, string sAppName)
        {
            if (sAppName == null)
            {
                throw new ArgumentNullException("sAppName");
            }

            if (sAppName.IndexOf('\\') != -1)
            {
                throw new ArgumentException("Backslash not allowed!", "sAppName");
            }

            return InternalRun(scope, options, sAppName);
        }
        #endregion


        #region IsRunning
        public static bool IsRunning()
        {
            return InternalIsRunning(AppScope.Local, GetDefaultApplicationName());
        }


        public static bool IsRunning(AppScope scope)
        {
            return InternalIsRunning(scope, GetDefaultApplicationName());
        }


        public static bool IsRunning(AppScope scope, string sAppName)
        {
            if (sAppName == null)
            {
                throw new ArgumentNullException("sAppName");
            }

            if (sAppName.IndexOf('\\') != -1)
            {
                throw new ArgumentException("Backslash not allowed!", "sAppName");
            }

            return InternalIsRunning(scope, sAppName);
        }
        #endregion


        public static void Exit()
        {
            if (m_mutex != null)
            {
                m_mutex.Close();
                m_mutex = null;
            }
        }


        public static string GetDefaultApplicationName()
        {
            return Assembly.GetEntryAssembly().GetName().FullName;
        }


        private static bool InternalRun(AppScope scope, AppOptions options, string sAppName)
        {
            bool bSuccess = true;

            try
            {
                string sMutexName = GetMutexName(scope, sAppName);

                bool bNewMutexCreated;
                Mutex mutex = new Mutex(true, sMutexName, out bNewMutexCreated);
                if (bNewMutexCreated == false)
                {
                    mutex.Close();
                    bSuccess = false;
                }
                else
                {
                    m_mutex = mutex;
                }
            }
            catch (UnauthorizedAccessException)
            {
                bSuccess = false;
            }

            if (bSuccess == false && IsOptionSet(options, AppOptions.SwitchToPreviousInstance))
            {
                SwitchToPreviousInstance();
            }

            return bSuccess;
        }


        private static bool InternalIsRunning(AppScope scope, string sAppName)
        {
            bool bIsRunning = false;

            string sMutexName = GetMutexName(scope, sAppName);
            try
            {
                bool bMutexWasCreated;
                using (Mutex mutex = new Mutex(true, sMutexName, out bMutexWasCreated))
                {
                    if (bMutexWasCreated)
                    {
                        mutex.ReleaseMutex();
                    }
                }

                bIsRunning = !bMutexWasCreated;
            }
            catch (UnauthorizedAccessException)
            {
                bIsRunning = true;
            }

            return bIsRunning;
        }


        private static string GetMutexName(AppScope scope, string sAppName)
        {
            string sMutexScope = GetMutexScope(scope);
            string sGuid = typeof(SingletonApp).GUID.ToString("D", CultureInfo.InvariantCulture);
            return sMutexScope + sGuid + sAppName;
        }


        private static string GetMutexScope(AppScope scope)
        {
            string sMutexScope = "";

            switch (scope)
            {
                case AppScope.Local:
                    sMutexScope = "Local\\";
                    break;
                case AppScope.Global:
                    sMutexScope = "Global\\";
                    break;
            }

            return sMutexScope;
        }


        private static bool IsOptionSet(AppOptions options, AppOptions option)
        {
            return ((options & option) == option);
        }


        #region SetForegroundWindow
        public static void SetForegroundWindow(IntPtr targetWindowHandle)
        {
            IntPtr currentForegroundWindow = User32.GetForegroundWindow();
            if (targetWindowHandle != currentForegroundWindow)
            {
                uint foregroundThreadProcessId = 0;
                uint foregroundThreadId = User32.GetWindowThreadProcessId(targetWindowHandle, out foregroundThreadProcessId);

                uint currentThreadId = Kernel32.GetCurrentThreadId();
                if (currentThreadId == foregroundThreadId)
                {
                    User32.SetForegroundWindow(targetWindowHandle);
                }
                else
                {
                    User32.AttachThreadInput(currentThreadId, foregroundThreadId, true);
                    User32.SetForegroundWindow(targetWindowHandle);
                    User32.AttachThreadInput(currentThreadId, foregroundThreadId, false);
                }
            }

            if (User32.IsIconic(targetWindowHandle))
            {
                User32.ShowWindow(targetWindowHandle, NativeMethods.ShowWindowFlags.Restore);
            }
        }
        #endregion


        private static void SwitchToPreviousInstance()
        {
            IntPtr hWnd = GetPreviousInstanceWindowHandle();
            if (hWnd != IntPtr.Zero)
            {
                SetForegroundWindow(hWnd);
            }
        }


        private static IntPtr GetPreviousInstanceWindowHandle()
        {
            Process currentProcess = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName("TSS");
            foreach (Process process in processes)
            {
                if (process.Id != currentProcess.Id)
                {
                    IntPtr hWnd = process.MainWindowHandle;
                    if (hWnd != IntPtr.Zero)
                    {
                        try
                        {
                            if (process.MainModule.FileName == currentProcess.MainModule.FileName)
                            {
                                return hWnd;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return IntPtr.Zero;
        }


        static private Mutex m_mutex;
    }
}
