using System.Windows.Media;

namespace IxviVex.Commands.ViewModels;

/// <summary>
/// Represents a single row in the Connector external apps list.
/// </summary>
public sealed class ExternalAppListItemViewModel
{
    public ExternalAppListItemViewModel(string id, string name, string path, ImageSource? icon)
    {
        Id = id;
        Name = name;
        Path = path;
        Icon = icon;
    }

    public string Id { get; }
    public string Name { get; }
    public string Path { get; }
    public ImageSource? Icon { get; }

    /// <summary>First letter of the app name, shown as the fallback avatar.</summary>
    public string Initial => string.IsNullOrWhiteSpace(Name) ? "?" : Name[..1].ToUpperInvariant();
}
