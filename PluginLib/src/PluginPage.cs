using System;
using System.Windows.Controls;

namespace PluginLib
{
    /// <summary>
    /// A page (view) of a plugin. The owning Plugin creates its pages, and its Init, Start, Stop,
    /// Save and Refresh pass on to each of them.
    /// </summary>
    public class PluginPage : UserControl
    {
        protected Plugin           m_piParent;
        protected IPluginContainer m_picContainerApp;

        // Required fields, set by the derived page.
        protected string           m_sCaption  = "";
        protected string           m_sPageName = "";

        // Only for XAML; a page is built with its plugin.
        public PluginPage()
        {
        }

        public PluginPage(Plugin piParent)
        {
            m_piParent = piParent;
        }

        public string PageName
        {
            get { return m_sPageName; }
        }

        public virtual uint Init(IPluginContainer picContainerApp)
        {
            m_picContainerApp = picContainerApp;
            return (uint)ReturnCode.Success;
        }

        public virtual uint Start()
        {
            return (uint)ReturnCode.Success;
        }

        public virtual uint Stop(ActionCode bSuspend)
        {
            return (uint)ReturnCode.Success;
        }

        public virtual uint Save()
        {
            return (uint)ReturnCode.Success;
        }

        public virtual void Refresh(ActionCode bRefresh)
        {
        }
    }
}
