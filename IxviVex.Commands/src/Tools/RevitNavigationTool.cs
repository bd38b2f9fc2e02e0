/*
 * Exposes Revit navigation actions as async methods that return JSON strings: listing sheets and
 * views, opening a view or sheet, setting the active view's discipline, changing visibility in the
 * active view, and placing a view on a sheet. Each public method passes a lambda and the
 * cancellation token to RevitToolDispatcher.Current.RunAsync, and the lambda reports through
 * RevitQueryTool.Json or RevitQueryTool.Fail. Lookup by text goes through ResolveSheet and
 * ResolveView, which compare names after NormalizeKey strips hyphens, spaces, underscores and
 * case. Model changes happen inside Transactions opened in the lambda. Placement centers the
 * viewport in an area estimated by GetDrawingArea and FindVerticalDivider from the sheet's title
 * block.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using IxviVex.Commands.Commands;

namespace IxviVex.Commands.Tools;

/// <summary>
/// Revit View and Sheet navigation/control tools for AI agents.
/// </summary>
public static class RevitNavigationTool
{
    /// <summary>
    /// Builds one result dictionary that holds a "sheets" block, a "views" block, or both. Each
    /// block carries at most 15 entries, the full match count, and a note when entries were cut
    /// off.
    /// </summary>
    [Description("List sheets and/or views in the project, including placed viewports on sheets. Filter by name/number keyword.")]
    public static Task<string> GetSheetsAndViewsAsync(
        [Description("'sheets', 'views', or 'both'")] string listType = "both",
        [Description("Name or number keyword (optional, e.g. 'A101', 'Mech')")] string? nameFilter = null,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);

            // A null listType is read as "both". Input is trimmed and lower-cased, so " Sheets "
            // selects sheets only.
            var type = (listType ?? "both").Trim().ToLowerInvariant();
            bool showSheets = type is "sheets" or "both" or "";
            bool showViews = type is "views" or "both" or "";

            // Any value other than sheets, views, both or blank fails both checks above and is
            // widened to both.
            if (!showSheets && !showViews)
            {
                showSheets = showViews = true;
            }

            // A match can be the raw text, compared without regard to case, or the normalized
            // form. For example, "A-101" normalizes to "a101" and so finds sheet number "A101".
            string? filter = string.IsNullOrWhiteSpace(nameFilter) ? null : nameFilter.Trim();
            string? normFilter = filter != null ? NormalizeKey(filter) : null;

            var result = new Dictionary<string, object?>();

            if (showSheets)
            {
                // Sheets are sorted by sheet number before the cut to 15 entries, so the first
                // numbers are the ones shown.
                var sheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => filter == null ||
                                s.SheetNumber.Contains(filter, System.StringComparison.OrdinalIgnoreCase) ||
                                s.Name.Contains(filter, System.StringComparison.OrdinalIgnoreCase) ||
                                (normFilter != null && (
                                    NormalizeKey(s.SheetNumber).Contains(normFilter) ||
                                    NormalizeKey(s.Name).Contains(normFilter))))
                    .OrderBy(s => s.SheetNumber)
                    .ToList();

                var sheetList = sheets.Take(15).Select(s =>
                {
                    // placed_views counts viewport ids. A viewport whose view cannot be loaded is
                    // still listed, under the name "View".
                    var viewportIds = s.GetAllViewports();
                    var placedNames = viewportIds
                        .Select(id => doc.GetElement(id) as Viewport)
                        .Where(vp => vp != null)
                        .Select(vp => (doc.GetElement(vp!.ViewId) as View)?.Name ?? "View")
                        .ToList();

                    return new
                    {
                        id = s.Id.Value,
                        sheet_number = s.SheetNumber,
                        sheet_name = s.Name,
                        placed_views = viewportIds.Count,
                        view_names = placedNames
                    };
                }).ToList();

                result["sheets"] = sheetList;
                // The count is taken before Take(15), so it reports every matching sheet.
                result["sheet_count"] = sheets.Count;
                if (sheets.Count > 15)
                {
                    result["sheets_note"] = $"Showing first 15 of {sheets.Count} sheets. Use nameFilter to refine.";
                }
            }

            if (showViews)
            {
                // View templates and sheets are left out. Views are sorted by view type name and
                // then by view name.
                var views = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate &&
                                v is not ViewSheet &&
                                (filter == null ||
                                 v.Name.Contains(filter, System.StringComparison.OrdinalIgnoreCase) ||
                                 (normFilter != null && NormalizeKey(v.Name).Contains(normFilter))))
                    .OrderBy(v => v.ViewType.ToString())
                    .ThenBy(v => v.Name)
                    .ToList();

                var viewList = views.Take(15).Select(v => new
                {
                    id = v.Id.Value,
                    view_type = v.ViewType.ToString(),
                    view_name = v.Name,
                    discipline = v.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE)?.AsValueString()
                }).ToList();

                result["views"] = viewList;
                result["view_count"] = views.Count;
                if (views.Count > 15)
                {
                    result["views_note"] = $"Showing first 15 of {views.Count} views. Use nameFilter to refine.";
                }
            }

            return RevitQueryTool.Json(result);
        }, cancellationToken);
    }

    /// <summary>
    /// An element id greater than zero is tried first. If it is missing, zero, or does not load a
    /// View, the viewName lookup runs instead.
    /// </summary>
    [Description("Open and activate a view or sheet by name keyword (e.g. 'A101', '3D', 'Arch', '0 - Mech') or element ID.")]
    public static Task<string> OpenViewOrSheetAsync(
        [Description("View or sheet name keyword (optional, e.g. 'A101', '3D', 'Arch', '0 - Mech')")] string? viewName = null,
        [Description("View or sheet element ID (optional if viewName is provided)")] long elementId = 0,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            // The null-forgiving operator assumes a document is open in the UI. It is only
            // dereferenced when the view is activated.
            var uiDoc = uiApp.ActiveUIDocument!;

            View? target = null;
            if (elementId > 0)
            {
                target = doc.GetElement(new ElementId(elementId)) as View;
            }

            if (target == null)
            {
                // If viewName is null, both resolvers return null from their blank-query check,
                // which leads to the not-found result. A sheet whose number or name equals the query
                // wins; otherwise a view whose name equals it beats a sheet that only partly matches.
                var sheet = ResolveSheet(doc, viewName!);
                var view = ResolveView(doc, viewName!);
                string key = NormalizeKey(viewName);
                bool exactSheet = sheet != null && (NormalizeKey(sheet.SheetNumber) == key || NormalizeKey(sheet.Name) == key);
                // For example, with the query "Level 1", a sheet named "Level 1 Plan" that matches
                // only partly loses to a view named exactly "Level 1". With "A101", a sheet
                // numbered A101 is an exact match and is chosen.
                target = !exactSheet && view != null && NormalizeKey(view.Name) == key ? view : sheet ?? view;
            }

            if (target == null)
            {
                // The message shows the name when one was given, and otherwise the numeric id.
                return RevitQueryTool.Fail($"View or sheet '{viewName ?? elementId.ToString()}' not found.",
                    "Use GetSheetsAndViews to list available views.");
            }

            // Assigning ActiveView switches the open view in the UI. No transaction is used for
            // this.
            uiDoc.ActiveView = target;

            return RevitQueryTool.Json(new
            {
                success = true,
                view_name = target.Name,
                sheet_number = (target as ViewSheet)?.SheetNumber,
                view_type = target.ViewType.ToString(),
                element_id = target.Id.Value,
                message = $"Successfully opened '{target.Name}' ({target.ViewType})."
            });
        }, cancellationToken);
    }

    /// <summary>
    /// Maps a short alias to a ViewDiscipline value and writes it to the current active view in its
    /// own transaction.
    /// </summary>
    [Description("Set the discipline of the active view (e.g. 'Architectural', 'Mechanical', 'Electrical', 'Plumbing', 'Coordination').")]
    public static Task<string> SetViewDisciplineAsync(
        [Description("Discipline name: 'Architectural', 'Mechanical', 'Electrical', 'Plumbing', 'Structural', or 'Coordination'")] string discipline,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            // A missing UI document throws. A missing active view is reported as a normal failure
            // result.
            var uiDoc = uiApp.ActiveUIDocument ?? throw new System.InvalidOperationException("No active UI document.");
            var doc = uiDoc.Document;
            View view = uiDoc.ActiveView;

            if (view == null)
            {
                return RevitQueryTool.Fail("No active view.");
            }

            // Matching ignores case and surrounding spaces. For example, " HVAC " becomes "hvac"
            // and maps to Mechanical.
            var key = discipline.Trim().ToLowerInvariant();
            ViewDiscipline? match = key switch
            {
                "arch" or "architectural" or "architecture" => ViewDiscipline.Architectural,
                "mech" or "hvac" or "mechanical" => ViewDiscipline.Mechanical,
                "elec" or "electrical" => ViewDiscipline.Electrical,
                "plumb" or "plumbing" => ViewDiscipline.Plumbing,
                "structural" or "struct" => ViewDiscipline.Structural,
                "coordination" or "coord" => ViewDiscipline.Coordination,
                _ => null
            };

            // The pattern both rejects an unknown alias and unwraps the nullable into d for use
            // below.
            if (match is not ViewDiscipline d)
            {
                return RevitQueryTool.Fail($"Unknown discipline '{discipline}'.",
                    "Use Architectural, Mechanical, Electrical, Plumbing, Structural or Coordination.");
            }

            using var t = new Transaction(doc, $"AI: Set View Discipline ({d})");
            t.Start();
            view.Discipline = d;
            t.Commit();

            // A failed refresh is ignored, because the discipline was already committed.
            try { uiDoc.RefreshActiveView(); } catch { }

            return RevitQueryTool.Json(new
            {
                success = true,
                view_name = view.Name,
                discipline = d.ToString(),
                message = $"Active view '{view.Name}' discipline changed to {d}."
            });
        }, cancellationToken);
    }

    /// <summary>
    /// All changes apply only to the active view and share one transaction. The optional
    /// showCategory pass runs after the main action, inside that same transaction.
    /// </summary>
    [Description("Hide, show/unhide, isolate, or reset visibility in active view by category or element IDs (e.g. 'hide all ducts', 'show pipes', 'hide ducts and show pipes', 'isolate selected').")]
    public static Task<string> SetViewVisibilityAsync(
        [Description("Action: 'Hide', 'Show', 'Isolate', or 'Reset' (default 'Hide')")] string action = "Hide",
        [Description("Category to apply action to (e.g. 'Ducts', 'Pipes', 'Walls', optional)")] string? category = null,
        [Description("Secondary category to show/unhide (e.g. 'Pipes' when hiding ducts, optional)")] string? showCategory = null,
        [Description("Element IDs (optional; defaults to active selection if category is omitted)")] long[]? elementIds = null,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument ?? throw new System.InvalidOperationException("No active UI document.");
            View view = uiDoc.ActiveView;

            if (view == null)
            {
                return RevitQueryTool.Fail("No active view.");
            }

            // A null action becomes "hide". Any word other than hide, isolate or reset falls
            // through to the show/unhide branches of ApplyVisibility.
            var command = (action ?? "Hide").Trim().ToLowerInvariant();

            // The transaction name uses the action text as given, not the normalized command.
            using var t = new Transaction(doc, $"AI: View Visibility ({action})");
            t.Start();

            // Reset only ends temporary hide/isolate mode. Categories hidden through
            // SetCategoryHidden stay hidden.
            if (command == "reset")
            {
                if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                {
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                }

                t.Commit();
                return RevitQueryTool.Json(new
                {
                    success = true,
                    action = "Reset",
                    message = "Visibility reset in active view."
                });
            }

            var messages = new List<string>();

            // The current selection is used only when elementIds is null. An empty array is passed
            // on as it is and does nothing. Ids are ignored whenever a category is given.
            ApplyVisibility(doc, view, command, category, elementIds ?? uiDoc.Selection.GetElementIds().Select(id => id.Value).ToArray(), messages);

            if (!string.IsNullOrWhiteSpace(showCategory))
            {
                // The secondary category is always shown, whatever the main action was.
                ApplyVisibility(doc, view, "show", showCategory, null, messages);
            }

            t.Commit();

            try { uiDoc.RefreshActiveView(); } catch { }

            // With no messages, for example when no ids or categories applied, a generic summary
            // is returned.
            string summary = messages.Count > 0
                ? string.Join("; ", messages)
                : $"Updated visibility in '{view.Name}'.";

            // The reported action is the lower-cased command, not the caller's original text.
            return RevitQueryTool.Json(new
            {
                success = true,
                action = command,
                view_name = view.Name,
                message = summary
            });
        }, cancellationToken);
    }

    /// <summary>
    /// Applies one action either to a comma-separated list of categories or, when no category is
    /// given, to element ids. Each change made adds a message to the shared list.
    /// </summary>
    private static void ApplyVisibility(
        Document doc,
        View view,
        string action,
        string? category,
        long[]? elementIds,
        List<string> messages)
    {
        // Only "hide" and "isolate" are recognized here. Every other action shows or unhides.
        bool isHide = action == "hide";
        bool isIsolate = action == "isolate";

        if (!string.IsNullOrWhiteSpace(category))
        {
            // "Ducts, Pipes" yields two trimmed tokens, and empty entries are dropped.
            var tokens = category.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            foreach (var token in tokens)
            {
                // Tokens that do not resolve to a category are skipped and named in the message.
                if (RevitQueryTool.TryResolveCategory(token, out var builtIn, doc))
                {
                    var catId = new ElementId(builtIn);

                    // When a category can be hidden, its visibility is switched for the whole
                    // view. With "isolate", this branch passes false and so simply shows the
                    // category.
                    if (view.CanCategoryBeHidden(catId))
                    {
                        view.SetCategoryHidden(catId, isHide);
                        messages.Add(isHide ? $"Hidden category '{token}'" : $"Shown category '{token}'");
                    }
                    else
                    {
                        // If the category cannot be hidden, its non-type elements visible in this
                        // view are collected and hidden, isolated or unhidden as temporary or
                        // element-level overrides.
                        var collector = new FilteredElementCollector(doc, view.Id)
                            .OfCategory(builtIn)
                            .WhereElementIsNotElementType();

                        var ids = collector.ToElementIds();
                        if (ids.Count > 0)
                        {
                            if (isHide)
                            {
                                view.HideElementsTemporary(ids);
                            }
                            else if (isIsolate)
                            {
                                view.IsolateElementsTemporary(ids);
                            }
                            else
                            {
                                view.UnhideElements(ids);
                            }

                            // Nothing is reported when the category has no elements in the view.
                            messages.Add($"{action} {ids.Count} '{token}' element(s)");
                        }
                    }
                }
                else
                {
                    messages.Add($"Unknown category '{token}' skipped");
                }
            }
            // Returning here means element ids are never used when a category was supplied.
            return;
        }

        // Ids that do not load an element are dropped before any change is made.
        var targetIds = (elementIds != null && elementIds.Length > 0)
            ? elementIds.Select(id => new ElementId(id)).Where(id => doc.GetElement(id) != null).ToList()
            : new List<ElementId>();

        // If no valid ids remain, nothing changes and no message is added.
        if (targetIds.Count > 0)
        {
            if (isHide)
            {
                view.HideElementsTemporary(targetIds);
            }
            else if (isIsolate)
            {
                view.IsolateElementsTemporary(targetIds);
            }
            else
            {
                view.UnhideElements(targetIds);
            }

            messages.Add($"{action} {targetIds.Count} element(s)");
        }
    }

    /// <summary>
    /// Resolves the sheet and view by text, creates a viewport at the drawing-area center or reuses
    /// one already on the sheet, and then moves it so its box fits inside that area.
    /// </summary>
    [Description("Place a view onto a sheet by sheet number/name and view name/ID. Accurately centers the viewport in the sheet's usable drawing area (clearing title block borders across all sheet sizes).")]
    public static Task<string> PlaceViewOnSheetAsync(
        [Description("Sheet number or name (e.g. 'A101', 'A-101')")] string sheetNumber,
        [Description("View name or element ID (e.g. '0 - Mech', '0-mech', 'Level 0')")] string viewName,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var uiDoc = uiApp.ActiveUIDocument ?? throw new System.InvalidOperationException("No active UI document.");

            // 1. Resolve sheet and view
            ViewSheet? sheet = ResolveSheet(doc, sheetNumber);
            if (sheet == null)
            {
                return RevitQueryTool.Fail($"Sheet '{sheetNumber}' not found.", "Use GetSheetsAndViews to list available sheets.");
            }

            View? view = ResolveView(doc, viewName);
            if (view == null)
            {
                return RevitQueryTool.Fail($"View '{viewName}' not found.", "Use GetSheetsAndViews to list available views.");
            }

            // 2. Calculate usable drawing area
            var (minX, maxX, minY, maxY) = GetDrawingArea(doc, sheet);

            // Center of the drawing area
            var initialOrigin = new XYZ((minX + maxX) * 0.5, (minY + maxY) * 0.5, 0);

            // 3. Check if view is already placed on this sheet
            var existingViewport = sheet.GetAllViewports()
                .Select(id => doc.GetElement(id) as Viewport)
                .FirstOrDefault(vp => vp?.ViewId == view.Id);

            Viewport viewport;

            if (existingViewport != null)
            {
                viewport = existingViewport;
            }
            else
            {
                // Most views can sit on only one sheet; the view's VIEWPORT_SHEET_NUMBER parameter is
                // read only to name the other sheet in the message.
                if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                {
                    var otherSheetNumber = view.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER)?.AsString();
                    return RevitQueryTool.Fail($"View '{view.Name}' cannot be added to sheet '{sheet.SheetNumber}' (already on sheet '{otherSheetNumber ?? "another"}').");
                }

                // Creation is committed on its own, so the view stays placed even if fitting later
                // fails.
                using var t = new Transaction(doc, "AI: Place View on Sheet");
                t.Start();
                viewport = Viewport.Create(doc, sheet.Id, view.Id, initialOrigin);
                t.Commit();
            }

            // 4. Precise viewport fitting within drawing area using bounding box
            string? fitError = null;
            using (var t = new Transaction(doc, "AI: Fit Viewport in Drawing Area"))
            {
                t.Start();
                try
                {
                    // Regenerating first lets GetBoxOutline return the viewport's real size.
                    doc.Regenerate();
                    var outline = viewport.GetBoxOutline();
                    double vpW = outline.MaximumPoint.X - outline.MinimumPoint.X;
                    double vpH = outline.MaximumPoint.Y - outline.MinimumPoint.Y;

                    double finalX = initialOrigin.X;
                    double finalY = initialOrigin.Y;

                    // Clamp within drawing area
                    if (finalX + (vpW * 0.5) > maxX) finalX = maxX - (vpW * 0.5);
                    // When the viewport is wider than the area, the left check runs last and wins.
                    // For example, with area X 0.1 to 2.0, center 1.05 and width 2.4, the right
                    // clamp gives 0.8, and the left clamp then gives 1.3.
                    if (finalX - (vpW * 0.5) < minX) finalX = minX + (vpW * 0.5);
                    if (finalY + (vpH * 0.5) > maxY) finalY = maxY - (vpH * 0.5);
                    if (finalY - (vpH * 0.5) < minY) finalY = minY + (vpH * 0.5);

                    // Any exception from sizing or moving is recorded and the transaction still
                    // commits. The result then reports success with the error in its message.
                    viewport.SetBoxCenter(new XYZ(finalX, finalY, 0));
                }
                catch (System.Exception ex) { fitError = ex.Message; }
                t.Commit();
            }

            // 5. Open the sheet to show placement
            try
            {
                // A failure to switch to the sheet is ignored, because placement is already done.
                uiDoc.ActiveView = sheet;
            }
            catch { }

            return RevitQueryTool.Json(new
            {
                success = true,
                viewport_id = viewport.Id.Value,
                sheet_number = sheet.SheetNumber,
                view_name = view.Name,
                message = fitError == null
                    ? $"Successfully placed and centered view '{view.Name}' on sheet '{sheet.SheetNumber} - {sheet.Name}' in the drawing area (Viewport ID {viewport.Id.Value})."
                    : $"Placed view '{view.Name}' on sheet '{sheet.SheetNumber} - {sheet.Name}' (Viewport ID {viewport.Id.Value}), but could not center it in the drawing area: {fitError}"
            });
        }, cancellationToken);
    }

    /// <summary>
    /// Estimates the usable drawing region from the first title block instance on the sheet. It
    /// keeps 3% of the width on the left and 4% of the height top and bottom. On the right it stops
    /// 2% of the width short of a found divider, or 22% in from the edge. For example, bounding box
    /// X 0 to 3 and Y 0 to 2 with no divider gives (0.09, 2.34, 0.08, 1.92).
    /// </summary>
    private static (double minX, double maxX, double minY, double maxY) GetDrawingArea(Document doc, ViewSheet sheet)
    {
        Element? titleBlock = new FilteredElementCollector(doc, sheet.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType()
            .FirstOrDefault();

        if (titleBlock != null)
        {
            var bbox = titleBlock.get_BoundingBox(sheet);
            if (bbox != null)
            {
                double totalW = bbox.Max.X - bbox.Min.X;
                double totalH = bbox.Max.Y - bbox.Min.Y;

                // Locate internal grid divider (e.g. vertical text block divider) to find notes width
                double? dividerX = FindVerticalDivider(titleBlock, sheet, bbox.Min.X, bbox.Max.X, totalH);

                double minX = bbox.Min.X + (totalW * 0.03);
                double maxX = dividerX.HasValue ? (dividerX.Value - totalW * 0.02) : (bbox.Max.X - totalW * 0.22);
                double minY = bbox.Min.Y + (totalH * 0.04);
                double maxY = bbox.Max.Y - (totalH * 0.04);

                return (minX, maxX, minY, maxY);
            }
        }

        // Fallback if title block not found or has no geometry
        if (sheet.Outline != null)
        {
            double totalW = sheet.Outline.Max.U - sheet.Outline.Min.U;
            double totalH = sheet.Outline.Max.V - sheet.Outline.Min.V;
            return (
                sheet.Outline.Min.U + totalW * 0.03,
                sheet.Outline.Max.U - totalW * 0.22,
                sheet.Outline.Min.V + totalH * 0.04,
                sheet.Outline.Max.V - totalH * 0.04
            );
        }

        // Fixed bounds are used when neither a title block box nor an outline is available.
        return (0.1, 2.0, 0.1, 1.8);
    }

    /// <summary>
    /// Looks for a long vertical line in the title block geometry near the right side, and returns
    /// the smallest X found, or null.
    /// </summary>
    private static double? FindVerticalDivider(Element titleBlock, ViewSheet sheet, double minX, double maxX, double totalH)
    {
        try
        {
            var geom = titleBlock.get_Geometry(new Options { View = sheet, ComputeReferences = false });
            if (geom == null) return null;

            double totalW = maxX - minX;
            // Candidates must lie between 65% and 88% of the width. For X 0 to 3, that is 1.95 to
            // 2.64.
            double minCandidateX = minX + totalW * 0.65;
            double maxCandidateX = minX + totalW * 0.88;
            var candidateXs = new List<double>();

            // Scans recursively through nested geometry instances, so lines inside nested families
            // are found too.
            void Scan(GeometryElement gElem)
            {
                foreach (GeometryObject obj in gElem)
                {
                    if (obj is Line line)
                    {
                        var p1 = line.GetEndPoint(0);
                        var p2 = line.GetEndPoint(1);
                        // A line counts as vertical when its end X values differ by less than
                        // 0.01. It must also span at least 40% of the title block height, in
                        // either direction.
                        if (System.Math.Abs(p1.X - p2.X) < 0.01 && System.Math.Abs(p1.Y - p2.Y) >= totalH * 0.4)
                        {
                            if (p1.X >= minCandidateX && p1.X <= maxCandidateX)
                            {
                                candidateXs.Add(p1.X);
                            }
                        }
                    }
                    else if (obj is GeometryInstance inst)
                    {
                        var instGeom = inst.GetInstanceGeometry();
                        if (instGeom != null) Scan(instGeom);
                    }
                }
            }

            Scan(geom);

            if (candidateXs.Count > 0)
            {
                // The leftmost candidate is taken, which gives the narrowest drawing area.
                return candidateXs.Min();
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Tries the query as an element id first. If it is not a sheet's id, the tiers below run in
    /// order and the first hit wins: exact or normalized-equal sheet number, then exact name or
    /// normalized name containing the query, then a partial number or name match.
    /// </summary>
    internal static ViewSheet? ResolveSheet(Document doc, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return null;
        string clean = query.Trim();

        // A numeric query that is not a sheet id still goes on to text matching, so "101" can
        // match sheet number "101".
        if (long.TryParse(clean, out long id))
        {
            if (doc.GetElement(new ElementId(id)) is ViewSheet s) return s;
        }

        string norm = NormalizeKey(clean);
        var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();

        // Ties within a tier go to the first sheet in collector order.
        return sheets.FirstOrDefault(s => s.SheetNumber.Equals(clean, System.StringComparison.OrdinalIgnoreCase) || NormalizeKey(s.SheetNumber) == norm)
            ?? sheets.FirstOrDefault(s => s.Name.Equals(clean, System.StringComparison.OrdinalIgnoreCase) || NormalizeKey(s.Name).Contains(norm))
            ?? sheets.FirstOrDefault(s => NormalizeKey(s.SheetNumber).Contains(norm) || s.Name.Contains(clean, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Works like ResolveSheet but over views, excluding templates and sheets, with an exact tier
    /// followed by a partial tier.
    /// </summary>
    internal static View? ResolveView(Document doc, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return null;
        string clean = query.Trim();

        if (long.TryParse(clean, out long id))
        {
            if (doc.GetElement(new ElementId(id)) is View v) return v;
        }

        string norm = NormalizeKey(clean);
        var views = new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(v => !v.IsTemplate && v is not ViewSheet)
            .ToList();

        return views.FirstOrDefault(v => v.Name.Equals(clean, System.StringComparison.OrdinalIgnoreCase) || NormalizeKey(v.Name) == norm)
            ?? views.FirstOrDefault(v => NormalizeKey(v.Name).Contains(norm) || v.Name.Contains(clean, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For example, "0 - Mech" and "0-mech" both become "0mech". Null becomes an empty string.
    /// </summary>
    private static string NormalizeKey(string? s) =>
        (s ?? "").Replace("-", "").Replace(" ", "").Replace("_", "").ToLowerInvariant();
}
