using SOLVEDEX.Net.Transport;

namespace SOLVEDEX.Net.Skeleton
{
	/// <summary>
	/// Snapshot immuable du plafond Bench du même driver UTP côté client.
	/// </summary>
	public static class OnlineBenchTransportCeiling
	{
		/// <summary>
		/// Liveness dérivée du driver actif, jamais une constante autonome divergente.
		/// </summary>
		public static int PlafondDeDeconnexionMs
		{
			// This follows any change to the driver profile.
			get { return UtpDriverProfile.DerivedDisconnectTimeoutMs; }
		}

		/// <summary>
		/// Plafond de production fixe, 35 s.
		/// </summary>
		public static int PlafondDeProductionMs
		{
			// This value is fixed and does not depend on the driver.
			get { return 35000; }
		}
	}
}
