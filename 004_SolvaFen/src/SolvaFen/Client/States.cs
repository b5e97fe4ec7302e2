#region Using Directives


#endregion

namespace SolvaFen.Client
{
	/// <summary>
	/// Possible States for an FTP Client
	/// </summary>
	public enum States
	{
		/// <summary>Not connected. Outside stimulus is needed</summary>
		Disconnected,
		/// <summary>Connecting</summary>
		Connecting,
		/// <summary>Setting up SSL/TLS or other encryption</summary>
		Encrypting,
		/// <summary>Logging in</summary>
		LogonInProgress,
		/// <summary>Connected and command established and ready for use</summary>
		Connected,
		/// <summary>Find where to connect data channel, and/or getting on/off data channel (ie PASV, PORT, EPSV, EPRT)</summary>
		GettingDataChannel,
		/// <summary>Connecting/Setting up data channel</summary>
		ConnectingDataChannel,
		/// <summary>CD or CDUP</summary>
		ChangingDirectory,
		/// <summary>Getting remote file size</summary>
		CheckRemoteSize,
		/// <summary>REST</summary>
		SettingRestPosition,
		/// <summary>MKD</summary>
		MakingDirectory,
		/// <summary>RMD</summary>
		RemovingDirectory,
		/// <summary>DELE</summary>
		RemovingFile,
		/// <summary>RNFR and RNTO</summary>
		RenamingFile,
		/// <summary>TYPE</summary>
		SettingTransferMode,
		/// <summary>Any LIST command</summary>
		ListingDirectory,
		/// <summary>A read from the data channel</summary>
		Receiving,
		/// <summary>A write to the data channel</summary>
		Sending,
		/// <summary>Site and Quote</summary>
		Executing,
		/// <summary>Connecting to a Proxy Server</summary>
		ProxyConnecting,
		/// <summary>Shutting down command and data connection.</summary>
		Disconnecting,
		/// <summary>Setting up the data channel</summary>
		SettingDataChannel,
		/// <summary>CCC</summary>
		ClearingCommandChannel,
		/// <summary>Calculating the remote CRC</summary>
		CalculatingRemoteCRC,
		/// <summary>CHMOD, changing path and file attributes</summary>
		SettingAttributes,
		/// <summary>Getting attributes</summary>
		GettingAttributes,
		/// <summary>Setting the date</summary>
		SettingDate,
		/// <summary>Verifying the Directory</summary>
		CheckingDirectory,
		/// <summary>Aborting</summary>
		Aborting,
		/// <summary>Setting compression on the connection</summary>
		SettingCompression,

	}
}
