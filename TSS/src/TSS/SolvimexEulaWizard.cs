using System;
using libTMachInfo;
using System.Diagnostics;


namespace TSS
{
    class SolvimexEulaWizard
    {
        static private TraceSource tsTracer = new TraceSource("TSS.SolvimexEULAWizard");

        private const string sTEWPath = "HKLM\\Software\\Solvimex\\TosEULAWiz";
        private const string sTEWStatePath = "HKLM\\Software\\Solvimex\\TosEULAWiz\\State";


        /// <summary>
        /// check to see if TEW has been activated on the system
        /// </summary>
        /// <returns>true if TEW is active, otherwise false</returns>
        public bool TEWActive()
        {
            int nTEWExist = 0;
            CMachInfo mi = new CMachInfo();

            CMachInfo.ReturnCode rc = mi.ReadRegistry(out nTEWExist,
                sTEWPath, "TEWExist");
            return (rc == CMachInfo.ReturnCode.RC_SUCCESS && nTEWExist == 1);
        }


        /// <summary>
        /// check the state TEW has set
        /// </summary>
        /// <returns>true if TEW has been accepted or undefined, false if TEW has not
        /// been accepted, null if TEW not activated on the system</returns>
        public bool? CheckEULAState()
        {
            bool? bRetVal = null;

            if (TEWActive())
            {
                int nEULAState = 0;
                CMachInfo mi = new CMachInfo();

                CMachInfo.ReturnCode rc = mi.ReadRegistry(out nEULAState,
                    sTEWStatePath, "TSS");
                bRetVal = (nEULAState == 1);
            }
            return bRetVal;
        }


        /// <summary>
        /// save the state of the TSS/TEWWrapper EULA acceptance
        /// </summary>
        /// <param name="nAccepted">0 = TEW rejected, 1 TEW accepted</param>
        /// <returns>true if state saved successfully to registry, false if
        /// TEW not activated to accept state</returns>
        public bool SaveEULAState(UInt32 nAccepted)
        {
            bool bRetVal = true;

            if (TEWActive())
            {
                CMachInfo mi = new CMachInfo();

                CMachInfo.ReturnCode rc = mi.WriteRegistryDword(sTEWStatePath, "TSS", nAccepted);
                bRetVal = (rc == CMachInfo.ReturnCode.RC_SUCCESS);
            }
            return bRetVal;
        }
    }
}
