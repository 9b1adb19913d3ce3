namespace SOLVEDEX.Net.Skeleton
{
	#region Version

	/// <summary>
	/// Version du protocole applicatif v34.
	/// </summary>
	public static class NetProtocolVersion
	{
		/// <summary>
		/// Version actuelle du protocole.
		/// </summary>
		public const byte Current = 34;

		/// <summary>
		/// Indique si une version reçue est acceptée.
		/// </summary>
		/// <param name="receivedVersion">Version lue dans uint8.</param>
		public static bool IsCompatible(byte receivedVersion)
		{
			// Only an exact match is accepted. Any older or newer version is refused.
			return receivedVersion == Current;
		}
	}
	#endregion
}
