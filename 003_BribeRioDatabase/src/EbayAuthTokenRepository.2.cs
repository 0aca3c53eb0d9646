/*
 * Stores and reads the eBay authorization token of the firm held by the shared DatabaseSupabase
 * session. Every method first awaits EnsureSessionValidAsync and then limits its query to the
 * session firm's Id, so a valid login and a loaded firm are preconditions. Saving looks up the
 * firm's token first, so repeated saves reuse the existing row instead of adding one.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using Supabase.Postgrest;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
	public class EbayAuthTokenRepository : IEbayAuthTokenRepository
	{
		private readonly DatabaseSupabase databaseSupabase;

		public EbayAuthTokenRepository(DatabaseSupabase databaseSupabase)
		{
			this.databaseSupabase = databaseSupabase;
		}

		public async Task<eBayAuthTokenModel> GetEbayAuthTokenAsync()
		{
			await databaseSupabase.EnsureSessionValidAsync();
			// Returns the first token of the session firm, or null when the firm has none, because
			// Model of an empty response is null.
			var token = await databaseSupabase.Client.From<eBayAuthTokenModel>().Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Limit(1).Get();
			return token.Model;
		}

		/// <summary>
		/// Any User_Id and FirmaID set by the caller are overwritten, so a token is only ever saved
		/// under the logged-in user and firm.
		/// </summary>
		public async Task<eBayAuthTokenModel> UpsertEbayAuthTokenAsync(eBayAuthTokenModel token)
		{
			await databaseSupabase.EnsureSessionValidAsync();

			// Set Foreign Keys from logged-in session info
			token.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
			token.FirmaID = databaseSupabase.FirmenModel.Id;

			// Get existing token for the firm
			eBayAuthTokenModel existingEbayTokenModel = await databaseSupabase.Client.From<eBayAuthTokenModel>().Where(x => x.FirmaID == token.FirmaID).Limit(1).Single();

			// Update or Insert
			if (existingEbayTokenModel is not null)
			{
				// Copying the found ID makes the update hit the firm's existing row instead of
				// inserting a second one.
				token.ID = existingEbayTokenModel.ID;
				var updateResponse = await databaseSupabase.Client.From<eBayAuthTokenModel>().Where(x => x.ID == token.ID).Update(token);
				return updateResponse.Model;
			}
			else
			{
				var insertResponse = await databaseSupabase.Client.From<eBayAuthTokenModel>().Insert(token);
				return insertResponse.Model;
			}
		}

		public async Task<bool> DeleteEbayAuthTokenAsync(eBayAuthTokenModel token)
		{
			await databaseSupabase.EnsureSessionValidAsync();

			// Security Check: does a token exist for the firm matching the session.firm?
			eBayAuthTokenModel existingEbayTokenModel = await databaseSupabase.Client.From<eBayAuthTokenModel>().Where(x => x.ID == token.ID && x.FirmaID == databaseSupabase.FirmenModel.Id).Single();
			// The firm is checked again on the returned row; if no token with that ID belongs to
			// the session firm, nothing is deleted and false is returned.
			if (existingEbayTokenModel == null || existingEbayTokenModel.FirmaID != databaseSupabase.FirmenModel.Id)
			{
				return false;
			}

			await databaseSupabase.Client.From<eBayAuthTokenModel>().Where(x => x.ID == token.ID).Delete();
			return true;
		}

        /// <summary>
        /// Unlike DeleteEbayAuthTokenAsync this reports nothing: an unknown ID or one from another
        /// firm simply matches no row.
        /// </summary>
        public async Task DeleteAsync(int tokenId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<eBayAuthTokenModel>()
                .Where(x => x.ID == tokenId && x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Delete();
        }
	}
}
