using System;

namespace PluginLib
{
    /// <summary>
    /// An error raised by a plugin, carrying the ReturnCode that its methods hand back to the container.
    /// </summary>
    public class PluginException : Exception
    {
        private ReturnCode m_nCode;

        public PluginException(ReturnCode nCode, string sMessage)
            : base(sMessage)
        {
            m_nCode = nCode;
        }

        public ReturnCode Code
        {
            get { return m_nCode; }
        }
    }
}
