using System;
using PrivotixXmlData;

namespace SwUpdates
{
    public class SwUpdatesChangedEventArgs : EventArgs
    {
        public enum ChangeType
        {
            N_UPDATE_IGNORED,
            N_UPDATE_UNIGNORED,
            N_SERVER_REFRESH,
            N_UPDATES_MODIFIED
        }

        private SwUpdate m_swu;
        private ChangeType m_nChange;

        // The software update concerned (null for a change to the whole list)
        public SwUpdate SwUpdate
        {
            get { return m_swu; }
        }

        public ChangeType Change
        {
            get { return m_nChange; }
        }

        public SwUpdatesChangedEventArgs(SwUpdate swu, ChangeType nChange)
        {
            m_swu = swu;
            m_nChange = nChange;
        }
    }
}
