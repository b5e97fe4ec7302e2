#region Using Directives


#endregion

namespace SolvaFen.Client
{
	/// <summary>
	/// Timezones to use
	/// </summary>
	public enum TimezonesEnum
	{
		/// <summary>
		/// Local zone - all times you work with are modified to match this time zone.
		/// </summary>
		ZoneLocal,
		/// <summary>
		/// UTC - All times you work with are converted to and from this time zone.
		/// </summary>
		ZoneUTC,

	}
}
