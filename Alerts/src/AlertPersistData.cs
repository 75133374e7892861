namespace Alerts
{
	// The state of an alert that the Alerts plug-in saves between runs
	// (under ...\Plugins\alerts\Data Items\<id>, read by the service's ClientBehavior).
	public class AlertPersistData
	{
		public string DataId { get; private set; }
		public bool Deleted { get; set; }
		public bool Presented { get; set; }
		public bool Viewed { get; set; }

		public AlertPersistData(string sDataId)
		{
			DataId = sDataId;
		}
	}	// class AlertPersistData
}	// namespace Alerts
