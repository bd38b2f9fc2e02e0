// Part of the Revit API stand-in (RevitAPIUI.dll): the UI side of a document, its active view and selection.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }

        public Autodesk.Revit.UI.Selection.Selection Selection => new(Document);

        /// <summary>Views of this document only, outside any transaction, and never a template, as in Revit.</summary>
        public View? ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value is null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
                if (value.Document != Document || !value.IsValidObject || value.IsTemplate)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be activated.", nameof(value));
                if (Document.IsModifiable)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view cannot be changed while a transaction is open.");
                Document.ActiveView = value;
            }
        }

        public View? ActiveGraphicalView => ActiveView;

        /// <summary>
        /// The view changes at once in this stub, unlike Revit, which makes the change only after
        /// the running command or handler returns.
        /// </summary>
        public void RequestViewChange(View view) => ActiveView = view;

        /// <summary>
        /// Does nothing in this stub, unlike Revit, which redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private readonly Document _document;

        internal Selection(Document document) { _document = document; }

        public ICollection<ElementId> GetElementIds() => _document.SelectedIds.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            foreach (var id in elementIds)
            {
                if (_document.GetElement(id) is null)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.", nameof(elementIds));
            }
            _document.SelectedIds.Clear();
            _document.SelectedIds.AddRange(elementIds.Distinct());
        }
    }
}
