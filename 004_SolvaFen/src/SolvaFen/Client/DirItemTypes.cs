#region Using Directives


#endregion

namespace SolvaFen.Client
{
	/// <summary>
	/// DirItem types
	/// </summary>
	public enum DirItemTypes
	{
		/// <summary>A directory</summary>
		Directory,
		/// <summary>A symlink</summary>
		Symlink,
		/// <summary>A file</summary>
		File,
		/// <summary>A temporary item</summary>
		Temporary,
		/// <summary>Don't know</summary>
		Unknown,
	}
}
