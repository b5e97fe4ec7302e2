namespace Ssh.Core
{
	struct FourHandles
	{
		public I First;
		public I Second;
		public I Third;
		public I Fourth;
	};
}
