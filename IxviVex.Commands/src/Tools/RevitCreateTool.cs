/*
 * Turns millimetre arguments from the AI agent into Revit elements and returns a JSON string for
 * each call. Each public tool passes a lambda and its cancellation token to
 * RevitToolDispatcher.Current.RunAsync. The lambda gets the document, resolves level and type with
 * FindLevel and FindType, and builds geometry in internal feet with Ft and BuildLine. It then
 * starts one named transaction, creates the element, commits, and answers through
 * RevitQueryTool.Json. Most lookup and size failures return a Fail string before any transaction
 * starts; exceptions inside the try blocks are caught and returned as Fail strings too. The
 * helpers keep no state, and every collector query reads the document again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using IxviVex.Commands.Commands;

namespace IxviVex.Commands.Tools;

/// <summary>
/// Creates model elements for the AI agent: walls, rooms, pipes, ducts, floors, levels, grids,
/// family instances, loaded families and section views. Every tool takes millimetres and works in
/// feet inside; a level or type left blank means the lowest level and the first type.
/// </summary>
public static class RevitCreateTool
{
    // ── Tool: CreateWall ─────────────────────────────────────────────────────────

    [Description("Create a straight wall of a given length (along X from the start point) or between two points, with a height, on a level.")]
    public static Task<string> CreateWallAsync(
        [Description("Wall length in mm, used when no end point is given (default 5000)")]
        double lengthMm = 5000,
        [Description("Wall height in mm (default 3000)")]
        double heightMm = 3000,
        [Description("Level name (optional, defaults to the lowest level)")]
        string? levelName = null,
        [Description("Wall type name or keyword (optional, e.g. 'Generic - 200mm')")]
        string? wallTypeName = null,
        [Description("Start point X in mm (default 0)")]
        double startXMm = 0,
        [Description("Start point Y in mm (default 0)")]
        double startYMm = 0,
        [Description("End point X in mm (optional; with endYMm replaces lengthMm)")]
        double? endXMm = null,
        [Description("End point Y in mm (optional)")]
        double? endYMm = null,
        CancellationToken cancellationToken = default)
    {
        // Level, type and line checks all come before the transaction, so a bad argument returns a
        // failure without touching the model.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            // A blank level name gives the lowest level. A name that matches no level gives null,
            // and LevelNotFound then reports that name.
            var level = FindLevel(doc, levelName);
            if (level == null) return LevelNotFound(levelName);
            // With no type name this is the first WallType the collector returns. A name that
            // matches nothing gives null.
            var wallType = FindType<WallType>(doc, wallTypeName);
            if (wallType == null) return TypeNotFound("Wall", wallTypeName);

            // The baseline lies at the level's elevation. An end point is used only when both
            // endXMm and endYMm are given; one alone is ignored. Example: start (0, 0) with the
            // default 5000 mm gives an end at (5000 mm, 0), about 16.4 ft along +X.
            var line = BuildLine(startXMm, startYMm, endXMm, endYMm, lengthMm, level.Elevation);
            if (line == null) return ZeroLength("wall");

            try
            {
                // If Wall.Create throws, the started transaction is disposed without a commit,
                // which rolls it back, and the catch returns the exception's message.
                using var tx = new Transaction(doc, "AI: Create Wall");
                RevitQueryTool.SuppressWarnings(tx);
                tx.Start();
                // After the height come base offset 0, no flip and not structural, so the wall's
                // base sits on the level itself.
                var wall = Wall.Create(doc, line, wallType.Id, level.Id, Ft(heightMm), 0, false, false);
                tx.Commit();

                // The reported length is read back from the built line and rounded to whole
                // millimetres, so an input of 5000.4 mm is reported as 5000.
                return RevitQueryTool.Json(new
                {
                    success = true,
                    elementIds = new[] { wall.Id.Value },
                    type = wallType.Name,
                    level = level.Name,
                    length_mm = Math.Round(RevitQueryTool.MmFromInternal(line.Length), 0),
                    message = $"Created a {Math.Round(RevitQueryTool.MmFromInternal(line.Length), 0)} mm '{wallType.Name}' wall, {heightMm} mm high, on '{level.Name}'."
                });
            }
            catch (Exception ex)
            {
                // The agent gets Revit's own message, not a thrown exception.
                return RevitQueryTool.Fail($"Failed to create the wall: {ex.Message}");
            }
        }, cancellationToken);
    }

    // ── Tool: CreateRoom ─────────────────────────────────────────────────────────

    [Description("Create a room of a given width and depth centred at a point on a level; its four bounding walls are built when no walls enclose it.")]
    public static Task<string> CreateRoomAsync(
        [Description("Room width along X in mm (default 5000)")]
        double widthMm = 5000,
        [Description("Room depth along Y in mm (default 4000)")]
        double depthMm = 4000,
        [Description("Room centre X in mm (default 0)")]
        double centerXMm = 0,
        [Description("Room centre Y in mm (default 0)")]
        double centerYMm = 0,
        [Description("Level name (optional, defaults to the lowest level)")]
        string? levelName = null,
        [Description("Room name (optional, e.g. 'Kitchen')")]
        string? roomName = null,
        [Description("Height in mm of any walls built around the room (default 3000)")]
        double wallHeightMm = 3000,
        CancellationToken cancellationToken = default)
    {
        // The room is centred on the given point, whereas CreateFloor measures from a corner.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var level = FindLevel(doc, levelName);
            if (level == null) return LevelNotFound(levelName);
            // Zero or negative sizes are rejected here, because no line check would catch them on
            // this path.
            if (widthMm <= 0 || depthMm <= 0)
                return RevitQueryTool.Fail("Room width and depth must be greater than zero.", "Give widthMm and depthMm in millimetres, e.g. 5000 and 4000.");

            try
            {
                using var tx = new Transaction(doc, "AI: Create Room");
                RevitQueryTool.SuppressWarnings(tx);
                tx.Start();

                // All four values are in feet: cx and cy are the centre, hw and hd half the width
                // and depth. Example: a 5000 x 4000 mm room at (0, 0) has corners at ±2500 mm in X
                // and ±2000 mm in Y.
                double cx = Ft(centerXMm), cy = Ft(centerYMm), hw = Ft(widthMm) / 2, hd = Ft(depthMm) / 2;
                // The room is placed before any walls exist. Whether walls are needed is decided
                // only from its area after the regeneration below.
                var room = doc.Create.NewRoom(level, new UV(cx, cy));
                if (!string.IsNullOrWhiteSpace(roomName)) room.Name = roomName.Trim();

                // A room placed where no walls enclose it has no area after regeneration; the
                // rectangle's walls are then built, and the next regeneration bounds the room by them.
                doc.Regenerate();
                // This list stays empty when existing walls already bound the point, and the
                // message then says the room sits inside them.
                var wallIds = new List<long>();
                // Any enclosed area counts, so in an existing enclosure the requested width and
                // depth are not applied; they only shape the new walls.
                if (room.Area <= 0)
                {
                    // A return here happens inside the started transaction, so disposal rolls back
                    // the room created above.
                    var wallType = FindType<WallType>(doc, null);
                    if (wallType == null) return TypeNotFound("Wall", null);
                    double z = level.Elevation;
                    // The corners run counter-clockwise from the lower-left, at the level's
                    // elevation.
                    var corners = new[]
                    {
                        new XYZ(cx - hw, cy - hd, z), new XYZ(cx + hw, cy - hd, z),
                        new XYZ(cx + hw, cy + hd, z), new XYZ(cx - hw, cy + hd, z)
                    };
                    // The index (i + 1) % 4 closes the rectangle: the fourth wall runs from corner
                    // 3 back to corner 0.
                    for (int i = 0; i < 4; i++)
                    {
                        var wall = Wall.Create(doc, Line.CreateBound(corners[i], corners[(i + 1) % 4]),
                            wallType.Id, level.Id, Ft(wallHeightMm), 0, false, false);
                        wallIds.Add(wall.Id.Value);
                    }
                    doc.Regenerate();
                }
                tx.Commit();

                // The room's id comes first in elementIds, followed by any new wall ids in build
                // order.
                return RevitQueryTool.Json(new
                {
                    success = true,
                    elementIds = new[] { room.Id.Value }.Concat(wallIds).ToArray(),
                    roomId = room.Id.Value,
                    wallIds,
                    level = level.Name,
                    message = $"Created room '{room.Name}' ({widthMm} x {depthMm} mm) on '{level.Name}'" +
                        (wallIds.Count > 0 ? $" with {wallIds.Count} new bounding walls." : " inside the existing walls.")
                });
            }
            catch (Exception ex)
            {
                return RevitQueryTool.Fail($"Failed to create the room: {ex.Message}");
            }
        }, cancellationToken);
    }

    // ── Tool: CreatePipe ─────────────────────────────────────────────────────────

    [Description("Create a pipe run of a given length (along X from the start point) or between two points, at an offset above a level, with diameter, pipe type and piping system type.")]
    public static Task<string> CreatePipeAsync(
        [Description("Pipe length in mm, used when no end point is given (default 3000)")]
        double lengthMm = 3000,
        [Description("Pipe diameter in mm (default 100)")]
        double diameterMm = 100,
        [Description("Offset (middle elevation) above the level in mm (default 2500)")]
        double offsetMm = 2500,
        [Description("Level name (optional, defaults to the lowest level)")]
        string? levelName = null,
        [Description("Pipe type name or keyword (optional, e.g. 'Standard', 'PVC')")]
        string? pipeTypeName = null,
        [Description("Piping system type name or keyword (optional, e.g. 'Domestic Cold Water', 'Sanitary')")]
        string? systemTypeName = null,
        [Description("Start point X in mm (default 0)")]
        double startXMm = 0,
        [Description("Start point Y in mm (default 0)")]
        double startYMm = 0,
        [Description("End point X in mm (optional; with endYMm replaces lengthMm)")]
        double? endXMm = null,
        [Description("End point Y in mm (optional)")]
        double? endYMm = null,
        CancellationToken cancellationToken = default)
    {
        // Pipe and duct share the same flow: resolve level, run type and system type, build a line
        // at the offset height, create, then size.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var level = FindLevel(doc, levelName);
            if (level == null) return LevelNotFound(levelName);
            var pipeType = FindType<PipeType>(doc, pipeTypeName);
            if (pipeType == null) return TypeNotFound("Pipe", pipeTypeName);
            // With no name this is the first PipingSystemType found. A name that matches none
            // fails before the transaction.
            var systemType = FindType<PipingSystemType>(doc, systemTypeName);
            if (systemType == null) return TypeNotFound("Piping system", systemTypeName);

            // The run's height is the level's elevation plus the offset. Example: a level at 0
            // with the default 2500 mm puts both ends about 8.2 ft up.
            var line = BuildLine(startXMm, startYMm, endXMm, endYMm, lengthMm, level.Elevation + Ft(offsetMm));
            if (line == null) return ZeroLength("pipe");

            try
            {
                using var tx = new Transaction(doc, "AI: Create Pipe");
                RevitQueryTool.SuppressWarnings(tx);
                tx.Start();
                // The run goes between the line's two end points, already at the offset height, on
                // the given level.
                var pipe = Pipe.Create(doc, systemType.Id, pipeType.Id, level.Id, line.GetEndPoint(0), line.GetEndPoint(1));
                // The diameter is set after creation, in feet. If the pipe has no diameter
                // parameter, the null-conditional call skips the set.
                pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.Set(Ft(diameterMm));
                tx.Commit();

                // RunCreated builds the shared answer; here the size text reads like "Ø100 mm".
                return RunCreated("pipe", pipe, $"Ø{diameterMm} mm", pipeType, systemType, level, line, offsetMm);
            }
            catch (Exception ex)
            {
                return RevitQueryTool.Fail($"Failed to create the pipe: {ex.Message}");
            }
        }, cancellationToken);
    }

    // ── Tool: CreateDuct ─────────────────────────────────────────────────────────

    [Description("Create a duct run of a given length (along X from the start point) or between two points, at an offset above a level, rectangular (width x height) or round (diameter), with duct type and system type.")]
    public static Task<string> CreateDuctAsync(
        [Description("Duct length in mm, used when no end point is given (default 3000)")]
        double lengthMm = 3000,
        [Description("Rectangular duct width in mm (default 400)")]
        double widthMm = 400,
        [Description("Rectangular duct height in mm (default 300)")]
        double heightMm = 300,
        [Description("Round duct diameter in mm (optional; when given a round duct type is used)")]
        double diameterMm = 0,
        [Description("Offset (middle elevation) above the level in mm (default 3000)")]
        double offsetMm = 3000,
        [Description("Level name (optional, defaults to the lowest level)")]
        string? levelName = null,
        [Description("Duct type name or keyword (optional, e.g. 'Radius Elbows', 'Round')")]
        string? ductTypeName = null,
        [Description("Duct system type name or keyword (optional, e.g. 'Supply Air', 'Return Air')")]
        string? systemTypeName = null,
        [Description("Start point X in mm (default 0)")]
        double startXMm = 0,
        [Description("Start point Y in mm (default 0)")]
        double startYMm = 0,
        [Description("End point X in mm (optional; with endYMm replaces lengthMm)")]
        double? endXMm = null,
        [Description("End point Y in mm (optional)")]
        double? endYMm = null,
        CancellationToken cancellationToken = default)
    {
        // A positive diameter selects a round duct; otherwise width and height give a rectangular
        // one.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var level = FindLevel(doc, levelName);
            if (level == null) return LevelNotFound(levelName);
            // The default diameter of 0 means rectangular, so round ducts must be asked for by
            // giving a diameter.
            bool round = diameterMm > 0;
            // Without a type name a round size asks for a round family and a rectangular size for
            // a rectangular one, because a duct's size parameters follow its type's shape.
            var ductType = FindType<DuctType>(doc, ductTypeName ?? (round ? "Round" : "Rectangular"))
                ?? (ductTypeName == null ? FindType<DuctType>(doc, null) : null);
            // With no type name, the keyword "Round" or "Rectangular" is tried first, then any
            // first duct type. A given name is tried alone, so a wrong name fails with that name.
            // Example: no name and 250 mm diameter looks for a type or family containing "Round".
            if (ductType == null) return TypeNotFound("Duct", ductTypeName);
            // With no name this is the first MechanicalSystemType found.
            var systemType = FindType<MechanicalSystemType>(doc, systemTypeName);
            if (systemType == null) return TypeNotFound("Duct system", systemTypeName);

            // As for pipes, the duct's end points sit at level elevation plus offset.
            var line = BuildLine(startXMm, startYMm, endXMm, endYMm, lengthMm, level.Elevation + Ft(offsetMm));
            if (line == null) return ZeroLength("duct");

            try
            {
                using var tx = new Transaction(doc, "AI: Create Duct");
                RevitQueryTool.SuppressWarnings(tx);
                tx.Start();
                // The duct is created at its type's default size; the size parameters below then
                // override it.
                var duct = Duct.Create(doc, systemType.Id, ductType.Id, level.Id, line.GetEndPoint(0), line.GetEndPoint(1));
                if (round)
                {
                    // Only a round type's ducts have a diameter; returning here rolls the duct back.
                    var diameter = duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                    if (diameter == null)
                        return RevitQueryTool.Fail($"Duct type '{ductType.Name}' is not round.", "Give a round duct type, or widthMm and heightMm instead of a diameter.");
                    // Example: 250 mm is set as about 0.82 ft.
                    diameter.Set(Ft(diameterMm));
                }
                else
                {
                    // If the chosen type has no width or height parameter, these calls do nothing
                    // and the duct keeps the size it was created with.
                    duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.Set(Ft(widthMm));
                    duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.Set(Ft(heightMm));
                }
                tx.Commit();

                // The reported size follows the branch taken: "Ø250 mm" or "400x300 mm".
                string size = round ? $"Ø{diameterMm} mm" : $"{widthMm}x{heightMm} mm";
                return RunCreated("duct", duct, size, ductType, systemType, level, line, offsetMm);
            }
            catch (Exception ex)
            {
                return RevitQueryTool.Fail($"Failed to create the duct: {ex.Message}");
            }
        }, cancellationToken);
    }

    // ── Tool: CreateFloor ────────────────────────────────────────────────────────

    [Description("Create a rectangular floor (slab) of a given width and depth from a corner point on a level.")]
    public static Task<string> CreateFloorAsync(
        [Description("Floor width along X in mm (default 5000)")]
        double widthMm = 5000,
        [Description("Floor depth along Y in mm (default 5000)")]
        double depthMm = 5000,
        [Description("Corner X in mm (default 0)")]
        double originXMm = 0,
        [Description("Corner Y in mm (default 0)")]
        double originYMm = 0,
        [Description("Level name (optional, defaults to the lowest level)")]
        string? levelName = null,
        [Description("Floor type name or keyword (optional, e.g. 'Generic 150mm')")]
        string? floorTypeName = null,
        CancellationToken cancellationToken = default)
    {
        // The floor's outline is built before the transaction; only Floor.Create runs inside it.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            var level = FindLevel(doc, levelName);
            if (level == null) return LevelNotFound(levelName);
            var floorType = FindType<FloorType>(doc, floorTypeName);
            if (floorType == null) return TypeNotFound("Floor", floorTypeName);
            // This size check comes after the type lookup, so a missing floor type is reported
            // first.
            if (widthMm <= 0 || depthMm <= 0)
                return RevitQueryTool.Fail("Floor width and depth must be greater than zero.", "Give widthMm and depthMm in millimetres, e.g. 5000 and 5000.");

            // The origin is a corner, and the slab extends toward +X and +Y. Example: origin
            // (1000, 2000) with 5000 x 5000 mm gives the opposite corner at (6000, 7000) mm.
            double x0 = Ft(originXMm), y0 = Ft(originYMm), x1 = x0 + Ft(widthMm), y1 = y0 + Ft(depthMm), z = level.Elevation;
            var corners = new[] { new XYZ(x0, y0, z), new XYZ(x1, y0, z), new XYZ(x1, y1, z), new XYZ(x0, y1, z) };
            // A CurveLoop needs each line to start where the previous one ended; the (i + 1) % 4
            // step closes the loop back to the first corner.
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++)
                loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));

            try
            {
                using var tx = new Transaction(doc, "AI: Create Floor");
                RevitQueryTool.SuppressWarnings(tx);
                tx.Start();
                // One loop is passed, so the floor is a plain rectangle with no openings.
                var floor = Floor.Create(doc, new List<CurveLoop> { loop }, floorType.Id, level.Id);
                tx.Commit();

                return RevitQueryTool.Json(new
                {
                    success = true,
                    elementIds = new[] { floor.Id.Value },
                    type = floorType.Name,
                    level = level.Name,
                    message = $"Created a {widthMm} x {depthMm} mm '{floorType.Name}' floor on '{level.Name}'."
                });
            }
            catch (Exception ex)
            {
                return RevitQueryTool.Fail($"Failed to create the floor: {ex.Message}");
            }
        }, cancellationToken);
    }

    // ── Tool: CreateLevel ────────────────────────────────────────────────────────

    [Description("Create a level at an elevation, with its floor plan view.")]
    public static Task<string> CreateLevelAsync(
        [Description("Level elevation in mm (e.g. 3000)")]
        double elevationMm,
        [Description("Level name (optional, e.g. 'Level 2')")]
        string? levelName = null,
        CancellationToken cancellationToken = default)
    {
        // The level is always made; a floor plan is added only if a plan view type exists.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            // The first floor-plan view type is looked up before the transaction. A null result is
            // allowed and only skips the plan.
            var planType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);

            try
            {
                using var tx = new Transaction(doc, "AI: Create Level");
                RevitQueryTool.SuppressWarnings(tx);
                tx.Start();
                // The elevation is converted to feet. Example: 3000 mm is about 9.84 ft.
                var level = Level.Create(doc, Ft(elevationMm));
                // If the rename throws, the catch reports it and the new level is rolled back with
                // the transaction.
                if (!string.IsNullOrWhiteSpace(levelName)) level.Name = levelName.Trim();
                // A project without a floor plan view type still gets its level; only the plan is
                // left out, and the message says so.
                var plan = planType == null ? null : ViewPlan.Create(doc, planType.Id, level.Id);
                tx.Commit();

                // elementIds has one id, or two when a plan was made, with the level first.
                return RevitQueryTool.Json(new
                {
                    success = true,
                    elementIds = plan == null ? new[] { level.Id.Value } : new[] { level.Id.Value, plan.Id.Value },
                    level = level.Name,
                    elevation_mm = Math.Round(RevitQueryTool.MmFromInternal(level.Elevation), 0),
                    floorPlan = plan?.Name,
                    message = $"Created level '{level.Name}' at {elevationMm} mm" +
                        (plan != null ? $" with floor plan '{plan.Name}'." : "; no floor plan view type was found, so no plan was made.")
                });
            }
            catch (Exception ex)
            {
                return RevitQueryTool.Fail($"Failed to create the level: {ex.Message}");
            }
        }, cancellationToken);
    }

    // ── Tool: CreateGrid ─────────────────────────────────────────────────────────

    [Description("Create a grid line between two points, named when a name is given (e.g. 'A' or '1').")]
    public static Task<string> CreateGridAsync(
        [Description("Start point X in mm")]
        double startXMm,
        [Description("Start point Y in mm")]
        double startYMm,
        [Description("End point X in mm")]
        double endXMm,
        [Description("End point Y in mm")]
        double endYMm,
        [Description("Grid name (optional, e.g. 'A' or '1')")]
        string? gridName = null,
        CancellationToken cancellationToken = default)
    {
        // A grid needs both end points; there is no length-only form.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            // Both end coordinates are always given here, so BuildLine never falls back to the
            // length. The grid is drawn at height 0, and equal start and end points give a
            // zero-length failure.
            var line = BuildLine(startXMm, startYMm, endXMm, endYMm, 0, 0);
            if (line == null) return ZeroLength("grid");

            try
            {
                using var tx = new Transaction(doc, "AI: Create Grid");
                RevitQueryTool.SuppressWarnings(tx);
                tx.Start();
                // Grid.Create takes the bound line as drawn, from start to end.
                var grid = Grid.Create(doc, line);
                // Without a name Revit assigns one, and grid.Name in the answer shows whichever
                // name the grid ended up with.
                if (!string.IsNullOrWhiteSpace(gridName)) grid.Name = gridName.Trim();
                tx.Commit();

                // The reported name is read after any rename.
                return RevitQueryTool.Json(new
                {
                    success = true,
                    elementIds = new[] { grid.Id.Value },
                    name = grid.Name,
                    length_mm = Math.Round(RevitQueryTool.MmFromInternal(line.Length), 0),
                    message = $"Created grid '{grid.Name}', {Math.Round(RevitQueryTool.MmFromInternal(line.Length), 0)} mm long."
                });
            }
            catch (Exception ex)
            {
                return RevitQueryTool.Fail($"Failed to create the grid: {ex.Message}");
            }
        }, cancellationToken);
    }

    // ── Tool: PlaceFamilyInstance ────────────────────────────────────────────────

    [Description("Place an instance of a loaded family type (door, window, furniture, fixture, column...) at a point on a level, or in a host wall when hostWallId is given.")]
    public static Task<string> PlaceFamilyInstanceAsync(
        [Description("Family type name or keyword, or 'Family: Type' (e.g. 'Single-Flush', 'Desk')")]
        string familyTypeName,
        [Description("Point X in mm (optional; in a host wall defaults to the wall's midpoint)")]
        double? xMm = null,
        [Description("Point Y in mm (optional)")]
        double? yMm = null,
        [Description("Level name (optional, defaults to the host wall's level or the lowest level)")]
        string? levelName = null,
        [Description("Host wall element ID for doors and windows (optional, 0 for none)")]
        long hostWallId = 0,
        CancellationToken cancellationToken = default)
    {
        // The flow is: resolve the symbol, optionally the host wall, then the level, then the
        // insertion point, and only then start the transaction.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            // A blank name would make FindType return the first FamilySymbol, so it is rejected
            // here instead.
            if (string.IsNullOrWhiteSpace(familyTypeName))
                return RevitQueryTool.Fail("A family type name is required.", "Use GetAvailableTypes to list loaded family types.");
            // The 'Family: Type' form is matched by FindType's second pass. Example:
            // "Single-Flush" can match a type name or a family name containing it.
            var symbol = FindType<FamilySymbol>(doc, familyTypeName);
            if (symbol == null) return TypeNotFound("Family", familyTypeName);

            Wall? host = null;
            // An id of 0 or below means no host.
            if (hostWallId > 0)
            {
                // Any element that is not a wall also casts to null, so it gets the same "not
                // found" answer as a missing id.
                host = doc.GetElement(new ElementId(hostWallId)) as Wall;
                if (host == null)
                    return RevitQueryTool.Fail($"Host wall {hostWallId} not found.", "Use QueryElements with category 'Walls' to find wall IDs.");
            }

            // Without a level name a hosted instance sits on its wall's level.
            var level = (string.IsNullOrWhiteSpace(levelName) && host != null ? doc.GetElement(host.LevelId) as Level : null)
                ?? FindLevel(doc, levelName);
            // A given level name is always looked up, even for hosted instances. The host's level
            // is used only when the name is blank, and a host level that does not resolve falls
            // back to the lowest level.
            if (level == null) return LevelNotFound(levelName);

            // A missing X or Y counts as 0, and the point starts at the level's elevation.
            var point = new XYZ(Ft(xMm ?? 0), Ft(yMm ?? 0), level.Elevation);
            // Only a host whose location is a curve moves the point. Projection takes the nearest
            // point on the wall's line, including that line's height. Example: a wall from (0, 0)
            // to (6000, 0) and a point at (2000, 500) mm lands at (2000, 0). Evaluate(0.5, true)
            // gives the midpoint by normalized parameter.
            if (host?.Location is LocationCurve wallCurve)
            {
                // The insertion point must lie on the wall, so the given point is projected onto
                // its location line; without one the wall's midpoint is used.
                point = xMm == null && yMm == null
                    ? wallCurve.Curve.Evaluate(0.5, true)
                    : wallCurve.Curve.Project(point).XYZPoint;
            }

            try
            {
                using var tx = new Transaction(doc, "AI: Place Family Instance");
                RevitQueryTool.SuppressWarnings(tx);
                tx.Start();
                // An inactive symbol must be activated before instances of it can be placed, and
                // activation changes the document, so it happens inside the transaction.
                if (!symbol.IsActive) symbol.Activate();
                // The hosted overload places the instance in the wall; both forms are
                // non-structural.
                var instance = host != null
                    ? doc.Create.NewFamilyInstance(point, symbol, host, level, StructuralType.NonStructural)
                    : doc.Create.NewFamilyInstance(point, symbol, level, StructuralType.NonStructural);
                tx.Commit();

                return RevitQueryTool.Json(new
                {
                    success = true,
                    elementIds = new[] { instance.Id.Value },
                    family = symbol.FamilyName,
                    type = symbol.Name,
                    level = level.Name,
                    hostId = host?.Id.Value,
                    message = $"Placed '{symbol.FamilyName}: {symbol.Name}' on '{level.Name}'" +
                        (host != null ? $" in wall {host.Id.Value}." : ".")
                });
            }
            catch (Exception ex)
            {
                // The failure names the symbol's type name so the agent can see which match was
                // tried.
                return RevitQueryTool.Fail($"Failed to place '{symbol.Name}': {ex.Message}");
            }
        }, cancellationToken);
    }

    // ── Tool: LoadFamily ─────────────────────────────────────────────────────────

    [Description("Load a Revit family (.rfa file) into the project by its full file path.")]
    public static Task<string> LoadFamilyAsync(
        [Description("Full path of the .rfa file (e.g. 'C:\\Families\\Desk.rfa')")]
        string familyPath,
        CancellationToken cancellationToken = default)
    {
        // Loading changes the document, so it runs inside a transaction like the creation tools.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            // Null becomes empty, and surrounding whitespace and double quotes are stripped, so a
            // quoted pasted path still resolves. An empty path fails the File.Exists check.
            var path = (familyPath ?? "").Trim().Trim('"');
            if (!File.Exists(path))
                return RevitQueryTool.Fail($"Family file '{path}' not found.", "Give the full path of an existing .rfa file.");

            try
            {
                using var tx = new Transaction(doc, "AI: Load Family");
                RevitQueryTool.SuppressWarnings(tx);
                tx.Start();
                // The out family may be null; the lookup below handles that case.
                bool loaded = doc.LoadFamily(path, out Family family);
                tx.Commit();

                // LoadFamily returns false, with no family, when one of that name is already in
                // the project; that one is reported instead.
                string name = Path.GetFileNameWithoutExtension(path);
                // The fallback looks up an existing family whose name equals the file name,
                // ignoring case. It runs only when LoadFamily gave no family.
                family ??= new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                // Reached when nothing loaded and no family carries the file's name.
                if (family == null)
                    return RevitQueryTool.Fail($"Revit could not load '{path}'.", "Check that the file is a family made in this or an earlier Revit version.");

                // types lists the names of the family's symbols; an id that resolves to no element
                // gives a null entry.
                return RevitQueryTool.Json(new
                {
                    success = true,
                    elementIds = new[] { family.Id.Value },
                    family = family.Name,
                    types = family.GetFamilySymbolIds().Select(id => doc.GetElement(id)?.Name).ToList(),
                    message = loaded
                        ? $"Loaded family '{family.Name}'."
                        : $"Family '{family.Name}' was already loaded."
                });
            }
            catch (Exception ex)
            {
                return RevitQueryTool.Fail($"Failed to load '{path}': {ex.Message}");
            }
        }, cancellationToken);
    }

    // ── Tool: CreateSectionView ──────────────────────────────────────────────────

    [Description("Create a section view through an element (by ID) or along a line between two points.")]
    public static Task<string> CreateSectionViewAsync(
        [Description("Element ID to cut through (optional, 0 to use the line points)")]
        long elementId = 0,
        [Description("Line start X in mm (used when no element is given)")]
        double startXMm = 0,
        [Description("Line start Y in mm")]
        double startYMm = 0,
        [Description("Line end X in mm")]
        double endXMm = 0,
        [Description("Line end Y in mm")]
        double endYMm = 0,
        [Description("Section height in mm above the lowest level when cutting along a line (default 4000)")]
        double heightMm = 4000,
        [Description("View depth in mm on each side of the cut line (default 1000)")]
        double depthMm = 1000,
        [Description("Section view name (optional)")]
        string? viewName = null,
        CancellationToken cancellationToken = default)
    {
        // The section box is built first, from an element or from two points, and only the view
        // creation runs in the transaction.
        return RevitToolDispatcher.Current.RunAsync(uiApp =>
        {
            var doc = RevitQueryTool.GetDocument(uiApp);
            // The first Section view type found is used, with no choice by name.
            var sectionType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Section);
            if (sectionType == null)
                return RevitQueryTool.Fail("No section view type found in the project.", "Load a section view type from a template.");

            XYZ p, q;
            double zBottom, zTop;
            // A positive id takes priority; the line coordinates are then ignored.
            if (elementId > 0)
            {
                var element = doc.GetElement(new ElementId(elementId));
                if (element == null)
                    return RevitQueryTool.Fail($"Element {elementId} not found.", "Use QueryElements or GetSelectedElements to find element IDs.");
                // Passing null asks for the element's model bounding box, not one tied to a view.
                var box = element.get_BoundingBox(null);
                // A curve element is cut along its location line; anything else across its box in X.
                if (element.Location is LocationCurve lc)
                {
                    // A curve element's end points are used as they are, Z included; the
                    // horizontal direction is taken further down.
                    p = lc.Curve.GetEndPoint(0);
                    q = lc.Curve.GetEndPoint(1);
                }
                else if (box != null)
                {
                    // The cut runs across the box's full X extent at its middle Y and bottom Z.
                    // Example: a box spanning X 0 to 10 ft and Y 2 to 4 ft gives a line from (0,
                    // 3) to (10, 3).
                    double midY = (box.Min.Y + box.Max.Y) / 2;
                    p = new XYZ(box.Min.X, midY, box.Min.Z);
                    q = new XYZ(box.Max.X, midY, box.Min.Z);
                }
                else
                {
                    return RevitQueryTool.Fail($"Element {elementId} has no location or extent to cut through.");
                }
                // The box gives the height span when there is one. A curve element without a box
                // starts at its lower end, and its top is that base plus heightMm.
                zBottom = box?.Min.Z ?? Math.Min(p.Z, q.Z);
                zTop = box?.Max.Z ?? zBottom + Ft(heightMm);
            }
            else
            {
                // The lowest level sets the base, or 0 when the project has none; the top is
                // heightMm above it.
                var baseLevel = FindLevel(doc, null);
                zBottom = baseLevel?.Elevation ?? 0;
                zTop = zBottom + Ft(heightMm);
                p = new XYZ(Ft(startXMm), Ft(startYMm), zBottom);
                q = new XYZ(Ft(endXMm), Ft(endYMm), zBottom);
            }

            // The Z difference is dropped, so the section stays vertical even for a sloped
            // element.
            var flat = new XYZ(q.X - p.X, q.Y - p.Y, 0);
            double length = flat.GetLength();
            // Example: a vertical column's curve, or two identical points, leaves no horizontal
            // length and fails here. The limit is 1e-6 ft.
            if (length < 1e-6) return ZeroLength("section line");

            // The section looks across the line: X runs along it, Y is up and Z, the view
            // direction, is their cross product, as CreateSection expects of the box's transform.
            var dir = flat.Normalize();
            // The box's frame sits at the cut line's midpoint, on its base.
            var transform = Transform.Identity;
            transform.Origin = new XYZ((p.X + q.X) / 2, (p.Y + q.Y) / 2, zBottom);
            transform.BasisX = dir;
            transform.BasisY = XYZ.BasisZ;
            // Example: a line along +X gives (1,0,0) × (0,0,1) = (0,-1,0), so the view direction
            // is -Y.
            transform.BasisZ = dir.CrossProduct(XYZ.BasisZ);
            // The depth is added on every side: along the line, below and above, and before and
            // behind it. Example: a 6000 mm line with 1000 mm depth and a 4000 mm span gives X
            // from -4000 to 4000 mm, Y from -1000 to 5000 mm and Z from -1000 to 1000 mm.
            double margin = Ft(depthMm);
            var sectionBox = new BoundingBoxXYZ
            {
                Transform = transform,
                Min = new XYZ(-length / 2 - margin, -margin, -margin),
                Max = new XYZ(length / 2 + margin, zTop - zBottom + margin, margin)
            };

            try
            {
                using var tx = new Transaction(doc, "AI: Create Section View");
                RevitQueryTool.SuppressWarnings(tx);
                tx.Start();
                // CreateSection reads the box's transform and extents in the frame set up above.
                var section = ViewSection.CreateSection(doc, sectionType.Id, sectionBox);
                // A rename that throws is caught below, and the section is rolled back with the
                // transaction.
                if (!string.IsNullOrWhiteSpace(viewName)) section.Name = viewName.Trim();
                tx.Commit();

                // The message names the element, or gives the horizontal line length rounded to
                // millimetres.
                return RevitQueryTool.Json(new
                {
                    success = true,
                    elementIds = new[] { section.Id.Value },
                    view_name = section.Name,
                    message = $"Created section view '{section.Name}'" +
                        (elementId > 0 ? $" through element {elementId}." : $" along a {Math.Round(RevitQueryTool.MmFromInternal(length), 0)} mm line.")
                });
            }
            catch (Exception ex)
            {
                return RevitQueryTool.Fail($"Failed to create the section view: {ex.Message}");
            }
        }, cancellationToken);
    }

    // ── Helpers ──────────────────────────────────────────────────────────────────

    private static double Ft(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

    /// <summary>
    /// A blank name gives the lowest level. Otherwise an exact name wins over a partial one, so
    /// "Level 1" does not pick "Level 10"; null means no level matched.
    /// </summary>
    private static Level? FindLevel(Document doc, string? levelName)
    {
        // Sorting by elevation makes the blank case return the lowest level, and lets the lowest
        // of several partial matches win. Example: "2" matches both "Level 2" and "Level 20", and
        // the lower one is picked.
        var levels = new FilteredElementCollector(doc)
            .OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation)
            .ToList();
        // Null here means the project has no levels, and LevelNotFound words its message that way.
        if (string.IsNullOrWhiteSpace(levelName)) return levels.FirstOrDefault();
        var key = levelName.Trim();
        return levels.FirstOrDefault(l => l.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? levels.FirstOrDefault(l => l.Name.Contains(key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A blank name gives the first type of the class. Otherwise the type name is matched exactly,
    /// then as 'Family: Type', then as a keyword in the type or family name.
    /// </summary>
    private static T? FindType<T>(Document doc, string? typeName) where T : ElementType
    {
        // The list is kept in collector order, which decides which type counts as "first" in every
        // pass.
        var types = new FilteredElementCollector(doc)
            .OfClass(typeof(T)).Cast<T>()
            .ToList();
        if (string.IsNullOrWhiteSpace(typeName)) return types.FirstOrDefault();
        var key = typeName.Trim();
        // Example for walls: "Generic - 200mm" matches in the first pass, "Basic Wall: Generic -
        // 200mm" in the second, and "200" as a keyword in the third, taking the first such type. A
        // null FamilyName is treated as no match.
        return types.FirstOrDefault(t => t.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? types.FirstOrDefault(t => $"{t.FamilyName}: {t.Name}".Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? types.FirstOrDefault(t => t.Name.Contains(key, StringComparison.OrdinalIgnoreCase)
                || (t.FamilyName?.Contains(key, StringComparison.OrdinalIgnoreCase) ?? false));
    }

    /// <summary>The answer for a new pipe or duct run.</summary>
    private static string RunCreated(string kind, Element run, string size, ElementType type, ElementType systemType, Level level, Line line, double offsetMm)
    {
        // The length comes from the built line and is rounded to whole millimetres, as the other
        // tools report it.
        var lengthMm = Math.Round(RevitQueryTool.MmFromInternal(line.Length), 0);
        return RevitQueryTool.Json(new
        {
            success = true,
            elementIds = new[] { run.Id.Value },
            type = type.Name,
            system = systemType.Name,
            level = level.Name,
            length_mm = lengthMm,
            message = $"Created a {lengthMm} mm {kind}, {size}, '{type.Name}' / '{systemType.Name}', {offsetMm} mm above '{level.Name}'."
        });
    }

    /// <summary>
    /// A line at height z from the start point to the end point when both end coordinates are
    /// given, else lengthMm along X. Null for a line too short to build.
    /// </summary>
    private static Line? BuildLine(double startXMm, double startYMm, double? endXMm, double? endYMm, double lengthMm, double z)
    {
        // Both points share height z, so the distance check below measures only the plan length.
        var start = new XYZ(Ft(startXMm), Ft(startYMm), z);
        // A negative lengthMm runs the line toward -X. Example: start (1000, 0) with length -3000
        // ends at (-2000, 0) mm.
        var end = endXMm != null && endYMm != null
            ? new XYZ(Ft(endXMm.Value), Ft(endYMm.Value), z)
            : new XYZ(start.X + Ft(lengthMm), start.Y, z);
        // Revit refuses curves shorter than its short-curve tolerance, about 0.8 mm.
        return start.DistanceTo(end) < 1.0 / 384 ? null : Line.CreateBound(start, end);
    }

    /// <summary>
    /// A blank name reaching here means the collector found no levels at all.
    /// </summary>
    private static string LevelNotFound(string? levelName)
        => RevitQueryTool.Fail(string.IsNullOrWhiteSpace(levelName) ? "The project has no levels." : $"Level '{levelName}' not found.",
            "Use GetModelContext to list the levels, or leave the level empty for the lowest one.");

    /// <summary>
    /// A blank name means not even a first type exists. The kind is lowercased in the message, e.g.
    /// "No piping system types are loaded in the project."
    /// </summary>
    private static string TypeNotFound(string kind, string? typeName)
        => RevitQueryTool.Fail(string.IsNullOrWhiteSpace(typeName) ? $"No {kind.ToLowerInvariant()} types are loaded in the project." : $"{kind} type '{typeName}' not found.",
            "Use GetAvailableTypes to list the loaded types, or leave the type empty for the first one.");

    /// <summary>
    /// Also used for the section tool, where a near-vertical line has no plan length.
    /// </summary>
    private static string ZeroLength(string what)
        => RevitQueryTool.Fail($"The {what} has zero length.", "Give a length in mm, or two different points.");
}
