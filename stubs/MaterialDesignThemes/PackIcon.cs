// Stand-in for MaterialDesignThemes.Wpf (the package is not served here): only PackIcon with its Kind and the
// 14 icon values the installer uses. The icon is drawn as a glyph of the Windows font "Segoe MDL2 Assets".
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]

namespace MaterialDesignThemes.Wpf;

/// <summary>Stand-in for the icon names of MaterialDesignThemes: the 14 values the installer uses.</summary>
public enum PackIconKind
{
    Alert, AlertCircle, Check, ChevronDown, ChevronRight, Close, CloseCircle, ContentCopy,
    FileDocumentOutline, FolderOpen, HelpCircle, Information, OpenInNew, Refresh
}

/// <summary>Stand-in for MaterialDesignThemes' PackIcon: a control that shows the glyph of its <see cref="Kind"/>.</summary>
public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new PropertyMetadata(PackIconKind.Information, (d, _) => ((PackIcon)d).Zeichnen()));

    private readonly TextBlock _glyph = new()
    {
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    public PackIcon()
    {
        Width = 16;
        Height = 16;
        Focusable = false;
        AddVisualChild(_glyph);
        _glyph.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
        Zeichnen();
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private void Zeichnen()
    {
        _glyph.Text = Kind switch
        {
            PackIconKind.Alert => "\uE7BA",
            PackIconKind.AlertCircle => "\uE783",
            PackIconKind.Check => "\uE73E",
            PackIconKind.ChevronDown => "\uE70D",
            PackIconKind.ChevronRight => "\uE76C",
            PackIconKind.Close => "\uE711",
            PackIconKind.CloseCircle => "\uEA39",
            PackIconKind.ContentCopy => "\uE8C8",
            PackIconKind.FileDocumentOutline => "\uE8A5",
            PackIconKind.FolderOpen => "\uE838",
            PackIconKind.HelpCircle => "\uE9CE",
            PackIconKind.Information => "\uE946",
            PackIconKind.OpenInNew => "\uE8A7",
            _ => "\uE72C"
        };
        _glyph.FontSize = Math.Max(8, Math.Min(double.IsNaN(Width) ? 16 : Width, double.IsNaN(Height) ? 16 : Height) * 0.9);
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _glyph;

    protected override Size MeasureOverride(Size constraint)
    {
        _glyph.Measure(constraint);
        return base.MeasureOverride(constraint);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _glyph.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}
