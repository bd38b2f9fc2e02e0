// Part of the Revit API stand-in (RevitAPI.dll): the application, its open documents and the creation of new
// project and family documents.
using System.Collections;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private int _projectCount;

        internal Application() { }

        public DocumentSet Documents { get; } = new();

        public Color BackgroundColor { get; set; } = new(255, 255, 255);

        /// <summary>A new project with what a basic template has: levels with plans, a 3D view, a sheet, and a type for each kind of element.</summary>
        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            var document = new Document(this, "Project" + ++_projectCount, isFamilyDocument: false, ProjectTemplate.Categories());
            ProjectTemplate.Fill(document, unitSystem);
            Documents.Insert(document);
            return document;
        }

        /// <summary>The family document EditFamily opens: one type per symbol of the loaded family.</summary>
        internal Document NewFamilyDocumentFor(Family family)
        {
            var document = new Document(this, family.Name, isFamilyDocument: true, ProjectTemplate.Categories()) { SourceFamily = family };
            using (var t = new Transaction(document, "Open family"))
            {
                t.Start();
                document.AddElement(new Family { FamilyCategoryValue = family.FamilyCategoryValue }).Name = family.Name;
                t.Commit();
            }
            document.FamilyManager!.LoadFrom(family.GetFamilySymbolIds().Select(id => (FamilySymbol)family.Document.GetElement(id)!));
            Documents.Insert(document);
            return document;
        }
    }

    public partial class DocumentSet : IEnumerable
    {
        private readonly List<Document> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Document item) { if (_items.Contains(item)) return false; _items.Add(item); return true; }
        public int Erase(Document item) => _items.Remove(item) ? 1 : 0;
        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>The stand-in's basic template: the categories of a document and the contents of a new project.</summary>
    internal static class ProjectTemplate
    {
        private static double Mm(double millimetres) => millimetres / 304.8;

        private static readonly (BuiltInCategory Id, string Name, CategoryType Type)[] CategoryTable =
        {
            (BuiltInCategory.OST_DuctTerminal, "Air Terminals", CategoryType.Model),
            (BuiltInCategory.OST_DuctTerminalTags, "Air Terminal Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_Areas, "Areas", CategoryType.Model),
            (BuiltInCategory.OST_CableTrayFitting, "Cable Tray Fittings", CategoryType.Model),
            (BuiltInCategory.OST_CableTrayFittingTags, "Cable Tray Fitting Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_CableTray, "Cable Trays", CategoryType.Model),
            (BuiltInCategory.OST_CableTrayTags, "Cable Tray Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_Cameras, "Cameras", CategoryType.Annotation),
            (BuiltInCategory.OST_Casework, "Casework", CategoryType.Model),
            (BuiltInCategory.OST_Ceilings, "Ceilings", CategoryType.Model),
            (BuiltInCategory.OST_Columns, "Columns", CategoryType.Model),
            (BuiltInCategory.OST_ConduitFitting, "Conduit Fittings", CategoryType.Model),
            (BuiltInCategory.OST_ConduitFittingTags, "Conduit Fitting Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_Conduit, "Conduits", CategoryType.Model),
            (BuiltInCategory.OST_ConduitTags, "Conduit Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_DetailComponents, "Detail Items", CategoryType.Model),
            (BuiltInCategory.OST_Dimensions, "Dimensions", CategoryType.Annotation),
            (BuiltInCategory.OST_Doors, "Doors", CategoryType.Model),
            (BuiltInCategory.OST_DoorTags, "Door Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_DuctAccessory, "Duct Accessories", CategoryType.Model),
            (BuiltInCategory.OST_DuctAccessoryTags, "Duct Accessory Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_DuctFitting, "Duct Fittings", CategoryType.Model),
            (BuiltInCategory.OST_DuctFittingTags, "Duct Fitting Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_DuctCurves, "Ducts", CategoryType.Model),
            (BuiltInCategory.OST_DuctSystem, "Duct Systems", CategoryType.Model),
            (BuiltInCategory.OST_DuctTags, "Duct Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_ElectricalCircuit, "Electrical Circuits", CategoryType.Model),
            (BuiltInCategory.OST_ElectricalEquipment, "Electrical Equipment", CategoryType.Model),
            (BuiltInCategory.OST_ElectricalEquipmentTags, "Electrical Equipment Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_ElectricalFixtures, "Electrical Fixtures", CategoryType.Model),
            (BuiltInCategory.OST_Elev, "Elevations", CategoryType.Annotation),
            (BuiltInCategory.OST_FlexDuctCurves, "Flex Ducts", CategoryType.Model),
            (BuiltInCategory.OST_FlexPipeCurves, "Flex Pipes", CategoryType.Model),
            (BuiltInCategory.OST_Floors, "Floors", CategoryType.Model),
            (BuiltInCategory.OST_FloorTags, "Floor Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_Furniture, "Furniture", CategoryType.Model),
            (BuiltInCategory.OST_FurnitureTags, "Furniture Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_GenericAnnotation, "Generic Annotations", CategoryType.Annotation),
            (BuiltInCategory.OST_GenericModel, "Generic Models", CategoryType.Model),
            (BuiltInCategory.OST_GenericModelTags, "Generic Model Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_Grids, "Grids", CategoryType.Annotation),
            (BuiltInCategory.OST_Levels, "Levels", CategoryType.Annotation),
            (BuiltInCategory.OST_LightingFixtures, "Lighting Fixtures", CategoryType.Model),
            (BuiltInCategory.OST_LightingFixtureTags, "Lighting Fixture Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_Lines, "Lines", CategoryType.Model),
            (BuiltInCategory.OST_Materials, "Materials", CategoryType.Internal),
            (BuiltInCategory.OST_MechanicalEquipment, "Mechanical Equipment", CategoryType.Model),
            (BuiltInCategory.OST_MechanicalEquipmentSet, "Mechanical Equipment Sets", CategoryType.Model),
            (BuiltInCategory.OST_MechanicalEquipmentTags, "Mechanical Equipment Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_FabricationDuctwork, "MEP Fabrication Ductwork", CategoryType.Model),
            (BuiltInCategory.OST_FabricationPipework, "MEP Fabrication Pipework", CategoryType.Model),
            (BuiltInCategory.OST_PipeAccessory, "Pipe Accessories", CategoryType.Model),
            (BuiltInCategory.OST_PipeAccessoryTags, "Pipe Accessory Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_PipeFitting, "Pipe Fittings", CategoryType.Model),
            (BuiltInCategory.OST_PipeFittingTags, "Pipe Fitting Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_PipeCurves, "Pipes", CategoryType.Model),
            (BuiltInCategory.OST_PipeSegments, "Pipe Segments", CategoryType.Internal),
            (BuiltInCategory.OST_PipeTags, "Pipe Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_PipingSystem, "Piping Systems", CategoryType.Model),
            (BuiltInCategory.OST_PlumbingFixtures, "Plumbing Fixtures", CategoryType.Model),
            (BuiltInCategory.OST_PlumbingFixtureTags, "Plumbing Fixture Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_ProjectInformation, "Project Information", CategoryType.Internal),
            (BuiltInCategory.OST_Roofs, "Roofs", CategoryType.Model),
            (BuiltInCategory.OST_Rooms, "Rooms", CategoryType.Model),
            (BuiltInCategory.OST_RoomTags, "Room Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_Sections, "Sections", CategoryType.Annotation),
            (BuiltInCategory.OST_Sheets, "Sheets", CategoryType.Internal),
            (BuiltInCategory.OST_MEPSpaces, "Spaces", CategoryType.Model),
            (BuiltInCategory.OST_SpecialityEquipment, "Specialty Equipment", CategoryType.Model),
            (BuiltInCategory.OST_Sprinklers, "Sprinklers", CategoryType.Model),
            (BuiltInCategory.OST_Stairs, "Stairs", CategoryType.Model),
            (BuiltInCategory.OST_StructuralColumns, "Structural Columns", CategoryType.Model),
            (BuiltInCategory.OST_StructuralColumnTags, "Structural Column Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_StructuralFoundation, "Structural Foundations", CategoryType.Model),
            (BuiltInCategory.OST_StructuralFraming, "Structural Framing", CategoryType.Model),
            (BuiltInCategory.OST_StructuralFramingTags, "Structural Framing Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_TextNotes, "Text Notes", CategoryType.Annotation),
            (BuiltInCategory.OST_TitleBlocks, "Title Blocks", CategoryType.Annotation),
            (BuiltInCategory.OST_Viewports, "Viewports", CategoryType.Annotation),
            (BuiltInCategory.OST_Views, "Views", CategoryType.Internal),
            (BuiltInCategory.OST_Walls, "Walls", CategoryType.Model),
            (BuiltInCategory.OST_WallTags, "Wall Tags", CategoryType.Annotation),
            (BuiltInCategory.OST_Windows, "Windows", CategoryType.Model),
            (BuiltInCategory.OST_WindowTags, "Window Tags", CategoryType.Annotation),
        };

        internal static IEnumerable<Category> Categories() => CategoryTable.Select(c => new Category(c.Id, c.Name, c.Type));

        internal static void Fill(Document doc, UnitSystem unitSystem)
        {
            using var t = new Transaction(doc, "New project");
            t.Start();

            doc.AddElement(new ProjectInfo());

            var levelType = doc.AddElement(new LevelType());
            levelType.Name = unitSystem == UnitSystem.Metric ? "8mm Head" : "1/4\" Head";
            var floorPlanType = Type(doc, new ViewFamilyType(ViewFamily.FloorPlan, "Floor Plan"), "Floor Plan");
            Type(doc, new ViewFamilyType(ViewFamily.CeilingPlan, "Ceiling Plan"), "Ceiling Plan");
            var threeDType = Type(doc, new ViewFamilyType(ViewFamily.ThreeDimensional, "3D View"), "3D View");
            Type(doc, new ViewFamilyType(ViewFamily.Section, "Section"), "Building Section");

            foreach (var (name, elevation) in new[] { ("Level 0", 0.0), ("Level 1", Mm(3000)) })
            {
                var level = doc.AddElement(new Level(elevation) { TypeIdValue = levelType.Id });
                level.Name = name;
                ViewPlan.Create(doc, floorPlanType.Id, level.Id);
            }
            View3D.CreateIsometric(doc, threeDType.Id);

            // An A1 title block: outer edge, a border 20 mm in on the binding side and 10 mm elsewhere, and the
            // title strip's divider 170 mm from the right edge.
            var (w, h) = (Mm(841), Mm(594));
            var titleBlock = LoadFamily(doc, "A1 metric", BuiltInCategory.OST_TitleBlocks, "A1");
            titleBlock.SymbolCurves.AddRange(Rectangle(0, 0, w, h));
            titleBlock.SymbolCurves.AddRange(Rectangle(Mm(20), Mm(10), w - Mm(10), h - Mm(10)));
            titleBlock.SymbolCurves.Add(Line.CreateBound(new XYZ(w - Mm(170), Mm(10), 0), new XYZ(w - Mm(170), h - Mm(10), 0)));
            ViewSheet.Create(doc, titleBlock.Id);

            Type(doc, new WallType(Mm(200)), "Generic - 200mm");
            Type(doc, new FloorType(Mm(150)), "Generic 150mm");
            Type(doc, new Autodesk.Revit.DB.Plumbing.PipeType(), "Default");
            Type(doc, new Autodesk.Revit.DB.Plumbing.PipingSystemType(), "Domestic Cold Water");
            Type(doc, new Autodesk.Revit.DB.Mechanical.DuctType(), "Default");
            Type(doc, new Autodesk.Revit.DB.Mechanical.DuctType { FamilyNameValue = "Round Duct" }, "Taps");
            Type(doc, new Autodesk.Revit.DB.Mechanical.MechanicalSystemType(), "Supply Air");
            Type(doc, new Autodesk.Revit.DB.Electrical.CableTrayType(), "Default");
            Type(doc, new Autodesk.Revit.DB.Electrical.ConduitType(), "Default");

            var door = LoadFamily(doc, "M_Single-Flush", BuiltInCategory.OST_Doors, "0915 x 2134mm");
            door.AddParameter(Parameter.Length(door, "Width", BuiltInParameter.FAMILY_WIDTH_PARAM, Mm(915)));
            door.AddParameter(Parameter.Length(door, "Height", BuiltInParameter.FAMILY_HEIGHT_PARAM, Mm(2134)));
            door.AddParameter(new Parameter(door, "Door Material", BuiltInParameter.INVALID, StorageType.ElementId,
                SpecTypeId.Reference.Material, ElementId.InvalidElementId));
            foreach (var material in new[] { "Concrete", "Glass" }) doc.AddElement(new Material()).Name = material;

            LoadFamily(doc, "M_Wall Tag", BuiltInCategory.OST_WallTags, "Standard");
            LoadFamily(doc, "M_Door Tag", BuiltInCategory.OST_DoorTags, "Standard");
            LoadFamily(doc, "M_Room Tag", BuiltInCategory.OST_RoomTags, "Room Tag");
            LoadFamily(doc, "M_Pipe Size Tag", BuiltInCategory.OST_PipeTags, "Standard");
            LoadFamily(doc, "M_Duct Size Tag", BuiltInCategory.OST_DuctTags, "Standard");
            LoadFamily(doc, "M_Cable Tray Size Tag", BuiltInCategory.OST_CableTrayTags, "Standard");
            LoadFamily(doc, "M_Conduit Size Tag", BuiltInCategory.OST_ConduitTags, "Standard");

            Type(doc, new DimensionType(DimensionStyleType.Linear), "Linear - 2.5mm Arial");

            t.Commit();
        }

        private static T Type<T>(Document doc, T type, string name) where T : ElementType
        {
            doc.AddElement(type);
            type.Name = name;
            return type;
        }

        /// <summary>A loaded family with one symbol, active as a template's families are.</summary>
        internal static FamilySymbol LoadFamily(Document doc, string familyName, BuiltInCategory category, string symbolName)
        {
            var family = doc.AddElement(new Family { FamilyCategoryValue = category });
            family.Name = familyName;
            var symbol = doc.AddElement(new FamilySymbol { FamilyId = family.Id, BuiltInCategoryValue = category, IsActive = true });
            symbol.Name = symbolName;
            return symbol;
        }

        private static IEnumerable<Curve> Rectangle(double x0, double y0, double x1, double y1)
        {
            var corners = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
            for (var i = 0; i < 4; i++) yield return Line.CreateBound(corners[i], corners[(i + 1) % 4]);
        }
    }
}
