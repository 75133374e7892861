using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Threading;

namespace TSS
{
    /// <summary>
    /// Interaction logic for PrivacyForm.xaml
    /// </summary>
    public partial class PrivacyForm : Window
    {
        public enum PrivacyResult { Accept = 0, Decline = 1, Remind = 2, None = 3 };

        private int m_nRemindDays;
        private bool m_bAgreementAccepted;
        private bool m_bButtonCloseEvent;
        private bool m_bTSSOOBEActivated;
        private double m_centerx;
        private bool m_isportrait;

        public Int32 RemindMeDays
        {
            get { return m_nRemindDays; }
        }

        /// <summary>
        /// Gets or sets the result of the PrivacyForm.
        /// </summary>
        /// <value>The result.</value>
        public PrivacyResult Result
        {
            get;
            set;
        }
        
        public PrivacyForm()
        {
            InitializeComponent();
            Result = PrivacyResult.None;
            string strAccept = TSS.ResxPrivacyForm.PrivacyForm.btnAccept_Text;
        }


        private string m_sRegion= "";
        private double m_scaling = 1.0;

        public PrivacyForm(bool bAgreementAccepted, string sRegion, bool bTSSOOBEActivated, bool isportrait, double centerx, double scaling)
        {
            m_bAgreementAccepted = bAgreementAccepted;
            m_sRegion = sRegion;
            m_bTSSOOBEActivated = bTSSOOBEActivated;
            m_scaling = scaling;
            m_centerx = centerx;
            m_isportrait = isportrait;

            InitializeComponent();
        }

        /// <summary>
        /// If the app own the popup position, we need to get the main window position to calculate the actual position for popup.
        /// </summary>
        private void PositionWindow()
        {
            double screenWidth = SystemParameters.MaximizedPrimaryScreenWidth;

            try
            {
                if (!m_isportrait)
                {
                    this.Left = m_centerx - this.Width / 2;
                }

                double newCenterX = m_centerx + (vbPrivacyForm.Width / 2);

                if (newCenterX > screenWidth)
                {
                    double tempCenterX = newCenterX - screenWidth;
                    double tempLeft = this.Left - tempCenterX;

                    if (tempLeft > 0)
                    {
                        this.Left = tempLeft;
                    }
                    else
                    {
                        this.Left = 0;
                    }
                }

                //second pass - adjust for scaling if we are running under scaling
                vbPrivacyForm.Width = vbPrivacyForm.MaxWidth * m_scaling;
            }
            catch { }
        }

        /// <summary>
        /// For OEM system, OOBE replace the vendor string with OEM name in the main UI and 2 privacy forms.
        /// This routines make the change for the string in the 2 privacy form as required by OEM.
        /// </summary>
        private void OverlayControlLabels()
        {
            if (m_bTSSOOBEActivated == true)
            {
                labelHeader.Content = Properties.Resources.PrivacyForm_labelHeader_OE;
                btnAccept.Content = Properties.Resources.PrivacyForm_btnAccept_OE;
                btnDecline.Content = Properties.Resources.PrivacyForm_btnDecline_OE;
            }
        }

		void PrivacyForm_FormClosing(object sender, CancelEventArgs e)
		{
			if (PrivacyResult.Decline == Result)
			{
				if (m_bButtonCloseEvent)
				{
					e.Cancel = true;
				}
				else
				{
                    // ask if he/she really want to deny the privacy agreement
                    string strTitle = Properties.Resources.ApplicationTitle;

                    string strMessage = (m_bTSSOOBEActivated == true) ? Properties.Resources.ConfirmDenyPrivacy_OE : Properties.Resources.ConfirmDenyPrivacy;

                    bool bAllowMsgOffscreen = true;

					if (PluginLib.MessageBox.Show(strMessage, strTitle, MessageBoxButton.YesNo, MessageBoxImage.Question, this, bAllowMsgOffscreen) == MessageBoxResult.No)
					{
						Result = m_bAgreementAccepted ? PrivacyResult.Accept : PrivacyResult.Decline;
						e.Cancel = true;
					}
				}
			}

			m_bButtonCloseEvent = false;
		}

