namespace KeepAliveService
{
	/// <summary>
	/// CRM 4.0's saved view query types (savedquery.querytype), named in VIEWTYPES=.
	/// </summary>
	public enum QueryTypes
	{
		MainApplicationView = 0,
		AdvancedSearch = 1,
		SubGrid = 2,
		QuickFindSearch = 4,
		Reporting = 8,
		OfflineFilters = 16,
		LookupView = 64,
		SMAppointmentBookView = 128,
		OutlookFilters = 256,
		AddressBookFilters = 512,
		MainApplicationViewWithoutSubject = 1024,
		SavedQueryTypeOther = 2048,
		OfflineTemplate = 8192
	}
}
