using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Security.Permissions;

using PluginLib;

namespace PluginLibWB
{
	/// <summary>
	/// Interaction logic for WebBrowserWindow.xaml
	/// </summary>
	public partial class WebBrowserWindow : Window
	{
		public bool m_bAllowClose = false;

		internal WebBrowserWindow()
		{
			this.InitializeComponent();
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			if (m_bAllowClose)
			{
				base.OnClosing(e);
				e.Cancel = false;
			}
			else
			{
				e.Cancel = true;

				// We do not want to close. This is only a custom control
				// so we should just hide the window
				// Usually is hidden when all controls are hidden, control's
				// IsVisibleChanged event will handle that
			}
		}

		private void Details_Navigating(object sender, NavigatingCancelEventArgs args)
		{
			System.Diagnostics.Trace.TraceInformation("[Details_Navigating] ==>");

			if ((null == args) || (null == args.Uri)) { return; }

			string sUrl = args.Uri.ToString();
			System.Diagnostics.Trace.TraceInformation("URL [{0}]", sUrl);

			if (sUrl != "about:blank")
			{
				args.Cancel = true;

				if (!IsBrowserUri(args.Uri))
				{
					System.Diagnostics.Trace.TraceInformation("[Details_Navigating] <==");
					return;
				}

				try
				{
					ProcessStartInfo psi = new ProcessStartInfo();
					psi.UseShellExecute = true;
					psi.FileName = sUrl;
					Process.Start(psi);
				}
				catch (Exception ex)
				{
					PluginLib.MessageBox.Show(ex.Message, string.Empty, MessageBoxButton.OK,
						MessageBoxImage.Error, null, true);
				}
			}

			System.Diagnostics.Trace.TraceInformation("[Details_Navigating] <==");
		}

		private static bool IsBrowserUri(Uri uri)
		{
			return uri.IsAbsoluteUri &&
				(string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
				 string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
		}
	}
}
