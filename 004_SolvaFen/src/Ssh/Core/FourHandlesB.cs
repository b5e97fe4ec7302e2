namespace Ssh.Core
{
	/// <summary>
	/// Same layout as FourHandles, but a separate type.
	/// </summary>
	struct FourHandlesB
	{
		public I First;
		public I Second;
		public I Third;
		public I Fourth;
	};
}
