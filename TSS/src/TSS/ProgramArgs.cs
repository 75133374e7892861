using System;

namespace TSS
{
    /// <summary>
    /// support runtime arguments for program execution, including:
    /// /hide[:<time-in-seconds>] = Instance runs in background hidden mode, and defaults
    /// after the min time duration (in seconds, optional, default to 60 seconds).
    /// /exit = Instance exits after start
    /// /accept | /reject = activate or deactivate TEW
    /// </summary>
    class ProgramArgs
    {
        public int Delay
        {
            get { return m_nDelay; }
        }

        public bool Exit
        {
            get { return m_bExit; }
        }

        public bool Hide
        {
            get { return m_bHide; }
        }

        public bool AcceptAgreement
        {
            get { return m_bAcceptAgreement; }
        }

        public bool RejectAgreement
        {
            get { return m_bRejectAgreement; }
        }

        /// <summary>
        /// iterates through the list of arguments for the program
        /// </summary>
        /// <returns>true if all arguments are valid otherwise false</returns>
        public bool Process()
        {
            bool bOK = true;

            try
            {
                string[] sArgs = Environment.GetCommandLineArgs();
                for (int i = 1; i < sArgs.Length; i++)
                {
                    string sArg = sArgs[i];
                    if (sArg == "/hide")
                    {
                        m_bHide = true;
                    }
                    else if (sArg.StartsWith("/hide:"))
                    {
                        m_bHide = true;
                        string[] sVal = sArg.Split(':');
                        m_nDelay = Int16.Parse(sVal[1]);
                    }
                    else if (sArg == "/exit")
                    {
                        m_bExit = true;
                    }
                    else if (sArg == "/accept")
                    {
                        m_bAcceptAgreement = true;
                        m_bHide = true;
                    }
                    else if (sArg == "/reject")
                    {
                        m_bRejectAgreement = true;
                    }
                    else
                    {
                        bOK = false;
                    }
                }
            }
            catch (Exception)
            {
                bOK = false;
            }
            return bOK;
        }


        private int m_nDelay = 0;
        private bool m_bExit = false;
        private bool m_bHide = false;
        private bool m_bAcceptAgreement = false;
        private bool m_bRejectAgreement = false;
    }
}
