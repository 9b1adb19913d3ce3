namespace SOLVEDEX.Net.Skeleton
{
	/// <summary>
	/// Interface lobby online, enveloppe de connexion et logs d'attente.
	/// </summary>
	public static class OnlineConnectWindowPolicy
	{
		/// <summary>
		/// Enveloppe de connexion, fixe et indépendante de l'ordre des sélections.
		/// </summary>
		public const int ConnectWindowMilliseconds = 45000;

		/// <summary>Fenêtre de supervision et interruption transport absolue.</summary>
		public const int TransportGiveUpMilliseconds = 60000;

		/// <summary>Seuil de remplacement du statut court sans annoncer le match.</summary>
		public const int ServerStartingAfterMilliseconds = 2000;

		/// <summary>Intervalle des logs d'attente existants.</summary>
		public const int WaitLogIntervalMilliseconds = 5000;

		/// <summary>Libellé destiné au statut de l'interface online.</summary>
		public const string ServerStartingStatus = "Démarrage de la partie…";

		/// <summary>
		/// Indique si l'enveloppe de connexion est expirée.
		/// </summary>
		public static bool IsExpired(long elapsedMilliseconds)
		{
			// The bound is inclusive: 45000 ms has expired and 44999 has not. This 45 s window
			// ends before the 60 s transport give-up.
			return elapsedMilliseconds >= ConnectWindowMilliseconds;
		}

		/// <summary>
		/// Indique si le seuil du statut alternatif est atteint.
		/// </summary>
		public static bool IsServerStarting(long elapsedMilliseconds)
		{
			// The bound is inclusive: at exactly 2000 ms the alternate status applies.
			return elapsedMilliseconds >= ServerStartingAfterMilliseconds;
		}
	}
}
