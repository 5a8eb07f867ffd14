namespace libPCSC.pcscRemote
{
	/// <summary>Logging state for command and response APDUs.</summary>
	public enum LogState
		: int
	{
		/// <summary>
		/// Values combine as flags: CRAPDU is RAPDU (1) plus CAPDU (16), so 1 | 16 = 17.
		/// </summary>
		NoLog = 0,
		RAPDU = 1,
		CAPDU = 16,
		CRAPDU = 17
	}
}
