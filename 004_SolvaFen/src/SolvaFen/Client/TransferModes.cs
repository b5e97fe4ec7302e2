#region Using Directives


#endregion

namespace SolvaFen.Client
{
	/// <summary>
	/// Modes that files are transferred in
	/// </summary>
	public enum TransferModes
	{
		/// <summary>Binary</summary>
		Binary,
		/// <summary>ASCII</summary>
		AscII,
	}
}
