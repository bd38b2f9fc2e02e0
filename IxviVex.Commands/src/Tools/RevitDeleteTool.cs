/*
 * Deletes Revit elements chosen by explicit IDs, by the active selection, or by a category in the
 * active view, and reports the outcome as JSON. The target list comes from
 * RevitElementTool.CollectTargets, and the category is resolved only when no ID parses; in that
 * case an active view is required. All targets go to a single Document.Delete call inside one
 * transaction. Either every requested element goes, together with its dependents, or the
 * transaction is rolled back and the document is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using IxviVex.Commands.Commands;

namespace IxviVex.Commands.Tools;

public static class RevitDeleteTool
{
    // ── Tool: DeleteElements ─────────────────────────────────────────────────────

    [Description("Delete elements by IDs, the active selection, or all elements of a category in the active view (e.g. 'delete selected', 'delete all ducts in this view').")]
    public static Task<string> DeleteElementsAsync(
        [Description("Comma-separated element IDs (optional, empty for the active selection or the category)")] string elementIds = "",
        [Description("Category to delete in the active view (e.g. 'Pipes', 'Ducts', 'Walls', optional; narrows the selection when elements are selected)")] string? category = null,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument!;
            var view = uiDoc.ActiveView;

            BuiltInCategory? bic = null;
            // The category is considered only when no ID parses, because CollectTargets ignores it
            // once IDs are given; this way an unknown category name cannot fail a call that names
            // IDs.
            if (RevitQueryTool.ParseIds(elementIds).Count == 0 && !string.IsNullOrWhiteSpace(category))
            {
                if (!RevitQueryTool.TryResolveCategory(category, out var resolved, doc))
                    return RevitQueryTool.Fail($"Unknown category '{category}'.");
                if (view == null)
                    return RevitQueryTool.Fail("No active view.");
                bic = resolved;
            }

            // With bic set and no selected element of that category, CollectTargets falls back to
            // every non-type element of the category in this view.
            var ids = RevitElementTool.CollectTargets(doc, uiDoc, elementIds, bic, view);
            if (ids.Count == 0)
                return RevitQueryTool.Fail(bic == null
                    ? "Nothing to delete: none of the IDs exist and nothing is selected."
                    : $"No {category} found in the active view '{view.Name}'.",
                    "Pass elementIds, a category, or select elements in Revit.");

            using var tx = new Transaction(doc, "AI: Delete Elements");
            RevitQueryTool.SuppressWarnings(tx);
            tx.Start();
            ICollection<ElementId> deleted;
            try
            {
                deleted = doc.Delete(ids);
            }
            catch (Exception ex)
            {
                // Revit refuses the whole set when one element cannot go (e.g. the last level), so
                // nothing is deleted.
                tx.RollBack();
                return RevitQueryTool.Fail($"Revit could not delete the element(s): {ex.Message}");
            }
            // The commit makes the deletion permanent as one undo step named 'AI: Delete
            // Elements'.
            tx.Commit();

            // A refresh failure is swallowed because the deletion is already committed. For
            // example, 3 walls requested that host 2 doors give deleted = 5, and the message adds
            // '2 dependent element(s)'. deletedIds lists at most 50.
            try { uiDoc.RefreshActiveView(); } catch { }

            // Delete also returns dependents (hosted doors, tags, dimensions), so the count can
            // exceed the number asked for.
            return RevitQueryTool.Json(new
            {
                success = true,
                requested = ids.Count,
                deleted = deleted.Count,
                deletedIds = deleted.Take(50).Select(id => id.Value).ToList(),
                message = $"Deleted {ids.Count} element(s){(deleted.Count > ids.Count ? $" and {deleted.Count - ids.Count} dependent element(s)" : "")}."
            });
        }, cancellationToken);
    }
}
