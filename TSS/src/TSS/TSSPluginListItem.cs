using System;
using System.ComponentModel;


namespace TSS
{
    /// <summary>
    /// One plugin entry of the main window's plugin list (bound by ListBoxLeftMenu).
    /// </summary>
    public class TSSPluginListItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public uint ID { get; set; }

        public string Name { get; set; }

        public string sText { get; set; }

        // Tool tip, changed while shown (user messages)
        public string sTipInfo
        {
            get { return m_sTipInfo; }
            set
            {
                m_sTipInfo = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("sTipInfo"));
                }
            }
        }

        public EventHandler OnPluginButton { get; set; }

        public EventHandler OnPluginButtonMouseLeave { get; set; }

        private string m_sTipInfo;
    }
}
