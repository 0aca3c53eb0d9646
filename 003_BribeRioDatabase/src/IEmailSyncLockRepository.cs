using System;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    /// <summary>Sync-Sperre je Konto: besitzt immer nur eine Instanz pro Konto
    /// den Sync — Ablauf-Zeit garantiert Wiederanlauf nach Absturz.</summary>
    public interface IEmailSyncLockRepository
    {
        /// <summary>Versucht, die Sperre für das Konto zu übernehmen; das Ergebnis
        /// zeigt, ob sie übernommen wurde.</summary>
        Task<EmailSyncSperrErgebnis> VersucheSperrenAsync(int kontoId, string owner, TimeSpan dauer);

        /// <summary>Verlängert die eigene Sperre (Heartbeat).</summary>
        Task VerlaengereAsync(int kontoId, string owner, TimeSpan dauer);

        /// <summary>Gibt die eigene Sperre frei.</summary>
        Task GibFreiAsync(int kontoId, string owner);
    }
}
