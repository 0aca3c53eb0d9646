/*
 * Holds shared models for quantity-based discount tiers and for invoice layout settings.
 * RabattStaffelPruefung checks a list of tiers and returns one structured error per problem, and
 * each error maps its kind to a localization key; RabattStaffel groups tiers under a name and
 * unit. RechnungConfig keeps logo, margin, color, footer and text settings, and most of its
 * setters raise PropertyChanged so bound views refresh. Its logo color is read from JSON by
 * RechnungConfigColorJsonConverter, which accepts a color string or an object with empty, named or
 * ARGB channel members; writing is left to Newtonsoft's default handling.
 */
using BribeRio.SharedModels.Beleg;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.IO;

namespace BribeRio.SharedModels
{
    // ==========================================================================================
    // Rabattstaffel-Modell: eine Staffel (z.B. "Fassbier-Preise") mit Staffelstufen.
    // ==========================================================================================
    /// <summary>
    /// Eine Rabattstaffel-Stufe: ab AbMenge gilt RabattProzent.
    /// </summary>
    public class RabattStaffelStufe
    {
        /// <summary>
        /// Threshold quantity at which the tier starts. Pruefe requires it to be greater than zero
        /// and unique within the list.
        /// </summary>
        public decimal AbMenge { get; set; }
        /// <summary>
        /// Pruefe accepts values from 0 to 100, with both ends included.
        /// </summary>
        public decimal RabattProzent { get; set; }

        /// <summary>Textformat "AbMenge|Rabatt" (Invariant-Punkt).</summary>
        public override string ToString()
            => AbMenge.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture)
               + "|"
               + RabattProzent.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Ein einzelner Fehler einer Staffel – als Wert, maschinen-/testlesbar statt nur als fertig zusammengesetzter String.
    /// </summary>
    public sealed record RabattStaffelFehler(
        RabattStaffelFehlerArt Art,
        decimal AbMenge,
        decimal RabattProzent)
    {
        /// <summary>Lokalisierungsschluessel – eine String-Taste pro Fehlerart.</summary>
        public string Schluessel => Art switch
        {
            RabattStaffelFehlerArt.AbMengeNichtPositiv => "ProductEditor.Validation.DiscountTierQuantityNotPositive",
            RabattStaffelFehlerArt.RabattAusserhalbBereich => "ProductEditor.Validation.DiscountTierPercentOutOfRange",
            _ => "ProductEditor.Validation.DiscountTierQuantityDuplicate",
        };
    }

    /// <summary>
    /// Prüft eine Staffel aus ihren Rohzeilen (die noch ungültige Werte enthalten können) auf Gültigkeit.
    /// </summary>
    public static class RabattStaffelPruefung
    {
        /// <summary>
        /// Fehler aller Stufen, in Stufen-Reihenfolge (alle Art-Fehler je Stufe untereinander,
        /// dann Doppel-Warnungen je AbMenge).
        /// </summary>
        public static IReadOnlyList<RabattStaffelFehler> Pruefe(IEnumerable<RabattStaffelStufe> stufen)
        {
            // A null list is treated as empty and null tiers are dropped, so Pruefe(null) returns
            // an empty list. ToList materializes the input once, because it is walked twice below.
            var verwendbar = (stufen ?? Enumerable.Empty<RabattStaffelStufe>()).Where(s => s != null).ToList();
            var fehler = new List<RabattStaffelFehler>();

            // Both checks run for every tier. A tier with AbMenge 0 and 150 percent yields two
            // errors: first the quantity error, then the range error.
            foreach (var s in verwendbar)
            {
                // Zero counts as invalid, just like negative quantities.
                if (s.AbMenge <= 0)
                    fehler.Add(new RabattStaffelFehler(RabattStaffelFehlerArt.AbMengeNichtPositiv, s.AbMenge, s.RabattProzent));

                // The bounds are inclusive: 0 and 100 pass, while 100.01 and -0.5 are reported.
                if (s.RabattProzent < 0 || s.RabattProzent > 100)
                    fehler.Add(new RabattStaffelFehler(RabattStaffelFehlerArt.RabattAusserhalbBereich, s.AbMenge, s.RabattProzent));
            }

            // Only positive quantities are grouped, so two tiers at 0 give two quantity errors but
            // no duplicate warning. Each duplicated quantity is reported once, whatever the count,
            // with the first tier's percent. For example, tiers 10|5, 10|7 and 10|9 give a single
            // AbMengeDoppelt(10, 5). Decimal equality treats 10 and 10.0 as the same quantity.
            foreach (var doppelt in verwendbar.Where(s => s.AbMenge > 0).GroupBy(s => s.AbMenge).Where(g => g.Count() > 1))
                fehler.Add(new RabattStaffelFehler(RabattStaffelFehlerArt.AbMengeDoppelt, doppelt.Key, doppelt.First().RabattProzent));

            // An empty list means the tiers are valid. Quantity and range errors come first,
            // followed by duplicate warnings in the order each quantity first appears.
            return fehler;
        }