        private string SelectAccessAgreement()
        {
            string strTemp = "";
            switch (m_sRegion)
            {
                case "TAIS":
                    strTemp = (m_bTSSOOBEActivated == true) ? Properties.Resources.AccessAgreement_TAIS_OE : Properties.Resources.AccessAgreement_TAIS;
                    break;
                case "TAP":
                    strTemp = Properties.Resources.AccessAgreement_TAP;
                    break;
                case "TCL":
                    strTemp = Properties.Resources.AccessAgreement_TCL;
                    break;
                case "TDMK":
                    strTemp = Properties.Resources.AccessAgreement_TDMK;
                    break;
                case "TIPL":
                    strTemp = Properties.Resources.AccessAgreement_TIPL;
                    break;
                case "TJPN":
                    strTemp = Properties.Resources.AccessAgreement_TJPN;
                    break;
                case "TPCS":
                    strTemp = Properties.Resources.AccessAgreement_TPCS;
                    break;
                case "TRO":
                    strTemp = (m_bTSSOOBEActivated == true) ? Properties.Resources.AccessAgreement_TRO_OE : Properties.Resources.AccessAgreement_TRO;
                    break;
                case "TSP":
                    strTemp = Properties.Resources.AccessAgreement_TSP;
                    break;
                default:
                    string applicationException = String.Format("Unsupported region: {0}", m_sRegion);
                    throw new ApplicationException(applicationException);
            }
            return strTemp;
        }

        private void PrivacyForm_Load(object sender, RoutedEventArgs e)
        {
            PositionWindow();

            richTextAgreement.Text = SelectAccessAgreement();

            // Check to see if the EULA wizard is ON
            SolvimexEulaWizard tew = new SolvimexEulaWizard();
            bool bIsTEWActive = tew.TEWActive();

            // if user already accepted EULA or TEW is active
            if (m_bAgreementAccepted || bIsTEWActive)
            {
                btnRemind.Visibility = Visibility.Hidden;
                lblIn.Visibility = Visibility.Hidden;
                comboDays.Visibility = Visibility.Hidden;
                lblDays.Visibility = Visibility.Hidden;
                btnAccept.Content = TSS.Properties.Resources.OK;
            }
            else // when privacy is first shown to user
            {
                // set value to 7 days
                comboDays.SelectedIndex = 6;
            }

            OverlayControlLabels();
            // set result to Accept when user already accepted BUT remind him later OR
            // set result to Decline when user hasn't accepted the agreement yet
            Result = m_bAgreementAccepted ? PrivacyResult.Accept : PrivacyResult.Decline;
        }

        private void btnRemind_Click(object sender, RoutedEventArgs e)
        {
            m_nRemindDays = Convert.ToInt32(comboDays.Text);
            Result = PrivacyResult.Remind;
            DialogResult = true;
            Close();
		}

        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
			Result = PrivacyResult.Accept;
            DialogResult = true;
        }

        private void btnDecline_Click(object sender, RoutedEventArgs e)
        {
			Result = PrivacyResult.Decline;
            DialogResult = true;
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            m_bButtonCloseEvent = true;
            DialogResult = false;
            Close();
        }

        private void PrivacyForm_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (MouseButtonState.Pressed == e.ButtonState)
                this.DragMove();
        }

        private void comboDays_DropDownOpened(object sender, EventArgs e)
        {
            // This try-catch is added just to be safe
            try 
            {
                // We use dispatcher since at this point comboBox is not yet updated and for that reason we have to use it in another thread
                comboDays.Dispatcher.BeginInvoke(new Action(ComboBoxViewWorkaround), new object[] { /* Params for function */ }); 
            }
            catch { }
        }
        /// <summary>
        /// ComboBox View when first opened doesn't chage it's position, either item, scroll, highlight, ect.
        /// This function overcoms this by selecting it like the item was hovered
        /// </summary>
        private void ComboBoxViewWorkaround()
        {
            // This try-catch is added just to be safe
            try
            {
                // We have to get selected item object so we can set it's view
                Int32 index = comboDays.SelectedIndex;

                if (index < 0)
                    return;

                // item names are numbered from 1
                ComboBoxItem item = comboDays.FindName("item" + (index + 1).ToString()) as ComboBoxItem;

                if (item != null)
                    item.BringIntoView();
            }
            catch { }
        }
    }
}
