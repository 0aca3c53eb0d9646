/*
 * Reads and writes SiteOrder rows through the session-checked Supabase client, with no firm
 * filter. Loading returns either all orders or one order by id. Insert and update return the row
 * the server sends back, or the passed order when the response holds no model.
 */
using BribeRio.SharedModels.Web;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Supabase.Postgrest;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public class WebRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public WebRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<ObservableCollection<SiteOrder>> LoadOrdersAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Loads every row the client can read, with no filter or paging.
            return new ObservableCollection<SiteOrder>(
            (await databaseSupabase.Client.From<SiteOrder>().Get()).Models);



        }

        public async Task<SiteOrder?> LoadOrderAsync(Guid id, CancellationToken ct = default)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var wbrespose = await databaseSupabase.Client
            .From<SiteOrder>()
            .Filter("id", Constants.Operator.Equals, id)
            .Limit(1)
            .Get(ct);

            // Limit(1) together with FirstOrDefault yields null when no order has this id.
            return wbrespose.Models.FirstOrDefault();


        }


        public async Task<SiteOrder> InsertOrderAsync(SiteOrder order, CancellationToken ct = default)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // An empty Guid is replaced with a new random id before the insert, so callers may
            // leave Id unset. An Id that is already set is sent unchanged.
            if (order.Id == Guid.Empty)
                order.Id = System.Guid.NewGuid();

            var wbrespose = await databaseSupabase.Client
            .From<SiteOrder>()
            .Insert(order, cancellationToken: ct);

            return wbrespose.Models.FirstOrDefault() ?? order;
        }

        public async Task<SiteOrder> UpdateOrderAsync(SiteOrder order, CancellationToken ct = default)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var wbrespose = await databaseSupabase.Client
            .From<SiteOrder>()
            .Update(order, cancellationToken: ct);



            return wbrespose.Models.FirstOrDefault() ?? order;
        }
    }
}
