using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

using PluginLib;

namespace PluginLibWB
{
	/// <summary>
	/// Interaction logic for PluginLibWB.xaml
	/// </summary>
	public partial class PluginLibWBCtrl : System.Windows.Controls.UserControl
	{
		private delegate void NavigateDelegate(string s);

		public Uri Source
		{
			get
			{
				if ((null != m_wbWindow) && m_started)
				{
					return m_wbWindow.m_webbrowser.Source;
				}

				return null;
			}

			set
			{
				if ((null != m_wbWindow) && m_started)
				{
					m_wbWindow.m_webbrowser.Source = value;
				}
			}
		}

		public void NavigateToString(string htmlcontent)
		{
			if ((null != m_wbWindow) && m_started)
			{
				this.Dispatcher.BeginInvoke(new NavigateDelegate(m_wbWindow.m_webbrowser.NavigateToString),
					htmlcontent);
			}
		}

		private WebBrowserWindow m_wbWindow = null;
		private bool m_started = false;

		public uint TssStart()
		{
			System.Diagnostics.Trace.TraceInformation("----- TssStart [{0}]", this.Name);

			if(m_started) // Already started
			{
				System.Diagnostics.Trace.TraceInformation("----- TssStart [{0}] ALREADY STARTED", this.Name);

				return 0;
			}

			if (this.IsLoaded == false)
			{
				return 1; // Indicate failure so caller can try again when loaded
			}

			try
			{

				Window parent = Window.GetWindow(this);

				if ((null == parent) || (!parent.IsLoaded))
				{
					return 2;
				}

				if (null == m_wbWindow)
				{
					m_wbWindow = new WebBrowserWindow();

					if(null != m_wbWindow)
					{
						m_wbWindow.Owner = parent;
					}
				}

				if (null == m_wbWindow)
				{
					return 3;
				}

				OnParentWindowLocationChanged();

				if(this.IsVisible)
				{
					m_wbWindow.Show();
				}

				parent.LocationChanged += new EventHandler(OnParentWindowLocationChangedHandler);

				m_wbWindow.IsVisibleChanged += new DependencyPropertyChangedEventHandler(BrowserWindow_IsVisibleChanged_1);

				Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);

				m_started = true;
			}
			catch (Exception)
			{
				return 4;
			}

			return 0; // Success
		}

		public uint TssStop()
		{
			System.Diagnostics.Trace.TraceInformation("----- TssStop [{0}]", this.Name);

			try
			{
				if (null == m_wbWindow) { return 0; }

				SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
				m_wbWindow.IsVisibleChanged -= BrowserWindow_IsVisibleChanged_1;

				if (null != m_wbWindow.Owner)
				{
					m_wbWindow.Owner.LocationChanged -= OnParentWindowLocationChangedHandler;

					m_wbWindow.IsEnabled = false;
					m_wbWindow.Owner = null;
				}

				// Call close when TssStop is used; we need to set our flag
				// that we accept closing
				m_wbWindow.m_webbrowser.Visibility = Visibility.Hidden;
				m_wbWindow.m_bAllowClose = true;
				m_wbWindow.Close();
				m_wbWindow = null;	// a closed window can't be shown again: the next start makes a new one

				m_started = false;
			}
			catch (Exception)
			{
				return 4;
			}

			return 0; // Success
		}

		// Shows the browser window anew over the control, e.g. after the host's layout or display changed.
		public void TssRefresh()
		{
			if ((null != m_wbWindow) && m_started)
			{
				OnParentWindowLocationChanged();
				m_wbWindow.Visibility = this.IsVisible ? Visibility.Visible : Visibility.Hidden;
			}
		}

		public PluginLibWBCtrl()
		{
			this.InitializeComponent();
		}

