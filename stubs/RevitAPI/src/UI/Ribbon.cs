// Part of the Revit API stand-in (RevitAPIUI.dll): ribbon panels and push buttons, kept as data.
namespace Autodesk.Revit.UI;

public abstract partial class RibbonItemData
{
    internal RibbonItemData(string name) { Name = name; }
    public string Name { get; }
    public string? ToolTip { get; set; }
    public string? LongDescription { get; set; }
}

public abstract partial class ButtonData : RibbonItemData
{
    // Images are kept as plain objects so that copying them never loads WPF, which is not here.
    internal object? LargeImageValue;

    internal ButtonData(string name, string text) : base(name) { Text = text; }

    public string Text { get; set; }
    public System.Windows.Media.ImageSource? LargeImage { get => (System.Windows.Media.ImageSource?)LargeImageValue; set => LargeImageValue = value; }
}

public partial class PushButtonData : ButtonData
{
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
    {
        AssemblyName = assemblyName;
        ClassName = className;
    }

    public string AssemblyName { get; set; }
    public string ClassName { get; set; }
}

public enum RibbonItemType { PushButton = 0, PulldownButton = 1, SplitButton = 2, ToggleButton = 3, RadioButtonGroup = 4, ComboBox = 5, TextBox = 6 }

public abstract partial class RibbonItem
{
    internal RibbonItem(RibbonItemData data)
    {
        Name = data.Name;
        ToolTip = data.ToolTip;
        LongDescription = data.LongDescription;
    }

    public string Name { get; }
    public string? ItemText { get; set; }
    public string? ToolTip { get; set; }
    public string? LongDescription { get; set; }
    public abstract RibbonItemType ItemType { get; }
}

public abstract partial class ButtonItem : RibbonItem
{
    internal object? LargeImageValue;

    internal ButtonItem(ButtonData data) : base(data)
    {
        ItemText = data.Text;
        LargeImageValue = data.LargeImageValue;
    }

    public System.Windows.Media.ImageSource? LargeImage { get => (System.Windows.Media.ImageSource?)LargeImageValue; set => LargeImageValue = value; }
}

public partial class PushButton : ButtonItem
{
    internal PushButton(PushButtonData data) : base(data)
    {
        AssemblyName = data.AssemblyName;
        ClassName = data.ClassName;
    }

    public string AssemblyName { get; set; }
    public string ClassName { get; set; }
    public override RibbonItemType ItemType => RibbonItemType.PushButton;
}

public partial class RibbonPanel
{
    private readonly List<RibbonItem> _items = new();

    internal RibbonPanel(string tabName, string name)
    {
        TabName = tabName;
        Name = name;
    }

    internal string TabName { get; }
    public string Name { get; }

    /// <summary>Item names are unique within a panel, as Revit requires.</summary>
    public RibbonItem AddItem(RibbonItemData itemData)
    {
        lock (_items)
        {
            if (_items.Any(i => i.Name == itemData.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An item with the name '" + itemData.Name + "' already exists in the panel.", nameof(itemData));
            // Only push buttons can be added in this stub: other item data, such as pulldown or
            // split buttons, throws ArgumentException here, while Revit adds them as their own
            // kinds of ribbon item.
            RibbonItem item = itemData switch
            {
                PushButtonData push => new PushButton(push),
                _ => throw new Autodesk.Revit.Exceptions.ArgumentException("This kind of item is not supported.", nameof(itemData)),
            };
            _items.Add(item);
            return item;
        }
    }

    public IList<RibbonItem> GetItems()
    {
        lock (_items) return _items.ToList();
    }
}
