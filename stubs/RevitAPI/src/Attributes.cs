// Part of the Revit API stand-in (RevitAPIUI.dll side): Autodesk.Revit.Attributes for external commands.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Manual = 1, ReadOnly = 2 }

[AttributeUsage(AttributeTargets.Class)]
public sealed class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) { Mode = mode; }
    public TransactionMode Mode { get; }
}
