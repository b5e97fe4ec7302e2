#region Using Directives


#endregion

namespace SolvaFen.Client
{
	/// <summary>
	/// Integrity check method
	/// </summary>
	public enum IntegrityCheckTypes
	{
		/// <summary>CRC</summary>
		CRC,
		/// <summary>MD5</summary>
		MD5,
		/// <summary>SHA1</summary>
		SHA1,
	}
}
