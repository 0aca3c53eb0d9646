/*
 * Holds the editable state of a listing template as observable properties for data binding:
 * article data, text sections, five numbered content blocks with on/off flags, menus, images, a
 * logo path and fourteen colour settings. CommunityToolkit's source generator turns each
 * [ObservableProperty] field into a public property that raises PropertyChanged when its value
 * changes, while the collections and ImageSize are written by hand. Newtonsoft's JsonIgnore keeps
 * the article fields and Images out of Newtonsoft serialization, so only layout, texts, menus and
 * colours are written. TrySetColor and TryGetColor let callers reach the colour properties through
 * a name string instead of a direct property access.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using BribeRio.SharedModels.Ebay.Vorlagen.Content;
using System.Collections.ObjectModel;

namespace BribeRio.SharedModels.Ebay.Vorlagen
{
    public partial class EbayVorlage3Model : ObservableObject
    {
        /// <summary>
        /// The property: target puts Newtonsoft's JsonIgnore on the generated property rather than
        /// the private field, which is what the serializer looks at; the same holds for the six
        /// article fields that follow.
        /// </summary>
        [ObservableProperty]
        [property: JsonIgnore]
        private string title;
        [ObservableProperty]
        [property: JsonIgnore]
        private string artikelNr;
        [ObservableProperty]
        [property: JsonIgnore]
        private double price;
        [ObservableProperty]
        [property: JsonIgnore]
        private string hersteller;
        [ObservableProperty]
        [property: JsonIgnore]
        private string zustand;
        [ObservableProperty]
        [property: JsonIgnore]
        private int anzahlVerfuegbar;
        [ObservableProperty]
        [property: JsonIgnore]
        private string beschreibungHtml;
        /// <summary>
        /// From here on the generated properties carry no JsonIgnore and are serialized with the
        /// rest of the template.
        /// </summary>
        [ObservableProperty]
        private string informationHtml;
        [ObservableProperty]
        private string zahlungHtml;
        [ObservableProperty]
        private string versandHtml;
        [ObservableProperty]
        private string gewahrleistung;
        [ObservableProperty]
        private string ueberUns;
        [ObservableProperty]
        private string beschreibungText;
        
        /// <summary>
        /// Each of the five blocks is a content string, a display name and an enabled flag matched
        /// only by number (Block1, Block1name, Block1enabled and so on).
        /// </summary>
        [ObservableProperty]
        private string block1;
        [ObservableProperty]
        private string block2;
        [ObservableProperty]
        private string block3;
        [ObservableProperty]
        private string block4;
        [ObservableProperty]
        private string block5;
        [ObservableProperty]
        private string block1name;
        [ObservableProperty]
        private string block2name;
        [ObservableProperty]
        private string block3name;
        [ObservableProperty]
        private string block4name;
        [ObservableProperty]
        private string block5name;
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
        [ObservableProperty]
        private string logoPath;

        private int imageSize;

        /// <summary>
        /// JsonPropertyName belongs to System.Text.Json and sets the name only for that serializer,
        /// not for the Newtonsoft attributes used elsewhere in this class.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("imageSize")]
        public int ImageSize
        {
            get => imageSize;
            // Unlike the generated setters, which compare before notifying, this one raises
            // PropertyChanged on every assignment, even with an unchanged value.
            set
            {
                imageSize = value;
                OnPropertyChanged(nameof(ImageSize));
            }
        }
        /// <summary>
        /// Assigning a new collection raises PropertyChanged for MenuBottomModel; adding or
        /// removing items is reported by the ObservableCollection's own CollectionChanged instead.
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
        /// Excluded from Newtonsoft output like the article fields, so images are not stored with
        /// the template.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<ImageItemModel> Images
        {
            get => images;
            set
            {
                images = value;
                OnPropertyChanged(nameof(Images));
            }
        }

        /// <summary>
        /// Same pattern as MenuBottomModel: serialized, and its backing collection starts empty, so
        /// it is never null until a caller assigns null.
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
        /// Private auto-properties serve as backing storage for the public collection properties;
        /// each starts as an empty collection.
        /// </summary>
        private ObservableCollection<MenuBottomModel> menuBottomModel { get; set; } = new ObservableCollection<MenuBottomModel>();
        
        
        #region top
        private ObservableCollection<MenuBottomModel> menuTop { get; set; } = new ObservableCollection<MenuBottomModel>();
        /// <summary>
        /// Colours are plain strings in #RRGGBB form by default; any string a caller assigns is
        /// kept as is, with no format check.
        /// </summary>
        [ObservableProperty]
        private string topBackgroundColor = "#F98837";
        [ObservableProperty]
        private string topMenuBackgroundColor = "#374140";
        [ObservableProperty]
        private string contentBackgroundColor = "#FFFFFF";
        [ObservableProperty]
        private string bezeichnungBackgroundColor = "#FFFFFF";
        [ObservableProperty]
        private string artikelContentBackgroundColor = "#FFFFFF";
        [ObservableProperty]
        private string blockBackgroundColor = "#FFFFFF";
        [ObservableProperty]
        private string bottomBackgroundColor = "#FFFFFF";

        private ObservableCollection<ImageItemModel> images { get; set; } = new ObservableCollection<ImageItemModel>();
        /// <summary>
        /// Foreground defaults pair with the backgrounds above: #FFFFFF text on the two top areas
        /// and #000000 text on the #FFFFFF content areas.
        /// </summary>
        [ObservableProperty]
        private string topForegroundColor = "#FFFFFF";
        [ObservableProperty]
        private string topMenuForegroundColor = "#FFFFFF";
        [ObservableProperty]
        private string contentForegroundColor = "#000000";
        [ObservableProperty]
        private string bezeichnungForegroundColor = "#000000";
        [ObservableProperty]
        private string artikelContentForegroundColor = "#000000";
        [ObservableProperty]
        private string blockForegroundColor = "#000000";
        [ObservableProperty]
        private string bottomForegroundColor = "#000000";

        /// <summary>
        /// Maps a property name to its colour setter and returns true only for the fourteen colour
        /// property names; any other name, including null or a differently cased one such as
        /// "topBackgroundColor", returns false and changes nothing. Each assignment goes through
        /// the generated property, so bound views are notified.
        /// </summary>
        public bool TrySetColor(string propertyName, string colorHex)
        {
            switch (propertyName)
            {
                case "TopBackgroundColor":
                    TopBackgroundColor = colorHex; return true;
                case "TopForegroundColor":
                    TopForegroundColor = colorHex; return true;
                case "TopMenuBackgroundColor":
                    TopMenuBackgroundColor = colorHex; return true;
                case "TopMenuForegroundColor":
                    TopMenuForegroundColor = colorHex; return true;
                case "ContentBackgroundColor":
                    ContentBackgroundColor = colorHex; return true;
                case "ContentForegroundColor":
                    ContentForegroundColor = colorHex; return true;
                case "BezeichnungBackgroundColor":
                    BezeichnungBackgroundColor = colorHex; return true;
                case "BezeichnungForegroundColor":
                    BezeichnungForegroundColor = colorHex; return true;
                case "ArtikelContentBackgroundColor":
                    ArtikelContentBackgroundColor = colorHex; return true;
                case "ArtikelContentForegroundColor":
                    ArtikelContentForegroundColor = colorHex; return true;
                case "BlockBackgroundColor":
                    BlockBackgroundColor = colorHex; return true;
                case "BlockForegroundColor":
                    BlockForegroundColor = colorHex; return true;
                case "BottomBackgroundColor":
                    BottomBackgroundColor = colorHex; return true;
                case "BottomForegroundColor":
                    BottomForegroundColor = colorHex; return true;

                // Unknown names fall through here without touching any colour.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reading counterpart of TrySetColor with the same fourteen case-sensitive names; an
        /// unknown name or null yields null instead of throwing, so callers test the result for
        /// null rather than a bool.
        /// </summary>
        public string TryGetColor(string propertyName)
        {
            return propertyName switch
            {
                "TopBackgroundColor" => TopBackgroundColor,
                "TopForegroundColor" => TopForegroundColor,
                "TopMenuBackgroundColor" => TopMenuBackgroundColor,
                "TopMenuForegroundColor" => TopMenuForegroundColor,
                "ContentBackgroundColor" => ContentBackgroundColor,
                "ContentForegroundColor" => ContentForegroundColor,
                "BezeichnungBackgroundColor" => BezeichnungBackgroundColor,
                "BezeichnungForegroundColor" => BezeichnungForegroundColor,
                "ArtikelContentBackgroundColor" => ArtikelContentBackgroundColor,
                "ArtikelContentForegroundColor" => ArtikelContentForegroundColor,
                "BlockBackgroundColor" => BlockBackgroundColor,
                "BlockForegroundColor" => BlockForegroundColor,
                "BottomBackgroundColor" => BottomBackgroundColor,
                "BottomForegroundColor" => BottomForegroundColor,

                _ => null
            };
        }
        #endregion
    }
}
