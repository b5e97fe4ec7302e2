namespace Ssh.Core
{
	struct ThreeHandles
	{
		public I First;
		public I Second;
		public I Third;
	};
}
