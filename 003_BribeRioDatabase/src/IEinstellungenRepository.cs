/*
 * Declares the async contract for a company's settings. The Firma_EinstellungenModel is read
 * either without arguments or for a given firma_id. It is updated either as a whole or one section
 * at a time, such as logos, invoice, eBay template, email, app, approval workflow and start page.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Ebay.Vorlagen;

namespace BribeRio.Database
{
    public interface IEinstellungenRepository
    {
        Task<Firma_EinstellungenModel> GetEinstellungenAsync();
        /// <summary>
        /// This overload takes the company id as a long.
        /// </summary>
        Task<Firma_EinstellungenModel> GetEinstellungenAsync(long firma_id);
        Task UpdateEinstellungenAsync(Firma_EinstellungenModel einstellungen);
        /// <summary>
        /// Takes and returns the whole ObservableCollection of logo items.
        /// </summary>
        Task<ObservableCollection<LogoItemModel>> SaveOrUpdateFieldLogo(ObservableCollection<LogoItemModel> logoItems);
        Task<ObservableCollection<LogoItemModel>> GetLogos();
        Task<RechnungConfig> SaveOrUpdateFieldRechnungConfig(RechnungConfig cfg);
        Task UpdateEbayVorlage1(EbayVorlage1Model ebayVorlage1);
        Task UpdateEbayVorlage2(EbayVorlage2Model ebayVorlage2);
        /// <summary>
        /// Unlike the first two eBay template updates, this one takes an untyped object.
        /// </summary>
        Task UpdateEbayVorlage3(object model_3);
        Task UpdateEmailConfig(EmailConfig emailConfig);
        Task UpdateAppConfigAsync(AppConfig appConfig);
        Task UpdateFreigabeWorkflowConfigAsync(FreigabeWorkflowConfig freigabeWorkflowConfig);
        Task UpdateStartseiteBlockVorgabeAsync(StartseitenBlockVorgabe startseiteBlockVorgabe);
    }
}
