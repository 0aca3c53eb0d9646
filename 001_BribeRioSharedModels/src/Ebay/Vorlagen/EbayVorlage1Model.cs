/*
 * Holds the editable settings of an eBay template: logo path, design id, title, description, three
 * text blocks, colors, image size, a CSS value, and collections of pictures, payment methods and
 * bottom-menu entries. Each public property is serialized by System.Text.Json under the name in
 * its JsonPropertyName attribute. Each setter raises PropertyChanged through OnPropertyChanged, so
 * bound views refresh. The three collections start out empty rather than null.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Collections.ObjectModel;
using BribeRio.SharedModels.Ebay.Vorlagen.Content;

namespace BribeRio.SharedModels.Ebay.Vorlagen;

/// <summary>
/// Not sealed, and OnPropertyChanged is protected virtual, so subclasses can raise or intercept
/// change notifications.
/// </summary>
public class EbayVorlage1Model : INotifyPropertyChanged
{
    // -- Private Felder
    private int designId;
    /// <summary>
    /// Fields back the public properties one to one; System.Text.Json skips private fields by
    /// default, so only the public properties reach the JSON.
    /// </summary>
    private string logopath;
    private string title;
    private string description;
    private string block1;
    private string block2;
    private string block3;
    private string hintergrundfarbe;
    private string titleBackgroundColor;
    private string titleForegroundColor;
    private string descriptionBackgroundColor;
    private string descriptionForegroundColor;
    /// <summary>
    /// Backs the Zahlungfarbe property, not a property named after the field.
    /// </summary>
    private string zahlhungfarbe;
    private string zahlunghintergrundfarbe;
    private int imageSize;
    private string _CSS_Images_ParamDisplay;
    
    // -- Öffentliche Eigenschaften
    [JsonPropertyName("logopath")]
    public string Logopath { get => logopath; set { logopath = value; OnPropertyChanged(nameof(Logopath));}}

    /// <summary>
    /// JSON names mix casing (designId, DescriptionBackgroundColor, TitleForegroundColor);
    /// System.Text.Json matches names case-sensitively by default, so stored JSON must use these
    /// exact spellings unless the serializer options relax matching.
    /// </summary>
    [JsonPropertyName("designId")]
    public int DesignId { get => designId; set { designId = value; OnPropertyChanged(nameof(DesignId)); } }


    [JsonPropertyName("DescriptionBackgroundColor")]
    public string DescriptionBackgroundColor { get => descriptionBackgroundColor; set { descriptionBackgroundColor = value; OnPropertyChanged(nameof(DescriptionBackgroundColor)); } }

    [JsonPropertyName("DescriptionForegroundColor")]
    public string DescriptionForegroundColor { get => descriptionForegroundColor; set { descriptionForegroundColor = value; OnPropertyChanged(nameof(DescriptionForegroundColor)); } }


    [JsonPropertyName("title")]
    public string Title { get => title; set { title = value; OnPropertyChanged(nameof(Title)); } }

    [JsonPropertyName("description")]
    public string Description { get => description; set { description = value; OnPropertyChanged(nameof(Description)); } }

    [JsonPropertyName("block1")]
    public string Block1 { get => block1; set { block1 = value; OnPropertyChanged(nameof(Block1)); } }

    [JsonPropertyName("block2")]
    public string Block2 { get => block2; set { block2 = value; OnPropertyChanged(nameof(Block2)); } }

    [JsonPropertyName("block3")]
    public string Block3 { get => block3; set { block3 = value; OnPropertyChanged(nameof(Block3)); } }

    
    /// <summary>
    /// Setting this replaces the whole collection and raises PropertyChanged for Pictures; adding
    /// or removing items in the existing collection raises only that collection's CollectionChanged
    /// event, not this one.
    /// </summary>
    [JsonPropertyName("pictures")]
    public ObservableCollection<ImageItemModel> Pictures
    {
        get => pictures;    
        set
        {
            // There is no null or equality check here or in the other setters, so assigning null
            // or the same value still raises the event.
            pictures = value; OnPropertyChanged(nameof(Pictures));
        }
    }

    [JsonPropertyName("zahlungsmethoden")]
    public ObservableCollection<ZahlungsArtModel> ZahlungsArtModels
    {
        get => zahlungsArtModels;
        set
        {
            zahlungsArtModels = value;
            OnPropertyChanged(nameof(ZahlungsArtModels));
        }
    }

    /// <summary>
    /// Has no JsonPropertyName, so System.Text.Json reads and writes it under the property name
    /// MenuBottomModel unless a naming policy changes that; the property and its element type share
    /// this name.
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

    [JsonPropertyName("hintergrundfarbe")]
    public string Hintergrundfarbe { get => hintergrundfarbe; set { hintergrundfarbe = value; OnPropertyChanged(nameof(Hintergrundfarbe)); } }

    [JsonPropertyName("TitleBackgroundColor")]
    public string TitleBackgroundColor { get => titleBackgroundColor; set { titleBackgroundColor = value; OnPropertyChanged(nameof(TitleBackgroundColor)); } }

    [JsonPropertyName("TitleForegroundColor")]
    public string TitleForegroundColor { get => titleForegroundColor; set { titleForegroundColor = value; OnPropertyChanged(nameof(TitleForegroundColor)); } }

    [JsonPropertyName("zahlungfarbe")]
    public string Zahlungfarbe { get => zahlhungfarbe; set { zahlhungfarbe = value; OnPropertyChanged(nameof(Zahlungfarbe)); } }

    [JsonPropertyName("imageSize")]
    public int ImageSize { get => imageSize; set { imageSize = value; OnPropertyChanged(nameof(ImageSize)); } }

    [JsonPropertyName("zahlunghintergrundfarbe")]
    public string Zahlunghintergrundfarbe { get => zahlunghintergrundfarbe; set { zahlunghintergrundfarbe = value; OnPropertyChanged(nameof(Zahlunghintergrundfarbe)); } }

    [JsonPropertyName("CSS_Images_ParamDisplay")]
    public string CSS_Images_ParamDisplay
    {
        get => _CSS_Images_ParamDisplay;
        set
        {
            _CSS_Images_ParamDisplay = value;
            OnPropertyChanged(nameof(CSS_Images_ParamDisplay));
        }
    }
    
    // -- Private Sammlungen
    private ObservableCollection<MenuBottomModel> menuBottomModel { get; set; } = new();
    /// <summary>
    /// Private auto-properties hold these two collections, and each starts empty, so the public
    /// getters return a usable collection before anything is assigned or deserialized.
    /// </summary>
    private ObservableCollection<ZahlungsArtModel> zahlungsArtModels { get; set; } = new();
    private ObservableCollection<ImageItemModel> pictures = new();

    // INPC-Event für Bindung
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Each public setter calls this after storing the value, so listeners read the new value when
    /// the event fires.
    /// </summary>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        // The null-conditional call skips raising when nobody has subscribed; the event args carry
        // only the property name.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
