using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;


namespace TSS
{
    static class Program
    {
        #region Class Members...

        public static bool Signalled
        {
            get { return m_bSignalled; }
        }


        public static bool TEWActivated
        {
            get { return m_bTEWActivated; }
        }
        #endregion


        #region Event Handlers...

        // Used to catch all uncaught exceptions.
        private static void UnhandledExceptionHandler(object sender, System.UnhandledExceptionEventArgs args)
        {
            Exception exception = (Exception)args.ExceptionObject;
            Exception exInner = exception.InnerException;

            string strInnerException = "None";
            if (null != exInner)
                strInnerException = exInner.Message;

            string msg = String.Format("Unhandled Program Exception!\n\nSource: {0}\n\nMessage: {1}\n\nTarget: {2}\n\nInner Exception: {3}",
                exception.Source, exception.Message, exception.TargetSite, strInnerException);
            System.Windows.Forms.MessageBox.Show(msg, TSS.Properties.Resources.ApplicationTitle,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
        }
        #endregion


        #region Program Execution...

        const string S_EVENT_WAIT_HANDLE = @"Solvimex.LansaDex.Initialize";
        const string S_MUTEX_INITIALIZING = @"Solvimex.LansaDex.Hidden.Initializing";

        [STAThread]
        static private void Main(string[] args)
        {

            AppDomain currDomain = AppDomain.CurrentDomain;
            currDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            IntPtr hWndBroadcast = new IntPtr(0xFFFF);

            MainWindow.wm_ShowOrigInstance = NativeMethods.User32.RegisterWindowMessage("TSSForm ShowOrigInstance");
            AddToMessageFilter(MainWindow.wm_ShowOrigInstance);
            MainWindow.wm_ExitOrigInstance = NativeMethods.User32.RegisterWindowMessage("TSSForm ExitOrigInstance");
            AddToMessageFilter(MainWindow.wm_ExitOrigInstance);
            MainWindow.wm_RejectAgreement = NativeMethods.User32.RegisterWindowMessage("TSSForm RejectAgreement");
            AddToMessageFilter(MainWindow.wm_RejectAgreement);

            ProgramArgs pa = new ProgramArgs();
            if (!pa.Process())
            {
                return;
            }

            ChangeWorkingDirectory();

            m_bTEWActivated = pa.AcceptAgreement;

            bool bIsSingleInstance = Utility.SingletonApp.Run(Utility.SingletonApp.AppScope.Global, Utility.SingletonApp.AppOptions.None,
                TSS.Properties.Resources.ApplicationTitle);
            if (bIsSingleInstance)
            {
                // This instance is the first and only instance.
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

                if (pa.Hide)
                {
                    m_mutexInit.InitBegin();
                    if (pa.Delay > 0)
                    {
                        m_bSignalled = DelayForVelocity(pa.Delay);
                    }

                    try
                    {
                        App app = new App();
                        app.Run(new MainWindow(true));
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (!pa.Exit && !pa.RejectAgreement)
                {
                    try
                    {
                        App app = new App();
                        app.Run(new MainWindow(false));
                    }
                    catch (Exception)
                    {
                    }
                }

                Utility.SingletonApp.Exit();
            }
            else if (!pa.Hide)
            {
                SignalFirstInstance();
                WaitForInitComplete();

                // This instance is NOT the first instance so post message to that instance and exit.
                if (pa.Exit)
                {
                    NativeMethods.User32.PostMessage(hWndBroadcast, MainWindow.wm_ExitOrigInstance, IntPtr.Zero, IntPtr.Zero);
                }
                else if (pa.RejectAgreement)
                {
                    NativeMethods.User32.PostMessage(hWndBroadcast, MainWindow.wm_RejectAgreement, IntPtr.Zero, IntPtr.Zero);
                }
                else if (CheckSessionId())
                {
                    NativeMethods.User32.PostMessage(hWndBroadcast, MainWindow.wm_ShowOrigInstance, IntPtr.Zero, IntPtr.Zero);
                }
                else
                {
                    PluginLib.MessageBox.Show(TSS.Properties.Resources.PrevInstanceInDiffSession,
                        TSS.Properties.Resources.ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, null, true);
                }
            }
        }


        /// <summary>
        /// since TSS (running as Admin) must post to the 'hidden' instance (running as user), 
        /// we must set the exception for user instance to have change to post message
        /// </summary>
        /// <param name="nMsg">the message to be added</param>
        /// <returns>true if message exception added, otherwise false</returns>
        static private bool AddToMessageFilter(uint nMsg)
        {
            bool bRetVal = false;
            
            try
            {
                if (IsVistaOrHigher())
                {
                    bRetVal = NativeMethods.User32.ChangeWindowMessageFilter(nMsg,
                        NativeMethods.MsgFilter.Add);
                }
            }
            catch (Exception)
            {
            }
            return bRetVal;
        }


        static private bool DelayForVelocity(int nSeconds)
        {
            bool bVelocity = false;
            System.Threading.EventWaitHandle ewh = null;

            try
            {
                ewh = new System.Threading.EventWaitHandle(false,
                    System.Threading.EventResetMode.AutoReset, S_EVENT_WAIT_HANDLE);
                bVelocity = ewh.WaitOne(nSeconds * 1000, false);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (ewh != null)
                {
                    ewh.Close();
                }
            }
            return bVelocity;
        }


        static private bool IsVistaOrHigher()
        {
            int nMajorOSVer = Environment.OSVersion.Version.Major;
            return (nMajorOSVer >= 6);
        }


        static private void SignalFirstInstance()
        {
            System.Threading.EventWaitHandle ewh = null;
            try
            {
                ewh = System.Threading.EventWaitHandle.OpenExisting(S_EVENT_WAIT_HANDLE);
                ewh.Set();
            }
            catch (Exception)
            {
            }
            finally
            {
                if (ewh != null)
                {
                    ewh.Close();
                }
            }
        }


        static private void WaitForInitComplete()
        {
            try
            {
                m_mutexInit.WaitForInitComplete();
            }
            catch (Exception)
            {
            }
        }


        static private InitMutex m_mutexInit = new InitMutex(S_MUTEX_INITIALIZING);
        static private bool m_bSignalled = false;
        static private bool m_bTEWActivated = false;
        #endregion

        /// <summary>
        /// if TSS is run from a CITRIX session, TSS requires UAC elevation, 
        /// and TSS is set to "Run as Admin", then for certain functions to work
        /// properly, TSS requires its Current Directory property to point to its 
        /// supporting files in Program Files instead of the Citrix user profile path. 
        /// in other cases the current directory points to the exe's path anyway. 
        /// this function must be called at app startup after the single instance check.
        /// </summary>
        static public void ChangeWorkingDirectory()
        {
            char[] seps = { '\\' };

            // this will get the full pathname for the running process image. 
            Process proc = Process.GetCurrentProcess();
            string path = proc.MainModule.FileName;

            string[] parts = path.Split(seps);

            StringBuilder newPath = new StringBuilder();

            // strip the file name at the end of the path out
            foreach (string part in parts)
            {
                if (!part.EndsWith(".exe"))
                {
                    newPath.Append(part);
                    newPath.Append('\\');
                }
            }

            // remove the last '\\' that was extraneously added
            newPath = newPath.Remove(newPath.Length - 1, 1);

            try
            {
                System.IO.Directory.SetCurrentDirectory(newPath.ToString());
            }
            catch (Exception)
            {
                // even if we fail, there's not much we can do about it
            }
        }


        /// <summary>
        /// check the session Id of this instance against a previous hidden running instance
        /// </summary>
        /// <returns>true if session IDs match</returns>
        static private bool CheckSessionId()
        {
            int nSessionId = Process.GetCurrentProcess().SessionId;
            bool bRetVal = true;
            int nPrevInstSessionId = PreviousInstanceSession();
            if (nPrevInstSessionId > -1)
            {
                bRetVal = (nSessionId == nPrevInstSessionId);
            }
            return bRetVal;
        }


        /// <summary>
        /// get the session id of the previous running instance
        /// </summary>
        /// <returns>session Id of the previous running instance, -1 if not found</returns>
        static public int PreviousInstanceSession()
        {
            Process currentProcess = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
            int nSessId = -1;
            foreach (Process process in processes)
            {
                try
                {
                    if (process.Id != currentProcess.Id)
                    {
                        nSessId = process.SessionId;
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }
            return nSessId;
        }


        static public void InitComplete()
        {
            m_mutexInit.InitEnd();
        }
    }
}
