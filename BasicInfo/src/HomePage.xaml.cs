/*
 * Shows the plugin's collected values as a grouped, read-only grid. Each time the plugin raises
 * BasicInfoChanged, the page builds a fresh list of rows from the plugin's public fields and binds
 * a grouped view of it to the grid. Rows appear only after Init has subscribed and the plugin has
 * raised the event, so the page must be built with the plugin constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

using PluginLib;

namespace BasicInfo {
  /////////////////////////////////////////////////////////////////////////

  internal class BasicInfo {
    /// <summary>
    /// One grid row: GroupLabel selects the group header, and InfoLabel and InfoValue fill the two
    /// text columns.
    /// </summary>
    public BasicInfo() {
    }

    public string GroupLabel {
      get;
      set;
    }

    public string InfoLabel {
      get;
      set;
    }

    public string InfoValue {
      get;
      set;
    }
  }

  /////////////////////////////////////////////////////////////////////////

  public partial class HomePage : PluginPage {
    private static TraceSource tsTracer = new TraceSource( "BasicInfo.HomePage" );

    private BasicInfoPlugin m_piBasicInfo;

    public HomePage() {
      tsTracer.TraceEvent(TraceEventType.Error, 0, "[HomePage] Empty class constructor should not be used!");
      InitializeComponent();
    }

    public HomePage(Plugin piParent) : base(piParent) {
      tsTracer.TraceInformation("[HomePage] ==>");

      // Throws InvalidCastException if the parent is not a BasicInfoPlugin.
      m_piBasicInfo = (BasicInfoPlugin)piParent;

      // Required fields.
      m_sCaption = piParent.Caption;
      m_sPageName = "basicinfo.home";

      InitializeComponent();

      tsTracer.TraceInformation("[HomePage] <==");
    }

    public override uint Init(IPluginContainer picContainerApp) {
      tsTracer.TraceInformation("[Init] ==>");

      UInt32 nRC = base.Init(picContainerApp);

      m_piBasicInfo.BasicInfoChanged += this.BasicInfoChangedHandler;

      tsTracer.TraceInformation("[Init] <== nRC [{0}]", nRC);
      return nRC;
    }

    private void BasicInfoChangedHandler() {
      try {
        if (m_piBasicInfo == null) {
          return;
        }

        string lblBasicInformation = Properties.Resources.TSSForm_lblBasicInformation;
        string lblLastUpdateDate;

        // MinValue is the plugin's marker for no readable update-check date.
        if (m_piBasicInfo.m_dtLastCheckForUpdates == System.DateTime.MinValue) {
          lblLastUpdateDate = Properties.Resources.NoLastCheckForUpdates;
        }
        else {
          // Joins the date and time in the current culture's short formats, separated by a space.
          lblLastUpdateDate =
              m_piBasicInfo.m_dtLastCheckForUpdates.ToShortDateString() + " " +
              m_piBasicInfo.m_dtLastCheckForUpdates.ToShortTimeString();
        }

        // The first four rows share one group and the last row forms its own group. The update
        // date goes in InfoLabel with an empty value. The OS value joins name and service pack
        // with a space, leaving a trailing space if the service pack is empty.
        List<BasicInfo> bibs = new List<BasicInfo>() {
          new BasicInfo{ GroupLabel = lblBasicInformation, InfoLabel = Properties.Resources.TSSForm_lblModel,  InfoValue = m_piBasicInfo.m_sModel },
          new BasicInfo{ GroupLabel = lblBasicInformation, InfoLabel = Properties.Resources.TSSForm_lblSerial, InfoValue = m_piBasicInfo.m_sSerial },
          new BasicInfo{ GroupLabel = lblBasicInformation, InfoLabel = Properties.Resources.TSSForm_lbllPartNum, InfoValue = m_piBasicInfo.m_sPartNum },
          new BasicInfo{ GroupLabel = lblBasicInformation, InfoLabel = Properties.Resources.TSSForm_lblOsVer, InfoValue = m_piBasicInfo.m_sOsName + ' ' + m_piBasicInfo.m_sOsServicePack },
          new BasicInfo{ GroupLabel = Properties.Resources.TSSForm_lblLastUpdate, InfoLabel = lblLastUpdateDate, InfoValue = ""},
        };

        // A new list is built on every call, so each call gets a fresh default view, adds the
        // grouping once, and replaces the grid's previous rows.
        ICollectionView lcv = CollectionViewSource.GetDefaultView(bibs);
        lcv.GroupDescriptions.Add(new PropertyGroupDescription("GroupLabel"));
        BasicInfoGrid.ItemsSource = lcv;
      }
      catch (Exception ex) {
        // On failure the grid keeps whatever rows it showed before.
        tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
      }
    }
  }
}
