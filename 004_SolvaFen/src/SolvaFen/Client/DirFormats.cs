#region Using Directives


#endregion

namespace SolvaFen.Client
{
	/// <summary>
	/// Directory listing formats
	/// </summary>
	public enum DirFormats
	{
		/// <summary>Unknown directory format</summary>
		Auto,
		/// <summary>Unix</summary>
		UNIX,
		/// <summary>Win2K and NT</summary>
		Windows,
		/// <summary>VShell uses a Unix directory list format</summary>
		VShell,
		/// <summary>AS400</summary>
		AS400,
		/// <summary>MVS</summary>
		MVS,
		/// <summary>VMS</summary>
		VMS,
		/// <summary>Lotus Notes FTP server uses a UNIX like listing format.</summary>
		L8,
		/// <summary>GXS/Templar/NetSol</summary>
		GXS,
		/// <summary>IBM POS - A bit like a weird Windows format</summary>
		IBMPOS,
		/// <summary>Azure</summary>
		Azure,
	}
}
