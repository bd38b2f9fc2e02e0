/*
 * Creates and deletes aligned dimensions in the active Revit view. Both public entry points hand
 * their Revit work to a dispatcher delegate. Each one checks that the document and view can be
 * edited, gathers its targets, changes the model inside one transaction and reports the outcome as
 * a JSON string. When placing dimensions, the straight located elements are wrapped with their
 * line and any geometry references. Parallel runs are then grouped by direction and dimensioned
 * center-to-center, and every element long enough gets its own length dimension, all within that
 * single transaction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IxviVex.Commands.Commands;

namespace IxviVex.Commands.Tools;

public static class RevitDimensionTool
{
    /// <summary>
    /// Also the smallest dimension-line length accepted when placing spacing dimensions, so that a
    /// degenerate line is never passed to Line.CreateBound.
    /// </summary>
    private const double Tolerance = 1e-4; // 0.0001 ft

    /// <summary>
    /// Pairs a straight element with its location line and up to three geometry references. A null
    /// reference means that kind of dimension cannot be drawn for the element.
    /// </summary>
    private sealed class LinearElementInfo
    {
        public required Element Element { get; init; }
        public required Line Line { get; init; }
        public Reference? CenterlineReference { get; init; }
        public Reference? StartPointReference { get; init; }
        public Reference? EndPointReference { get; init; }

        public XYZ Direction
        {
            get
            {
                // The sign is flipped when X is negative, or when X is zero and Y is negative, or
                // when X and Y are zero and Z is negative. For example (-1,0,0) becomes (1,0,0)
                // and (0,-1,0) becomes (0,1,0), so a run and its reverse give the same vector.
                XYZ dir = (Line.GetEndPoint(1) - Line.GetEndPoint(0)).Normalize();
                // Standardize direction vector so that opposite-direction parallel pipes are grouped together
                if (dir.X < -1e-6 || (Math.Abs(dir.X) < 1e-6 && dir.Y < -1e-6) ||
                    (Math.Abs(dir.X) < 1e-6 && Math.Abs(dir.Y) < 1e-6 && dir.Z < -1e-6))
                {
                    dir = -dir;
                }
                return dir;
            }
        }

        /// <summary>
        /// Midpoint of the location line, used to project each element onto the run axis and onto
        /// the perpendicular axis.
        /// </summary>
        public XYZ MidPoint => (Line.GetEndPoint(0) + Line.GetEndPoint(1)) * 0.5;
    }

    [Description("Automatically create aligned dimensions in the active view for pipes, ducts, walls, or selection. Supports center-to-center spacing between parallel runs, length dimensions, or smart auto dimensioning.")]
    public static Task<string> DimensionElementsAsync(
        [Description("Category of elements to dimension ('Pipes', 'Ducts', 'Walls', 'all'). Defaults to 'Pipes' or active selection.")]
        string category = "Pipes",
        [Description("Dimensioning mode: 'auto' (smart spacing + lengths), 'spacing' (center-to-center between parallel runs), 'length' (individual element lengths). Default is 'auto'.")]
        string mode = "auto",
        [Description("Optional dimension style or type name (e.g. 'Linear', 'Diagonal', '2.5mm Arial').")]
        string? dimensionTypeName = null,
        [Description("Offset distance in millimeters for dimension line placement. Default is 600 mm (~2.0 ft).")]
        double offsetMm = 600.0,
        CancellationToken cancellationToken = default)
    {
        // All Revit reads and writes happen inside this delegate, and its returned string is the
        // tool's answer.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            Document doc = RevitQueryTool.GetDocument(uiApp);
            UIDocument uiDoc = uiApp.ActiveUIDocument ?? throw new InvalidOperationException("No active UI document.");
            View view = uiDoc.ActiveView;
            if (view is null)
            {
                return RevitQueryTool.Fail("No active view to place dimensions in.");
            }

            if (doc.IsReadOnly)
            {
                return RevitQueryTool.Fail("The active Revit document is read-only and cannot be modified.");
            }

            // 检查是否是透视 3D 视图；未锁定的 3D 视图尝试自动锁定
            if (view is View3D view3d)
            {
                if (view3d.IsPerspective)
                {
                    return RevitQueryTool.Fail("Dimensions cannot be placed in a Perspective 3D view. Please switch to an Orthographic 3D view or Floor Plan.");
                }

                // The lock is done in its own transaction, committed before the main one starts. A
                // successful lock therefore stays in place even if no dimension is created later.
                if (!view3d.IsLocked)
                {
                    // 尝试自动锁定它（SaveOrientationAndLock）
                    try
                    {
                        using var lockTx = new Transaction(doc, "AI: Lock 3D View");
                        lockTx.Start();
                        view3d.SaveOrientationAndLock();
                        lockTx.Commit();
                    }
                    catch
                    {
                        return RevitQueryTool.Fail($"Active 3D view '{view.Name}' is unlocked. In Revit, dimensions can only be created in locked 3D views or 2D views (Floor Plans, Sections). Please lock the 3D view or switch to a Floor Plan.");
                    }
                }
            }

            // Collect target elements
            var targetElements = new List<Element>();

            // A non-empty selection takes priority over the category filter, except when the
            // category asks for everything.
            var selIds = uiDoc.Selection.GetElementIds();
            // A category such as " ALL " trims and lowercases to "all", which ignores the
            // selection and collects pipes, ducts, trays, conduits and walls.
            bool isAllCategory = !string.IsNullOrWhiteSpace(category) &&
                                 (category.Trim().ToLowerInvariant() is "all" or "all elements" or "everything" or "*");

            if (!isAllCategory && selIds.Count > 0)
            {
                foreach (var id in selIds)
                {
                    var el = doc.GetElement(id);
                    if (el != null)
                    {
                        targetElements.Add(el);
                    }
                }
            }
            else
            {
                // Filter by category in active view
                string catNorm = (string.IsNullOrWhiteSpace(category) || isAllCategory)
                    ? "pipes" : category.Trim().ToLowerInvariant();

                // Matching is by substring. For example, "Cable Trays" lowercases to "cable
                // trays", which contains "tray" and adds both cable trays and conduits. A category
                // such as "doors" matches no branch and leads to the failure below.
                if (catNorm.Contains("pipe"))
                {
                    var pipes = new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(Autodesk.Revit.DB.Plumbing.Pipe))
                        .WhereElementIsNotElementType()
                        .ToElements();
                    targetElements.AddRange(pipes);
                }

                if (catNorm.Contains("duct") || isAllCategory)
                {
                    var ducts = new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(Autodesk.Revit.DB.Mechanical.Duct))
                        .WhereElementIsNotElementType()
                        .ToElements();
                    targetElements.AddRange(ducts);
                }

                if (catNorm.Contains("tray") || catNorm.Contains("conduit") || isAllCategory)
                {
                    var trays = new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(Autodesk.Revit.DB.Electrical.CableTray))
                        .WhereElementIsNotElementType()
                        .ToElements();
                    targetElements.AddRange(trays);

                    var conduits = new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(Autodesk.Revit.DB.Electrical.Conduit))
                        .WhereElementIsNotElementType()
                        .ToElements();
                    targetElements.AddRange(conduits);
                }

                if (catNorm.Contains("wall") || isAllCategory)
                {
                    var walls = new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(Wall))
                        .WhereElementIsNotElementType()
                        .ToElements();
                    targetElements.AddRange(walls);
                }
            }

            // Selected ids whose elements no longer resolve are dropped, so a stale selection also
            // ends up here.
            if (targetElements.Count == 0)
            {
                return RevitQueryTool.Fail($"No matching elements found in active view '{view.Name}' to dimension. Please draw pipes/ducts/walls or select them.");
            }

            // 获取维度类型（樣式）
            DimensionType? dimType = null;
            if (!string.IsNullOrWhiteSpace(dimensionTypeName))
            {
                string dtNameNorm = dimensionTypeName.Trim().ToLowerInvariant();
                // Case-insensitive substring match that takes the first type in collector order.
                // If nothing matches, dimType stays null and the document's default dimension type
                // is used.
                dimType = new FilteredElementCollector(doc)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .FirstOrDefault(dt => dt.Name.ToLowerInvariant().Contains(dtNameNorm));
            }

            // Converts millimetres to Revit's internal feet. For example, 600 mm / 304.8 gives
            // about 1.9685 ft. A zero or negative offset falls back to 2.0 ft.
            double offsetFeet = offsetMm > 0 ? UnitUtils.ConvertToInternalUnits(offsetMm, UnitTypeId.Millimeters) : 2.0;

            // 计算视图的平面 Z 坐标（用于 2D 平面视图的维度定位）
            double viewZ = view.GenLevel?.Elevation ?? 0.0;

            // Counts only dimensions Revit actually returned. Ids are stored as raw long values so
            // they serialize in the JSON result.
            int createdCount = 0;
            var createdDimIds = new List<long>();
            var skipReasons = new List<string>();

            // A null mode means "auto". An unrecognised mode turns off both steps, so nothing is
            // created and the result reports success false with no skip reasons.
            string normMode = (mode ?? "auto").Trim().ToLowerInvariant();
            bool doSpacing   = normMode is "auto" or "spacing" or "centerline" or "parallel";
            bool doLengths   = normMode is "auto" or "length" or "segment" or "individual";

            using var tx = new Transaction(doc, "AI: Auto Dimension Elements");
            RevitQueryTool.SuppressWarnings(tx);
            // Every creation call below runs in this one transaction. A failure in one group or
            // element is caught and recorded without rolling back the others.
            tx.Start();

            // Build linear element info list
            var linearInfos = new List<LinearElementInfo>();
            foreach (var el in targetElements)
            {
                // Elements whose location is a point, an arc or any other non-line curve are
                // dropped, so they never take part in grouping or length dimensions.
                if (el.Location is not LocationCurve locCurve || locCurve.Curve is not Line ln)
                {
                    continue; // only handle straight Line elements for linear dimensions
                }

                // References are taken with the active view, so an element may yield fewer
                // references than its full 3D geometry would.
                var refs = ExtractElementReferences(el, view);

                linearInfos.Add(new LinearElementInfo
                {
                    Element = el,
                    Line = ln,
                    CenterlineReference = refs.center,
                    StartPointReference = refs.start,
                    EndPointReference = refs.end
                });
            }

            // --- Step 1: Parallel Run Spacing (Centerline Dimensions) ---
            if (doSpacing && linearInfos.Count >= 2)
            {
                // Grouping happens before the reference filter, so an element without a centerline
                // reference still counts toward its group's membership.
                var groups = GroupParallelElements(linearInfos);
                foreach (var group in groups)
                {
                    // A group of one has nothing to measure against.
                    if (group.Count < 2) continue;

                    // Filter those which have valid center references
                    var centerGroup = group.Where(g => g.CenterlineReference != null).ToList();
                    if (centerGroup.Count < 2) continue;

                    // Sort parallel group along perpendicular axis in plan (XY plane)
                    XYZ axisDir = centerGroup[0].Direction; // Along pipe run
                    // Plan views measure across the run in the XY plane. Other views use the
                    // view's own direction.
                    XYZ viewDir = view is ViewPlan ? XYZ.BasisZ : view.ViewDirection;
                    // For example, an axis of (1,0,0) crossed with BasisZ gives (0,-1,0). Sorting
                    // by the dot product with perp then orders the runs by descending Y.
                    XYZ perp = axisDir.CrossProduct(viewDir).Normalize();

                    centerGroup.Sort((a, b) =>
                    {
                        double projA = a.MidPoint.DotProduct(perp);
                        double projB = b.MidPoint.DotProduct(perp);
                        return projA.CompareTo(projB);
                    });

                    // Filter duplicate parallel elements again after sorting (prevents overlapping dims)
                    var distinctGroup = new List<LinearElementInfo> { centerGroup[0] };
                    for (int i = 1; i < centerGroup.Count; i++)
                    {
                        // Each element is compared with the last one kept rather than its
                        // neighbour in the sorted list. A cluster of near-coincident runs
                        // therefore keeps only its first member.
                        double prevProj = distinctGroup.Last().MidPoint.DotProduct(perp);
                        double currProj = centerGroup[i].MidPoint.DotProduct(perp);
                        if (Math.Abs(currProj - prevProj) > 0.065) // ~20mm separation
                        {
                            distinctGroup.Add(centerGroup[i]);
                        }
                    }

                    if (distinctGroup.Count < 2) continue;

                    // Create dimension line at an offset from the extremes
                    try
                    {
                        // Calculate the center point along the axis to anchor the dimension line clearly
                        double centerAxisProj = distinctGroup.Average(r => r.MidPoint.DotProduct(axisDir));
                        // This point lies on a line through the origin along the run axis, at the
                        // average axial position of the group. It has no perpendicular component,
                        // so the perp terms below set the crossing position directly. For example,
                        // runs along X at Y=0 and Y=1 with midpoints at X=5 give an anchor at
                        // (5,0,viewZ).
                        XYZ dimLineAnchor = axisDir * centerAxisProj + (view is ViewPlan ? new XYZ(0, 0, viewZ) : XYZ.Zero);

                        // Project start element and end element mid points onto perp axis
                        double startProjPerp = distinctGroup[0].MidPoint.DotProduct(perp);
                        double endProjPerp = distinctGroup.Last().MidPoint.DotProduct(perp);

                        // Continuing that example with perp (0,-1,0): the sorted projections are
                        // -1 and 0, and the offset is 1.9685. The line runs from (5,2.9685) to
                        // (5,-1.9685), crossing both runs and extending one offset past each.
                        XYZ dimLineStart = dimLineAnchor + perp * (startProjPerp - offsetFeet);
                        XYZ dimLineEnd = dimLineAnchor + perp * (endProjPerp + offsetFeet);

                        // If it is a floor plan, keep Z locked at the view elevation (viewZ)
                        if (view is ViewPlan)
                        {
                            dimLineStart = new XYZ(dimLineStart.X, dimLineStart.Y, viewZ);
                            dimLineEnd = new XYZ(dimLineEnd.X, dimLineEnd.Y, viewZ);
                        }

                        // Skips the case where the extremes and the offset cancel out, which would
                        // give a line too short for Line.CreateBound.
                        if (dimLineStart.DistanceTo(dimLineEnd) > Tolerance)
                        {
                            Line dimLine = Line.CreateBound(dimLineStart, dimLineEnd);
                            var referenceArray = new ReferenceArray();
                            foreach (var item in distinctGroup)
                            {
                                // The null-forgiving operator holds because centerGroup kept only
                                // elements with a centerline reference.
                                referenceArray.Append(item.CenterlineReference!);
                            }

                            // Place dimension
                            Dimension? created = dimType != null
                                ? doc.Create.NewDimension(view, dimLine, referenceArray, dimType)
                                : doc.Create.NewDimension(view, dimLine, referenceArray);

                            // Only dimensions actually returned are counted. A null result is
                            // neither counted nor recorded as a skip.
                            if (created != null)
                            {
                                createdCount++;
                                createdDimIds.Add(created.Id.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Records the exception text for this group and moves on to the next
                        // group.
                        skipReasons.Add($"Parallel spacing group ({distinctGroup.Count} {distinctGroup[0].Element.Category?.Name ?? "elements"}): {ex.Message}");
                    }
                }
            }

            // --- Step 2: Individual Length Dimensions ---
            if (doLengths)
            {
                foreach (var info in linearInfos)
                {
                    // Elements with a missing endpoint reference are skipped silently and are not
                    // added to skipReasons.
                    if (info.StartPointReference is null || info.EndPointReference is null)
                    {
                        continue; // Cannot create length dimension without endpoint references
                    }

                    try
                    {
                        var p0 = info.Line.GetEndPoint(0);
                        var p1 = info.Line.GetEndPoint(1);
                        // Runs shorter than 0.3 ft, about 91 mm, are skipped without a reason
                        // being recorded.
                        if (p0.DistanceTo(p1) < 0.3)
                        {
                            continue;
                        }

                        XYZ runDir = (p1 - p0).Normalize();
                        XYZ viewDir = view is ViewPlan ? XYZ.BasisZ : view.ViewDirection;
                        // The dimension line is a copy of the run shifted sideways by offsetFeet,
                        // in the direction perpendicular to both the run and the view direction.
                        XYZ offsetDir = runDir.CrossProduct(viewDir).Normalize();

                        XYZ dimLineStart = p0 + offsetDir * offsetFeet;
                        XYZ dimLineEnd = p1 + offsetDir * offsetFeet;

                        // If it is a floor plan, keep Z at view plane elevation (viewZ)
                        if (view is ViewPlan)
                        {
                            dimLineStart = new XYZ(dimLineStart.X, dimLineStart.Y, viewZ);
                            dimLineEnd = new XYZ(dimLineEnd.X, dimLineEnd.Y, viewZ);
                        }

                        Line dimLine = Line.CreateBound(dimLineStart, dimLineEnd);
                        var referenceArray = new ReferenceArray();
                        referenceArray.Append(info.StartPointReference);
                        referenceArray.Append(info.EndPointReference);

                        Dimension? created = dimType != null
                            ? doc.Create.NewDimension(view, dimLine, referenceArray, dimType)
                            : doc.Create.NewDimension(view, dimLine, referenceArray);

                        if (created != null)
                        {
                            createdCount++;
                            createdDimIds.Add(created.Id.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Records the element's category and id along with the exception text for
                        // this length dimension.
                        skipReasons.Add($"{info.Element.Category?.Name ?? "Element"} ID {info.Element.Id.Value} length dimension: {ex.Message}");
                    }
                }
            }

            // Commits whatever was created, even when some groups or elements failed.
            tx.Commit();

            // Returns a failure only when nothing was created and at least one error was recorded,
            // quoting the first two messages. Zero dimensions with no errors still returns JSON
            // with success false.
            if (createdCount == 0 && skipReasons.Count > 0)
            {
                return RevitQueryTool.Fail($"Failed to create dimensions in '{view.Name}'. Details: {string.Join("; ", skipReasons.Take(2))}");
            }

            // 刷新视图
            try { uiDoc.RefreshActiveView(); } catch { }

            // The count includes failed spacing groups as well as failed length dimensions, since
            // both add to skipReasons.
            string extraMsg = skipReasons.Count > 0 ? $" (Skipped {skipReasons.Count} element(s) without valid dimension references)." : "";

            return RevitQueryTool.Json(new
            {
                success = createdCount > 0,
                dimensionsCreated = createdCount,
                dimensionIds = createdDimIds.ToArray(),
                view = view.Name,
                mode = normMode,
                message = $"Successfully generated {createdCount} dimension string(s) in active view '{view.Name}'.{extraMsg}"
            });
        }, cancellationToken);
    }

    /// <summary>
    /// Searches the view-specific geometry for a curve reference (the centerline) and for the
    /// curve's two endpoint references. Top-level curves are checked first, then curves inside
    /// geometry instances. The first non-null value of each is kept, and the search returns as soon
    /// as all three are found.
    /// </summary>
    private static (Reference? center, Reference? start, Reference? end) ExtractElementReferences(Element element, View view)
    {
        var options = new Options
        {
            ComputeReferences = true,
            IncludeNonVisibleObjects = true,
            View = view
        };
        var geo = element.get_Geometry(options);
        if (geo is null)
        {
            return (null, null, null);
        }

        Reference? center = null;
        Reference? start = null;
        Reference? end = null;

        foreach (var obj in geo)
        {
            if (obj is Curve curve)
            {
                if (curve.Reference != null && center is null)
                {
                    center = curve.Reference;
                }

                try
                {
                    // GetEndPointReference may throw for some curves. The empty catch leaves that
                    // slot null so the search continues with later curves.
                    if (start is null) start = curve.GetEndPointReference(0);
                    if (end is null) end = curve.GetEndPointReference(1);
                }
                catch { }

                if (center != null && start != null && end != null)
                {
                    return (center, start, end);
                }
            }
            else if (obj is GeometryInstance inst)
            {
                // Instance geometry is in model coordinates, matching the location lines used for
                // placement.
                GeometryElement instGeo = inst.GetInstanceGeometry();
                if (instGeo != null)
                {
                    foreach (var o in instGeo)
                    {
                        if (o is Curve c)
                        {
                            if (c.Reference != null && center is null) center = c.Reference;
                            try
                            {
                                if (start is null) start = c.GetEndPointReference(0);
                                if (end is null) end = c.GetEndPointReference(1);
                            }
                            catch { }

                            if (center != null && start != null && end != null)
                            {
                                return (center, start, end);
                            }
                        }
                    }
                }
            }
        }

        // Wall-specific: if element is a Wall and geometry didn't yield a reference,
        // use the exterior side face of the Wall for dimensioning
        if (element is Wall wall)
        {
            try
            {
                var sideFaces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
                if (sideFaces != null && sideFaces.Count > 0 && center is null)
                {
                    // Only the first exterior face is used when there are several.
                    center = sideFaces[0];
                }
            }
            catch { }
        }

        return (center, start, end);
    }

    /// <summary>
    /// Greedy grouping in input order. Each element joins the first group whose first member is
    /// parallel to it within the 0.98 dot threshold (about 11.5 degrees), and otherwise starts a
    /// new group. Because only the first member is compared, results depend on element order.
    /// </summary>
    private static List<List<LinearElementInfo>> GroupParallelElements(List<LinearElementInfo> elements)
    {
        var groups = new List<List<LinearElementInfo>>();
        foreach (var info in elements)
        {
            bool added = false;
            foreach (var group in groups)
            {
                if (group.Count > 0)
                {
                    // The absolute value makes opposite directions match, alongside the sign
                    // normalisation in Direction.
                    double dot = Math.Abs(group[0].Direction.DotProduct(info.Direction));
                    if (dot > 0.98)
                    {
                        group.Add(info);
                        added = true;
                        break;
                    }
                }
            }
            if (!added)
            {
                groups.Add(new List<LinearElementInfo> { info });
            }
        }
        return groups;
    }

    [Description("Remove, clear, or delete dimensions in the active view or by specific dimension ID.")]
    public static Task<string> RemoveDimensionsAsync(
        [Description("Specific dimension element ID to delete (optional, 0 for view-wide or selection)")] long elementId = 0,
        [Description("Delete all dimensions in the active view (default false)")] bool allInView = false,
        CancellationToken cancellationToken = default)
    {
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            Document doc = RevitQueryTool.GetDocument(uiApp);
            UIDocument uiDoc = uiApp.ActiveUIDocument ?? throw new InvalidOperationException("No active UI document.");
            View view = uiDoc.ActiveView;
            if (view is null)
            {
                return RevitQueryTool.Fail("No active view.");
            }

            if (doc.IsReadOnly)
            {
                return RevitQueryTool.Fail("The active Revit document is read-only and cannot be modified.");
            }

            var dimIdsToDelete = new List<ElementId>();

            // An explicit id takes priority over the selection and allInView. A missing element
            // and a non-dimension element both give the same failure.
            if (elementId > 0)
            {
                var dim = doc.GetElement(new ElementId(elementId)) as Dimension;
                if (dim != null)
                {
                    dimIdsToDelete.Add(dim.Id);
                }
                else
                {
                    return RevitQueryTool.Fail($"Element ID {elementId} is not a Dimension.");
                }
            }
            else if (!allInView && uiDoc.Selection.GetElementIds().Count > 0)
            {
                foreach (var id in uiDoc.Selection.GetElementIds())
                {
                    var el = doc.GetElement(id);
                    if (el is Dimension dim)
                    {
                        dimIdsToDelete.Add(dim.Id);
                    }
                }
            }
            else
            {
                // View-wide deletion
                var dims = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(Dimension))
                    .WhereElementIsNotElementType()
                    .ToElementIds();
                // Collected in the active view only. Dimensions in other views are left untouched.
                dimIdsToDelete.AddRange(dims);
            }

            if (dimIdsToDelete.Count == 0)
            {
                return RevitQueryTool.Fail($"No dimensions found to remove in '{view.Name}'.");
            }

            using var tx = new Transaction(doc, "AI: Remove Dimensions");
            RevitQueryTool.SuppressWarnings(tx);
            tx.Start();
            // The reported count comes from the ids Revit returns as deleted, not from the number
            // of ids requested.
            var deletedIds = doc.Delete(dimIdsToDelete);
            tx.Commit();

            // A refresh failure is ignored, because the deletion has already been committed.
            try { uiDoc.RefreshActiveView(); } catch { }

            return RevitQueryTool.Json(new
            {
                success = true,
                dimensionsRemoved = deletedIds.Count,
                view = view.Name,
                message = $"Successfully removed {deletedIds.Count} dimension(s) from '{view.Name}'."
            });
        }, cancellationToken);
    }
}
