/*
 * Agent-callable Revit editing operations, each handing a delegate to
 * RevitToolDispatcher.Current.RunAsync and returning a JSON string built by RevitQueryTool.Json or
 * RevitQueryTool.Fail. Most tools first build their target list with CollectTargets, which takes
 * given IDs over the selection and the selection over a category. Editing tools wrap their changes
 * in one named Transaction and pass it to RevitQueryTool.SuppressWarnings before starting it.
 * Several batch tools record per-element errors, keep going, and roll back only when no element
 * succeeded. Private helpers share the name matching, value parsing and formatting, and colour
 * override logic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IxviVex.Commands.Commands;

namespace IxviVex.Commands.Tools;

/// <summary>
/// Element editing tools for the AI agent: parameters, types, copied properties, numbering,
/// selection, transforms and colours. Tools that take elementIds act on the active selection when
/// it is left empty.
/// </summary>
public static class RevitElementTool
{
    // ── Tool: GetElementParameters ───────────────────────────────────────────────

    [Description("Get an element's parameters and their values (instance and type), by element ID or the first selected element. Optionally only the named parameters.")]
    public static Task<string> GetElementParametersAsync(
        [Description("Element ID (optional, 0 for the active selection)")] long elementId = 0,
        [Description("Comma-separated parameter names to return (optional, default all with values)")] string? parameterNames = null,
        CancellationToken cancellationToken = default)
    {
        // Only reads the document, so no transaction is opened.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument!;

            // An elementId of 0 or less falls back to the first selected element; with nothing
            // selected FirstOrDefault yields null, which the next check reports.
            var id = elementId > 0 ? new ElementId(elementId) : uiDoc.Selection.GetElementIds().FirstOrDefault();
            if (id == null)
                return RevitQueryTool.Fail("No element given and nothing is selected.", "Pass elementId or select an element in Revit.");
            var element = doc.GetElement(id);
            if (element == null)
                return RevitQueryTool.Fail($"Element ID {id.Value} not found.");

            // wanted holds normalized names, and an empty set means no name filter at all.
            var wanted = SplitList(parameterNames).Select(RevitQueryTool.NormalizeKey).ToHashSet();
            // When the element has no type, GetElement returns null here and only instance
            // parameters are listed.
            var type = doc.GetElement(element.GetTypeId()) as ElementType;

            var parameters = new List<(string name, string value, bool readOnly, bool isType)>();
            // seen is keyed by the exact parameter name, so the first parameter with a given name
            // wins, whether the repeat is a second instance parameter or a shadowed type
            // parameter.
            var seen = new HashSet<string>();
            // Instance parameters come first, so a type parameter of the same name is not listed.
            foreach (var (owner, isType) in new[] { (element, false), ((Element?)type, true) })
            {
                if (owner == null) continue;
                foreach (Parameter p in owner.Parameters)
                {
                    var name = p.Definition?.Name;
                    if (string.IsNullOrWhiteSpace(name) || !seen.Add(name)) continue;
                    if (wanted.Count > 0 && !wanted.Contains(RevitQueryTool.NormalizeKey(name))) continue;
                    var value = DisplayValue(p, doc);
                    // Without a filter, empty parameters are left out to keep the answer short; a
                    // parameter asked for by name is listed even when empty.
                    if (wanted.Count == 0 && string.IsNullOrEmpty(value)) continue;
                    parameters.Add((name, value ?? "", p.IsReadOnly, isType));
                }
            }

            // Sorting by name happens only in the reply. readOnly and typeParameter are either
            // true or null, never false.
            return RevitQueryTool.Json(new
            {
                success = true,
                id = element.Id.Value,
                category = element.Category?.Name,
                type = type?.Name ?? element.Name,
                count = parameters.Count,
                parameters = parameters.OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase).Select(p => new
                {
                    p.name,
                    p.value,
                    readOnly = p.readOnly ? true : (bool?)null,
                    typeParameter = p.isType ? true : (bool?)null
                }).ToList(),
                message = $"Element {element.Id.Value} has {parameters.Count} parameter(s){(wanted.Count > 0 ? " matching the names asked for" : " with values")}."
            });
        }, cancellationToken);
    }

    // ── Tool: SetElementParameters ───────────────────────────────────────────────

    [Description("Set a parameter on elements by IDs or the active selection. Lengths are in millimetres. A value with an explicit sign ('+200', '-500') changes the current value by that amount; without a sign the value is set as given.")]
    public static Task<string> SetElementParametersAsync(
        [Description("Parameter name (e.g. 'Diameter', 'Offset', 'Comments', 'Mark')")] string parameterName,
        [Description("New value; lengths in mm; '+N' or '-N' adds to or subtracts from the current value")] string value,
        [Description("Comma-separated element IDs (optional, empty for the active selection)")] string elementIds = "",
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument!;

            // No category or view is passed, so targets are only the existing given IDs or the
            // whole selection.
            var ids = CollectTargets(doc, uiDoc, elementIds, null, null);
            if (ids.Count == 0)
                return RevitQueryTool.Fail("No elements to change: none of the IDs exist and nothing is selected.", "Pass elementIds or select elements in Revit.");

            var results = new List<object>();
            var errors = new List<string>();
            int updated = 0;

            // One transaction covers every element, so the change is a single undo step and can be
            // rolled back as a whole below.
            using var tx = new Transaction(doc, $"AI: Set {parameterName}");
            RevitQueryTool.SuppressWarnings(tx);
            tx.Start();

            foreach (var id in ids)
            {
                var element = doc.GetElement(id);
                var p = FindParameter(element, parameterName);
                string? error;
                // The old value is read before ApplyValue so the result shows before and after; it
                // stays null when the parameter is missing.
                string? oldValue = p == null ? null : DisplayValue(p, doc);
                if (p == null)
                    error = $"parameter '{parameterName}' not found";
                else if (p.IsReadOnly)
                    error = $"parameter '{p.Definition.Name}' is read-only";
                else
                {
                    // One element's failure is reported and the others are still changed.
                    try { error = ApplyValue(doc, p, value); }
                    catch (Exception ex) { error = ex.Message; }
                }

                // Example: three IDs where one lacks the parameter give updated = 2 and failed =
                // 1, and the failure text is prefixed with that element's ID.
                if (error == null) updated++;
                else errors.Add($"{id.Value}: {error}");
                results.Add(new
                {
                    id = id.Value,
                    oldValue,
                    newValue = error == null ? DisplayValue(p!, doc) : null,
                    error
                });
            }

            // When no element changed, the rollback leaves the document untouched and the reply
            // quotes at most three errors.
            if (updated == 0)
            {
                tx.RollBack();
                return RevitQueryTool.Fail($"'{parameterName}' was not changed on any element: " +
                    string.Join("; ", errors.Take(3)),
                    "Use GetElementParameters to see the element's parameter names.");
            }
            tx.Commit();

            // results is capped at 50 entries, while updated and failed count every target.
            return RevitQueryTool.Json(new
            {
                success = true,
                parameter = parameterName,
                updated,
                failed = ids.Count - updated,
                results = results.Take(50).ToList(),
                message = $"Set '{parameterName}' on {updated} of {ids.Count} element(s)."
            });
        }, cancellationToken);
    }

    // ── Tool: ChangeElementType ──────────────────────────────────────────────────

    [Description("Change the type of elements (by IDs or the active selection) to a type found by name, e.g. a different wall, door, pipe or duct type.")]
    public static Task<string> ChangeElementTypeAsync(
        [Description("Target type name, or 'Family: Type'")] string typeName,
        [Description("Comma-separated element IDs (optional, empty for the active selection)")] string elementIds = "",
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument!;

            // Targets are the existing given IDs or else the current selection; no category
            // fallback applies here.
            var ids = CollectTargets(doc, uiDoc, elementIds, null, null);
            if (ids.Count == 0)
                return RevitQueryTool.Fail("No elements to change: none of the IDs exist and nothing is selected.", "Pass elementIds or select elements in Revit.");

            var changed = new List<long>();
            var errors = new List<string>();

            using var tx = new Transaction(doc, "AI: Change Type");
            RevitQueryTool.SuppressWarnings(tx);
            tx.Start();

            foreach (var id in ids)
            {
                var element = doc.GetElement(id);
                // The type is looked up in the element's own category, so "Standard" picks the door
                // type for a door and the wall type for a wall.
                var type = FindType(doc, typeName, element.Category);
                // A missing type for one element's category does not stop elements of other
                // categories from being changed in the same call.
                if (type == null)
                {
                    errors.Add($"{id.Value}: no {element.Category?.Name ?? "element"} type named '{typeName}'");
                    continue;
                }
                try
                {
                    // A change Revit refuses throws, and the message is recorded against that
                    // element while the loop continues.
                    element.ChangeTypeId(type.Id);
                    changed.Add(id.Value);
                }
                catch (Exception ex)
                {
                    errors.Add($"{id.Value}: {ex.Message}");
                }
            }

            // With no element changed, the transaction is rolled back and at most three reasons
            // are returned.
            if (changed.Count == 0)
            {
                tx.RollBack();
                return RevitQueryTool.Fail($"No element was changed to type '{typeName}': {string.Join("; ", errors.Take(3))}",
                    "Use GetAvailableTypes to list the loaded types.");
            }
            tx.Commit();

            // errors is null when empty and capped at 10 entries; changedIds is capped at 50.
            return RevitQueryTool.Json(new
            {
                success = true,
                typeName,
                changed = changed.Count,
                changedIds = changed.Take(50).ToList(),
                errors = errors.Count > 0 ? errors.Take(10).ToList() : null,
                message = $"Changed {changed.Count} of {ids.Count} element(s) to type '{typeName}'."
            });
        }, cancellationToken);
    }

    // ── Tool: CopyFamilyProperties ───────────────────────────────────────────────

    [Description("Copy parameter values from a source element or type to target elements (IDs or the active selection). A source type passes its values to the targets' types. In a family document, copies values between the family's types.")]
    public static Task<string> CopyFamilyPropertiesAsync(
        [Description("Source element ID (optional if sourceTypeName is given)")] long sourceElementId = 0,
        [Description("Source type name (in a family document, the source family type; default the current type)")] string? sourceTypeName = null,
        [Description("Comma-separated target element IDs (optional, empty for the active selection)")] string targetElementIds = "",
        [Description("Family document only: comma-separated target type names (default all other types)")] string? targetTypeNames = null,
        [Description("Comma-separated parameter names to copy (optional, default all writable)")] string? parameterNames = null,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument!;
            // The same normalized name filter serves both branches; empty means every eligible
            // parameter.
            var wanted = SplitList(parameterNames).Select(RevitQueryTool.NormalizeKey).ToHashSet();

            // ── Family Document Branch ───────────────────────────────────────────
            if (doc.IsFamilyDocument)
            {
                // In a family document, values live per family type in the FamilyManager rather
                // than on elements, so target element IDs are not used here.
                var fm = doc.FamilyManager;
                var types = fm.Types.Cast<FamilyType>().ToList();
                // Without a source name the current family type is the source; a family with no
                // type yet gets one named 'Default' first.
                var source = string.IsNullOrWhiteSpace(sourceTypeName) ? EnsureFamilyType(doc) : FindFamilyType(types, sourceTypeName);
                if (source == null)
                    return RevitQueryTool.Fail($"Family type '{sourceTypeName}' not found.", "Use GetAvailableTypes to list the family's types.");

                var targetNames = SplitList(targetTypeNames);
                // Every target name is checked before anything is written, so one misspelt name
                // fails the call with no change made.
                var missing = targetNames.Where(n => FindFamilyType(types, n) == null).ToList();
                if (missing.Count > 0)
                    return RevitQueryTool.Fail($"Family type(s) not found: {string.Join(", ", missing)}.", "Use GetAvailableTypes to list the family's types.");
                // Targets default to every type, and the source is removed by name. With types A,
                // B and C and source B, only A and C are written.
                var targets = (targetNames.Count > 0 ? targetNames.Select(n => FindFamilyType(types, n)!) : types)
                    .Where(t => t.Name != source.Name).ToList();
                if (targets.Count == 0)
                    return RevitQueryTool.Fail($"The family has no other type to copy '{source.Name}' to.");

                // The current type is saved here because the loop below switches it, and it is
                // restored before commit.
                var original = fm.CurrentType;
                var copiedPerType = new Dictionary<string, int>();
                using var ftx = new Transaction(doc, "AI: Copy Family Type Properties");
                RevitQueryTool.SuppressWarnings(ftx);
                ftx.Start();
                foreach (var target in targets)
                {
                    // FamilyManager writes to the current type only, so each target is made current in turn.
                    fm.CurrentType = target;
                    int copied = 0;
                    foreach (FamilyParameter p in fm.Parameters)
                    {
                        // Formula-driven and reporting parameters are skipped since their values
                        // are computed, and a parameter with no value in the source leaves the
                        // target's value untouched.
                        if (p.IsDeterminedByFormula || p.IsReporting || !source.HasValue(p)) continue;
                        if (wanted.Count > 0 && !wanted.Contains(RevitQueryTool.NormalizeKey(p.Definition.Name))) continue;
                        try
                        {
                            switch (p.StorageType)
                            {
                                // A null from the source's AsDouble or AsInteger is written as 0,
                                // and a null string as empty text.
                                case StorageType.Double: fm.Set(p, source.AsDouble(p) ?? 0); break;
                                case StorageType.Integer: fm.Set(p, source.AsInteger(p) ?? 0); break;
                                case StorageType.String: fm.Set(p, source.AsString(p) ?? ""); break;
                                case StorageType.ElementId: fm.Set(p, source.AsElementId(p)); break;
                                // Other storage types skip the count through continue, so they are
                                // never reported as copied.
                                default: continue;
                            }
                            copied++;
                        }
                        catch { } // a built-in parameter the type cannot take is skipped
                    }
                    // copiedPerType is keyed by target type name and holds how many parameters
                    // that type received.
                    copiedPerType[target.Name] = copied;
                }
                // Restoring the original type keeps the family showing the type it had before the
                // call.
                if (original != null) fm.CurrentType = original;
                ftx.Commit();

                return RevitQueryTool.Json(new
                {
                    success = true,
                    mode = "Family Document",
                    source = source.Name,
                    targets = copiedPerType,
                    message = $"Copied values of '{source.Name}' to {targets.Count} type(s): {string.Join(", ", copiedPerType.Select(kv => $"{kv.Key} ({kv.Value})"))}."
                });
            }

            // ── Project Document Branch ───────────────────────────────────────────
            Element? src = sourceElementId > 0
                ? doc.GetElement(new ElementId(sourceElementId))
                : string.IsNullOrWhiteSpace(sourceTypeName) ? null : FindType(doc, sourceTypeName, null);
            // A positive sourceElementId takes precedence over sourceTypeName; a type name is
            // searched across all categories because FindType gets no category.
            if (src == null)
                return RevitQueryTool.Fail(sourceElementId > 0 ? $"Source element ID {sourceElementId} not found." : $"Source type '{sourceTypeName}' not found.",
                    "Pass sourceElementId or a sourceTypeName from GetAvailableTypes.");

            // A source type passes its values to the targets' types rather than to the instances.
            var targetElements = CollectTargets(doc, uiDoc, targetElementIds, null, null)
                .Select(id => doc.GetElement(id))
                .Select(e => src is ElementType && e is not ElementType ? doc.GetElement(e.GetTypeId()) : e)
                .Where(e => e != null && e.Id != src.Id)
                .GroupBy(e => e!.Id.Value).Select(g => g.First()!)
                .ToList();
            // The query above maps instances to their types for a type source, drops the source
            // itself and merges duplicates by ID. Two selected doors of one type therefore give a
            // single target type.
            if (targetElements.Count == 0)
                return RevitQueryTool.Fail("No target elements: none of the IDs exist and nothing else is selected.", "Pass targetElementIds or select the target elements in Revit.");

            var perTarget = new List<object>();
            // One transaction covers all targets; each target's parameters are written
            // independently.
            using var tx = new Transaction(doc, "AI: Copy Properties");
            RevitQueryTool.SuppressWarnings(tx);
            tx.Start();
            foreach (var target in targetElements)
            {
                int copied = 0;
                // Each source parameter is matched on the target by name and copied only when both
                // storage types agree, so a text 'Width' never overwrites a length 'Width'.
                foreach (Parameter sp in src.Parameters)
                {
                    var name = sp.Definition?.Name;
                    if (string.IsNullOrWhiteSpace(name) || !sp.HasValue) continue;
                    if (wanted.Count > 0 && !wanted.Contains(RevitQueryTool.NormalizeKey(name))) continue;
                    var tp = target.LookupParameter(name);
                    if (tp == null || tp.IsReadOnly || tp.StorageType != sp.StorageType) continue;
                    try
                    {
                        // Set returns false when Revit declines the value, and only a true result
                        // counts as copied.
                        bool ok = sp.StorageType switch
                        {
                            StorageType.Double => tp.Set(sp.AsDouble()),
                            StorageType.Integer => tp.Set(sp.AsInteger()),
                            StorageType.String => tp.Set(sp.AsString() ?? ""),
                            StorageType.ElementId => tp.Set(sp.AsElementId()),
                            _ => false
                        };
                        if (ok) copied++;
                    }
                    catch { } // a value the target cannot take (e.g. another category's type) is skipped
                }
                perTarget.Add(new { id = target.Id.Value, name = target.Name, copied });
            }
            // The commit happens even when every target received zero values; each target's count
            // in the reply shows that.
            tx.Commit();

            return RevitQueryTool.Json(new
            {
                success = true,
                source = new { id = src.Id.Value, name = src.Name },
                targets = perTarget,
                message = $"Copied parameter values from '{src.Name}' to {targetElements.Count} element(s)."
            });
        }, cancellationToken);
    }

    // ── Tool: RenumberElements ───────────────────────────────────────────────────

    [Description("Renumber or rename elements: writes prefix + running number + suffix into a parameter (Mark by default) for element IDs (in the order given), the active selection, or a whole category (in element ID order). Sheets get new sheet numbers in their current order.")]
    public static Task<string> RenumberElementsAsync(
        [Description("Comma-separated element IDs in numbering order (optional)")] string elementIds = "",
        [Description("Category to renumber (e.g. 'Doors', 'Sheets', optional; narrows the selection when elements are selected)")] string? category = null,
        [Description("Parameter to write (default 'Mark'; sheets always get the sheet number)")] string parameterName = "Mark",
        [Description("Text before the number (e.g. 'D-', 'A')")] string prefix = "",
        [Description("First number (default 1)")] int startNumber = 1,
        [Description("Text after the number (optional)")] string suffix = "",
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument!;

            // Unlike DeleteElementsAsync, the category is resolved even when IDs are given, so an
            // unknown category name fails the call either way.
            BuiltInCategory? bic = null;
            if (!string.IsNullOrWhiteSpace(category))
            {
                if (!RevitQueryTool.TryResolveCategory(category, out var resolved, doc))
                    return RevitQueryTool.Fail($"Unknown category '{category}'.");
                bic = resolved;
            }

            // No view is passed, so a category with no matching selection reaches its elements
            // across the whole document.
            var ids = CollectTargets(doc, uiDoc, elementIds, bic, null);
            if (ids.Count == 0)
                return RevitQueryTool.Fail("No elements to renumber.", "Pass elementIds, a category, or select elements in Revit.");

            // Given IDs keep the caller's order; collected elements are numbered in ID (creation)
            // order so the same call numbers them the same way every time. Sheets follow their
            // current sheet numbers.
            var elements = ids.Select(id => doc.GetElement(id)).ToList();
            if (RevitQueryTool.ParseIds(elementIds).Count == 0)
                elements = elements.OrderBy(e => e.Id.Value).ToList();
            // Sheets and other elements share one running sequence, with sheets first. With
            // startNumber 1, two sheets and three doors give the sheets 1 and 2 and the doors 3 to
            // 5.
            var sheets = elements.OfType<ViewSheet>().OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase).ToList();
            var others = elements.Where(e => e is not ViewSheet).ToList();

            var results = new List<object>();
            var errors = new List<string>();
            // number only grows, including for targets that fail, so each target keeps the number
            // its position gives it.
            int number = startNumber;

            using var tx = new Transaction(doc, "AI: Renumber Elements");
            RevitQueryTool.SuppressWarnings(tx);
            tx.Start();

            // Sheet numbers must be unique, so the sheets first take temporary numbers; otherwise
            // giving A102 to the first sheet fails while the second still holds it.
            var originalNumbers = sheets.ToDictionary(s => s.Id.Value, s => s.SheetNumber);
            // Each temporary number embeds the sheet's own ID, so the temporary numbers cannot
            // collide with each other.
            foreach (var sheet in sheets)
                sheet.SheetNumber = $"AI-TEMP-{sheet.Id.Value}";
            foreach (var sheet in sheets)
            {
                var text = $"{prefix}{number++}{suffix}";
                try
                {
                    sheet.SheetNumber = text;
                    results.Add(new { id = sheet.Id.Value, value = text });
                }
                catch (Exception ex)
                {
                    // A sheet whose new number is refused gets its original number back instead of
                    // keeping the temporary one; its number in the sequence is still spent.
                    sheet.SheetNumber = originalNumbers[sheet.Id.Value];
                    errors.Add($"{sheet.Id.Value}: {ex.Message}");
                }
            }

            foreach (var element in others)
            {
                // The number is taken before the parameter check, so a skipped element leaves a
                // gap such as D-1, D-3.
                var text = $"{prefix}{number++}{suffix}";
                var p = FindParameter(element, parameterName);
                if (p == null || p.IsReadOnly)
                {
                    errors.Add($"{element.Id.Value}: parameter '{parameterName}' {(p == null ? "not found" : "is read-only")}");
                    continue;
                }
                try
                {
                    // An integer parameter accepts the text only when the whole text parses as a
                    // number, so any non-numeric prefix makes it fail. A string parameter takes
                    // the text as is, and other storage types give false.
                    bool ok = p.StorageType == StorageType.Integer && int.TryParse(text, out var n) ? p.Set(n)
                        : p.StorageType == StorageType.String && p.Set(text);
                    if (ok) results.Add(new { id = element.Id.Value, value = text });
                    else errors.Add($"{element.Id.Value}: '{parameterName}' cannot hold '{text}'");
                }
                catch (Exception ex)
                {
                    errors.Add($"{element.Id.Value}: {ex.Message}");
                }
            }

            // If nothing at all was numbered, the rollback also undoes the temporary and restored
            // sheet numbers.
            if (results.Count == 0)
            {
                tx.RollBack();
                return RevitQueryTool.Fail($"Nothing was renumbered: {string.Join("; ", errors.Take(3))}");
            }
            tx.Commit();

            // parameter reads 'Sheet Number' only when every target was a sheet; the message
            // quotes the first value built from startNumber.
            return RevitQueryTool.Json(new
            {
                success = true,
                renumbered = results.Count,
                parameter = sheets.Count > 0 && others.Count == 0 ? "Sheet Number" : parameterName,
                values = results.Take(50).ToList(),
                errors = errors.Count > 0 ? errors.Take(10).ToList() : null,
                message = $"Renumbered {results.Count} element(s) from {prefix}{startNumber}{suffix}."
            });
        }, cancellationToken);
    }

    // ── Tool: SelectElementsInUi ─────────────────────────────────────────────────

    [Description("Select (highlight) elements in the Revit UI by element IDs, or all elements of a category in the active view.")]
    public static Task<string> SelectElementsInUiAsync(
        [Description("Comma-separated element IDs (optional)")] string elementIds = "",
        [Description("Category to select in the active view (e.g. 'Pipes', 'Doors', optional)")] string? category = null,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument!;

            BuiltInCategory? bic = null;
            // Without IDs a category is required; with IDs the category is ignored and no active
            // view is needed.
            if (RevitQueryTool.ParseIds(elementIds).Count == 0)
            {
                if (string.IsNullOrWhiteSpace(category))
                    return RevitQueryTool.Fail("Give element IDs or a category to select.");
                if (!RevitQueryTool.TryResolveCategory(category, out var resolved, doc))
                    return RevitQueryTool.Fail($"Unknown category '{category}'.");
                if (uiDoc.ActiveView == null)
                    return RevitQueryTool.Fail("No active view.");
                bic = resolved;
            }

            // The current selection is not a source here: selecting is what changes it.
            var ids = CollectTargets(doc, uiDoc, elementIds, bic, uiDoc.ActiveView, useSelection: false);
            if (ids.Count == 0)
                return RevitQueryTool.Fail(bic == null ? "None of the element IDs exist." : $"No {category} found in the active view.");

            // SetElementIds replaces the current selection with the collected IDs rather than
            // adding to it.
            uiDoc.Selection.SetElementIds(ids);

            return RevitQueryTool.Json(new
            {
                success = true,
                selected = ids.Count,
                ids = ids.Take(50).Select(id => id.Value).ToList(),
                message = $"Selected {ids.Count} element(s) in Revit."
            });
        }, cancellationToken);
    }

    // ── Tool: TransformElements ──────────────────────────────────────────────────

    [Description("Move, rotate or copy elements by IDs or the active selection. Move and copy use an offset in mm; rotate turns each element about its own centre by degrees (counter-clockwise in plan).")]
    public static Task<string> TransformElementsAsync(
        [Description("'move', 'rotate' or 'copy' (default 'move')")] string operation = "move",
        [Description("Comma-separated element IDs (optional, empty for the active selection)")] string elementIds = "",
        [Description("Offset along X in mm (move/copy)")] double dxMm = 0,
        [Description("Offset along Y in mm (move/copy)")] double dyMm = 0,
        [Description("Offset along Z in mm (move/copy)")] double dzMm = 0,
        [Description("Rotation angle in degrees (rotate)")] double angleDegrees = 0,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument!;
            // A null operation counts as 'move', and matching ignores case and surrounding spaces.
            var op = (operation ?? "move").Trim().ToLowerInvariant();
            if (op is not ("move" or "rotate" or "copy"))
                return RevitQueryTool.Fail($"Unknown operation '{operation}'. Use 'move', 'rotate' or 'copy'.");

            var ids = CollectTargets(doc, uiDoc, elementIds, null, null);
            if (ids.Count == 0)
                return RevitQueryTool.Fail("No elements to transform: none of the IDs exist and nothing is selected.", "Pass elementIds or select elements in Revit.");

            // Offsets are converted from millimetres to Revit's internal feet, so dxMm 1000
            // becomes about 3.281.
            var offset = new XYZ(
                UnitUtils.ConvertToInternalUnits(dxMm, UnitTypeId.Millimeters),
                UnitUtils.ConvertToInternalUnits(dyMm, UnitTypeId.Millimeters),
                UnitUtils.ConvertToInternalUnits(dzMm, UnitTypeId.Millimeters));
            // Each operation checks only its own input: a rotate ignores the offsets, and a move
            // or copy ignores the angle.
            if (op != "rotate" && offset.IsZeroLength())
                return RevitQueryTool.Fail($"A {op} needs a non-zero offset (dxMm, dyMm or dzMm).");
            if (op == "rotate" && angleDegrees == 0)
                return RevitQueryTool.Fail("A rotation needs a non-zero angleDegrees.");

            var newIds = new List<long>();
            var errors = new List<string>();

            // The transaction name capitalises op, so 'copy' gives 'AI: Copy Elements'.
            using var tx = new Transaction(doc, $"AI: {char.ToUpperInvariant(op[0])}{op[1..]} Elements");
            RevitQueryTool.SuppressWarnings(tx);
            tx.Start();

            if (op != "rotate")
            {
                // Move and copy take the whole set at once, so one refused element (pinned, say)
                // leaves all of them where they were.
                try
                {
                    if (op == "move")
                        ElementTransformUtils.MoveElements(doc, ids, offset);
                    else
                        newIds.AddRange(ElementTransformUtils.CopyElements(doc, ids, offset).Select(id => id.Value));
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    return RevitQueryTool.Fail($"Revit could not {op} the element(s): {ex.Message}");
                }
            }
            else
            {
                // Degrees become radians here, so 90 gives about 1.5708.
                double radians = angleDegrees * Math.PI / 180.0;
                foreach (var id in ids)
                {
                    // Each element turns about a vertical axis through its own centre, so several
                    // selected elements each spin in place instead of around a shared point.
                    var centre = ElementCentre(doc.GetElement(id));
                    if (centre == null)
                    {
                        errors.Add($"{id.Value}: no location to rotate about");
                        continue;
                    }
                    try
                    {
                        ElementTransformUtils.RotateElement(doc, id, Line.CreateBound(centre, centre + XYZ.BasisZ), radians);
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"{id.Value}: {ex.Message}");
                    }
                }
                // Rotation rolls back only when every element failed; partial success is committed
                // and the failures are reported.
                if (errors.Count == ids.Count)
                {
                    tx.RollBack();
                    return RevitQueryTool.Fail($"No element was rotated: {string.Join("; ", errors.Take(3))}");
                }
            }
            tx.Commit();

            // Move and copy never add to errors, so for them done equals ids.Count; newIds is
            // filled only by copy.
            int done = ids.Count - errors.Count;
            return RevitQueryTool.Json(new
            {
                success = true,
                operation = op,
                count = done,
                newIds = newIds.Count > 0 ? newIds.Take(50).ToList() : null,
                errors = errors.Count > 0 ? errors : null,
                message = op == "rotate"
                    ? $"Rotated {done} element(s) by {angleDegrees}° about their centres."
                    : $"{(op == "move" ? "Moved" : "Copied")} {done} element(s) by ({dxMm}, {dyMm}, {dzMm}) mm."
            });
        }, cancellationToken);
    }

    // ── Tool: SetElementColorOrMaterial ──────────────────────────────────────────

    [Description("Colour elements (IDs or the active selection) in the active view with a graphic override, by colour name ('red', 'blue') or hex ('#FF8800'), and/or set their material by name.")]
    public static Task<string> SetElementColorOrMaterialAsync(
        [Description("Comma-separated element IDs (optional, empty for the active selection)")] string elementIds = "",
        [Description("Colour name or hex, e.g. 'red' or '#FF0000' (optional)")] string? color = null,
        [Description("Material name to assign (optional)")] string? materialName = null,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument!;
            var view = uiDoc.ActiveView;

            // At least one of colour or material is required, and both are validated before any
            // target is collected or anything changes.
            if (string.IsNullOrWhiteSpace(color) && string.IsNullOrWhiteSpace(materialName))
                return RevitQueryTool.Fail("Give a colour or a material name.");
            Color? rgb = null;
            // The colour is parsed once inside the condition, and rgb stays null when no colour
            // was given.
            if (!string.IsNullOrWhiteSpace(color) && (rgb = ParseColor(color)) == null)
                return RevitQueryTool.Fail($"Unknown colour '{color}'.", "Use a colour name (red, green, blue, ...) or hex like '#FF8800'.");
            if (rgb != null && view == null)
                return RevitQueryTool.Fail("No active view to colour elements in.");

            Material? material = null;
            if (!string.IsNullOrWhiteSpace(materialName))
            {
                // Matching tries the exact name ignoring case, then an equal normalized key, then
                // a normalized name containing the key. The first material in collector order wins
                // at each stage.
                var materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                var key = RevitQueryTool.NormalizeKey(materialName);
                material = materials.FirstOrDefault(m => m.Name.Equals(materialName.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? materials.FirstOrDefault(m => RevitQueryTool.NormalizeKey(m.Name) == key)
                    ?? materials.FirstOrDefault(m => RevitQueryTool.NormalizeKey(m.Name).Contains(key));
                if (material == null)
                    return RevitQueryTool.Fail($"Material '{materialName}' not found.");
            }

            var ids = CollectTargets(doc, uiDoc, elementIds, null, null);
            if (ids.Count == 0)
                return RevitQueryTool.Fail("No elements to colour: none of the IDs exist and nothing is selected.", "Pass elementIds or select elements in Revit.");

            var errors = new List<string>();
            int coloured = 0, materialSet = 0;

            using var tx = new Transaction(doc, "AI: Set Color/Material");
            RevitQueryTool.SuppressWarnings(tx);
            tx.Start();

            // The override is built once and reused for every element; with no colour requested
            // ogs stays null and no view override is set.
            var ogs = rgb == null ? null : ColorOverride(rgb, FindSolidFillId(doc));
            foreach (var id in ids)
            {
                var element = doc.GetElement(id);
                if (ogs != null)
                {
                    // Elements without graphics in a view (types, say) are refused by Revit.
                    try
                    {
                        view.SetElementOverrides(id, ogs);
                        coloured++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"{id.Value}: {ex.Message}");
                    }
                }
                if (material != null)
                {
                    // Instances such as family components carry the material themselves; system
                    // families such as pipes carry it on their type.
                    var p = FindMaterialParameter(element) ?? FindMaterialParameter(doc.GetElement(element.GetTypeId()));
                    // Failure to set a material, or finding no material parameter on either the
                    // instance or its type, adds one error. One element can therefore record two
                    // errors, one for colour and one for material.
                    if (p != null && p.Set(material.Id)) materialSet++;
                    else errors.Add($"{id.Value}: no writable material parameter");
                }
            }
            // The commit happens even when nothing changed; success in the reply is then false.
            tx.Commit();

            try { uiDoc.RefreshActiveView(); } catch { }

            // parts is never empty because a colour or a material was required above. The message
            // capitalises its first letter, for example 'Coloured 4 element(s) #FF0000 in ...'.
            var parts = new List<string>();
            if (rgb != null) parts.Add($"coloured {coloured} element(s) {ToHex(rgb)} in '{view.Name}'");
            if (material != null) parts.Add($"set material '{material.Name}' on {materialSet} element(s)");
            return RevitQueryTool.Json(new
            {
                success = coloured + materialSet > 0,
                color = rgb == null ? null : ToHex(rgb),
                material = material?.Name,
                colored = rgb == null ? (int?)null : coloured,
                materialSet = material == null ? (int?)null : materialSet,
                errors = errors.Count > 0 ? errors.Take(10).ToList() : null,
                message = char.ToUpperInvariant(parts[0][0]) + string.Join("; ", parts)[1..] + "."
            });
        }, cancellationToken);
    }

    // ── Tool: ColorElementsByParameter ───────────────────────────────────────────

    [Description("Colour-code (heatmap) a category's elements in the active view by a parameter's values: one colour per distinct value. Returns the legend.")]
    public static Task<string> ColorElementsByParameterAsync(
        [Description("Category to colour (e.g. 'Pipes', 'Ducts', 'Walls')")] string category,
        [Description("Parameter whose values pick the colours (e.g. 'Diameter', 'System Type', 'Level')")] string parameterName,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument!;
            var view = uiDoc.ActiveView;
            if (view == null)
                return RevitQueryTool.Fail("No active view.");
            if (!RevitQueryTool.TryResolveCategory(category, out var bic, doc))
                return RevitQueryTool.Fail($"Unknown category '{category}'.");

            // Only non-type elements of the category that the view-scoped collector returns are
            // coloured.
            var elements = new FilteredElementCollector(doc, view.Id)
                .OfCategory(bic)
                .WhereElementIsNotElementType()
                .ToElements();
            if (elements.Count == 0)
                return RevitQueryTool.Fail($"No {category} found in the active view '{view.Name}'.");

            // Type parameters count too, so 'Type Mark' or a pipe's segment colours by type.
            var valued = elements
                .Select(e => (element: e, p: FindParameter(e, parameterName) ?? FindParameter(doc.GetElement(e.GetTypeId()), parameterName)))
                .Where(x => x.p != null)
                .ToList();
            // Elements lacking the parameter on both instance and type are left uncoloured and
            // counted in withoutParameter.
            if (valued.Count == 0)
                return RevitQueryTool.Fail($"No {category} in the view has a parameter '{parameterName}'.", "Use GetElementParameters to see the parameter names.");

            // Numbers sort by value (so 25 mm comes before 100 mm), text alphabetically.
            var groups = valued
                .GroupBy(x => DisplayValue(x.p!, doc) is { Length: > 0 } v ? v : "(empty)")
                .OrderBy(g => g.First().p!.StorageType == StorageType.Double ? g.First().p!.AsDouble()
                    : g.First().p!.StorageType == StorageType.Integer ? g.First().p!.AsInteger() : 0)
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // One solid fill lookup serves every group's override.
            var solidFillId = FindSolidFillId(doc);
            var legend = new List<object>();

            using var tx = new Transaction(doc, $"AI: Color {category} by {parameterName}");
            RevitQueryTool.SuppressWarnings(tx);
            tx.Start();
            // Groups are keyed by display text, with empty values under '(empty)', and ordered by
            // the first member's raw number, then by text; string values all sort as 0, so text
            // order decides. Group i gets hue 360·i/n, so four groups start at 0°, 90°, 180° and
            // 270°.
            for (int i = 0; i < groups.Count; i++)
            {
                var colour = PaletteColor(i, groups.Count);
                var ogs = ColorOverride(colour, solidFillId);
                foreach (var (element, _) in groups[i])
                    view.SetElementOverrides(element.Id, ogs);
                // Legend entries follow the colour order, one per distinct value, with the number
                // of elements given that colour.
                legend.Add(new { value = groups[i].Key, color = ToHex(colour), count = groups[i].Count() });
            }
            tx.Commit();

            try { uiDoc.RefreshActiveView(); } catch { }

            return RevitQueryTool.Json(new
            {
                success = true,
                category,
                parameter = parameterName,
                view = view.Name,
                colored = valued.Count,
                withoutParameter = elements.Count - valued.Count,
                legend,
                message = $"Coloured {valued.Count} {category} in '{view.Name}' by '{parameterName}' with {groups.Count} colour(s)."
            });
        }, cancellationToken);
    }

    // ── Family helpers (also used by RevitQueryTool) ─────────────────────────────

    /// <summary>
    /// A family document's current type. A new family has none until one is made, and values can
    /// only be read or set through a type, so one named "Default" is created then.
    /// </summary>
    internal static FamilyType EnsureFamilyType(Document doc)
    {
        var fm = doc.FamilyManager;
        // An existing current type is returned without opening any transaction.
        if (fm.CurrentType != null) return fm.CurrentType;

        // Callers may already be inside a transaction; a type can only be made inside one.
        using var tx = doc.IsModifiable ? null : new Transaction(doc, "AI: Create Family Type");
        // tx is null when the document is already modifiable, so an enclosing transaction of the
        // caller holds and commits the new type.
        tx?.Start();
        // NewType also makes the new type the current one.
        var type = fm.NewType("Default");
        tx?.Commit();
        return type;
    }

    /// <summary>
    /// A family parameter's value in the given type as display text: lengths and other measures
    /// with their units, Yes/No as text, element references by name. Null when the type holds no
    /// value for it.
    /// </summary>
    internal static string? FormatFamilyParamValue(FamilyParameter parameter, FamilyType familyType, Document doc)
    {
        // A null type returns null before HasValue is called.
        if (familyType == null || !familyType.HasValue(parameter)) return null;
        // Yes/No is recognised by the parameter's data type, so any stored integer other than 1
        // reads 'No'.
        string? text = parameter.StorageType switch
        {
            StorageType.String => familyType.AsString(parameter),
            StorageType.Double => familyType.AsValueString(parameter)
                ?? familyType.AsDouble(parameter)?.ToString("0.####", CultureInfo.InvariantCulture),
            StorageType.Integer when parameter.Definition.GetDataType() == SpecTypeId.Boolean.YesNo
                => familyType.AsInteger(parameter) == 1 ? "Yes" : "No",
            StorageType.Integer => familyType.AsValueString(parameter) ?? familyType.AsInteger(parameter)?.ToString(CultureInfo.InvariantCulture),
            StorageType.ElementId => doc.GetElement(familyType.AsElementId(parameter))?.Name,
            _ => null
        };
        // Empty text becomes null, so callers see an empty string and an unset value the same way.
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Finds a family type by trimmed name ignoring case, then by equal normalized key. Unlike
    /// FindType there is no containment stage, so a partial name returns null.
    /// </summary>
    private static FamilyType? FindFamilyType(List<FamilyType> types, string name)
    {
        var key = RevitQueryTool.NormalizeKey(name);
        return types.FirstOrDefault(t => t.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? types.FirstOrDefault(t => RevitQueryTool.NormalizeKey(t.Name) == key);
    }

    // ── Helpers ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// The elements a tool acts on: the given IDs that exist; else the active selection (kept to
    /// the category when one is given); else, with a category, its elements in the view, or in the
    /// whole document when view is null.
    /// </summary>
    internal static List<ElementId> CollectTargets(Document doc, UIDocument uiDoc, string? elementIds,
        BuiltInCategory? category, View? view, bool useSelection = true)
    {
        // Parsed IDs win outright: missing ones are dropped and duplicates removed. Selection and
        // category are then ignored even if every ID was missing, which returns an empty list.
        var parsed = RevitQueryTool.ParseIds(elementIds ?? "");
        if (parsed.Count > 0)
            return parsed.Select(v => new ElementId(v)).Where(id => doc.GetElement(id) != null).Distinct().ToList();

        var ids = new List<ElementId>();
        // A selection narrowed by category lets "recolour the selected pipes" leave selected walls
        // alone, while "all pipes" with only a wall selected still reaches the category below.
        if (useSelection)
            ids = uiDoc.Selection.GetElementIds()
                .Where(id => category == null || doc.GetElement(id)?.Category?.BuiltInCategory == category)
                .ToList();
        // The category fallback also runs when useSelection is false, which is how a
        // selection-free caller reaches the category's elements.
        if (ids.Count == 0 && category != null)
        {
            var collector = view == null ? new FilteredElementCollector(doc) : new FilteredElementCollector(doc, view.Id);
            ids = collector.OfCategory(category.Value).WhereElementIsNotElementType().ToElementIds().ToList();
        }
        return ids;
    }

    /// <summary>
    /// Splits on commas, trims entries and drops empty ones; null gives an empty list, so ' Mark,
    /// ,Comments ' yields Mark and Comments.
    /// </summary>
    private static List<string> SplitList(string? raw)
        => (raw ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// By exact name first, then by the name with spaces, dashes and underscores ignored, so
    /// "top_offset" finds "Top Offset".
    /// </summary>
    private static Parameter? FindParameter(Element? element, string name)
    {
        if (element == null || string.IsNullOrWhiteSpace(name)) return null;
        // The trimmed name is tried first through LookupParameter, which finds the exact name.
        var p = element.LookupParameter(name.Trim());
        if (p != null) return p;
        var key = RevitQueryTool.NormalizeKey(name);
        // The fallback scans every parameter and returns the first whose normalized name equals
        // the key.
        foreach (Parameter candidate in element.Parameters)
            if (candidate.Definition != null && RevitQueryTool.NormalizeKey(candidate.Definition.Name) == key)
                return candidate;
        return null;
    }

    /// <summary>
    /// Exact type name or "Family: Type" first, then ignoring case, spaces, dashes and underscores, then by
    /// containment. The category, when given, keeps a door's type from matching a wall.
    /// </summary>
    private static ElementType? FindType(Document doc, string typeName, Category? category)
    {
        // Only element types are searched, narrowed to the category's ID when one is given.
        var collector = new FilteredElementCollector(doc).WhereElementIsElementType();
        if (category != null) collector = collector.OfCategoryId(category.Id);
        var types = collector.Cast<ElementType>().ToList();
        var name = typeName.Trim();
        // The colon is stripped from the key in the second stage so it can be compared with family
        // and type names joined without one. In the last stage, the key.Length check stops an
        // empty key from matching every type.
        var key = RevitQueryTool.NormalizeKey(name);
        return types.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || $"{t.FamilyName}: {t.Name}".Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? types.FirstOrDefault(t => RevitQueryTool.NormalizeKey(t.Name) == key
                || RevitQueryTool.NormalizeKey($"{t.FamilyName}{t.Name}") == key.Replace(":", ""))
            ?? types.FirstOrDefault(t => key.Length > 0 && RevitQueryTool.NormalizeKey(t.Name).Contains(key));
    }

    /// <summary>
    /// A parameter's value as Revit shows it (with units), or the raw text, number or referenced
    /// element's name when Revit gives no display string.
    /// </summary>
    private static string? DisplayValue(Parameter p, Document doc)
    {
        // An invalid ElementId gives null, while a reference whose element cannot be found falls
        // back to the numeric ID as text.
        return p.StorageType switch
        {
            StorageType.String => p.AsString(),
            StorageType.Double => p.AsValueString() ?? p.AsDouble().ToString("0.####", CultureInfo.InvariantCulture),
            StorageType.Integer => p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture),
            StorageType.ElementId => p.AsElementId() is { } id && id != ElementId.InvalidElementId
                ? doc.GetElement(id)?.Name ?? id.Value.ToString(CultureInfo.InvariantCulture)
                : null,
            _ => null
        };
    }

    /// <summary>
    /// Writes the text value into the parameter and returns null, or returns why it could not.
    /// A leading '+' or '-' on a number means "change by"; lengths are millimetres and other
    /// measures are in the parameter's display unit.
    /// </summary>
    private static string? ApplyValue(Document doc, Parameter p, string value)
    {
        var text = (value ?? "").Trim();
        // relative is decided from the raw text, and TryParse accepts the sign. '+200' parses to
        // 200 and '-500' to -500, which is then added to the current value.
        bool relative = text.StartsWith('+') || text.StartsWith('-');
        switch (p.StorageType)
        {
            case StorageType.Double:
            {
                // A trailing 'mm' is stripped before parsing, so '+200mm' becomes '+200'.
                var numberText = text.EndsWith("mm", StringComparison.OrdinalIgnoreCase) ? text[..^2].Trim() : text;
                if (!double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    return $"'{p.Definition.Name}' needs a number, not '{value}'";
                var spec = p.Definition.GetDataType();
                // Lengths always convert from millimetres, whatever the display unit; other
                // measurable specs use the parameter's unit, and unitless values are stored as
                // given. 200 for a length becomes about 0.656 feet.
                double internalValue = spec == SpecTypeId.Length
                    ? UnitUtils.ConvertToInternalUnits(number, UnitTypeId.Millimeters)
                    : UnitUtils.IsMeasurableSpec(spec) ? UnitUtils.ConvertToInternalUnits(number, p.GetUnitTypeId()) : number;
                return p.Set(relative ? p.AsDouble() + internalValue : internalValue) ? null : $"Revit refused {value} for '{p.Definition.Name}'";
            }
            case StorageType.Integer:
            {
                // Yes/no words are checked before numbers, and a signed integer such as '-1'
                // subtracts 1 from the current value.
                int? number = text.ToLowerInvariant() switch
                {
                    "yes" or "true" or "on" => 1,
                    "no" or "false" or "off" => 0,
                    _ => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null
                };
                if (number == null)
                    return $"'{p.Definition.Name}' needs a whole number or yes/no, not '{value}'";
                return p.Set(relative ? p.AsInteger() + number.Value : number.Value) ? null : $"Revit refused {value} for '{p.Definition.Name}'";
            }
            case StorageType.String:
                // String values keep the untrimmed input, and a leading sign is ordinary text
                // here.
                return p.Set(value ?? "") ? null : $"Revit refused '{value}' for '{p.Definition.Name}'";
            case StorageType.ElementId:
            {
                // Text that parses as a long is used directly as an element ID and handed to Set.
                ElementId? id = long.TryParse(text, out var raw) ? new ElementId(raw) : null;
                // A name is looked up among elements of the kind the parameter already refers to,
                // so "Level 2" finds the level for a "Reference Level".
                if (id == null && doc.GetElement(p.AsElementId()) is { } current)
                    id = new FilteredElementCollector(doc).OfClass(current.GetType()).ToElements()
                        .FirstOrDefault(e => e.Name.Equals(text, StringComparison.OrdinalIgnoreCase))?.Id;
                // The name lookup needs a current reference to learn the element class; with the
                // parameter unset, only a numeric ID can be resolved.
                if (id == null)
                    return $"'{p.Definition.Name}' needs an element ID or the name of an existing element, not '{value}'";
                return p.Set(id) ? null : $"Revit refused {value} for '{p.Definition.Name}'";
            }
            default:
                return $"'{p.Definition.Name}' holds no value";
        }
    }

    /// <summary>
    /// Returns the first writable ElementId parameter whose data type is a material reference, or
    /// null for a null element or when none exists.
    /// </summary>
    private static Parameter? FindMaterialParameter(Element? element)
        => element?.Parameters.Cast<Parameter>().FirstOrDefault(p =>
            p.StorageType == StorageType.ElementId && !p.IsReadOnly
            && p.Definition?.GetDataType() == SpecTypeId.Reference.Material);

    /// <summary>
    /// The document's solid fill pattern, or InvalidElementId. A surface colour shows only through
    /// a fill pattern, so without one only lines take the colour.
    /// </summary>
    private static ElementId FindSolidFillId(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill)?.Id ?? ElementId.InvalidElementId;

    /// <summary>
    /// Lines and surfaces, both projected and cut, so walls cut in a plan are coloured too.
    /// </summary>
    private static OverrideGraphicSettings ColorOverride(Color color, ElementId solidFillId)
    {
        var ogs = new OverrideGraphicSettings();
        ogs.SetProjectionLineColor(color);
        ogs.SetCutLineColor(color);
        ogs.SetSurfaceForegroundPatternColor(color);
        ogs.SetCutForegroundPatternColor(color);
        // Without a solid fill the pattern colours are still set, but no pattern is applied to
        // show them.
        if (solidFillId != ElementId.InvalidElementId)
        {
            ogs.SetSurfaceForegroundPatternId(solidFillId);
            ogs.SetCutForegroundPatternId(solidFillId);
        }
        return ogs;
    }

    /// <summary>
    /// Keys compare ignoring case, and ParseColor removes spaces first, so 'Light Blue' finds
    /// 'lightblue'.
    /// </summary>
    private static readonly Dictionary<string, (byte r, byte g, byte b)> NamedColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = (255, 0, 0), ["green"] = (0, 160, 0), ["blue"] = (0, 0, 255), ["yellow"] = (255, 255, 0),
        ["orange"] = (255, 140, 0), ["purple"] = (128, 0, 128), ["violet"] = (148, 0, 211), ["pink"] = (255, 105, 180),
        ["magenta"] = (255, 0, 255), ["cyan"] = (0, 255, 255), ["brown"] = (139, 69, 19), ["black"] = (0, 0, 0),
        ["white"] = (255, 255, 255), ["gray"] = (128, 128, 128), ["grey"] = (128, 128, 128),
        ["lightblue"] = (173, 216, 230), ["darkblue"] = (0, 0, 139), ["lightgreen"] = (144, 238, 144), ["darkgreen"] = (0, 100, 0),
    };

    private static Color? ParseColor(string raw)
    {
        var s = raw.Trim();
        if (NamedColors.TryGetValue(s.Replace(" ", ""), out var named))
            return new Color(named.r, named.g, named.b);
        s = s.TrimStart('#');
        // Exactly six hex digits after any leading '#' are accepted, so '#F80' returns null.
        // 'FF8800' gives 0xFF8800, split by shifts and masks into red 255, green 136 and blue 0.
        if (s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
            return new Color((byte)(hex >> 16), (byte)(hex >> 8 & 0xFF), (byte)(hex & 0xFF));
        return null;
    }

    /// <summary>
    /// Two upper-case hex digits per channel, matching ParseColor's hex form, so (255, 136, 0)
    /// gives '#FF8800'.
    /// </summary>
    private static string ToHex(Color c) => $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";

    /// <summary>
    /// Evenly spaced hues at fixed saturation and brightness, so any number of values gets
    /// distinct colours.
    /// </summary>
    private static Color PaletteColor(int index, int count)
    {
        // Math.Max keeps a count of 0 from dividing by zero; hue steps by 360/count degrees per
        // index.
        double h = 360.0 * index / Math.Max(count, 1), s = 0.7, v = 0.95;
        // Standard HSV to RGB: c is the chroma, x the middle component and m the offset added to
        // all three channels.
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        // The sector h/60 decides which channels get c and x. Index 1 of 4 gives h = 90, sector 1,
        // c = 0.665, x = 0.3325 and m = 0.285, which yields about (157, 242, 73).
        var (r, g, b) = (int)(h / 60) switch
        {
            0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x),
            3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x)
        };
        return new Color((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }

    /// <summary>
    /// The bounding box centre, or the location when there is no box; rotating about it turns the
    /// element in place.
    /// </summary>
    private static XYZ? ElementCentre(Element element)
    {
        // Passing null asks for the model bounding box rather than one seen in a particular view.
        var box = element.get_BoundingBox(null);
        if (box != null) return (box.Min + box.Max) * 0.5;
        // A curve-based element without a box turns about the midpoint of its end points; any
        // other location gives null, and the caller records an error.
        return element.Location switch
        {
            LocationPoint lp => lp.Point,
            LocationCurve lc => (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) * 0.5,
            _ => null
        };
    }
}