		private void UserControl_IsVisibleChanged_1(object sender, DependencyPropertyChangedEventArgs e)
		{
			try
			{
				if (null == m_wbWindow) { return; }
				if (!m_wbWindow.IsEnabled) { return; }

				bool bShow = (bool)e.NewValue;

				// Window might not have been moved to the control's current location yet,
				// so move it again to place it in the correct location
				if (bShow)
				{ OnParentWindowLocationChanged(); }


				m_wbWindow.Visibility = bShow ? Visibility.Visible : Visibility.Hidden;
			}
			catch (Exception)
			{
			}
		}

		// Just as precaution, track when webbrowser window may be shown through some other
		// event while the UserControl is hidden; we will then just hide the window again
		private void BrowserWindow_IsVisibleChanged_1(object sender, DependencyPropertyChangedEventArgs e)
		{
			try
			{
				if (!this.IsVisible && ((bool)e.NewValue))
				{
					// e.NewValue == true indicates that the window is being shown, so hide it
					this.Dispatcher.BeginInvoke(new System.Action(this.DoHideBrowserWindow), new object[] { });
				}
			}
			catch (Exception)
			{
			}
		}

		private void DoHideBrowserWindow()
		{
			m_wbWindow.Visibility = Visibility.Hidden;
		}

		private void UserControl_SizeChanged_1(object sender, SizeChangedEventArgs e)
		{
			OnParentWindowLocationChanged();
		}

		private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
		{
			OnParentWindowLocationChanged();
		}

		private void OnParentWindowLocationChangedHandler(object sender, EventArgs e)
		{
			OnParentWindowLocationChanged();
		}

		private void OnParentWindowLocationChanged()
		{
			try
			{
				// Validate that all is valid
				if((null == m_wbWindow) || (!m_wbWindow.IsEnabled)) { return; }

				PresentationSource source = PresentationSource.FromVisual(this);
				if (null == source) { return; }

				System.Windows.Media.Matrix inverseMatrix = source.CompositionTarget.TransformFromDevice;

				// Figure out where this control would be
				Point controlTopLeft = inverseMatrix.Transform(
					PointToScreen(new Point(0, 0)));

				Point controlBottomRight = source.CompositionTarget.TransformFromDevice.Transform(
					PointToScreen(new Point(ActualWidth, ActualHeight)));

				//////////////////////////////////////////////////////////////////////////
				// Make sure control is not cut off in owner parent

				double dxParent = m_wbWindow.Owner.Left;
				double dyParent = m_wbWindow.Owner.Top;

				double dxParentEnd = m_wbWindow.Owner.Left + m_wbWindow.Owner.Width;
				double dyParentEnd = m_wbWindow.Owner.Top + m_wbWindow.Owner.Height;

				const double dblPadding = 8.0;

				if (controlTopLeft.X < dxParent)
				{
					controlTopLeft.X = dxParent + dblPadding;
				}

				if (controlTopLeft.Y < dyParent)
				{
					controlTopLeft.Y = dyParent + dblPadding;

				}

				if (controlBottomRight.X > dxParentEnd)
				{
					controlBottomRight.X = dxParentEnd - dblPadding;
				}

				if (controlBottomRight.Y > dyParentEnd)
				{
					controlBottomRight.Y = dyParentEnd - dblPadding;
				}

				//////////////////////////////////////////////////////////////////////////

				// Calculate width and height
				double cx = controlBottomRight.X - controlTopLeft.X;
				double cy = controlBottomRight.Y - controlTopLeft.Y;

				if (cx < 2.0) { cx = 2.0; }
				if (cy < 2.0) { cy = 2.0; }

				// Move and size window
				m_wbWindow.Top = controlTopLeft.Y;
				m_wbWindow.Left = controlTopLeft.X;

				// Need to subtract couple pixels from height and width to make sure
				// WebBrowser doesn't overlap
				m_wbWindow.Height = cy - 2.0;
				m_wbWindow.Width = cx - 2.0;
			}
			catch (Exception)
			{
				// Purposely ignore exceptions, if we cannot move window, do nothing
			}
		}
	}
}
