using Autodesk.Revit.DB;

namespace IxviVex.Commands.Tools;

/// <summary>
/// Deletes every warning of a tool's transaction, so no modal warning dialog stops the AI's work;
/// errors are left to Revit.
/// </summary>
internal sealed class WarningSwallower : IFailuresPreprocessor
{
    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
        {
            if (failure.GetSeverity() == FailureSeverity.Warning)
                failuresAccessor.DeleteWarning(failure);
        }

        return FailureProcessingResult.Continue;
    }
}
