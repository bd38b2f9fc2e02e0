/*
 * Builds and runs three agent-facing Revit operations: placing tags on elements in the active
 * view, deleting tags from it, and spreading overlapping tag heads apart. Each public method hands
 * a callback to RevitToolDispatcher.Current.RunAsync and returns the JSON text produced by
 * RevitQueryTool.Json or RevitQueryTool.Fail. Tagging first picks a set of elements by ID, by
 * "all" words, by the current selection or by category, then drops hosts already tagged in the
 * view, and finally creates every tag inside one transaction with a chain of fallback Create
 * calls. Removal and clash resolution both start from the IndependentTag elements in the active
 * view and find each tag's host through the private helpers at the end of the class. Clash
 * resolution projects points onto the view's right and up directions, packs tag heads along one of
 * those axes and writes new head and leader positions back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using IxviVex.Commands.Commands;

namespace IxviVex.Commands.Tools
{
    /// <summary>
    /// Robust, general-purpose Revit element tagging tool exposed to the AI agent.
    /// Tags ALL elements across MEP, Architecture, and Structure in the active view
    /// (pipes, ducts, electrical, walls, doors, windows, etc.) when no specific category
    /// is given.
    /// </summary>
    public static class RevitTagTool
    {
        /// <summary>
        /// The built-in categories that independent tags can tag in Revit. Rooms and areas are left out:
        /// they take room and area tags, which IndependentTag.Create cannot place.
        /// </summary>
        internal static readonly BuiltInCategory[] AllTaggableCategories = new[]
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeSegments,
            BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_MechanicalEquipmentSet,
            BuiltInCategory.OST_Sprinklers, BuiltInCategory.OST_FabricationPipework, BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_ElectricalCircuit, BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_GenericModel
        };

        /// <summary>
        /// Returns true only for a fixed set of words that mean "everything", compared after
        /// trimming and lower-casing. For example "  ALL " becomes "all" and matches, while "pipes"
        /// does not.
        /// </summary>
        internal static bool IsExplicitAllRequest(string category)
        {
            // A blank value is deliberately not an explicit request. This lets TagElementAsync
            // tell an omitted category, where the current selection still wins, apart from a
            // spoken "all", which ignores the selection.
            if (string.IsNullOrWhiteSpace(category)) return false;
            string s = category.Trim().ToLowerInvariant();
            return s is "all" or "any" or "all elements" or "all element" or "active view"
                   or "everything" or "*" or "view" or "elements" or "model";
        }

        /// <summary>
        /// Same as IsExplicitAllRequest except that null or blank also counts as "all".
        /// RemoveTagAsync and the per-token loop in ResolveCategories rely on this wider meaning.
        /// </summary>
        internal static bool IsAllCategoryRequest(string category)
        {
            if (string.IsNullOrWhiteSpace(category)) return true;
            return IsExplicitAllRequest(category);
        }

        /// <summary>
        /// Resolve a category string (possibly comma-separated, e.g. "Pipes, Ducts" or "all")
        /// into an ordered, de-duplicated list of Revit categories.
        /// </summary>
        internal static List<BuiltInCategory> ResolveCategories(string raw, Document? doc = null)
        {
            // Categories keep the order in which their tokens first appear. A duplicate is dropped
            // by the Contains check before it is added.
            var cats = new List<BuiltInCategory>();
            // Blank input yields an empty list, not every category. Callers read an empty list as
            // "nothing resolved" and decide for themselves what that means.
            if (string.IsNullOrWhiteSpace(raw)) return cats;

            // Tokens are split on punctuation first and then on the word "and". For example
            // "Pipes, Ducts and Walls" gives "Pipes" and "Ducts and Walls", and the regex then
            // splits the second part, so the tokens are Pipes, Ducts and Walls. Blank pieces are
            // removed at both stages.
            var tokens = raw.Split(new[] { ',', ';', '/', '&', '+', '|' },
                                   StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .SelectMany(t => System.Text.RegularExpressions.Regex.Split(t, @"\s+and\s+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            .Select(t => t.Trim())
                            .Where(t => !string.IsNullOrWhiteSpace(t))
                            .ToList();

            foreach (var tok in tokens)
            {
                // Tokens are never blank at this point, so only an explicit "all" word gets in
                // here. It appends the whole taggable list after any categories already resolved
                // and ignores every later token.
                if (IsAllCategoryRequest(tok))
                {
                    cats.AddRange(AllTaggableCategories);
                    break; // "all" overrides everything
                }
                // A token that RevitQueryTool.TryResolveCategory cannot resolve is skipped
                // silently rather than failing the whole request.
                if (RevitQueryTool.TryResolveCategory(tok, out var bic, doc) && !cats.Contains(bic))
                    cats.Add(bic);
            }
            return cats;
        }

        /// <summary>
        /// Elements are chosen in this order: a positive elementId; an explicit "all" word, which
        /// ignores the selection; the current selection, filtered by category when one is given; a
        /// blank category, which means every taggable category; and finally the named categories
        /// alone. The chosen elements are then filtered, tagged and summarised in a JSON result.
        /// </summary>
        [Description("Add tags to elements in active view. Tags ALL taggable elements across all categories (pipes, ducts, walls, doors, etc.) in the view when category is omitted or 'all'. Can also tag by specific category, active selection, or element ID.")]
        public static Task<string> TagElementAsync(
            [Description("Element ID to tag (optional, 0 for selection or view-wide)")] long elementId = 0,
            [Description("Category name (e.g. 'Pipes', 'Ducts', 'Walls') or omit / pass 'all' to tag all taggable elements across all categories in the active view")] string? category = null,
            [Description("Tag type or parameter keyword (e.g. 'diameter', 'size', 'standard', optional)")] string? tagTypeName = null,
            [Description("Add leader line (defaults to true for MEP pipes/ducts)")] bool? addLeader = null,
            CancellationToken cancellationToken = default)
        {
            // Every Revit API call below runs inside this callback. The dispatcher passes in the
            // UIApplication and receives the cancellation token.
            return RevitToolDispatcher.Current.RunAsync(uiApp =>
            {
                var doc = RevitQueryTool.GetDocument(uiApp);
                // A missing UI document throws, while a missing view or a read-only document comes
                // back as a failure JSON string.
                var uiDoc = uiApp.ActiveUIDocument ?? throw new InvalidOperationException("No active UI document.");
                var activeView = uiDoc.ActiveView;
                if (activeView == null)
                    return RevitQueryTool.Fail("No active view to place the tag in.");

                // This is checked before any transaction is opened, so a read-only document is
                // never touched, not even by the 3D view lock below.
                if (doc.IsReadOnly)
                    return RevitQueryTool.Fail("The active Revit document is read-only and cannot be modified.");

                // Ensure view is standard or locked
                if (activeView is View3D view3D)
                {
                    // Perspective 3D views are rejected outright. Orthographic 3D views continue,
                    // but only once they are locked.
                    if (view3D.IsPerspective)
                        return RevitQueryTool.Fail("Tags cannot be placed in a Perspective 3D view. Please switch to an Orthographic 3D view or Floor Plan.");
                    
                    // The lock is committed in its own transaction before any tagging happens. It
                    // therefore stays in place even if nothing ends up being tagged or tag
                    // creation later fails.
                    if (!view3D.IsLocked)
                    {
                        // Try to lock the 3D view automatically or notify
                        try
                        {
                            using (var lockTx = new Transaction(doc, "AI: Lock 3D View"))
                            {
                                lockTx.Start();
                                view3D.SaveOrientationAndLock();
                                lockTx.Commit();
                            }
                        }
                        catch
                        {
                            // Any exception while saving the orientation and locking the view
                            // turns into a failure that asks the user to lock the view or switch
                            // to a plan.
                            return RevitQueryTool.Fail($"Active 3D view '{activeView.Name}' is unlocked. In Revit, tags can only be placed in locked 3D views or 2D views (Floor Plans, Sections). Please lock the 3D view or open a Floor Plan.");
                        }
                    }
                }

                var elementsToTag = new List<Element>();

                // The ID path ignores the category argument and the selection, and it does not
                // check AllTaggableCategories. An ID that matches no element leaves the list empty
                // and ends in the "No taggable elements" failure.
                if (elementId > 0)
                {
                    var el = doc.GetElement(new ElementId(elementId));
                    if (el != null) elementsToTag.Add(el);
                }
                else if (IsExplicitAllRequest(category))
                {
                    // When the user explicitly asks to tag "all" / everything, ALWAYS tag every
                    // taggable element in the active view regardless of selection. This matches
                    // the user's prompt "tag all the elements in the view" (e.g. "ครอบ pipe ทั้งหมด").
                    var filter = new ElementMulticategoryFilter(AllTaggableCategories);
                    // A collector built with a view ID returns only elements visible in that view.
                    // Element types are excluded, so only placed instances are tagged.
                    elementsToTag = new FilteredElementCollector(doc, activeView.Id)
                        .WherePasses(filter)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .ToList();
                }
                else if (uiDoc.Selection.GetElementIds().Count > 0)
                {
                    // The selection is consulted only when no ID was given and the category is not
                    // an explicit "all" word.
                    var selectedIds = uiDoc.Selection.GetElementIds();
                    // A blank category or the words "selected" or "selection" mean the whole
                    // selection should be tagged, whatever the categories of the selected
                    // elements.
                    bool isGenericSelection = string.IsNullOrWhiteSpace(category) ||
                                             category.Trim().Equals("selected", StringComparison.OrdinalIgnoreCase) ||
                                             category.Trim().Equals("selection", StringComparison.OrdinalIgnoreCase);

                    if (isGenericSelection)
                    {
                        foreach (var id in selectedIds)
                        {
                            var el = doc.GetElement(id);
                            // Selected elements with no category are dropped on this path, though
                            // the category-filtered branch below keeps them.
                            if (el != null && el.Category != null)
                                elementsToTag.Add(el);
                        }
                    }
                    else
                    {
                        var requestedCats = ResolveCategories(category, doc);
                        // The enum values are widened to long so they can be compared directly
                        // with Category.Id.Value of each selected element.
                        var requestedCatIds = requestedCats.Select(b => (long)b).ToHashSet();
                        
                        foreach (var id in selectedIds)
                        {
                            var el = doc.GetElement(id);
                            if (el != null)
                            {
                                // An empty requested set means nothing resolved, so the whole
                                // selection is kept. For example, with category "Pipes" and a
                                // selection of three pipes and two walls, only the three pipes are
                                // kept.
                                if (requestedCatIds.Count == 0 || el.Category == null || requestedCatIds.Contains(el.Category.Id.Value))
                                    elementsToTag.Add(el);
                            }
                        }

                        // Fallback: if none of the selected elements matched the category, search the whole view
                        if (elementsToTag.Count == 0 && requestedCats.Count > 0)
                        {
                            // A single category uses the plain category filter; two or more use
                            // the multicategory filter.
                            ElementFilter catFilter = requestedCats.Count == 1
                                ? new ElementCategoryFilter(requestedCats[0])
                                : new ElementMulticategoryFilter(requestedCats);

                            // This replaces the empty selection result with every matching element
                            // in the view. The user asked for a category that the selection did
                            // not contain.
                            elementsToTag = new FilteredElementCollector(doc, activeView.Id)
                                .WherePasses(catFilter)
                                .WhereElementIsNotElementType()
                                .ToElements()
                                .ToList();
                        }
                    }
                }
                else if (IsAllCategoryRequest(category))
                {
                    // This is reached only with no selection and a blank category, because the
                    // explicit "all" words were handled earlier. The result is the same view-wide
                    // search over every taggable category.
                    var filter = new ElementMulticategoryFilter(AllTaggableCategories);
                    elementsToTag = new FilteredElementCollector(doc, activeView.Id)
                        .WherePasses(filter)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .ToList();
                }
                else
                {
                    // A category that resolves to nothing leaves the list empty, and the request
                    // then ends in the failure just below.
                    var categories = ResolveCategories(category, doc);
                    if (categories.Count > 0)
                    {
                        ElementFilter catFilter = categories.Count == 1
                            ? new ElementCategoryFilter(categories[0])
                            : new ElementMulticategoryFilter(categories);

                        elementsToTag = new FilteredElementCollector(doc, activeView.Id)
                            .WherePasses(catFilter)
                            .WhereElementIsNotElementType()
                            .ToElements()
                            .ToList();
                    }
                }

                // Every selection path that finds nothing ends here, before any tag lookup or
                // transaction.
                if (elementsToTag.Count == 0)
                    return RevitQueryTool.Fail($"No taggable elements found in '{activeView.Name}'. Select elements in Revit, or specify category (e.g. 'Pipes', 'Walls', or 'all').");

                // Stays zero on the ID path, where already-tagged hosts are not filtered out.
                // Otherwise it counts the elements removed by that filter.
                int skipped = 0;

                // Automatically exclude elements that already have tags in this view (when not explicitly tagging by ID)
                if (elementId <= 0)
                {
                    // Only IndependentTag elements owned by this view are considered. A host
                    // tagged in a different view is still tagged here.
                    var allViewTags = new FilteredElementCollector(doc, activeView.Id)
                        .OfClass(typeof(IndependentTag))
                        .Cast<IndependentTag>()
                        .ToList();

                    var alreadyTaggedIds = new HashSet<ElementId>();
                    foreach (var tag in allViewTags)
                    {
                        // Only the first host of each tag is recorded, because GetTagHostElementId
                        // returns a single ID. An element tagged only as a second host of a
                        // multi-host tag is therefore tagged again.
                        var hostId = GetTagHostElementId(tag);
                        if (hostId != null && hostId != ElementId.InvalidElementId)
                        {
                            alreadyTaggedIds.Add(hostId);
                        }
                    }

                    int initialCount = elementsToTag.Count;
                    // Elements are compared by ID. The list order from the collector or selection
                    // is kept for the elements that remain.
                    elementsToTag = elementsToTag.Where(e => !alreadyTaggedIds.Contains(e.Id)).ToList();
                    skipped = initialCount - elementsToTag.Count;

                    // When every candidate already had a tag, the result is a success with zero
                    // tags added rather than a failure.
                    if (elementsToTag.Count == 0 && skipped > 0)
                    {
                        return RevitQueryTool.Json(new
                        {
                            success = true,
                            tagsAdded = 0,
                            skippedExisting = skipped,
                            viewName = activeView.Name,
                            message = $"All {skipped} matching element(s) in '{activeView.Name}' already have tags."
                        });
                    }
                }

                // These accumulators are filled inside the transaction loop and read when the JSON
                // result is built.
                int tagged = 0;
                var taggedElementIds = new List<ElementId>();
                var failures = new List<string>();
                // Keyed by the host element's category name, compared case-insensitively, and used
                // both for the breakdown and for the summary text.
                var tagCountByCategory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                // Holds the host category names that have no loaded tag type of the matching tag
                // category. It feeds the load-family note in the message.
                var missingFamilyTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Cache available tag type symbols per category to avoid thousands of slow queries
                var tagSymbolsCache = new Dictionary<BuiltInCategory, List<FamilySymbol>>();

                // All tags are created inside this one transaction. Exceptions are caught per
                // element inside the loop, so a single bad element does not roll back the others.
                using (var tx = new Transaction(doc, "AI: Tag Elements"))
                {
                    tx.Start();

                    foreach (var el in elementsToTag)
                    {
                        try
                        {
                            // Null for categories with no known tag category. Such elements skip
                            // the type lookup and go straight to the by-category creation path.
                            var tagBic = GetTagCategoryForElementCategory(el.Category);

                            FamilySymbol? tagSym = null;
                            if (tagBic != null)
                            {
                                // The cache is keyed by tag category, so for example pipes and
                                // flex pipes share one OST_PipeTags lookup instead of querying the
                                // document per element.
                                if (!tagSymbolsCache.TryGetValue(tagBic.Value, out var availableSyms))
                                {
                                    // The search runs over the whole document, not the view,
                                    // because tag types are loaded family types rather than placed
                                    // elements.
                                    availableSyms = new FilteredElementCollector(doc)
                                        .OfCategory(tagBic.Value)
                                        .OfClass(typeof(FamilySymbol))
                                        .Cast<FamilySymbol>()
                                        .ToList();
                                    tagSymbolsCache[tagBic.Value] = availableSyms;
                                }

                                // The category name is recorded, but the element still goes on
                                // with no tag type and reaches the by-category Create calls below.
                                if (availableSyms.Count == 0)
                                {
                                    missingFamilyTypes.Add(el.Category?.Name ?? "Element");
                                }

                                // The keyword is matched case-insensitively as a substring of
                                // either the type name or the family name. The first match in
                                // collector order wins.
                                if (!string.IsNullOrWhiteSpace(tagTypeName))
                                {
                                    var kw = tagTypeName.Trim().ToLowerInvariant();
                                    tagSym = availableSyms.FirstOrDefault(s => 
                                        s.Name.ToLowerInvariant().Contains(kw) ||
                                        s.FamilyName.ToLowerInvariant().Contains(kw));
                                }

                                // Without a keyword match, a type whose name contains Size,
                                // Diameter or Standard is preferred, then any type of that tag
                                // category. This stays null only when none are loaded.
                                if (tagSym == null)
                                {
                                    tagSym = availableSyms.FirstOrDefault(s => 
                                        s.Name.Contains("Size", StringComparison.OrdinalIgnoreCase) ||
                                        s.Name.Contains("Diameter", StringComparison.OrdinalIgnoreCase) ||
                                        s.Name.Contains("Standard", StringComparison.OrdinalIgnoreCase)) ??
                                        availableSyms.FirstOrDefault();
                                }
                            }

                            // Compute tag point
                            XYZ tagPoint;
                            // For a curve-located element the tag goes at the parametric midpoint
                            // of the curve, since 0.5 with normalized=true is halfway along the
                            // parameter range.
                            if (el.Location is LocationCurve lc)
                            {
                                var pt = lc.Curve.Evaluate(0.5, true);
                                // Apply model-space+Y offset of 1 ft to avoid overlapping the host line in both Plans and 3D Views
                                tagPoint = new XYZ(pt.X, pt.Y + 1.0, pt.Z);
                            }
                            else if (el.Location is LocationPoint lp)
                            {
                                // Point-located elements such as doors or equipment get a tag
                                // offset of 1 ft in both model X and Y from their insertion point.
                                tagPoint = new XYZ(lp.Point.X + 1.0, lp.Point.Y + 1.0, lp.Point.Z);
                            }
                            else
                            {
                                // The bounding box in the view is tried first and the model
                                // bounding box second. An element with neither is skipped without
                                // being counted as tagged or as a failure.
                                var bb = el.get_BoundingBox(activeView) ?? el.get_BoundingBox(null);
                                if (bb == null) continue;
                                var center = (bb.Min + bb.Max) / 2.0;
                                // Offset 1 ft in model +X and +Y to avoid overlapping the host
                                tagPoint = new XYZ(center.X + 1.0, center.Y + 1.0, center.Z);
                            }

                            // Align tag explicitly to plan level elevation in Floor Plans
                            if (!(activeView is View3D) && activeView.GenLevel != null)
                            {
                                // In views with an associated level, Z is replaced by that level's
                                // elevation. For example, a duct midpoint at Z = 10 ft in a plan
                                // whose level sits at 0 ft gets its tag at Z = 0.
                                tagPoint = new XYZ(tagPoint.X, tagPoint.Y, activeView.GenLevel.Elevation);
                            }

                            // The reference points at the whole element rather than at a face or
                            // edge of it.
                            var reference = new Reference(el);

                            // Determine leader: default true for pipes, ducts, cable trays and conduits, else false
                            bool useLeader = addLeader ?? (el is Pipe || el is Duct || el is CableTray || el is Conduit);

                            // When addLeader is null, a leader is used only for Pipe, Duct,
                            // CableTray and Conduit instances, so fittings and flex curves get
                            // none by default.
                            IndependentTag? newTag = null;

                            // Inactive family symbols are activated first. Activation is a
                            // document change, which is why it happens inside the open
                            // transaction.
                            if (tagSym != null)
                            {
                                // Activate family symbol if needed
                                if (!tagSym.IsActive)
                                    tagSym.Activate();

                                // Create with IndependentTag.Create
                                try
                                {
                                    // First attempt: the chosen tag type with the requested leader
                                    // setting.
                                    newTag = IndependentTag.Create(
                                        doc,
                                        tagSym.Id,
                                        activeView.Id,
                                        reference,
                                        useLeader,
                                        TagOrientation.Horizontal,
                                        tagPoint);
                                }
                                catch
                                {
                                    // Fallback to creating without leader, then by category and changing symbol
                                    try
                                    {
                                        // Second attempt: the same tag type without a leader, for
                                        // cases where the leader setting made creation fail.
                                        newTag = IndependentTag.Create(
                                            doc,
                                            tagSym.Id,
                                            activeView.Id,
                                            reference,
                                            false,
                                            TagOrientation.Horizontal,
                                            tagPoint);
                                    }
                                    catch
                                    {
                                        // Last attempt: let Revit pick the default tag for the
                                        // category, then try to switch it to the chosen type. If
                                        // this call throws as well, the outer catch records the
                                        // element as a failure.
                                        newTag = IndependentTag.Create(
                                            doc,
                                            activeView.Id,
                                            reference,
                                            false,
                                            TagMode.TM_ADDBY_CATEGORY,
                                            TagOrientation.Horizontal,
                                            tagPoint);
                                        // A failed type change is ignored, so the tag keeps
                                        // Revit's default type and still counts as created.
                                        try { newTag.ChangeTypeId(tagSym.Id); } catch { }
                                    }
                                }
                            }
                            else
                            {
                                // Fallback to TagMode.TM_ADDBY_CATEGORY
                                try
                                {
                                    // With no tag type available, Revit chooses the tag by
                                    // category. It fails when that category has no tag family
                                    // loaded.
                                    newTag = IndependentTag.Create(
                                        doc,
                                        activeView.Id,
                                        reference,
                                        useLeader,
                                        TagMode.TM_ADDBY_CATEGORY,
                                        TagOrientation.Horizontal,
                                        tagPoint);
                                }
                                catch
                                {
                                    // Retries without a leader. An exception here reaches the
                                    // outer catch and is listed as a failure.
                                    newTag = IndependentTag.Create(
                                        doc,
                                        activeView.Id,
                                        reference,
                                        false,
                                        TagMode.TM_ADDBY_CATEGORY,
                                        TagOrientation.Horizontal,
                                        tagPoint);
                                }
                            }

                            // Each created tag is counted under its host's category name. For
                            // example, two pipe tags give a "Pipes" entry of 2, assuming that is
                            // the category name.
                            if (newTag != null)
                            {
                                // This list holds the IDs of the new tags, not of the host
                                // elements. It is returned as taggedElementIds.
                                taggedElementIds.Add(newTag.Id);
                                tagged++;
                                var key = el.Category?.Name ?? "Element";
                                tagCountByCategory[key] = tagCountByCategory.TryGetValue(key, out var c) ? c + 1 : 1;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Each failure records the host category, the host ID and the Revit
                            // exception message.
                            failures.Add($"{el.Category?.Name ?? "Element"} ID {el.Id.Value}: {ex.Message}");
                        }
                    }

                    // The commit keeps every tag created so far, even when some elements failed.
                    tx.Commit();

                    // Only when nothing was tagged and at least one element threw is the call
                    // reported as a failure, with the first two failure messages. Zero tags with
                    // no exceptions, for example when every element lacked a bounding box, falls
                    // through to the JSON result with success false.
                    if (tagged == 0 && failures.Count > 0)
                    {
                        return RevitQueryTool.Fail($"Failed to create tags in '{activeView.Name}'. Details: {string.Join("; ", failures.Take(2))}");
                    }
                }

                // A failed refresh is ignored because the tags are already committed.
                try { uiDoc.RefreshActiveView(); } catch { }

                // For example, {Pipes: 3, Walls: 2} becomes " (3 Pipes, 2 Walls)". An empty
                // dictionary adds nothing to the message.
                string catSummary = tagCountByCategory.Count > 0
                    ? " (" + string.Join(", ", tagCountByCategory.Select(kv => $"{kv.Value} {kv.Key}")) + ")"
                    : string.Empty;

                var missingList = missingFamilyTypes.Distinct().ToList();
                string missingInfo = missingList.Count > 0 
                    ? $" Note: Tag families are not yet loaded for: {string.Join(", ", missingList)}. Load them in Revit (Insert > Load Family) to auto-tag those categories." 
                    : string.Empty;

                // Individual failure messages do not appear in this result. Only the counts, the
                // per-category breakdown, the missing tag families and the new tag IDs are
                // returned.
                return RevitQueryTool.Json(new
                {
                    success = tagged > 0,
                    tagsAdded = tagged,
                    skippedExisting = skipped,
                    breakdown = tagCountByCategory,
                    missingFamilies = missingList,
                    taggedElementIds = taggedElementIds.Select(id => id.Value).ToArray(),
                    viewName = activeView.Name,
                    message = $"Successfully tagged {tagged} element(s){catSummary} in '{activeView.Name}'.{missingInfo}"
                });
            }, cancellationToken);
        }

        /// <summary>
        /// Tags are chosen in this order: a positive elementId, which may be a tag or a tag's host;
        /// the current selection, unless allInView is set; and finally a category or allInView.
        /// Matching tags are then deleted in one transaction.
        /// </summary>
        [Description("Remove, untag, or delete tags from selected elements, specific element IDs, or by category in the active view (e.g. 'remove tag from selected element', 'untag selected', 'delete tag of pipe', 'remove all tags in view').")]
        public static Task<string> RemoveTagAsync(
            [Description("Element ID whose attached tags should be removed, or the tag ID itself (optional, defaults to active selection if 0)")] long elementId = 0,
            [Description("Category of tags or host elements to untag (e.g. 'Pipes', 'Ducts', 'Walls', 'Tags', optional)")] string? category = null,
            [Description("Remove all tags of the specified category or all tags in the active view (default false)")] bool allInView = false,
            CancellationToken cancellationToken = default)
        {
            return RevitToolDispatcher.Current.RunAsync(uiApp =>
            {
                var doc = RevitQueryTool.GetDocument(uiApp);
                var uiDoc = uiApp.ActiveUIDocument ?? throw new InvalidOperationException("No active UI document.");
                var activeView = uiDoc.ActiveView;
                if (activeView == null)
                    return RevitQueryTool.Fail("No active view to remove tags from.");

                // Only IndependentTag elements owned by the active view are candidates when hosts
                // are matched. If the view has none, every path fails here early.
                var allTags = new FilteredElementCollector(doc, activeView.Id)
                    .OfClass(typeof(IndependentTag))
                    .Cast<IndependentTag>()
                    .ToList();

                if (allTags.Count == 0)
                    return RevitQueryTool.Fail($"No tags found in the active view '{activeView.Name}'.");

                var tagsToRemove = new HashSet<ElementId>();

                // An ID that is itself a tag is added without checking that the tag belongs to the
                // active view. Any other element ID removes the view tags that reference it, and
                // an unknown ID removes nothing.
                if (elementId > 0)
                {
                    var targetId = new ElementId(elementId);
                    var target = doc.GetElement(targetId);
                    if (target is IndependentTag tag)
                    {
                        tagsToRemove.Add(tag.Id);
                    }
                    else if (target != null)
                    {
                        foreach (var tg in allTags)
                        {
                            if (TagReferencesElement(tg, targetId))
                                tagsToRemove.Add(tg.Id);
                        }
                    }
                }
                else if (!allInView && uiDoc.Selection.GetElementIds().Count > 0)
                {
                    // Selected tags are removed directly. Selected non-tag elements have every
                    // view tag that references them removed.
                    var selectedIds = uiDoc.Selection.GetElementIds();
                    foreach (var selId in selectedIds)
                    {
                        var target = doc.GetElement(selId);
                        if (target != null)
                        {
                            if (target is IndependentTag tag)
                            {
                                tagsToRemove.Add(tag.Id);
                            }
                            else
                            {
                                foreach (var tg in allTags)
                                {
                                    if (TagReferencesElement(tg, selId))
                                        tagsToRemove.Add(tg.Id);
                                }
                            }
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(category) || allInView)
                {
                    // Stays INVALID unless TryResolveCategory succeeds. It is read only when
                    // hasCatFilter is true.
                    var targetCat = BuiltInCategory.INVALID;
                    // A blank category, an "all" word or "Tags" removes every tag in the view. A
                    // category that does not resolve removes none.
                    bool removeAll = IsAllCategoryRequest(category) || category!.Trim().Equals("Tags", StringComparison.OrdinalIgnoreCase);
                    // The short-circuit in removeAll keeps category! from being dereferenced when
                    // it is null. That happens when allInView is true with no category:
                    // IsAllCategoryRequest(null) is true. allInView with a named category such as
                    // "Pipes" still only removes that category's tags.
                    bool hasCatFilter = !removeAll && RevitQueryTool.TryResolveCategory(category!, out targetCat, doc);

                    foreach (var tg in allTags)
                    {
                        // Without a category filter the result is all tags or none. An
                        // unresolvable category name therefore removes nothing and ends in the
                        // failure below.
                        if (!hasCatFilter)
                        {
                            if (removeAll) tagsToRemove.Add(tg.Id);
                            continue;
                        }

                        // The first match is on the tag's own category, which covers the case
                        // where the named category resolves to a tag category.
                        if (tg.Category?.Id.Value == (long)targetCat)
                        {
                            tagsToRemove.Add(tg.Id);
                            continue;
                        }

                        // The second match is on the category of the tag's first host. For
                        // example, "Pipes" removes pipe tags because their host is a pipe.
                        var hostId = GetTagHostElementId(tg);
                        if (hostId != null)
                        {
                            var hostEl = doc.GetElement(hostId);
                            if (hostEl?.Category?.Id.Value == (long)targetCat)
                            {
                                tagsToRemove.Add(tg.Id);
                            }
                        }
                    }
                }

                // Every path that selected nothing ends here, before a transaction is opened.
                if (tagsToRemove.Count == 0)
                    return RevitQueryTool.Fail("No tags found to remove for the selected element(s). Please select an element with an existing tag or specify a category.");

                // Each deletion is attempted separately, so one non-deletable tag does not stop
                // the others from being removed.
                using (var tx = new Transaction(doc, "AI: Remove Tags"))
                {
                    tx.Start();

                    int removedCount = 0;
                    var removedIds = new List<long>();

                    foreach (var tagId in tagsToRemove)
                    {
                        try
                        {
                            // Only the tag's own ID is counted. Any other elements that Revit
                            // deletes along with it are not reported.
                            doc.Delete(tagId);
                            removedIds.Add(tagId.Value);
                            removedCount++;
                        }
                        catch
                        {
                            // Skip deletion errors (e.g. tag is synthesized with host or non-deletable)
                        }
                    }

                    tx.Commit();

                    try { uiDoc.RefreshActiveView(); } catch { }

                    // removedIds lists at most 20 IDs, while tagsRemoved gives the full count.
                    return RevitQueryTool.Json(new
                    {
                        success = removedCount > 0,
                        tagsRemoved = removedCount,
                        removedIds = removedIds.Take(20).ToList(),
                        viewName = activeView.Name,
                        message = $"Successfully removed {removedCount} tag(s) in '{activeView.Name}'."
                    });
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Gathers the selected tags or the view's tags and works out where each tag's leader
        /// attaches. It projects attach and head points onto the view's right (U) and up (V)
        /// directions and lines all heads up in one row or column with spacing between them. Every
        /// tag gets an attached leader with an elbow halfway between its attach point and its new
        /// head.
        /// </summary>
        [Description("Resolve overlapping tags and crossing leaders in the active view.")]
        public static Task<string> ResolveTagClashesAsync(
            [Description("Tag category filter (e.g. 'Duct Tags', optional)")] string? tagCategory = null,
            [Description("Spacing between tags mm (default 350)")] double spacingMm = 350,
            [Description("Offset from element mm (default 500)")] double offsetMm = 500,
            CancellationToken cancellationToken = default)
        {
            return RevitToolDispatcher.Current.RunAsync(uiApp =>
            {
                var doc = RevitQueryTool.GetDocument(uiApp);
                var uiDoc = uiApp.ActiveUIDocument ?? throw new InvalidOperationException("No active UI document.");
                var activeView = uiDoc.ActiveView;
                if (activeView == null)
                    return RevitQueryTool.Fail("No active view to resolve tags in.");

                // Gather selected tags or active view tags
                var selectedIds = uiDoc.Selection.GetElementIds();
                // Selected tags take priority, and selected non-tag elements are ignored. The
                // tagCategory filter applies only when the selection contains no tags.
                var allTags = new List<IndependentTag>();
                if (selectedIds != null && selectedIds.Count > 0)
                {
                    foreach (var id in selectedIds)
                    {
                        if (doc.GetElement(id) is IndependentTag selTag)
                            allTags.Add(selTag);
                    }
                }
                
                if (allTags.Count == 0)
                {
                    var viewTags = new FilteredElementCollector(doc, activeView.Id)
                        .OfClass(typeof(IndependentTag))
                        .Cast<IndependentTag>();
                        
                    // The filter is a case-insensitive substring match on the tag category name,
                    // plus keyword shortcuts. For example, "ducts" is not contained in "duct
                    // tags", but it contains "duct", so duct tags still match.
                    if (!string.IsNullOrWhiteSpace(tagCategory))
                    {
                        var cat = tagCategory.Trim().ToLowerInvariant();
                        allTags = viewTags.Where(t => (t.Category?.Name?.ToLowerInvariant() ?? "").Contains(cat) ||
                                                      (cat.Contains("duct") && (t.Category?.Name?.ToLowerInvariant() ?? "").Contains("duct")) ||
                                                      (cat.Contains("pipe") && (t.Category?.Name?.ToLowerInvariant() ?? "").Contains("pipe")) ||
                                                      (cat.Contains("wall") && (t.Category?.Name?.ToLowerInvariant() ?? "").Contains("wall")) ||
                                                      (cat.Contains("door") && (t.Category?.Name?.ToLowerInvariant() ?? "").Contains("door")) ||
                                                      (cat.Contains("window") && (t.Category?.Name?.ToLowerInvariant() ?? "").Contains("window")) ||
                                                      (cat.Contains("room") && (t.Category?.Name?.ToLowerInvariant() ?? "").Contains("room"))).ToList();
                    }
                    else
                    {
                        allTags = viewTags.ToList();
                    }
                }

                if (allTags.Count == 0)
                    return RevitQueryTool.Fail("No tags found to resolve in the active view.");

                // A single tag has nothing to clash with, so it returns success without opening a
                // transaction.
                if (allTags.Count == 1)
                {
                    return RevitQueryTool.Json(new
                    {
                        success = true,
                        message = "Only 1 tag found; no clashes to resolve.",
                        count = 1
                    });
                }

                // The scale is clamped to at least 1 so the size estimates below never reach zero.
                double viewScale = Math.Max(activeView.Scale, 1.0);
                // Both directions are normalized, so a dot product with either gives a distance in
                // feet along that screen axis.
                XYZ screenRight = activeView.RightDirection.Normalize();
                XYZ screenUp = activeView.UpDirection.Normalize();

                // These sizes grow with the view scale. At scale 100: minimum width
                // 0.018*100/0.3048 ≈ 5.91 ft, tag height ≈ 1.64 ft and head body height ≈ 1.97 ft.
                double minTagWidthFt = 0.018 * viewScale / 0.3048;
                double tagHeightFt = 0.005 * viewScale / 0.3048;
                double headBodyHeightFt = 0.006 * viewScale / 0.3048;
                // Spacing has a floor of 200 mm and may not be less than the head body height. At
                // scale 100 with the default 350 mm, that is max(1.15, 1.97) ≈ 1.97 ft.
                double clearanceFt = Math.Max(Math.Max(spacingMm, 200.0) / 304.8, headBodyHeightFt);
                // The perpendicular offset has a floor of 300 mm. The default 500 mm gives about
                // 1.64 ft.
                double offsetFt = Math.Max(offsetMm, 300.0) / 304.8;

                var items = new List<TagClashItem>();

                // Each tag's anchor comes from its first local tagged element, then from its first
                // tagged reference, and finally from its current head position if neither yields a
                // host.
                foreach (var tag in allTags)
                {
                    Element? hostEl = null;
                    XYZ? anchorModel = null;
                    try
                    {
                        var tagged = tag.GetTaggedLocalElementIds();
                        if (tagged != null && tagged.Count > 0)
                        {
                            hostEl = doc.GetElement(tagged.First());
                            if (hostEl != null)
                                anchorModel = GetHostPoint(hostEl, activeView);
                        }
                    }
                    catch { }

                    if (anchorModel == null)
                    {
                        try
                        {
                            var refs = tag.GetTaggedReferences();
                            if (refs != null && refs.Count > 0)
                            {
                                hostEl = doc.GetElement(refs.First().ElementId);
                                if (hostEl != null)
                                    anchorModel = GetHostPoint(hostEl, activeView);
                            }
                        }
                        catch { }
                    }

                    // Falling back to the head position means a hostless tag is laid out as if its
                    // leader started at its own head.
                    var currentHeadModel = tag.TagHeadPosition;
                    if (anchorModel == null)
                        anchorModel = currentHeadModel;

                    // For a tag with a leader, the leader end replaces the host point as the
                    // attach point, so existing leader targets are kept.
                    XYZ attachModel = anchorModel;
                    if (tag.HasLeader)
                    {
                        try
                        {
                            var refs = tag.GetTaggedReferences();
                            if (refs != null && refs.Count > 0)
                                attachModel = tag.GetLeaderEnd(refs.First());
                        }
                        catch { }
                    }

                    // Width is estimated from the text length, counting at least 5 characters and
                    // 7 if the text is null. At scale 100, "DN150" gives 5*0.0022*100/0.3048 ≈
                    // 3.61 ft, which is raised to the 5.91 ft minimum. A 30-character text gives
                    // about 21.65 ft.
                    double wFt = minTagWidthFt;
                    double hFt = tagHeightFt;
                    try
                    {
                        string txt = tag.TagText;
                        int len = txt?.Length ?? 7;
                        double estimatedWidthFt = Math.Max(len, 5) * 0.0022 * viewScale / 0.3048;
                        wFt = Math.Max(estimatedWidthFt, minTagWidthFt);
                    }
                    catch { }

                    // Storing U and V lets the layout work in 2D screen space while AttachPt keeps
                    // the full model point used to rebuild targets.
                    items.Add(new TagClashItem
                    {
                        Tag = tag,
                        HostElement = hostEl,
                        AttachPt = attachModel,
                        HeadPt = currentHeadModel,
                        AttachU = attachModel.DotProduct(screenRight),
                        AttachV = attachModel.DotProduct(screenUp),
                        HeadU = currentHeadModel.DotProduct(screenRight),
                        HeadV = currentHeadModel.DotProduct(screenUp),
                        WidthFt = wFt,
                        HeightFt = hFt
                    });
                }

                if (items.Count <= 1)
                {
                    return RevitQueryTool.Json(new
                    {
                        success = true,
                        message = "Only 1 tag found; no clashes to resolve.",
                        count = items.Count
                    });
                }

                // Determine layout axis placement
                bool headsAlongScreenU = true;
                // The axis comes from the first curve-hosted tag only. For example, a run along
                // model X in a plan has |run·right| = 1 ≥ 0, so the heads are spread along U.
                var curveHostedItems = items.Where(i => i.HostElement?.Location is LocationCurve).ToList();
                if (curveHostedItems.Count > 0)
                {
                    var firstLc = (LocationCurve)curveHostedItems.First().HostElement!.Location!;
                    var runDir = (firstLc.Curve.GetEndPoint(1) - firstLc.Curve.GetEndPoint(0)).Normalize();
                    headsAlongScreenU = Math.Abs(runDir.DotProduct(screenRight)) >= Math.Abs(runDir.DotProduct(screenUp));
                }
                else
                {
                    // Without curve hosts, the heads are laid along whichever screen axis the
                    // attach points spread out more on. Equal spans choose U.
                    double spanU = items.Max(p => p.AttachU) - items.Min(p => p.AttachU);
                    double spanV = items.Max(p => p.AttachV) - items.Min(p => p.AttachV);
                    headsAlongScreenU = spanU >= spanV;
                }

                // Heads go on the side they already sit on, on average, measured perpendicular to
                // the layout axis. An average of exactly zero picks the positive side.
                double perpSign = headsAlongScreenU
                    ? (items.Average(p => p.HeadV - p.AttachV) >= 0 ? 1.0 : -1.0)
                    : (items.Average(p => p.HeadU - p.AttachU) >= 0 ? 1.0 : -1.0);

                // The using declaration disposes the transaction when the callback returns. An
                // exception before Commit therefore rolls back all head moves.
                using var tx = new Transaction(doc, "AI: Resolve Tag Clashes");
                tx.Start();

                int resolvedCount = 0;
                var movedTagIds = new List<long>();

                if (headsAlongScreenU)
                {
                    // The ThenBy on head position breaks ties between tags that share an attach
                    // coordinate, keeping their current relative order.
                    var ordered = items.OrderBy(p => p.AttachU).ThenBy(p => p.HeadU).ToList();
                    // The row is centred on the mean attach coordinate. Example: three tags 5.91
                    // ft wide with 1.97 ft clearance give a span of 21.65 ft. With mean U = 10,
                    // the first centre is at 10 − 10.83 + 2.95 ≈ 2.13 and the next ones are about
                    // 7.87 ft apart.
                    double totalSpan = ordered.Sum(p => p.WidthFt) + (ordered.Count - 1) * clearanceFt;
                    double cursor = ordered.Average(p => p.AttachU) - totalSpan * 0.5 + ordered[0].WidthFt * 0.5;

                    for (int i = 0; i < ordered.Count; i++)
                    {
                        var it = ordered[i];
                        if (i > 0)
                            cursor += (ordered[i - 1].WidthFt + it.WidthFt) * 0.5 + clearanceFt;

                        // A head is never placed before its own attach point, and the cursor then
                        // jumps there so later heads pack after it. With attach U values 0, 10 and
                        // 20, the heads land at about 2.13, 10.0 and 20.0.
                        double newHeadU = Math.Max(cursor, it.AttachU);
                        cursor = Math.Max(cursor, newHeadU);

                        // All heads sit at the same fixed perpendicular distance from their own
                        // attach points.
                        double newHeadV = it.AttachV + perpSign * offsetFt;

                        // The screen-space offsets are turned back into a model vector and added
                        // to AttachPt, so the attach point's depth along the view direction is
                        // kept.
                        XYZ headOffset = (newHeadU - it.AttachU) * screenRight +
                                         (newHeadV - it.AttachV) * screenUp;
                        XYZ target = it.AttachPt + headOffset;

                        // The leader is forced on so a moved head still points at its host. A
                        // failure to set the attached end condition is ignored.
                        it.Tag.HasLeader = true;
                        try { it.Tag.LeaderEndCondition = LeaderEndCondition.Attached; } catch { }
                        it.Tag.TagHeadPosition = target;
                        try
                        {
                            var refs = it.Tag.GetTaggedReferences();
                            if (refs != null && refs.Count > 0)
                            {
                                foreach (var r in refs)
                                {
                                    // The elbow is the midpoint between the attach point and the
                                    // new head, so each leader has a single even bend. Failures on
                                    // individual references are ignored.
                                    var elbow = it.AttachPt + 0.5 * (target - it.AttachPt);
                                    try { it.Tag.SetLeaderElbow(r, elbow); } catch { }
                                }
                            }
                        }
                        catch { }

                        // Every tag in the layout is counted as resolved, including tags whose
                        // position barely changed.
                        movedTagIds.Add(it.Tag.Id.Value);
                        resolvedCount++;
                    }
                }
                else
                {
                    // Mirrors the U branch along the up direction. It spaces tags by height, which
                    // is the same scale-based value for every tag.
                    var ordered = items.OrderBy(p => p.AttachV).ThenBy(p => p.HeadV).ToList();
                    double totalSpan = ordered.Sum(p => p.HeightFt) + (ordered.Count - 1) * clearanceFt;
                    double cursor = ordered.Average(p => p.AttachV) - totalSpan * 0.5 + ordered[0].HeightFt * 0.5;

                    for (int i = 0; i < ordered.Count; i++)
                    {
                        var it = ordered[i];
                        if (i > 0)
                            cursor += (ordered[i - 1].HeightFt + it.HeightFt) * 0.5 + clearanceFt;

                        double newHeadV = Math.Max(cursor, it.AttachV);
                        cursor = Math.Max(cursor, newHeadV);

                        // In this branch the fixed offset is applied along the screen's right
                        // direction instead of its up direction.
                        double newHeadU = it.AttachU + perpSign * offsetFt;

                        XYZ headOffset = (newHeadU - it.AttachU) * screenRight +
                                         (newHeadV - it.AttachV) * screenUp;
                        XYZ target = it.AttachPt + headOffset;

                        it.Tag.HasLeader = true;
                        try { it.Tag.LeaderEndCondition = LeaderEndCondition.Attached; } catch { }
                        it.Tag.TagHeadPosition = target;
                        try
                        {
                            var refs = it.Tag.GetTaggedReferences();
                            if (refs != null && refs.Count > 0)
                            {
                                foreach (var r in refs)
                                {
                                    var elbow = it.AttachPt + 0.5 * (target - it.AttachPt);
                                    try { it.Tag.SetLeaderElbow(r, elbow); } catch { }
                                }
                            }
                        }
                        catch { }

                        movedTagIds.Add(it.Tag.Id.Value);
                        resolvedCount++;
                    }
                }

                // The commit keeps all head, leader and elbow changes together as one undo step.
                tx.Commit();
                try { uiDoc.RefreshActiveView(); } catch { }

                // tagElementIds lists at most 20 moved tag IDs, while count gives the full total.
                return RevitQueryTool.Json(new
                {
                    success = true,
                    message = $"Successfully resolved tag clashes and uncrossed leader lines for {resolvedCount} tags.",
                    count = resolvedCount,
                    tagElementIds = movedTagIds.Take(20).ToList(),
                    viewName = activeView.Name
                });
            }, cancellationToken);
        }

        /// <summary>
        /// Holds one tag's layout data. U and V are coordinates in feet along the view's right and
        /// up directions, and the width and height are the scale-based estimates.
        /// </summary>
        private sealed class TagClashItem
        {
            public required IndependentTag Tag { get; init; }
            public Element? HostElement { get; init; }
            public required XYZ AttachPt { get; init; }
            public required XYZ HeadPt { get; init; }
            /// <summary>
            /// These values are fixed when the item is built and are not updated as heads move. The
            /// layout reads only the attach values and the original head order.
            /// </summary>
            public double AttachU { get; init; }
            public double AttachV { get; init; }
            public double HeadU { get; init; }
            public double HeadV { get; init; }
            public double WidthFt { get; init; }
            public double HeightFt { get; init; }
        }

        /// <summary>
        /// Returns the curve midpoint, the insertion point, or the bounding box centre, with the
        /// box taken from the view first and then the model. It falls back to the model origin when
        /// an element has none of these.
        /// </summary>
        private static XYZ GetHostPoint(Element element, View view)
        {
            if (element.Location is LocationCurve lc)
                return lc.Curve.Evaluate(0.5, true);
            if (element.Location is LocationPoint lp)
                return lp.Point;
            var bb = element.get_BoundingBox(view) ?? element.get_BoundingBox(null);
            // The origin fallback means a host with no geometry ends up anchoring its tag at the
            // model origin.
            return bb != null ? (bb.Min + bb.Max) * 0.5 : XYZ.Zero;
        }

        /// <summary>
        /// Maps a host element's category to the tag category whose types can tag it. Categories
        /// not listed, such as ceilings, roofs, stairs or generic models, return null, which sends
        /// the caller to by-category tag creation.
        /// </summary>
        private static BuiltInCategory? GetTagCategoryForElementCategory(Category? category)
        {
            if (category == null) return null;

            // Category IDs are cast straight to the enum, so a category that matches no listed
            // built-in value falls to the default case.
            var bic = (BuiltInCategory)category.Id.Value;
            switch (bic)
            {
                case BuiltInCategory.OST_PipeCurves:
                case BuiltInCategory.OST_FlexPipeCurves:
                    return BuiltInCategory.OST_PipeTags;
                case BuiltInCategory.OST_PipeFitting:
                    return BuiltInCategory.OST_PipeFittingTags;
                case BuiltInCategory.OST_PipeAccessory:
                    return BuiltInCategory.OST_PipeAccessoryTags;

                case BuiltInCategory.OST_DuctCurves:
                case BuiltInCategory.OST_FlexDuctCurves:
                    return BuiltInCategory.OST_DuctTags;
                case BuiltInCategory.OST_DuctFitting:
                    return BuiltInCategory.OST_DuctFittingTags;
                case BuiltInCategory.OST_DuctTerminal:
                    return BuiltInCategory.OST_DuctTerminalTags;
                case BuiltInCategory.OST_DuctAccessory:
                    return BuiltInCategory.OST_DuctAccessoryTags;

                case BuiltInCategory.OST_MechanicalEquipment:
                    return BuiltInCategory.OST_MechanicalEquipmentTags;
                case BuiltInCategory.OST_PlumbingFixtures:
                    return BuiltInCategory.OST_PlumbingFixtureTags;

                // Electrical:
                case BuiltInCategory.OST_ElectricalEquipment:
                    return BuiltInCategory.OST_ElectricalEquipmentTags;
                case BuiltInCategory.OST_LightingFixtures:
                    return BuiltInCategory.OST_LightingFixtureTags;
                case BuiltInCategory.OST_CableTray:
                    return BuiltInCategory.OST_CableTrayTags;
                case BuiltInCategory.OST_CableTrayFitting:
                    return BuiltInCategory.OST_CableTrayFittingTags;
                case BuiltInCategory.OST_Conduit:
                    return BuiltInCategory.OST_ConduitTags;
                case BuiltInCategory.OST_ConduitFitting:
                    return BuiltInCategory.OST_ConduitFittingTags;

                // Architecture:
                case BuiltInCategory.OST_Walls:
                    return BuiltInCategory.OST_WallTags;
                case BuiltInCategory.OST_Doors:
                    return BuiltInCategory.OST_DoorTags;
                case BuiltInCategory.OST_Windows:
                    return BuiltInCategory.OST_WindowTags;
                // Rooms are mapped even though they are left out of AllTaggableCategories. They
                // reach this only when passed by ID or through the selection.
                case BuiltInCategory.OST_Rooms:
                    return BuiltInCategory.OST_RoomTags;
                case BuiltInCategory.OST_Floors:
                    return BuiltInCategory.OST_FloorTags;
                case BuiltInCategory.OST_Furniture:
                    return BuiltInCategory.OST_FurnitureTags;

                // Structure:
                case BuiltInCategory.OST_StructuralFraming:
                    return BuiltInCategory.OST_StructuralFramingTags;
                case BuiltInCategory.OST_StructuralColumns:
                    return BuiltInCategory.OST_StructuralColumnTags;

                default:
                    return null;
            }
        }
        /// <summary>
        /// Checks local tagged element IDs first and tagged references second. An exception from
        /// either API is treated as "no match" for that source.
        /// </summary>
        private static bool TagReferencesElement(IndependentTag tag, ElementId hostId)
        {
            try
            {
                var tagged = tag.GetTaggedLocalElementIds();
                if (tagged != null && tagged.Contains(hostId))
                    return true;
            }
            catch { }

            try
            {
                var refs = tag.GetTaggedReferences();
                if (refs != null && refs.Any(r => r.ElementId == hostId))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns the first local tagged element ID, or else the element of the first tagged
        /// reference, or else null. A multi-host tag is reported under its first host only.
        /// </summary>
        private static ElementId? GetTagHostElementId(IndependentTag tag)
        {
            try
            {
                var taggedIds = tag.GetTaggedLocalElementIds();
                if (taggedIds != null && taggedIds.Count > 0)
                    return taggedIds.First();
            }
            catch { }

            try
            {
                var refs = tag.GetTaggedReferences();
                if (refs != null && refs.Count > 0)
                    return refs.First().ElementId;
            }
            catch { }

            return null;
        }
    }
}
