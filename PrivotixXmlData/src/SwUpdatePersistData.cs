namespace PrivotixXmlData
{
	// The state of a software update that the SwUpdates plug-in saves between runs.
	public class SwUpdatePersistData
	{
		public string DataId { get; private set; }
		public bool Downloaded { get; set; }
		public bool Ignore { get; set; }
		public bool Installed { get; set; }
		public bool Presented { get; set; }
		public bool Viewed { get; set; }

		public SwUpdatePersistData(string sDataId)
		{
			DataId = sDataId;
		}
	}	// class SwUpdatePersistData
}	// namespace PrivotixXmlData
