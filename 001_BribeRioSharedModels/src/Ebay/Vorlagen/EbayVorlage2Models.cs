/*
 * Holds the editable data for an eBay listing template: imported article fields, color settings,
 * HTML text sections, five optional content blocks and two link menus. Most fields are
 * CommunityToolkit [ObservableProperty] fields, so the generated properties raise change
 * notifications when a UI binds to them. Colors are plain hex strings that can be read and written
 * by property name through TryGetColor and TrySetColor. ApplyColorPreset copies a named entry of
 * ColorPresets through TrySetColor. Kopie makes an independent copy by a Newtonsoft.Json round
 * trip. InitTestModel fills the whole model with sample content.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using BribeRio.SharedModels.Ebay.Vorlagen.Content;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Encodings.Web;
using System.Text.Json;
namespace BribeRio.SharedModels.Ebay.Vorlagen
{
    public partial class EbayVorlage2Model : ObservableObject
    {
        /// <summary>
        /// LogoPath sits outside the Import region and has no ignore attribute, so unlike the
        /// fields below it is serialized and carried over by Kopie.
        /// </summary>
        [ObservableProperty]
        private string? logoPath;

        #region Import
        /// <summary>
        /// Every field in the Import region is ignored by both Newtonsoft.Json and
        /// System.Text.Json, so neither serializer writes it. A copy made by Kopie therefore gets
        /// defaults here: null strings, 0 for Price and AnzahlVerfuegbar, and an empty Images
        /// collection.
        /// </summary>
        [ObservableProperty]
        [property: JsonIgnore]
        [property: System.Text.Json.Serialization.JsonIgnore]
        private string? title;

        [ObservableProperty]
        [property: JsonIgnore]
        [property: System.Text.Json.Serialization.JsonIgnore]
        private string? artikelNr;

        /// <summary>
        /// Price is a double and starts at 0 on a new model or a Kopie result.
        /// </summary>
        [ObservableProperty]
        [property: JsonIgnore]
        [property: System.Text.Json.Serialization.JsonIgnore]
        private double price;

        [ObservableProperty]
        [property: JsonIgnore]
        [property: System.Text.Json.Serialization.JsonIgnore]
        private string? hersteller;

        [ObservableProperty]
        [property: JsonIgnore]
        [property: System.Text.Json.Serialization.JsonIgnore]
        private string? zustand;

        [ObservableProperty]
        [property: JsonIgnore]
        [property: System.Text.Json.Serialization.JsonIgnore]
        private int anzahlVerfuegbar;

        [ObservableProperty]
        [property: JsonIgnore]
        [property: System.Text.Json.Serialization.JsonIgnore]
        private string? beschreibungHtml;

        [ObservableProperty]
        [property: JsonIgnore]
        [property: System.Text.Json.Serialization.JsonIgnore]
        private string? beschreibungText;

        /// <summary>
        /// Backing field for Images, created empty so the property is non-null on a fresh instance.
        /// </summary>
        private ObservableCollection<ImageItemModel> images = new();

        /// <summary>
        /// Hand-written rather than generated. The setter raises PropertyChanged on every
        /// assignment, even when the same instance is assigned again. It does not reject null.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public ObservableCollection<ImageItemModel> Images
        {
            get => images;
            set
            {
                images = value;
                OnPropertyChanged(nameof(Images));
            }
        }
        #endregion

        #region Top
        /// <summary>
        /// Hex color strings in "#RRGGBB" form; nothing here checks the format. The initial values
        /// of all fourteen color fields match the "Default" preset, so a new model looks
        /// preset-styled while EigeneFarben is still false.
        /// </summary>
        [ObservableProperty]
        private string topBackgroundColor = "#F98837"; // Default: Orange-ish
        [ObservableProperty]
        private string topMenuBackgroundColor = "#374140"; // Default: Dark gray
        #endregion

        #region Content
        /// <summary>
        /// Background colors of the content area and its sub-areas. Each one is paired with a
        /// foreground field in the Colors region below.
        /// </summary>
        [ObservableProperty]
        private string contentBackgroundColor = "#FFFFFF"; // Default: White
        [ObservableProperty]
        private string bezeichnungBackgroundColor = "#FFFFFF";
        [ObservableProperty]
        private string artikelContentBackgroundColor = "#FFFFFF";
        [ObservableProperty]
        private string blockBackgroundColor = "#FFFFFF";
        [ObservableProperty]
        private string bottomBackgroundColor = "#FFFFFF"; // Default: White
        #endregion

        #region Colors
        /// <summary>
        /// Foreground colors, one for each background above. The fourteen color properties are
        /// exactly the names handled by TrySetColor and TryGetColor.
        /// </summary>
        [ObservableProperty]
        private string topForegroundColor = "#FFFFFF"; // Default: White
        [ObservableProperty]
        private string topMenuForegroundColor = "#FFFFFF"; // Default: White
        [ObservableProperty]
        private string contentForegroundColor = "#000000"; // Default: Black
        [ObservableProperty]
        private string bezeichnungForegroundColor = "#000000";
        [ObservableProperty]
        private string artikelContentForegroundColor = "#000000";
        [ObservableProperty]
        private string blockForegroundColor = "#000000";
        [ObservableProperty]
        private string bottomForegroundColor = "#000000"; // Default: Black

        /// <summary>
        /// Only records a preset name. Assigning it directly changes no colors; only
        /// ApplyColorPreset copies a preset's values into the color properties.
        /// </summary>
        [ObservableProperty]
        private string selectedColorPreset = "Default";

        /// <summary>
        /// Each preset maps property names to hex colors and lists all fourteen color properties.
        /// The keys are literal strings and must equal the names TrySetColor accepts; lookups are
        /// case-sensitive. The property is get-only, and each model instance builds its own
        /// dictionaries.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> ColorPresets { get; } = new()
        {
            ["Default"] = new Dictionary<string, string>
            {
                ["TopBackgroundColor"] = "#F98837",
                ["TopForegroundColor"] = "#FFFFFF",
                ["TopMenuBackgroundColor"] = "#374140",
                ["TopMenuForegroundColor"] = "#FFFFFF",
                ["ContentBackgroundColor"] = "#FFFFFF",
                ["ContentForegroundColor"] = "#000000",
                ["BezeichnungBackgroundColor"] = "#FFFFFF",
                ["BezeichnungForegroundColor"] = "#000000",
                ["ArtikelContentBackgroundColor"] = "#FFFFFF",
                ["ArtikelContentForegroundColor"] = "#000000",
                ["BlockBackgroundColor"] = "#FFFFFF",
                ["BlockForegroundColor"] = "#000000",
                ["BottomBackgroundColor"] = "#FFFFFF",
                ["BottomForegroundColor"] = "#000000",
            },
            ["Blue"] = new Dictionary<string, string>
            {
                ["TopBackgroundColor"] = "#1E3A8A",        // Dark blue
                ["TopForegroundColor"] = "#FFFFFF",
                ["TopMenuBackgroundColor"] = "#1E40AF",    // Medium blue
                ["TopMenuForegroundColor"] = "#FFFFFF",
                ["ContentBackgroundColor"] = "#F0F9FF",    // Light blue
                ["ContentForegroundColor"] = "#1E3A8A",
                ["BezeichnungBackgroundColor"] = "#DBEAFE",
                ["BezeichnungForegroundColor"] = "#1E3A8A",
                ["ArtikelContentBackgroundColor"] = "#FFFFFF",
                ["ArtikelContentForegroundColor"] = "#1E3A8A",
                ["BlockBackgroundColor"] = "#EFF6FF",
                ["BlockForegroundColor"] = "#1E3A8A",
                ["BottomBackgroundColor"] = "#1E3A8A",
                ["BottomForegroundColor"] = "#FFFFFF"
            },
            ["Green"] = new Dictionary<string, string>
            {
                ["TopBackgroundColor"] = "#065F46",
                ["TopForegroundColor"] = "#FFFFFF",
                ["TopMenuBackgroundColor"] = "#047857",
                ["TopMenuForegroundColor"] = "#FFFFFF",
                ["ContentBackgroundColor"] = "#F0FDF4",
                ["ContentForegroundColor"] = "#065F46",
                ["BezeichnungBackgroundColor"] = "#D1FAE5",
                ["BezeichnungForegroundColor"] = "#065F46",
                ["ArtikelContentBackgroundColor"] = "#FFFFFF",
                ["ArtikelContentForegroundColor"] = "#065F46",
                ["BlockBackgroundColor"] = "#ECFDF5",
                ["BlockForegroundColor"] = "#065F46",
                ["BottomBackgroundColor"] = "#065F46",
                ["BottomForegroundColor"] = "#FFFFFF"
            },
            ["Violet"] = new Dictionary<string, string>
            {
                ["TopBackgroundColor"] = "#5B21B6",        // Dark violet
                ["TopForegroundColor"] = "#FFFFFF",
                ["TopMenuBackgroundColor"] = "#7C3AED",    // Medium violet
                ["TopMenuForegroundColor"] = "#FFFFFF",
                ["ContentBackgroundColor"] = "#FAF5FF",    // Light violet
                ["ContentForegroundColor"] = "#5B21B6",
                ["BezeichnungBackgroundColor"] = "#EDE9FE",
                ["BezeichnungForegroundColor"] = "#5B21B6",
                ["ArtikelContentBackgroundColor"] = "#FFFFFF",
                ["ArtikelContentForegroundColor"] = "#5B21B6",
                ["BlockBackgroundColor"] = "#F5F3FF",
                ["BlockForegroundColor"] = "#5B21B6",
                ["BottomBackgroundColor"] = "#5B21B6",
                ["BottomForegroundColor"] = "#FFFFFF"
            },
            ["Red"] = new Dictionary<string, string>
            {
                ["TopBackgroundColor"] = "#991B1B",        // Dark red
                ["TopForegroundColor"] = "#FFFFFF",
                ["TopMenuBackgroundColor"] = "#DC2626",    // Medium red
                ["TopMenuForegroundColor"] = "#FFFFFF",
                ["ContentBackgroundColor"] = "#FEF2F2",    // Light red
                ["ContentForegroundColor"] = "#991B1B",
                ["BezeichnungBackgroundColor"] = "#FECACA",
                ["BezeichnungForegroundColor"] = "#991B1B",
                ["ArtikelContentBackgroundColor"] = "#FFFFFF",
                ["ArtikelContentForegroundColor"] = "#991B1B",
                ["BlockBackgroundColor"] = "#FEF2F2",
                ["BlockForegroundColor"] = "#991B1B",
                ["BottomBackgroundColor"] = "#991B1B",
                ["BottomForegroundColor"] = "#FFFFFF"
            }
        };

        #endregion

        #region Artikeldaten
        /// <summary>
        /// HTML fragments for the article information sections. They may be null; InitTestModel
        /// turns them into empty strings.
        /// </summary>
        [ObservableProperty]
        private string? informationHtml;

        [ObservableProperty]
        private string? zahlungHtml;

        [ObservableProperty]
        private string? versandHtml;

        [ObservableProperty]
        private string? gewahrleistung;


        [ObservableProperty]
        private string? ueberUns;

        /// <summary>
        /// Backing field for MenuBottomModel. Its public property is declared further down in the
        /// class.
        /// </summary>
        private ObservableCollection<MenuBottomModel> menuBottomModel = new();
        #endregion

        #region Blocks
        /// <summary>
        /// Five content blocks, each made of an HTML body (BlockN), a heading (BlocknName) and a
        /// visibility flag (BlocknEnabled).
        /// </summary>
        [ObservableProperty]
        private string? block1;

        [ObservableProperty]
        private string? block2;

        [ObservableProperty]
        private string? block3;

        [ObservableProperty]
        private string? block4;

        [ObservableProperty]
        private string? block5;

        [ObservableProperty]
        private string? block1name;

        [ObservableProperty]
        private string? block2name;

        [ObservableProperty]
        private string? block3name;

        [ObservableProperty]
        private string? block4name;

        [ObservableProperty]
        private string? block5name;

        [ObservableProperty]
        private bool block1enabled;

        [ObservableProperty]
        private bool block2enabled;

        [ObservableProperty]
        private bool block3enabled;

        [ObservableProperty]
        private bool block4enabled;

        [ObservableProperty]
        private bool block5enabled;
        #endregion

        /// <summary>
        /// Builds a copy by serializing this instance with Newtonsoft.Json and deserializing the
        /// text into a new model. The copy shares no collections with the source. Fields marked
        /// JsonIgnore are not copied and keep their defaults.
        /// </summary>
        public EbayVorlage2Model Kopie()
        {
            // If deserialization yields null, a fresh default model is returned instead, so the
            // caller never receives null.
            var result = JsonConvert.DeserializeObject<EbayVorlage2Model>(JsonConvert.SerializeObject(this)) ?? new EbayVorlage2Model();
            // The JSON may carry null for a menu, and the setters accept null. These guards ensure
            // both menu collections of the copy exist.
            result.MenuTop ??= new();
            result.MenuBottomModel ??= new();
            return result;
        }

        // Helper method to safely set color properties
        public bool TrySetColor(string propertyName, string colorHex)
        {
            // The cases use nameof, so renaming a property updates them automatically. The
            // ColorPresets keys are literals, however, and would then stop matching without any
            // error.
            switch (propertyName)
            {
                case nameof(TopBackgroundColor):
                    TopBackgroundColor = colorHex;
                    return true;
                case nameof(TopForegroundColor):
                    TopForegroundColor = colorHex;
                    return true;
                case nameof(TopMenuBackgroundColor):
                    TopMenuBackgroundColor = colorHex;
                    return true;
                case nameof(TopMenuForegroundColor):
                    TopMenuForegroundColor = colorHex;
                    return true;
                case nameof(ContentBackgroundColor):
                    ContentBackgroundColor = colorHex;
                    return true;
                case nameof(ContentForegroundColor):
                    ContentForegroundColor = colorHex;
                    return true;
                case nameof(BezeichnungBackgroundColor):
                    BezeichnungBackgroundColor = colorHex;
                    return true;
                case nameof(BezeichnungForegroundColor):
                    BezeichnungForegroundColor = colorHex;
                    return true;
                case nameof(ArtikelContentBackgroundColor):
                    ArtikelContentBackgroundColor = colorHex;
                    return true;
                case nameof(ArtikelContentForegroundColor):
                    ArtikelContentForegroundColor = colorHex;
                    return true;
                case nameof(BlockBackgroundColor):
                    BlockBackgroundColor = colorHex;
                    return true;
                case nameof(BlockForegroundColor):
                    BlockForegroundColor = colorHex;
                    return true;
                case nameof(BottomBackgroundColor):
                    BottomBackgroundColor = colorHex;
                    return true;
                case nameof(BottomForegroundColor):
                    BottomForegroundColor = colorHex;
                    return true;
                // An unknown name changes nothing and reports false. ApplyColorPreset ignores this
                // result.
                default:
                    return false;
            }

        }
        /// <summary>
        /// Same pattern as Images: the setter always raises PropertyChanged and accepts null, which
        /// is why Kopie and InitTestModel guard against null.
        /// </summary>
        public ObservableCollection<MenuBottomModel> MenuBottomModel
        {
            get => menuBottomModel;
            set
            {
                menuBottomModel = value;
                OnPropertyChanged(nameof(MenuBottomModel));
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        [ObservableProperty]
        private string designBranche = "";

        /// <summary>
        /// Copies every color of the named preset onto this model. For example, "Blue" sets
        /// TopBackgroundColor to "#1E3A8A" and BottomForegroundColor to "#FFFFFF" across the
        /// fourteen assignments. The generated setters raise a change event only for values that
        /// actually differ.
        /// </summary>
        public void ApplyColorPreset(string presetName)
        {
            // The lookup is case-sensitive, so "blue" or an unknown name leaves the colors,
            // SelectedColorPreset and EigeneFarben unchanged.
            if (ColorPresets.TryGetValue(presetName, out var preset))
            {
                foreach (var (propertyName, colorHex) in preset)
                {
                    // The return value is discarded, so a preset key that names no color property
                    // is skipped without notice.
                    TrySetColor(propertyName, colorHex);
                }
                // The preset name and the EigeneFarben flag are set only after all colors are
                // written, and only when the preset exists.
                SelectedColorPreset = presetName;
                EigeneFarben = true;
            }
        }

        /// <summary>
        /// Read counterpart of TrySetColor, covering the same fourteen names. It returns null for
        /// any other name, so callers can tell an unknown name apart from a set color.
        /// </summary>
        public string? TryGetColor(string propertyName)
        {
            return propertyName switch
            {
                nameof(TopBackgroundColor) => TopBackgroundColor,
                nameof(TopForegroundColor) => TopForegroundColor,
                nameof(TopMenuBackgroundColor) => TopMenuBackgroundColor,
                nameof(TopMenuForegroundColor) => TopMenuForegroundColor,
                nameof(ContentBackgroundColor) => ContentBackgroundColor,
                nameof(ContentForegroundColor) => ContentForegroundColor,
                nameof(BezeichnungBackgroundColor) => BezeichnungBackgroundColor,
                nameof(BezeichnungForegroundColor) => BezeichnungForegroundColor,
                nameof(ArtikelContentBackgroundColor) => ArtikelContentBackgroundColor,
                nameof(ArtikelContentForegroundColor) => ArtikelContentForegroundColor,
                nameof(BlockBackgroundColor) => BlockBackgroundColor,
                nameof(BlockForegroundColor) => BlockForegroundColor,
                nameof(BottomBackgroundColor) => BottomBackgroundColor,
                nameof(BottomForegroundColor) => BottomForegroundColor,
                _ => null
            };
        }



        /// <summary>
        /// A plain int that starts at 0. Nothing in this class reads it.
        /// </summary>
        [ObservableProperty]
        private int designNummer;

        /// <summary>
        /// Nullable, but initialized to an empty string.
        /// </summary>
        [ObservableProperty]
        private string? akzentfarbe = "";

        /// <summary>
        /// Top menu entries, reusing the MenuBottomModel item type. The setter behaves like
        /// MenuBottomModel's: it always notifies and accepts null.
        /// </summary>
        public ObservableCollection<MenuBottomModel> MenuTop
        {
            get => menuTop;
            set
            {
                menuTop = value;
                OnPropertyChanged(nameof(MenuTop));
            }
        }

        /// <summary>
        /// Created empty so MenuTop is non-null on a new instance; Kopie re-creates it if the JSON
        /// carries null.
        /// </summary>
        private ObservableCollection<MenuBottomModel> menuTop = new();

        /// <summary>
        /// Set to true by ApplyColorPreset. The field initializer leaves it false.
        /// </summary>
        [ObservableProperty]
        private bool eigeneFarben;

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        [ObservableProperty]
        private string vorteileText = "";

        /// <summary>
        /// A plain flag with no logic attached in this class.
        /// </summary>
        [ObservableProperty]
        private bool kontaktdatenZeigen;

        /// <summary>
        /// Overwrites the model with a complete sample listing: article data, description, block
        /// texts, both menus and colors. It can be called on a model that already has data, because
        /// both menus are cleared before they are refilled.
        /// </summary>
        public void InitTestModel()
        {
            Title = "Siemens Sicherung 5SY-202-7 Sicherungsautomat - NEU";
            ArtikelNr = "187678613793";
            Price = 19.99;
            Hersteller = "Siemens";
            Zustand = "Neu: Sonstige (siehe Artikelbeschreibung)";
            AnzahlVerfuegbar = 1;
            LogoPath = null;
            BeschreibungText = "Der Artikel, den Sie auf den Bildern sehen, entspricht genau dem Produkt, dass Sie erhalten werden.Bei Fragen oder Problemen stehen wir Ihnen gerne zur Verfügung.";
            // BeschreibungHtml holds the same two sentences as BeschreibungText, wrapped in
            // centered, styled HTML.
            BeschreibungHtml = "<div style=\"text-align:center;\">" +
       "<span style=\"color:#000080;font-family:Lato,sans-serif;font-size:22px;\">" +
       "Der Artikel, den Sie auf den Bildern sehen, entspricht genau dem Produkt, dass Sie erhalten werden.</span>" +
       "<br/>" +
       "<b style=\"color:#000080;font-family:Lato,sans-serif;font-size:22px;\">" +
       "Bei Fragen oder Problemen stehen wir Ihnen gerne zur Verfügung.</b>" +
       "</div>";


            // These five sections are cleared to null here; the fallbacks at the end of the method
            // then make each of them an empty string.
            InformationHtml = null;
            ZahlungHtml = null;
            VersandHtml = null;
            Gewahrleistung = null;
            UeberUns = null;




            // Block headings are set before the fallbacks below, so the "Block N" fallback names
            // apply only if one of these lines were removed.
            Block1name = "Rechnung/Versand  //  Invoice/Shipping";
            Block2name = "Innergemeinschaftliche Lieferung  //  Intra-Community supply";
            Block3name = "Rückgabe/Returns";
            Block4name = "Block 4";
            Block5name = "Block 5";

            // Only the first three blocks are visible. Blocks 4 and 5 still get content, so
            // enabling them later shows that text.
            Block1enabled = true;
            Block2enabled = true;
            Block3enabled = true;
            Block4enabled = false;
            Block5enabled = false;

            // Each block body is inline-styled HTML with German and English parts.
            Block1 = "<span style=\"font-weight:bold;\">Deutsch:</span><br/>" +
         "<span style=\"font-weight:bold;\">Sie erhalten eine Rechnung mit ausgewiesener Mehrwertsteuer.</span><br/>" +
         "<span style=\"font-weight:bold;\">Der Versand erfolgt sicher verpackt und innerhalb von 24 Stunden nach Zahlungseingang.</span><br/>" +
         "<br/>" +
         "<span style=\"font-weight:bold;\">English:</span><br/>" +
         "<span style=\"font-weight:bold;\">You will receive an invoice with VAT shown separately.</span><br/>" +
         "<span style=\"font-weight:bold;\">The shipment will be securely packed and dispatched within 24 hours after payment is received.</span><br/>";
            Block2 = "<span style=\"color:#040000;font-weight:bold;\">Innergemeinschaftliche Lieferung (IGL)</span><br/>" +
         "<span style=\"color:#040000;font-weight:bold;\">Hinweis für EU-Unternehmen außerhalb Deutschlands:</span><br/>" +
         "<span style=\"color:#040000;font-weight:bold;\">Bei Vorlage einer gültigen Umsatzsteuer-Identifikationsnummer (USt-IdNr./VAT) kann der Artikel gemäß §4 Nr. 1b i.V.m. §6a UStG umsatzsteuerfrei geliefert werden.</span><br/>" +
         "<br/>" +
         "<span style=\"color:#040000;font-weight:bold;\">Bitte senden Sie uns Ihre USt-IdNr./VAT zur Prüfung.</span><br/>" +
         "<span style=\"color:#040000;font-weight:bold;\">Die Lieferung erfolgt ausschließlich an die bei eBay hinterlegte Firmenadresse.</span><br/>" +
         "<span style=\"color:#040000;font-weight:bold;\">Ohne gültige USt-IdNr./VAT erfolgt der Verkauf inklusive deutscher Mehrwertsteuer.</span><br/>" +
         "<br/>" +
         "<span style=\"color:#040000;font-weight:bold;\">Intra-Community Supply (ICS)</span><br/>" +
         "<span style=\"color:#040000;font-weight:bold;\">Note for EU companies outside Germany:</span><br/>" +
         "<span style=\"color:#040000;font-weight:bold;\">If you provide a valid VAT Identification Number (USt-IdNr./VAT), the item can be supplied VAT-exempt in accordance with §4 No. 1b in conjunction with §6a of the German VAT Act (UStG).</span><br/>" +
         "<br/>" +
         "<span style=\"color:#040000;font-weight:bold;\">Please send us your VAT number for verification.</span><br/>" +
         "<span style=\"color:#040000;font-weight:bold;\">Delivery will only be made to the company address registered on eBay.</span><br/>" +
         "<span style=\"color:#040000;font-weight:bold;\">Without a valid VAT number, the sale will include German VAT.</span><br/>";
            Block3 = "<span style=\"font-weight:bold;\">Deutsch:</span><br/>" +
         "<span style=\"font-weight:bold;\">30-Tage-Rückgaberecht: Sie können den Artikel innerhalb von 30 Tagen kostenfrei an uns zurücksenden. Das Retourenlabel stellen wir Ihnen zur Verfügung. Nach Wareneingang erstatten wir den Kaufpreis umgehend.</span><br/>" +
         "<span style=\"font-weight:bold;\">English:</span><br/>" +
         "<span style=\"font-weight:bold;\">30-day return policy: You may return the item free of charge within 30 days. We will provide the return label. Once the item has been received, we will issue an immediate refund.</span><br/>";
            // Block 4 gets minimal filler, and Block 5 is left empty.
            Block4 = "<span style=\"font-style:italic;\">4</span><br/>";
            Block5 = "";


            // Guards against a menu that was set to null through its public setter before Clear is
            // called.
            MenuTop ??= new();
            MenuBottomModel ??= new();

            // Clearing first stops repeated calls from adding duplicate entries.
            MenuTop.Clear();
            MenuTop.Add(new MenuBottomModel
            {
                Text = "Shop",
                Link = "https://www.ebay.de/str/"
            });
            MenuTop.Add(new MenuBottomModel
            {
                Text = "Kontakt",
                Link = "https://www.ebay.de/cnt/IntermediatedFAQ?FindAnswers=&frm=284&requested="
            });
            MenuTop.Add(new MenuBottomModel
            {
                Text = "Bewertungen",
                Link = "https://www.ebay.de/fdbk/feedback_profile/-avenue"

            });


            // Same reset-then-fill for the bottom menu, which ends with exactly five entries.
            MenuBottomModel.Clear();
            MenuBottomModel.Add(new MenuBottomModel
            {
                Text = "1 Produkte",
                Link = "https://www.ebay.de/"
            });

            MenuBottomModel.Add(new MenuBottomModel
            {
                Text = "2 Produkte",
                Link = "https://www.ebay.de/"
            });

            MenuBottomModel.Add(new MenuBottomModel
            {
                Text = "3 Produkte",
                Link = "https://www.ebay.de/"
            });

            MenuBottomModel.Add(new MenuBottomModel
            {
                Text = "4 Produkte",
                Link = "https://www.ebay.de/"
            });

            MenuBottomModel.Add(new MenuBottomModel
            {
                Text = "5 Produkte",
                Link = "https://www.ebay.de/"
            });

            // The order matters here: the preset first resets all fourteen colors, and the six
            // assignments below then override it. Calling ApplyColorPreset afterwards would undo
            // those overrides.
            ApplyColorPreset("Default");

            // ApplyColorPreset has already set this. It stays "Default" even though six colors
            // below then differ from that preset.
            SelectedColorPreset = "Default";

            // Overrides the bottom area, top menu and title bar with a dark gray background and
            // white text. The other eight colors keep their Default preset values.
            BottomBackgroundColor = "#353535";
            BottomForegroundColor = "#FFFFFF";
            TopMenuBackgroundColor = "#353535";
            TopMenuForegroundColor = "#FFFFFF";
            BezeichnungBackgroundColor = "#353535";
            BezeichnungForegroundColor = "#FFFFFF";

            // InformationHtml through UeberUns were nulled above, so they end as empty strings.
            // The block bodies were all assigned earlier, so their fallbacks leave them unchanged.
            InformationHtml ??= "";
            ZahlungHtml ??= "";
            VersandHtml ??= "";
            Gewahrleistung ??= "";
            UeberUns ??= "";
            Block1 ??= "";
            Block2 ??= "";
            Block3 ??= "";
            Block4 ??= "";
            Block5 ??= "";
            // All five headings were assigned above, so these fallbacks only take effect if an
            // earlier assignment is removed or set to null.
            Block1name ??= "Block 1";
            Block2name ??= "Block 2";
            Block3name ??= "Block 3";
            Block4name ??= "Block 4";
            Block5name ??= "Block 5";
        }
    }
}