        /// <summary>Liefert die Stufen aufsteigend nach AbMenge sortiert.</summary>
        public static List<RabattStaffelStufe> Sortiert(IEnumerable<RabattStaffelStufe> stufen)
            => (stufen ?? Enumerable.Empty<RabattStaffelStufe>()).Where(s => s != null).OrderBy(s => s.AbMenge).ToList();
    }

    /// <summary>
    /// Eine wiederverwendbare Rabattstaffel mit eigener ID als Stammdatum – etwa "Fassbier-Preise".
    /// </summary>
    public class RabattStaffel
    {
        /// <summary>
        /// Each new instance gets a fresh id. Keine uses Guid.Empty so it can be told apart from
        /// real tiers.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public string Einheit { get; set; } = "";
        public bool IstAktiv { get; set; } = true;
        /// <summary>
        /// Tiers are stored as given. Validation and ordering happen only through
        /// RabattStaffelPruefung.
        /// </summary>
        public List<RabattStaffelStufe> Stufen { get; set; } = new List<RabattStaffelStufe>();

        /// <summary>Anzeige in einer ComboBox: "Name (Einheit)".</summary>
        public string Display => Name + " (" + Einheit + ")";

        /// <summary>Sonderwert "keine Staffel" für eine ComboBox.</summary>
        public static readonly RabattStaffel Keine = new RabattStaffel { Id = Guid.Empty, Name = "— keine —", Einheit = "" };
    }


    /// <summary>
    /// Konfiguration der Rechnung, welche relevant ist für die Anzeige im Report
    /// und zum exportieren der Rechnung.
    /// </summary>
    public class RechnungConfig : INotifyPropertyChanged
    {
        private string _logoPath;
        private double _logoPathWidth;
        private double _logoPathHeight;
        private bool _useCustomLogoSize;
        private bool _stretchImageLogoOben;
        private string _logoVertikalPosition;
        private string _logoHorizonatalePosition;
        private double _logoMarginTop;
        private double _logoMarginLeft;
        private double _logoMarginRight;
        /// <summary>
        /// Default accent color, used until a loaded or edited value replaces it.
        /// </summary>
        private string _akzentFarbeHex = "#1973D3";
        private double _logoMarginBottom;
        private Color _logoBorderBackgroundColor;
        private string _logoPathBottom;
        private bool _useLogoPictureBottom;
        private bool _firmennameZusatzNichtAufBeleg;
        private BelegFusszeile _fusszeile;
        /// <summary>
        /// Stays null until assigned, because the constructor does not create the list.
        /// </summary>
        private List<RechnungText> _rechnungText;
        private string _logoPathBackground;

        /// <summary>
        /// Checks only LogoPath, not LogoPathBottom or LogoPathBackground. File.Exists returns
        /// false for a null or empty path instead of throwing.
        /// </summary>
        public bool FileExists()
        {
            if (File.Exists(LogoPath))
                return true;
            return false;
        }

        public string AkzentFarbeHex
        {
            get => _akzentFarbeHex;
            set { _akzentFarbeHex = value; OnPropertyChanged(nameof(AkzentFarbeHex)); }
        }

        public bool FirmennameZusatzNichtAufBeleg
        {
            get => _firmennameZusatzNichtAufBeleg;
            set { _firmennameZusatzNichtAufBeleg = value; OnPropertyChanged(nameof(FirmennameZusatzNichtAufBeleg)); }
        }

        /// <summary>Beleg-Fußzeile.</summary>
        public BelegFusszeile Fusszeile
        {
            get => _fusszeile;
            set { _fusszeile = value; OnPropertyChanged(nameof(Fusszeile)); }
        }

