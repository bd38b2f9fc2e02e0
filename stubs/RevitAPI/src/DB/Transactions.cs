// Part of the Revit API stand-in (RevitAPI.dll): transactions over the document's undo log, and failure handling: failures posted in a transaction go to its preprocessor at commit, and the
// warnings left over become the document's warnings.
namespace Autodesk.Revit.DB;

public partial class Transaction : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private FailureHandlingOptions _options = new();

    public Transaction(Document document) : this(document, string.Empty) { }

    public Transaction(Document document, string name)
    {
        _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        Name = name;
    }

    public string Name { get; }

    internal List<FailureMessage> PendingFailures { get; } = new();

    public TransactionStatus GetStatus() => _status;
    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;

    public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();

    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
        if (_document.OpenTransaction is not null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet.");
        if (string.IsNullOrEmpty(Name))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction's name must not be empty.");
        _document.OpenTransaction = this;
        _document.UndoScopes.Push(new List<Action>());
        return _status = TransactionStatus.Started;
    }

    /// <summary>
    /// Runs the failures posted in this transaction through the preprocessor; warnings it leaves are kept as
    /// the document's warnings, while an error left over or a roll-back request rolls the transaction back.
    /// </summary>
    public TransactionStatus Commit()
    {
        EnsureOpen();
        var failures = PendingFailures.ToList();
        if (failures.Count > 0)
        {
            var accessor = new FailuresAccessor(_document, failures);
            var result = _options.Preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
            var remaining = accessor.Remaining;
            // Any result other than ProceedWithRollBack is treated like Continue, and a leftover
            // error rolls back at once; Revit instead passes unresolved failures on to its own
            // failure processing, such as the failures dialog, before the transaction ends.
            if (result == FailureProcessingResult.ProceedWithRollBack || remaining.Any(f => f.GetSeverity() != FailureSeverity.Warning))
            {
                End(keep: false);
                return _status = TransactionStatus.RolledBack;
            }
            End(keep: true);
            _document.AddWarnings(remaining);
            return _status = TransactionStatus.Committed;
        }
        End(keep: true);
        return _status = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        EnsureOpen();
        End(keep: false);
        return _status = TransactionStatus.RolledBack;
    }

    private void EnsureOpen()
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started yet or has already ended.");
    }

    private void End(bool keep)
    {
        _document.EndScope(keep);
        _document.OpenTransaction = null;
        PendingFailures.Clear();
    }

    /// <summary>A transaction left open is rolled back when disposed, as Revit does.</summary>
    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }
}

public partial class FailureHandlingOptions
{
    internal IFailuresPreprocessor? Preprocessor { get; private set; }
    internal bool ClearAfterRollback { get; private set; }

    internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();

    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
    {
        Preprocessor = preprocessor;
        return this;
    }

    public IFailuresPreprocessor? GetFailuresPreprocessor() => Preprocessor;

    public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback)
    {
        ClearAfterRollback = clearAfterRollback;
        return this;
    }

    public bool GetClearAfterRollback() => ClearAfterRollback;
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public partial class FailureDefinitionId : IEquatable<FailureDefinitionId>
{
    public FailureDefinitionId(Guid guid) { Guid = guid; }
    public Guid Guid { get; }
    public bool Equals(FailureDefinitionId? other) => other is not null && other.Guid == Guid;
    public override bool Equals(object? obj) => obj is FailureDefinitionId other && Equals(other);
    public override int GetHashCode() => Guid.GetHashCode();
}

/// <summary>The registry of failure definitions: each id has its severity and its description text.</summary>
public partial class FailureDefinition
{
    private static readonly Dictionary<FailureDefinitionId, FailureDefinition> Registry = new();

    private FailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
    {
        Id = id;
        Severity = severity;
        DescriptionText = messageString;
    }

    internal FailureDefinitionId Id { get; }
    internal FailureSeverity Severity { get; }
    internal string DescriptionText { get; }

    /// <summary>
    /// Registration is accepted at any time in this stub, unlike Revit, which allows failure
    /// definitions to be created only while the application is starting up.
    /// </summary>
    public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
    {
        lock (Registry)
        {
            if (Registry.ContainsKey(id))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A failure definition with this id is already registered.", nameof(id));
            return Registry[id] = new FailureDefinition(id, severity, messageString);
        }
    }

    internal static FailureDefinition Get(FailureDefinitionId id)
    {
        lock (Registry)
        {
            return Registry.TryGetValue(id, out var definition)
                ? definition
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The failure definition id is not registered.", nameof(id));
        }
    }
}

public partial class FailureMessage
{
    private readonly FailureDefinition _definition;

    public FailureMessage(FailureDefinitionId id)
    {
        _definition = FailureDefinition.Get(id);
    }

    internal List<ElementId> FailingElements { get; } = new();

    public FailureDefinitionId GetFailureDefinitionId() => _definition.Id;
    public FailureSeverity GetSeverity() => _definition.Severity;
    public string GetDescriptionText() => _definition.DescriptionText;
    public ICollection<ElementId> GetFailingElements() => FailingElements.ToList();

    public FailureMessage SetFailingElement(ElementId id)
    {
        FailingElements.Clear();
        FailingElements.Add(id);
        return this;
    }

    public FailureMessage SetFailingElements(ICollection<ElementId> ids)
    {
        FailingElements.Clear();
        FailingElements.AddRange(ids);
        return this;
    }
}

public partial class FailureMessageAccessor
{
    internal FailureMessageAccessor(FailureMessage message) { Message = message; }
    internal FailureMessage Message { get; }
    public FailureSeverity GetSeverity() => Message.GetSeverity();
    public string GetDescriptionText() => Message.GetDescriptionText();
    public FailureDefinitionId GetFailureDefinitionId() => Message.GetFailureDefinitionId();
    public ICollection<ElementId> GetFailingElementIds() => Message.GetFailingElements();
}

public partial class FailuresAccessor
{
    private readonly Document _document;
    private readonly List<FailureMessageAccessor> _messages;

    internal FailuresAccessor(Document document, IEnumerable<FailureMessage> failures)
    {
        _document = document;
        _messages = failures.Select(f => new FailureMessageAccessor(f)).ToList();
    }

    internal IEnumerable<FailureMessage> Remaining => _messages.Select(m => m.Message);

    public Document GetDocument() => _document;
    public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
    public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => _messages.Where(m => m.GetSeverity() == severity).ToList();

    public FailureSeverity GetSeverity() =>
        _messages.Count == 0 ? FailureSeverity.None : _messages.Max(m => m.GetSeverity());

    /// <summary>Only warnings can be deleted; errors must be resolved, as in Revit.</summary>
    public void DeleteWarning(FailureMessageAccessor failure)
    {
        if (failure.GetSeverity() != FailureSeverity.Warning)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The failure is not a warning.", nameof(failure));
        _messages.Remove(failure);
    }

    public void DeleteAllWarnings() => _messages.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);
}
