using BribeRio.SharedModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class LoggerRepository : ILoggerRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public LoggerRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>Liest alle Protokolle der Datenbank fuer die aktuelle Firma in einer Sammlung<br/>
        /// <br/>
        /// Returns:<br/>
        ///      Observable Collection et of LoggerModel that holds all exinsting Protokolle<br/>
        /// </summary>
        public async Task<ObservableCollection<LoggerModel>> GetLogsAsync()
        {
            // The whole query runs inside WithAutoRetryAsync instead of after a separate
            // EnsureSessionValidAsync call. The company id is read when the delegate runs.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var result = await databaseSupabase.Client
                    .From<LoggerModel>()
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Get();

                return new ObservableCollection<LoggerModel>(result.Models);
            });
        }

        /// <summary>Adds a protokoll to the database for the current company<br/>
        /// <br/>
        /// Parameters:<br/>
        ///      log:&lt;br/&gt;      Protokoll      instance      that      holds      Ereignis&lt;br/&gt;      </para>
        /// </summary>
        public async Task<LoggerModel> AddLogAsync(LoggerModel log)
        {
            // Author and company are assigned inside the retried delegate, so every attempt reads
            // the session values current at that moment rather than those from before a retry.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {

                log.UserID = Guid.Parse(databaseSupabase.Session.User.Id);
                log.FirmaID = databaseSupabase.FirmenModel.Id;

                var result = await databaseSupabase.Client
                    .From<LoggerModel>()
                    .Insert(log);

                return result.Model;
            });
        }

        /// <summary>Liest alle Protokolle der Datenbank fuer das aktuelle Modul und Produkt in einer Sammlung<br/>
        /// <br/>
        /// Parameters:<br/>
        ///      modul:&lt;br/&gt;      string      with      current      module      ("Produkte")&lt;br/&gt;     <br/>
        ///      produktID:&lt;br/&gt;      integer      with      id      of      the      actual      product&lt;br/&gt;      </para>
        /// <para> Returns:<br/>
        ///      Observable Collection et of LoggerModel that holds Protokolle for the actual product<br/>
        ///      </para>
        /// </summary>
        public async Task<ObservableCollection<LoggerModel>> GetLogsAsync(string modul, int produktID)
        {
            // produktID is matched against ObjektID together with the module name, for example
            // "Produkte".
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var result = await databaseSupabase.Client
                    .From<LoggerModel>()
                    .Where(x => x.Modul == modul && x.ObjektID == produktID)
                    .Get();

                return new ObservableCollection<LoggerModel>(result.Models);
            });

        }

    }
}
