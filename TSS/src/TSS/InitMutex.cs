using System;
using System.Threading;


namespace TSS
{
    class InitMutex
    {
        public InitMutex(string sMutexName)
        {
            if (string.IsNullOrEmpty(sMutexName))
            {
                throw new ArgumentException("Empty mutex name!");
            }
            m_sMutexName = sMutexName;
        }


        public void InitBegin()
        {
            m_mutexInitializing = new Mutex(true, m_sMutexName);
        }


        public void WaitForInitComplete()
        {
            Mutex mtx = Mutex.OpenExisting(m_sMutexName);
            mtx.WaitOne();
            mtx.ReleaseMutex();
        }


        public void InitEnd()
        {
            if (m_mutexInitializing != null)
            {
                m_mutexInitializing.ReleaseMutex();
                m_mutexInitializing.Close();
                m_mutexInitializing = null;
            }
        }


        private Mutex m_mutexInitializing;
        private string m_sMutexName = "";
    }
}
