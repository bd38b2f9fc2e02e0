/*
 * Answers read-only queries against the open Revit model: elements, project context, loaded types,
 * the current selection and model warnings. Each public tool passes a lambda and the caller's
 * cancellation token to RevitToolDispatcher.Current.RunAsync and returns the Task<string> it
 * produces. Inside each lambda, GetDocument supplies the active document, and the answer is
 * serialized by Json or, for user errors, by Fail. User-typed category names go through
 * TryResolveCategory, and lengths or coordinates are converted by MmFromInternal. SuppressWarnings
 * is a separate Transaction extension that installs a failure preprocessor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IxviVex.Commands.Commands;

namespace IxviVex.Commands.Tools;

/// <summary>
/// Static holder for the tool methods and their helpers; the Description attributes on each method
/// and parameter carry the wording that describes the tool and its arguments.
/// </summary>
public static class RevitQueryTool
{
    // ── Tool: QueryElements ──────────────────────────────────────────────────────

    [Description("Search elements in model by category ('Walls', 'Doors', 'Pipes', etc.), type, level, or parameter or all elements when nothing selected with count or by category also.")]
    public static Task<string> QueryElementsAsync(
        [Description("Category name (e.g. 'Walls', 'Doors')")]
        string? category = null,
        [Description("Family or type keyword (optional)")]
        string? typeFilter = null,
        [Description("Level name (optional)")]
        string? levelFilter = null,
        [Description("Parameter name (optional)")]
        string? parameterName = null,
        [Description("Parameter value (optional)")]
        string? parameterValue = null,
        [Description("Max results (default 10)")]
        int maxResults = 10,
        CancellationToken cancellationToken = default)
    {
        // The query runs entirely inside the dispatcher lambda, and the lambda's string result
        // becomes the task's result.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            // GetDocument throws InvalidOperationException when no UI document is active, so every
            // later step can assume doc is non-null.
            var doc = GetDocument(uiApp);
            // Out-of-range limits fall back to 10 rather than being clamped, so 0 gives 10, 500
            // stays 500, and 501 also gives 10.
            if (maxResults <= 0 || maxResults > 500) maxResults = 10;

            // Build element filter
            IList<Element> query;
            // An empty category or one that RevitTagTool.IsAllCategoryRequest accepts takes the
            // else branch and scans every non-type element in the document.
            if (!string.IsNullOrWhiteSpace(category) && !RevitTagTool.IsAllCategoryRequest(category!))
            {
                // A category that cannot be resolved ends the query at once with a Fail payload
                // instead of falling back to all elements.
                if (!TryResolveCategory(category, out var bic, doc))
                    return Fail($"Unknown category '{category}'. " +
                        "You can use friendly names ('pipes', 'ducts', 'walls', 'doors', 'floors', 'rooms') " +
                        "or OST_* names.");
                // WhereElementIsNotElementType keeps only placed instances, so family and type
                // definitions never appear in the results or counts.
                query = new FilteredElementCollector(doc)
                    .OfCategory(bic)
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            else
            {
                // No category or an "all" request = treat as ALL elements
                query = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .ToElements();
            }

            // Apply optional filters
            if (!string.IsNullOrWhiteSpace(typeFilter))
            {
                // Trimming means an input like " Basic " still matches names containing "Basic".
                var tf = typeFilter.Trim();
                // An element passes if either its own name or its type's name contains the
                // keyword, case-insensitively; elements whose type id resolves to nothing can
                // still match on their own name.
                query = query.Where(e =>
                    e.Name.Contains(tf, StringComparison.OrdinalIgnoreCase) ||
                    (doc.GetElement(e.GetTypeId()) as ElementType)?.Name.Contains(tf, StringComparison.OrdinalIgnoreCase) == true)
                    .ToList();
            }

            // The level filter is a substring match, so "Level 1" selects elements on both "Level
            // 1" and "Level 10".
            if (!string.IsNullOrWhiteSpace(levelFilter))
            {
                var lf = levelFilter.Trim();
                // All matching levels are gathered into a set first, so each element needs only
                // one hash lookup instead of a level scan.
                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level)).Cast<Level>()
                    .Where(l => l.Name.Contains(lf, StringComparison.OrdinalIgnoreCase))
                    .Select(l => l.Id)
                    .ToHashSet();
                // Elements whose LevelId is not in the set are removed, including any with no
                // level.
                query = query.Where(e => levels.Contains(e.LevelId)).ToList();
            }

            // The parameter filter runs only when both name and value are given; supplying just
            // one of them leaves the list unfiltered.
            if (!string.IsNullOrWhiteSpace(parameterName) && !string.IsNullOrWhiteSpace(parameterValue))
            {
                var pn = parameterName.Trim();
                var pv = parameterValue.Trim();
                query = query.Where(e =>
                {
                    // LookupParameter finds a parameter by name; elements without one of that name
                    // are excluded.
                    var param = e.LookupParameter(pn);
                    if (param == null) return false;
                    // String parameters are compared by their raw text, and other storage types by
                    // their display string, so a length might be matched as it appears in the UI
                    // rather than as a number.
                    var val = param.StorageType == StorageType.String ? param.AsString() : param.AsValueString();
                    // A null value from either accessor compares as no match.
                    return val?.Contains(pv, StringComparison.OrdinalIgnoreCase) == true;
                }).ToList();
            }

            // The count is taken after every filter but before the Take, so it can exceed the
            // number of elements returned.
            var totalCount = query.Count;
            // Only the first maxResults elements are described in detail, which bounds how many
            // type and level lookups run per call.
            var top = query.Take(maxResults).Select(e =>
            {
                var type = doc.GetElement(e.GetTypeId()) as ElementType;
                // The level name is looked up only for a valid LevelId; when it is omitted, the
                // level key is absent from the element's entry.
                var level = e.LevelId != ElementId.InvalidElementId
                    ? (doc.GetElement(e.LevelId) as Level)?.Name
                    : null;

                // The type name is preferred, and the element's own name is used when the element
                // has no resolvable type.
                var info = new Dictionary<string, object?>
                {
                    ["id"]   = e.Id.Value,
                    ["type"] = type?.Name ?? e.Name
                };
                if (level != null)
                    info["level"] = level;

                // Curve-based elements report their length and point-based elements their X,Y
                // position, both in whole millimetres; elements with neither kind of location get
                // neither key.
                if (e.Location is LocationCurve lc)
                    info["length_mm"] = Math.Round(MmFromInternal(lc.Curve.Length), 0);
                else if (e.Location is LocationPoint lp)
                    info["pos_mm"] = $"{Math.Round(MmFromInternal(lp.Point.X), 0)},{Math.Round(MmFromInternal(lp.Point.Y), 0)}";

                // Each entry is a dictionary so its keys vary per element, and the serializer
                // writes them as JSON object properties.
                return info;
            }).ToList();

            // Aggregate length summary for curve-based elements (conduits, pipes, ducts, etc.)
            double totalLengthFt = query
                .Where(e => e.Location is LocationCurve)
                .Sum(e => ((LocationCurve)e.Location).Curve.Length);
            // The sum covers every filtered element, not just the returned ones. A zero total
            // becomes null, which the serializer options then drop from the output.
            double? totalLengthMm = totalLengthFt > 0
                ? Math.Round(MmFromInternal(totalLengthFt), 0)
                : null;

            // The message echoes the raw category text, so an "all" request that skipped category
            // resolution still shows that text.
            return Json(new
            {
                count        = totalCount,
                message      = $"Found {totalCount} {(string.IsNullOrWhiteSpace(category) ? "element(s)" : category)} in the model.",
                total_length_mm = totalLengthMm,
                returned     = top.Count,
                elements     = top
            });
        }, cancellationToken);
    }

    // ── Tool: GetModelContext ────────────────────────────────────────────────────

    [Description("Get project metadata, active view, and level list.")]
    public static Task<string> GetModelContextAsync(CancellationToken cancellationToken = default)
    {
        // Reports project information, the active view and all levels of the active document.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc  = GetDocument(uiApp);
            var proj = doc.ProjectInformation;
            // The active view can be absent, in which case activeView is serialized as null and
            // therefore omitted.
            var view = uiApp.ActiveUIDocument?.ActiveView;

            // Levels are ordered by elevation so the list reads bottom to top; for example, an
            // internal elevation of 10 ft becomes 3048 mm.
            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new
                {
                    id       = l.Id.Value,
                    name     = l.Name,
                    elevation_mm = Math.Round(MmFromInternal(l.Elevation), 0)
                }).ToList();

            // The proj?. accesses mean missing project information yields null fields, which are
            // left out of the JSON.
            return Json(new
            {
                project = new
                {
                    name        = proj?.Name,
                    number      = proj?.Number,
                    client      = proj?.ClientName,
                    path        = doc.PathName,
                    isWorkshared = doc.IsWorkshared
                },
                activeView = view == null ? null : new
                {
                    id       = view.Id.Value,
                    name     = view.Name,
                    viewType = view.ViewType.ToString()
                },
                levels
            });
        }, cancellationToken);
    }

    // ── Tool: GetAvailableTypes ──────────────────────────────────────────────────

    [Description("List loaded element types and families in the model or active family document. Category is optional.")]
    public static Task<string> GetAvailableTypesAsync(
        [Description("Category name (e.g. 'Lighting Fixtures', 'Walls', 'Doors', optional)")]
        string? category = null,
        [Description("Family or type name filter keyword (optional, e.g. 'street_light')")]
        string? nameFilter = null,
        CancellationToken cancellationToken = default)
    {
        // Works in two modes: a family document lists its family types and parameter values, and a
        // project document lists element types and loaded families.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = GetDocument(uiApp);
            // A blank name filter becomes null, and every later filter treats null as "match
            // everything".
            var filter = string.IsNullOrWhiteSpace(nameFilter) ? null : nameFilter.Trim();

            // ── Family Document Branch ───────────────────────────────────────────
            if (doc.IsFamilyDocument)
            {
                // In a family document the category argument is ignored entirely; only the name
                // filter applies to the type list.
                var fm = doc.FamilyManager;
                // The family type returned here is passed to FormatFamilyParamValue, so parameter
                // values are read against that type.
                var currentType = RevitElementTool.EnsureFamilyType(doc);

                // isCurrent compares names with FamilyManager.CurrentType, so it is false for
                // every entry when no current type is set.
                var types = fm.Types.Cast<FamilyType>()
                    .Where(ft => filter == null || ft.Name.Contains(filter, System.StringComparison.OrdinalIgnoreCase))
                    .Select(ft => new { name = ft.Name, isCurrent = ft.Name == fm.CurrentType?.Name })
                    .ToList();

                // The dictionary is keyed by parameter name, so two parameters with the same
                // definition name keep only the last value.
                var parameters = new Dictionary<string, string>();
                foreach (FamilyParameter p in fm.Parameters)
                {
                    var pName = p.Definition?.Name ?? "";
                    // Parameters without a definition name are skipped, since they cannot be used
                    // as keys.
                    if (string.IsNullOrWhiteSpace(pName)) continue;
                    
                    string? val = RevitElementTool.FormatFamilyParamValue(p, currentType, doc);
                    // Parameters whose formatted value is empty or whitespace are left out, and
                    // the message counts only those that have values.
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        parameters[pName] = val;
                    }
                }

                return Json(new
                {
                    mode = "Family Document",
                    title = doc.Title,
                    category = "Family",
                    count = types.Count,
                    types,
                    parameters,
                    message = $"Family '{doc.Title}' has {types.Count} type(s) and {parameters.Count} parameter(s) with values."
                });
            }

            // ── Project Document Branch ───────────────────────────────────────────
            var collector = new FilteredElementCollector(doc);
            // A category that fails to resolve is ignored here instead of failing, so the listing
            // covers every category.
            if (!string.IsNullOrWhiteSpace(category) &&
                TryResolveCategory(category, out var bic, doc))
            {
                collector = collector.OfCategory(bic);
            }

            // Types are sorted by family and then type name before the cap of 20, so the result is
            // the first 20 alphabetically rather than an arbitrary 20.
            var results = collector.WhereElementIsElementType()
                .Cast<ElementType>()
                .Where(t => filter == null ||
                    t.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    (t.FamilyName != null && t.FamilyName.Contains(filter, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(t => t.FamilyName).ThenBy(t => t.Name)
                .Take(20)
                .Select(t => new
                {
                    id         = t.Id.Value,
                    name       = t.Name,
                    family     = t.FamilyName,
                    category   = t.Category?.Name
                })
                .ToList();

            // Also list loaded families matching filter
            var families = new FilteredElementCollector(doc)
                .OfClass(typeof(Family)).Cast<Family>()
                .Where(f => filter == null || f.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Take(15)
                .Select(f => new
                {
                    id       = f.Id.Value,
                    name     = f.Name,
                    category = f.FamilyCategory?.Name,
                    types    = f.GetFamilySymbolIds()
                                .Select(sid => (doc.GetElement(sid) as FamilySymbol)?.Name ?? "")
                                .ToList()
                })
                .ToList();

            var loadedFamilyDocuments = new List<object>();
            // Open documents are searched by title only as a last resort: when a filter was given
            // and neither types nor families matched.
            if (results.Count == 0 && families.Count == 0 && filter != null)
            {
                foreach (Autodesk.Revit.DB.Document d in uiApp.Application.Documents)
                {
                    // Every open document, project or family, is checked, and its family flag and
                    // path are reported with the title.
                    if (d.Title.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    {
                        loadedFamilyDocuments.Add(new
                        {
                            title = d.Title,
                            isFamilyDocument = d.IsFamilyDocument,
                            path = d.PathName
                        });
                    }
                }
            }

            // An empty families or loadedFamilyDocuments list is turned into null so the property
            // is omitted instead of written as an empty array.
            return Json(new
            {
                applied_category_filter = category ?? "All",
                count   = results.Count,
                types   = results,
                families = families.Count > 0 ? families : null,
                loadedFamilyDocuments = loadedFamilyDocuments.Count > 0 ? loadedFamilyDocuments : null,
                message = $"Found {results.Count} type(s) and {families.Count} family/families matching '{filter ?? category ?? "all"}'."
            });
        }, cancellationToken);
    }

    // ── Tool: GetSelectedElements ────────────────────────────────────────────────

    [Description("Get currently selected elements in Revit UI (IDs, category, type name).")]
    public static Task<string> GetSelectedElementsAsync(
        CancellationToken cancellationToken = default)
    {
        // Describes the current UI selection by id, category and type name.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var uiDoc = uiApp.ActiveUIDocument;
            var doc = GetDocument(uiApp);
            if (uiDoc == null)
                return Fail("No active UI document.");

            // The selection is read as element ids, so elements that no longer resolve still
            // appear with their id and null fields.
            var ids = uiDoc.Selection.GetElementIds();
            // An empty selection returns a success payload with count 0 rather than a Fail
            // message.
            if (ids.Count == 0)
                return Json(new
                {
                    count = 0,
                    elements = Array.Empty<object>(),
                    message = "No elements currently selected in Revit."
                });

            // At most 25 selected elements are described, while count below still reports the full
            // selection size.
            var elements = ids.Take(25).Select(id =>
            {
                var element = doc.GetElement(id);
                // The type lookup is skipped for ids that do not resolve to an element, so
                // GetTypeId is never called on null.
                var type = element == null ? null : doc.GetElement(element.GetTypeId()) as ElementType;
                return new
                {
                    id = id.Value,
                    category = element?.Category?.Name,
                    typeName = type?.Name ?? element?.Name,
                };
            }).ToList();

            return Json(new
            {
                count = ids.Count,
                elements,
                message = $"Found {ids.Count} selected element(s) in Revit."
            });
        }, cancellationToken);
    }

    // ── Helpers ──────────────────────────────────────────────────────────────────

    internal static string NormalizeKey(string s)
        => (s ?? "").Replace("-", "").Replace("_", "").Replace(" ", "").ToLowerInvariant();

    /// <summary>
    /// Resolve a category name to BuiltInCategory.
    /// Matches the document's own categories first, then BuiltInCategory enum names
    /// (e.g. "OST_PipeCurves", "PipeCurves", "Cable_Trays") and common aliases ("pipes", "ducts", "trays").
    /// </summary>
    internal static bool TryResolveCategory(string raw, out Autodesk.Revit.DB.BuiltInCategory category,
        Autodesk.Revit.DB.Document? doc = null)
    {
        // INVALID marks "not resolved" for every path through this method, and the final return
        // compares against the same value, so each fallback must assign it when nothing matches.
        category = Autodesk.Revit.DB.BuiltInCategory.INVALID;
        // Blank input returns false with category left as INVALID.
        if (string.IsNullOrWhiteSpace(raw)) return false;

        var trimmed = raw.Trim();

        // ── 1. Dynamic Project Category Matching ──────────────────────────────────
        if (doc != null)
        {
            // Document categories are tried first, so names shown in the project, including
            // localized ones, resolve before any fixed alias.
            foreach (Autodesk.Revit.DB.Category cat in doc.Settings.Categories)
            {
                // Three comparisons run in order: exact, spaces removed, and trailing 's'
                // characters removed; for example, "Wall" matches the category "Walls" through the
                // third test.
                if (cat.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase) ||
                    cat.Name.Replace(" ", "").Equals(trimmed.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) ||
                    cat.Name.TrimEnd('s').Equals(trimmed.TrimEnd('s'), StringComparison.OrdinalIgnoreCase))
                {
                    // Categories that carry a BuiltInCategory return it directly; the first
                    // matching category in enumeration order wins.
                    if (cat.BuiltInCategory != Autodesk.Revit.DB.BuiltInCategory.INVALID)
                    {
                        category = cat.BuiltInCategory;
                        return true;
                    }
                    // Fallback for categories without direct BuiltInCategory mapping
                    category = (Autodesk.Revit.DB.BuiltInCategory)cat.Id.Value;
                    // For categories without a BuiltInCategory, the category's element id value is
                    // cast to the enum and returned as resolved.
                    return true;
                }
            }
        }

        // ── 2. Static Fallbacks & Direct Enum Resolution ───────────────────────────
        var noSpace = trimmed.Replace(" ", "").Replace("_", "");

        // Direct enum match by name (e.g. "OST_Walls", "OST_Floors", "OST_Windows")
        if (Enum.TryParse(trimmed, ignoreCase: true, out category) ||
            Enum.TryParse(noSpace, ignoreCase: true, out category) ||
            Enum.TryParse("OST_" + noSpace, ignoreCase: true, out category) ||
            Enum.TryParse("OST_" + noSpace + "s", ignoreCase: true, out category))
            return true;

        // ── 3. Semantic Static Aliases ─────────────────────────────────────────────
        category = noSpace.ToLowerInvariant() switch
        {
            "pipe" or "pipes" or "pipecurve" or "pipecurves"
                => Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves,
            "pipetag" or "pipetags"
                => Autodesk.Revit.DB.BuiltInCategory.OST_PipeTags,
            "duct" or "ducts" or "ductcurve" or "ductcurves"
                => Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves,
            "ducttag" or "ducttags"
                => Autodesk.Revit.DB.BuiltInCategory.OST_DuctTags,
            "tray" or "trays" or "cabletray" or "cabletrays" or "tay"
                => Autodesk.Revit.DB.BuiltInCategory.OST_CableTray,
            "conduit" or "conduits"
                => Autodesk.Revit.DB.BuiltInCategory.OST_Conduit,
            "beam" or "beams" or "framing"
                => Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming,
            "wall" or "walls"
                => Autodesk.Revit.DB.BuiltInCategory.OST_Walls,
            "slab" or "floor" or "slabs" or "floors"
                => Autodesk.Revit.DB.BuiltInCategory.OST_Floors,
            "door" or "doors"
                => Autodesk.Revit.DB.BuiltInCategory.OST_Doors,
            "windows" or "window"
                => Autodesk.Revit.DB.BuiltInCategory.OST_Windows,
            "room" or "rooms"
                => Autodesk.Revit.DB.BuiltInCategory.OST_Rooms,
            "level" or "levels"
                => Autodesk.Revit.DB.BuiltInCategory.OST_Levels,
            "grid" or "grids"
                => Autodesk.Revit.DB.BuiltInCategory.OST_Grids,
            "sheet" or "viewsheet" or "sheets"
                => Autodesk.Revit.DB.BuiltInCategory.OST_Sheets,
            "view" or "views"
                => Autodesk.Revit.DB.BuiltInCategory.OST_Views,
            _ => Autodesk.Revit.DB.BuiltInCategory.INVALID
        };

        // Reached only after the document scan and enum parsing fail; for example, "Cable Tray"
        // becomes "CableTray", matches none of the enum names tried, and resolves through the
        // alias table to OST_CableTray.
        return category != Autodesk.Revit.DB.BuiltInCategory.INVALID;
    }

    /// <summary>
    /// Shared by every tool so all of them fail the same way when no project is open.
    /// </summary>
    internal static Document GetDocument(UIApplication uiApp)
        => uiApp.ActiveUIDocument?.Document
           ?? throw new InvalidOperationException("No active Revit document. Open a project first.");

    /// <summary>
    /// Revit stores lengths in internal units of feet, so 1.0 becomes 304.8. The two-decimal
    /// rounding here comes before the whole-millimetre rounding done by callers.
    /// </summary>
    internal static double MmFromInternal(double internalValue)
        => Math.Round(UnitUtils.ConvertFromInternalUnits(internalValue, UnitTypeId.Millimeters), 2);

    // Shared JSON options – compact by default, indented on request
    private static readonly JsonSerializerOptions _jsonCompact = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
    };
    /// <summary>
    /// Both option sets drop null properties, which is how optional fields such as hint or
    /// total_length_mm disappear from payloads; DefaultJsonTypeInfoResolver explicitly supplies
    /// reflection-based metadata for the anonymous types being serialized.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonIndented = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
    };

    /// <summary>
    /// Every tool in this document uses the compact form; indented output is chosen only when a
    /// caller passes true.
    /// </summary>
    internal static string Json(object obj, bool indented = false)
        => JsonSerializer.Serialize(obj, indented ? _jsonIndented : _jsonCompact);

    /// <summary>
    /// Produces {"ok":false,"message":...}, with hint included only when non-null.
    /// </summary>
    internal static string Fail(string message, string? hint = null)
        => Json(new { ok = false, message, hint });

    /// <summary>
    /// Splits on commas, trims each piece and keeps only entries that parse as long; for example,
    /// "12, x, 34,," yields [12, 34]. Null input gives an empty list.
    /// </summary>
    internal static List<long> ParseIds(string raw)
        => (raw ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => long.TryParse(s, out _))
            .Select(long.Parse)
            .ToList();

    // ── Tool: GetModelWarnings ──────────────────────────────────────────────────────

    [Description("Get model warnings and errors (duplicate elements, missing supports, etc.). Returns top warnings grouped by type.")]
    public static Task<string> GetModelWarningsAsync(CancellationToken cancellationToken = default)
    {
        // Summarizes the document's warnings grouped by their description text.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = GetDocument(uiApp);
            var warnings = doc.GetWarnings();

            // A model without warnings returns count 0 with a plain message instead of an empty
            // group list.
            if (warnings.Count == 0)
                return Json(new { count = 0, message = "No warnings found in this model. Model is clean." });

            // Group by warning description, take top 20 groups
            var grouped = warnings
                .GroupBy(w => w.GetDescriptionText())
                .OrderByDescending(g => g.Count())
                .Take(20)
                .Select(g => new
                {
                    description = g.Key,
                    count = g.Count(),
                    sample_ids = g.Take(5).SelectMany(w => w.GetFailingElements()).Select(id => id.Value).Distinct().ToList()
                })
                .ToList();

            // The top-level count is the total number of warnings, while the groups cover at most
            // the 20 most frequent descriptions.
            return Json(new
            {
                count   = warnings.Count,
                message = $"Found {warnings.Count} warning(s) in the model.",
                warnings = grouped
            });
        }, cancellationToken);
    }

    /// <summary>Suppress all modal warning dialogs during a transaction.</summary>
    internal static void SuppressWarnings(this Autodesk.Revit.DB.Transaction tx)
    {
        // Any exception while reading or applying the options is swallowed, and the transaction
        // keeps whatever options it already had.
        try
        {
            // GetFailureHandlingOptions returns an options object that affects the transaction
            // only once it is passed back through SetFailureHandlingOptions.
            var opts = tx.GetFailureHandlingOptions();
            // A WarningSwallower is installed as the failures preprocessor for this transaction.
            opts.SetFailuresPreprocessor(new WarningSwallower());
            // Clear-after-rollback discards posted failures when the transaction rolls back, so
            // they are not shown to the user afterwards.
            opts.SetClearAfterRollback(true);
            // Applied last, so none of the preceding changes take effect unless every earlier call
            // succeeds.
            tx.SetFailureHandlingOptions(opts);
        }
        catch { }
    }
}
