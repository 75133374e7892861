using System;
using System.Net.NetworkInformation;


namespace TSensLib
{
    /// <summary>
    /// System event notification: network state.
    /// </summary>
    public static class Sens
    {
        /// <summary>
        /// True if a network connection is up.
        /// </summary>
        public static bool NetworkIsConnected
        {
            get
            {
                bool bRetVal = false;
                try
                {
                    bRetVal = NetworkInterface.GetIsNetworkAvailable();
                }
                catch (Exception)
                {
                }
                return bRetVal;
            }
        }
    }
}