        public string LogoPath
        {
            get { return _logoPath; }
            // Also notifies the two original-size properties, so bindings re-read them whenever
            // the logo path changes.
            set { _logoPath = value; OnPropertyChanged(nameof(LogoPath)); OnPropertyChanged(nameof(GetLogoPathHeightOriginal)); OnPropertyChanged(nameof(GetLogoPathWidthOriginal)); }
        }

        public double LogoPathWidth
        {
            get { return _logoPathWidth; }
            set { _logoPathWidth = value; OnPropertyChanged(nameof(LogoPathWidth)); }
        }

        public double LogoPathHeight
        {
            get { return _logoPathHeight; }
            set { _logoPathHeight = value; OnPropertyChanged(nameof(LogoPathHeight)); }
        }

        public bool UseCustomLogoSize
        {
            get { return _useCustomLogoSize; }
            set { _useCustomLogoSize = value; OnPropertyChanged(nameof(UseCustomLogoSize)); }
        }

        public bool StretchImageLogoOben
        {
            get { return _stretchImageLogoOben; }
            set { _stretchImageLogoOben = value; OnPropertyChanged(nameof(StretchImageLogoOben)); }
        }

        /// <summary>
        /// Stores position text, which can arrive as the string form of a WPF ComboBoxItem.
        /// </summary>
        public string LogoVertikalPosition
        {
            get { return _logoVertikalPosition; }
            set
            {
                // A null value is ignored, which keeps the previous position and raises no
                // notification.
                if (value != null)
                {
                    // Removes the ComboBoxItem type prefix, so
                    // "System.Windows.Controls.ComboBoxItem: Top" is stored as "Top". Plain values
                    // pass through unchanged.
                    _logoVertikalPosition = value.Replace("System.Windows.Controls.ComboBoxItem: ", "");

                    OnPropertyChanged(nameof(LogoVertikalPosition));
                }
            }
        }

        /// <summary>
        /// Works the same way as LogoVertikalPosition: null is ignored and the ComboBoxItem prefix
        /// is removed.
        /// </summary>
        public string LogoHorizonatalePosition
        {
            get { return _logoHorizonatalePosition; }
            set
            {
                if (value != null)
                {
                    _logoHorizonatalePosition = value.Replace("System.Windows.Controls.ComboBoxItem: ", "");

                    OnPropertyChanged(nameof(LogoHorizonatalePosition));
                }
            }
        }

        public double LogoMarginTop
        {
            get { return _logoMarginTop; }
            set { _logoMarginTop = value; OnPropertyChanged(nameof(LogoMarginTop)); }
        }

        public double LogoMarginLeft
        {
            get { return _logoMarginLeft; }
            set { _logoMarginLeft = value; OnPropertyChanged(nameof(LogoMarginLeft)); }
        }

        public double LogoMarginRight
        {
            get { return _logoMarginRight; }
            set { _logoMarginRight = value; OnPropertyChanged(nameof(LogoMarginRight)); }
        }

        public double LogoMarginBottom
        {
            get { return _logoMarginBottom; }
            set { _logoMarginBottom = value; OnPropertyChanged(nameof(LogoMarginBottom)); }
        }

        /// <summary>
        /// The converter handles reading only. Serialization falls back to Newtonsoft's default
        /// handling of Color.
        /// </summary>
        [JsonConverter(typeof(RechnungConfigColorJsonConverter))]
        public Color LogoBorderBackgroundColor
        {
            get { return _logoBorderBackgroundColor; }
            set { _logoBorderBackgroundColor = value; OnPropertyChanged(nameof(LogoBorderBackgroundColor)); }
        }

        /// <summary>
        /// Sets the default logo size to 250 by 65. All other fields keep their defaults, so
        /// Fusszeile and RechnungText start as null.
        /// </summary>
        public RechnungConfig()
        {
            _logoPathWidth = 250;
            _logoPathHeight = 65;
        }

        /// <summary>
        /// Always returns 0, whatever the logo path is.
        /// </summary>
        public double GetLogoPathHeightOriginal
        {
            get { return 0; }
        }

        public double GetLogoPathWidthOriginal
        {
            get { return 0; }
        }

