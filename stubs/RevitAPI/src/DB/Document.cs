// Part of the Revit API stand-in (RevitAPI.dll): Document, one in-memory store of elements by id, with the
// open transaction's undo log and the document's warnings.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

public partial class Document : IDisposable
{
    private readonly SortedDictionary<long, Element> _elements = new();
    private readonly List<FailureMessage> _warnings = new();
    private long _nextId = 300;

    internal Document(Application application, string title, bool isFamilyDocument, IEnumerable<Category> categories)
    {
        Application = application;
        Title = title;
        IsFamilyDocument = isFamilyDocument;
        Settings = new Settings(new Categories(categories));
        Create = new Autodesk.Revit.Creation.Document(this);
        if (isFamilyDocument) FamilyManager = new FamilyManager(this);
    }

    public Application Application { get; }
    public string Title { get; internal set; }
    public string PathName { get; internal set; } = string.Empty;
    public bool IsFamilyDocument { get; }
    public bool IsWorkshared => false;
    public bool IsReadOnly => false;
    public bool IsModified { get; private set; }
    public bool IsModifiable => OpenTransaction is not null;
    public Settings Settings { get; }
    public Autodesk.Revit.Creation.Document Create { get; }

    /// <summary>Null in a project document, as in Revit.</summary>
    public FamilyManager? FamilyManager { get; }

    public ProjectInfo? ProjectInformation => _elements.Values.OfType<ProjectInfo>().FirstOrDefault();

    /// <summary>The view the user last activated; set through UIDocument.ActiveView.</summary>
    public View? ActiveView { get; internal set; }

    /// <summary>The ids the user has selected; UIDocument.Selection reads and writes them.</summary>
    internal List<ElementId> SelectedIds { get; } = new();

    /// <summary>The family a family document was opened from by EditFamily, if any.</summary>
    internal Family? SourceFamily { get; set; }

    internal IEnumerable<Element> AllElements => _elements.Values;

    internal bool Contains(Element element) => _elements.TryGetValue(element.Id.Value, out var e) && ReferenceEquals(e, element);

    // ── Elements ────────────────────────────────────────────────────────────

    public Element? GetElement(ElementId id) => id is not null && _elements.TryGetValue(id.Value, out var e) ? e : null;

    public Element? GetElement(Reference reference) => GetElement(reference.ElementId);

    /// <summary>
    /// Adds a new element to the model inside the open transaction, giving it the next id. Every creation
    /// call of the stand-in ends here.
    /// </summary>
    internal T AddElement<T>(T element) where T : Element
    {
        EnsureModifiable();
        element.Id = new ElementId(_nextId++);
        element.Document = this;
        // Every model instance has Comments and Mark, as in Revit.
        if (element is not ElementType && element.Category?.CategoryType == CategoryType.Model && element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) is null)
        {
            element.AddParameter(Parameter.Text(element, "Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
            element.AddParameter(Parameter.Text(element, "Mark", BuiltInParameter.ALL_MODEL_MARK));
        }
        _elements.Add(element.Id.Value, element);
        RecordUndo(() => _elements.Remove(element.Id.Value));
        return element;
    }

    public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

    /// <summary>Deletes the elements and everything that depends on them; returns every deleted id.</summary>
    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        EnsureModifiable();
        foreach (var id in elementIds)
        {
            if (GetElement(id) is null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.", nameof(elementIds));
        }

        var deleted = new List<Element>();
        var pending = new Queue<ElementId>(elementIds);
        while (pending.TryDequeue(out var id))
        {
            if (!_elements.TryGetValue(id.Value, out var element)) continue;
            _elements.Remove(id.Value);
            deleted.Add(element);
            foreach (var dependent in _elements.Values.Where(e => e.DependsOn(id)).Select(e => e.Id).ToList())
                pending.Enqueue(dependent);
        }

        var deletedIds = deleted.Select(e => e.Id).ToHashSet();
        var oldSelection = SelectedIds.ToList();
        var oldWarnings = _warnings.ToList();
        var oldActive = ActiveView;
        SelectedIds.RemoveAll(deletedIds.Contains);
        // A warning goes away once none of the elements it is about are left.
        _warnings.RemoveAll(w => w.FailingElements.Count > 0 && w.FailingElements.All(deletedIds.Contains));
        if (ActiveView is not null && deletedIds.Contains(ActiveView.Id)) ActiveView = null;

        RecordUndo(() =>
        {
            foreach (var element in deleted) _elements[element.Id.Value] = element;
            SelectedIds.Clear(); SelectedIds.AddRange(oldSelection);
            _warnings.Clear(); _warnings.AddRange(oldWarnings);
            ActiveView = oldActive;
        });
        return deletedIds;
    }

    public void Regenerate() { }

    // ── Warnings ────────────────────────────────────────────────────────────

    public IList<FailureMessage> GetWarnings() => _warnings.ToList();

    /// <summary>Posts a failure to the open transaction; it reaches the preprocessor and the warnings at commit.</summary>
    public FailureMessageKey PostFailure(FailureMessage failure)
    {
        if (OpenTransaction is null)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
        OpenTransaction.PendingFailures.Add(failure);
        return new FailureMessageKey();
    }

    internal void AddWarnings(IEnumerable<FailureMessage> warnings)
    {
        var added = warnings.ToList();
        _warnings.AddRange(added);
    }

    // ── Transactions ────────────────────────────────────────────────────────

    /// <summary>The undo logs of open transaction groups, transactions and sub-transactions, innermost last.</summary>
    internal Stack<List<Action>> UndoScopes { get; } = new();

    internal Transaction? OpenTransaction { get; set; }

    internal void EnsureModifiable()
    {
        if (OpenTransaction is null)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
        IsModified = true;
    }

    internal void RecordUndo(Action undo)
    {
        if (UndoScopes.TryPeek(out var scope)) scope.Add(undo);
    }

    /// <summary>Ends the innermost undo scope: kept changes move to the enclosing scope, rolled back ones are undone.</summary>
    internal void EndScope(bool keep)
    {
        var scope = UndoScopes.Pop();
        if (keep)
        {
            if (UndoScopes.TryPeek(out var outer)) outer.AddRange(scope);
            return;
        }
        for (var i = scope.Count - 1; i >= 0; i--) scope[i]();
    }

    // ── Families ────────────────────────────────────────────────────────────

    /// <summary>Opens the family as a family document whose types are the family's symbols.</summary>
    public Document EditFamily(Family loadedFamily)
    {
        if (IsFamilyDocument || loadedFamily.Document != this)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The family does not belong to this project document.", nameof(loadedFamily));
        if (OpenTransaction is not null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("EditFamily cannot be called while a transaction is open.");
        var familyDocument = Application.NewFamilyDocumentFor(loadedFamily);
        return familyDocument;
    }

    public bool Close(bool saveModified)
    {
        Application.Documents.Erase(this);
        return true;
    }

    public void Dispose() { }
}

public partial class FailureMessageKey
{
    internal FailureMessageKey() { }
}
