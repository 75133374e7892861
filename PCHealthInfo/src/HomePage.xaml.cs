/*
 * The plugin's page: the data collection agreement for the machine's region, and the user's choice
 * to enable or disable the transfer of health data. The choice is the plugin's Settings property
 * HealthDataTransfer (2 enabled, 1 disabled), written through the service; the service posts the
 * health logs only while it is 2.
 */
using System;
using System.Diagnostics;
using System.Windows;

using PluginLib;
using libTMachInfo;

namespace PCHealthInfo
{
    public partial class HomePage : PluginPage
    {
        private static TraceSource tsTracer = new TraceSource("PCHealthInfo.HomePage");

        // TSS OOBE registry key (as TSS reads it)
        private const string m_csTSSOOBEActivatedPath = @"HKLM\SOFTWARE\SOLVIMEX\OOBE_EULA";
        private const string m_csTSSOOBEActivatedValue = "TSS OOBE Activated";

        private PCHealthInfoPlugin m_piPCHealthInfo;
        private string m_sRegion = "";
        private bool m_bTSSOOBEActivated = false;

        //
        // This empty class constructor should not be used! It is provided only to allow instantiation
        //  from xaml files, which should also never be done!
        //
        public HomePage()
        {
            tsTracer.TraceEvent(TraceEventType.Error, 0, "[HomePage] Empty class constructor should not be used!");
            InitializeComponent();
        }

        public HomePage(Plugin piParent)
            : base(piParent)
        {
            tsTracer.TraceInformation("[HomePage] ==>");

            m_piPCHealthInfo = (PCHealthInfoPlugin)piParent;
            m_sCaption = Properties.Resources.HomePageCaption;
            m_sPageName = "pchealthinfo.home";

            InitializeComponent();

            tsTracer.TraceInformation("[HomePage] <==");
        }

        public override uint Init(IPluginContainer picContainerApp)
        {
            tsTracer.TraceInformation("[Init] ==>");
            uint nRC = base.Init(picContainerApp);

            CMachInfo machInfo = new CMachInfo();
            machInfo.GetRegion(out m_sRegion);

            int nTSSOOBEActivated = 0;
            machInfo.ReadRegistry(out nTSSOOBEActivated, m_csTSSOOBEActivatedPath, m_csTSSOOBEActivatedValue);
            m_bTSSOOBEActivated = (nTSSOOBEActivated == 1);

            m_tbAgreement.Text = SelectAccessAgreement();
            OverlayControlLabels();
            ShowDataTransfer();

            tsTracer.TraceInformation("[Init] <== nRC [{0}] m_sRegion [{1}]", nRC, m_sRegion);
            return nRC;
        }

        /// <summary>
        /// The agreement text for the region, in its OOBE (_OE) and non PC Health Monitor (_TPIP) forms.
        /// </summary>
        private string SelectAccessAgreement()
        {
            bool bTPIP = !m_piPCHealthInfo.IsPCHM();
            string strTemp = "";
            switch (m_sRegion)
            {
                case "TAIS":
                    if (m_bTSSOOBEActivated == true)
                    {
                        strTemp = bTPIP ? Properties.Resources.AccessAgreement_TAIS_OE_TPIP : Properties.Resources.AccessAgreement_TAIS_OE;
                    }
                    else
                    {
                        strTemp = bTPIP ? Properties.Resources.AccessAgreement_TAIS_TPIP : Properties.Resources.AccessAgreement_TAIS;
                    }
                    break;
                case "TAP":
                    strTemp = bTPIP ? Properties.Resources.AccessAgreement_TAP_TPIP : Properties.Resources.AccessAgreement_TAP;
                    break;
                case "TCL":
                    strTemp = bTPIP ? Properties.Resources.AccessAgreement_TCL_TPIP : Properties.Resources.AccessAgreement_TCL;
                    break;
                case "TDMK":
                    strTemp = bTPIP ? Properties.Resources.AccessAgreement_TDMK_TPIP : Properties.Resources.AccessAgreement_TDMK;
                    break;
                case "TIPL":
                    strTemp = bTPIP ? Properties.Resources.AccessAgreement_TIPL_TPIP : Properties.Resources.AccessAgreement_TIPL;
                    break;
                case "TJPN":
                    strTemp = bTPIP ? Properties.Resources.AccessAgreement_TJPN_TPIP : Properties.Resources.AccessAgreement_TJPN;
                    break;
                case "TPCS":
                    strTemp = bTPIP ? Properties.Resources.AccessAgreement_TPCS_TPIP : Properties.Resources.AccessAgreement_TPCS;
                    break;
                case "TRO":
                    if (m_bTSSOOBEActivated == true)
                    {
                        strTemp = bTPIP ? Properties.Resources.AccessAgreement_TRO_OE_TPIP : Properties.Resources.AccessAgreement_TRO_OE;
                    }
                    else
                    {
                        strTemp = bTPIP ? Properties.Resources.AccessAgreement_TRO_TPIP : Properties.Resources.AccessAgreement_TRO;
                    }
                    break;
                case "TSP":
                    strTemp = bTPIP ? Properties.Resources.AccessAgreement_TSP_TPIP : Properties.Resources.AccessAgreement_TSP;
                    break;
                default:
                    string applicationException = String.Format("Unsupported region: {0}", m_sRegion);
                    throw new ApplicationException(applicationException);
            }
            return strTemp;
        }

        /// <summary>
        /// For OEM system, OOBE replaces the vendor strings of the page's labels.
        /// </summary>
        private void OverlayControlLabels()
        {
            if (m_bTSSOOBEActivated == true)
            {
                m_lblHeader.Content = Properties.Resources.HomePage_m_lblHeader_OE;
                m_gbDataTx.Header = Properties.Resources.HomePage_m_gbDataTx_OE;
                m_rbEnableDataTx.Content = Properties.Resources.HomePage_m_rbEnableDataTx_OE;
                m_rbDisableDataTx.Content = Properties.Resources.HomePage_m_rbDisableDataTx_OE;
            }
        }

        // No button is checked while the user has not chosen yet.
        private void ShowDataTransfer()
        {
            m_rbEnableDataTx.IsChecked = (m_piPCHealthInfo.HealthDataTransfer == true);
            m_rbDisableDataTx.IsChecked = (m_piPCHealthInfo.HealthDataTransfer == false);
        }

        private void DataTx_Click(object sender, RoutedEventArgs e)
        {
            bool bEnable = (m_rbEnableDataTx.IsChecked == true);
            tsTracer.TraceInformation("[DataTx_Click] ==> bEnable [{0}]", bEnable);

            if (m_piPCHealthInfo.HealthDataTransfer != bEnable)
            {
                m_piPCHealthInfo.HealthDataTransfer = bEnable;
                m_piPCHealthInfo.SetTabImage();

                // HealthDataTransfer goes to the service now, not only at TSS's next Save.
                uint nRC = m_piPCHealthInfo.Save();
                if (nRC != (uint)ReturnCode.Success)
                {
                    tsTracer.TraceEvent(TraceEventType.Warning, 0, "[DataTx_Click] Save failed [{0}]", nRC);
                }
            }

            tsTracer.TraceInformation("[DataTx_Click] <==");
        }
    }
}