        public List<RechnungText> RechnungText
        {
            get { return _rechnungText; }
            set { _rechnungText = value; OnPropertyChanged(nameof(RechnungText)); }
        }

        public string LogoPathBottom
        {
            get { return _logoPathBottom; }
            set { _logoPathBottom = value; OnPropertyChanged(nameof(LogoPathBottom)); }
        }

        public bool UseLogoPictureBottom
        {
            get { return _useLogoPictureBottom; }
            set { _useLogoPictureBottom = value; OnPropertyChanged(nameof(UseLogoPictureBottom)); }
        }

        public string LogoPathBackground
        {
            get { return _logoPathBackground; }
            set { _logoPathBackground = value; OnPropertyChanged(nameof(LogoPathBackground)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call allows changes to be made when no view is subscribed.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Reads Color values for RechnungConfig in the string and object shapes accepted below.
    /// </summary>
    public sealed class RechnungConfigColorJsonConverter : JsonConverter<Color>
    {
        /// <summary>
        /// With CanWrite false, Newtonsoft serializes Color by its own means and never calls
        /// WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        public override Color ReadJson(
            JsonReader reader,
            Type objectType,
            Color existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            // A string token is parsed by the Color type converter with invariant culture, so
            // parsing does not depend on the current culture.
            if (reader.TokenType == JsonToken.String)
            {
                if (reader.Value is not string colorName)
                {
                    throw new JsonSerializationException("Invoice logo color requires a string value.");
                }

                try
                {
                    var colorFromString = TypeDescriptor.GetConverter(typeof(Color)).ConvertFromInvariantString(colorName);
                    if (colorFromString is not Color parsedColor)
                    {
                        throw new JsonSerializationException("Invalid invoice logo color string.");
                    }
                    return parsedColor;
                }
                catch (Exception ex) when (ex is ArgumentException or FormatException or NotSupportedException)
                {
                    throw new JsonSerializationException("Invalid invoice logo color string.", ex);
                }
            }

            // Any other token, including a JSON null, is rejected here.
            if (reader.TokenType != JsonToken.StartObject)
            {
                throw new JsonSerializationException("Invoice logo color must be a string or color object.");
            }

            // JObject.Load consumes the whole object, leaving the reader on its closing token as
            // Newtonsoft expects.
            var color = JObject.Load(reader);
            // IsEmpty must be the boolean true, not the string "true". When it is, every other
            // member is ignored.
            if (color["IsEmpty"] is JValue emptyValue && emptyValue.Value is true)
            {
                return Color.Empty;
            }

            // A named color is rebuilt from its name alone, and any channel values are ignored.
            if (color["IsNamedColor"] is JValue namedValue && namedValue.Value is true)
            {
                if (color["Name"] is not JValue nameValue || nameValue.Value is not string name || string.IsNullOrEmpty(name))
                {
                    throw new JsonSerializationException("Named invoice logo color requires a name.");
                }

                return Color.FromName(name);
            }

            // Otherwise all four channels are required. For example,
            // {"A":255,"R":25,"G":115,"B":211} gives an opaque color with those components.
            return Color.FromArgb(
                Channel(color, "A"),
                Channel(color, "R"),
                Channel(color, "G"),
                Channel(color, "B"));
        }

        /// <summary>
        /// Returns one channel value in the range 0 to 255, or throws JsonSerializationException.
        /// </summary>
        private static int Channel(JObject value, string name)
        {
            var member = value[name];
            // A missing member, a float such as 12.0 or a string such as "12" is rejected, because
            // only integer tokens are allowed.
            if (member == null || member.Type != JTokenType.Integer)
            {
                throw new JsonSerializationException($"Invoice logo color requires integer channel {name}.");
            }

            // Parsing the text form rejects integers beyond int range, such as 3000000000, before
            // the range check runs. After that, 256 and -1 fail as out of range.
            if (
                !int.TryParse(((JValue)member).Value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var channel) ||
                channel is < 0 or > 255)
            {
                throw new JsonSerializationException($"Invoice logo color channel {name} must be between 0 and 255.");
            }

            return channel;
        }

        /// <summary>
        /// Not reached during serialization, because CanWrite returns false.
        /// </summary>
        public override void WriteJson(JsonWriter writer, Color value, JsonSerializer serializer)
        {
            throw new NotSupportedException("Uses Newtonsoft's existing color writer.");
        }
    }
}
