namespace BribeRio.Installer.Services;

/// <summary>Was neben einem Schritt steht: ein Textbaustein, den die Ansicht übersetzt, und ob der Schritt in der Kopierphase ist.</summary>
public sealed record SchrittDetail(TextBaustein Text, bool Kopierphase = false);
