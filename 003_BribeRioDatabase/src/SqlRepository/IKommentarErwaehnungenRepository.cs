namespace BribeRio.Database.SqlRepository
{
	/// <summary>
	/// Der Erwähnungs-Ausgang (Tabelle 'dbo.KommentarErwaehnung'): zwei Lesungen,
	/// ein Abgleich und das Setzen von 'erledigt'.
	/// </summary>
	public interface IKommentarErwaehnungenRepository
	{
		/// <summary>
		/// Der Ausgang des angemeldeten Kontos: die offenen Zeilen, neueste zuerst,
		/// höchstens <paramref name="hoechstens"/>.
		/// </summary>
		Task<ErwaehnungsStand> OffeneFuerMichAsync(int hoechstens = 50, CancellationToken ct = default);

		/// <summary>
		/// Die Zeilen zu den genannten Kommentaren — erledigt oder nicht.
		/// </summary>
		Task<ErwaehnungsStand> ZuKommentarenAsync(IReadOnlyCollection<long> kommentarIds, CancellationToken ct = default);

		/// <summary>
		/// Gleicht die Erwähnungen eines Kommentars gegen die genannte Menge ab:
		/// legt fehlende Zeilen an und entfernt nicht mehr erwähnte.
		/// </summary>
		Task<int> AbgleichenAsync(long kommentarId, KommentarOrt ort, string kommentarText, IReadOnlyCollection<System.Guid> erwaehnte, CancellationToken ct = default);

		/// <summary>
		/// Setzt 'erledigt' einer Zeile. 'false', wenn die Zeile nicht geändert wurde.
		/// </summary>
		Task<bool> ErledigtSetzenAsync(long id, bool erledigt, CancellationToken ct = default);
	}
}
