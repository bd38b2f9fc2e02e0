// Part of the Revit API stand-in (RevitAPI.dll): placing family instances and rooms through Document.Create,
// a room's area from the walls around it, and loading a family file.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(location, symbol, null, level);

        /// <summary>An instance hosted by the element (a door in a wall); deleting the host deletes it.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (host is not HostObject)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host is not an element that can host family instances.", nameof(host));
            return Place(location, symbol, host, level);
        }

        private FamilyInstance Place(XYZ location, FamilySymbol symbol, Element? host, Level level)
        {
            if (symbol is null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(symbol));
            if (level is null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(level));
            if (!symbol.IsActive)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.", nameof(symbol));
            return _document.AddElement(new FamilyInstance
            {
                BuiltInCategoryValue = symbol.BuiltInCategoryValue,
                TypeIdValue = symbol.Id,
                LevelIdValue = level.Id,
                HostId = host?.Id ?? ElementId.InvalidElementId,
                Location = new LocationPoint(location),
            });
        }

        /// <summary>A room at the point on the level, named "Room" and bounded by whatever walls surround it.</summary>
        public Room NewRoom(Level level, UV point)
        {
            if (level is null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(level));
            var room = new Room { LevelIdValue = level.Id, Location = new LocationPoint(new XYZ(point.U, point.V, level.Elevation)) };
            room.AddParameter(Parameter.Text(room, "Name", BuiltInParameter.ROOM_NAME, "Room"));
            return _document.AddElement(room);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class SpatialElement
    {
        /// <summary>
        /// The area inside the wall faces nearest the element's point in the four plan directions, on its level;
        /// 0 when a direction meets no wall, as for a room that is not enclosed. Exact for rectangular rooms.
        /// </summary>
        public double Area
        {
            get
            {
                if (Location is not LocationPoint { Point: var p }) return 0;
                var walls = Document.AllElements.OfType<Wall>()
                    .Where(w => w.LevelId == LevelId && w.Location is LocationCurve).ToList();
                var reach = new[] { XYZ.BasisX, -XYZ.BasisX, XYZ.BasisY, -XYZ.BasisY }
                    .Select(d => walls.Select(w => FaceDistance(p, d, w)).Where(t => t > 0).DefaultIfEmpty(0).Min())
                    .ToArray();
                return reach.Any(r => r <= 0) ? 0 : (reach[0] + reach[1]) * (reach[2] + reach[3]);
            }
        }

        /// <summary>How far along the direction the ray from the point meets the wall's face; 0 when it misses.</summary>
        private static double FaceDistance(XYZ point, XYZ direction, Wall wall)
        {
            var curve = ((LocationCurve)wall.Location!).Curve;
            var a = curve.GetEndPoint(0);
            var e = curve.GetEndPoint(1) - a;
            var w = a - point;
            double Cross(XYZ u, XYZ v) => u.X * v.Y - u.Y * v.X;
            var denominator = Cross(direction, e);
            if (Math.Abs(denominator) < 1e-9) return 0;
            var t = Cross(w, e) / denominator;
            var s = Cross(w, direction) / denominator;
            return s is < 0 or > 1 ? 0 : t - wall.Width / 2;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty;
            set => get_Parameter(BuiltInParameter.ROOM_NAME)!.Set(value);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// Loads a family file. The stand-in reads no family format: an existing file becomes a Generic Models
        /// family named after it, with one inactive type of the same name. A family of that name already in the
        /// project is not loaded again: false, and no family.
        /// </summary>
        public bool LoadFamily(string filename, out Family family)
        {
            EnsureModifiable();
            if (!System.IO.File.Exists(filename))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file " + filename + " does not exist.", nameof(filename));
            var name = System.IO.Path.GetFileNameWithoutExtension(filename);
            family = null!;
            if (AllElements.OfType<Family>().Any(f => f.Name == name)) return false;

            family = AddElement(new Family { FamilyCategoryValue = BuiltInCategory.OST_GenericModel });
            family.Name = name;
            var symbol = AddElement(new FamilySymbol { FamilyId = family.Id, BuiltInCategoryValue = BuiltInCategory.OST_GenericModel });
            symbol.Name = name;
            return true;
        }
    }
}
