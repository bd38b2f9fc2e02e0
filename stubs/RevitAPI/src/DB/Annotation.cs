// Part of the Revit API stand-in (RevitAPI.dll): tags and dimensions, view-specific elements that annotate
// model elements, and the creation document's NewDimension.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public partial class IndependentTag : Element
    {
        private XYZ _headPosition;
        private bool _hasLeader;
        private LeaderEndCondition _leaderEndCondition = LeaderEndCondition.Attached;
        private readonly Dictionary<ElementId, XYZ> _leaderElbows = new();

        internal IndependentTag(IList<Reference> references, XYZ headPosition, bool hasLeader, TagOrientation orientation)
        {
            TaggedReferences = references.ToList();
            _headPosition = headPosition;
            _hasLeader = hasLeader;
            TagOrientation = orientation;
        }

        internal List<Reference> TaggedReferences { get; }

        /// <summary>Each category independent tags can tag and the category of its tags; rooms take room tags instead.</summary>
        internal static readonly Dictionary<BuiltInCategory, BuiltInCategory> TagCategories = new()
        {
            [BuiltInCategory.OST_Walls] = BuiltInCategory.OST_WallTags,
            [BuiltInCategory.OST_Doors] = BuiltInCategory.OST_DoorTags,
            [BuiltInCategory.OST_Windows] = BuiltInCategory.OST_WindowTags,
            [BuiltInCategory.OST_Floors] = BuiltInCategory.OST_FloorTags,
            [BuiltInCategory.OST_Furniture] = BuiltInCategory.OST_FurnitureTags,
            [BuiltInCategory.OST_PipeCurves] = BuiltInCategory.OST_PipeTags,
            [BuiltInCategory.OST_FlexPipeCurves] = BuiltInCategory.OST_PipeTags,
            [BuiltInCategory.OST_PipeFitting] = BuiltInCategory.OST_PipeFittingTags,
            [BuiltInCategory.OST_PipeAccessory] = BuiltInCategory.OST_PipeAccessoryTags,
            [BuiltInCategory.OST_DuctCurves] = BuiltInCategory.OST_DuctTags,
            [BuiltInCategory.OST_FlexDuctCurves] = BuiltInCategory.OST_DuctTags,
            [BuiltInCategory.OST_DuctFitting] = BuiltInCategory.OST_DuctFittingTags,
            [BuiltInCategory.OST_DuctTerminal] = BuiltInCategory.OST_DuctTerminalTags,
            [BuiltInCategory.OST_DuctAccessory] = BuiltInCategory.OST_DuctAccessoryTags,
            [BuiltInCategory.OST_MechanicalEquipment] = BuiltInCategory.OST_MechanicalEquipmentTags,
            [BuiltInCategory.OST_PlumbingFixtures] = BuiltInCategory.OST_PlumbingFixtureTags,
            [BuiltInCategory.OST_ElectricalEquipment] = BuiltInCategory.OST_ElectricalEquipmentTags,
            [BuiltInCategory.OST_LightingFixtures] = BuiltInCategory.OST_LightingFixtureTags,
            [BuiltInCategory.OST_CableTray] = BuiltInCategory.OST_CableTrayTags,
            [BuiltInCategory.OST_CableTrayFitting] = BuiltInCategory.OST_CableTrayFittingTags,
            [BuiltInCategory.OST_Conduit] = BuiltInCategory.OST_ConduitTags,
            [BuiltInCategory.OST_ConduitFitting] = BuiltInCategory.OST_ConduitFittingTags,
            [BuiltInCategory.OST_StructuralFraming] = BuiltInCategory.OST_StructuralFramingTags,
            [BuiltInCategory.OST_StructuralColumns] = BuiltInCategory.OST_StructuralColumnTags,
            [BuiltInCategory.OST_GenericModel] = BuiltInCategory.OST_GenericModelTags,
        };

        public TagOrientation TagOrientation { get; set; }

        public XYZ TagHeadPosition
        {
            get => _headPosition;
            set { var old = _headPosition; Modify(() => _headPosition = value, () => _headPosition = old); }
        }

        public bool HasLeader
        {
            get => _hasLeader;
            set { var old = _hasLeader; Modify(() => _hasLeader = value, () => _hasLeader = old); }
        }

        public LeaderEndCondition LeaderEndCondition
        {
            get => _leaderEndCondition;
            set
            {
                if (!_hasLeader)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tag has no leader.");
                var old = _leaderEndCondition;
                Modify(() => _leaderEndCondition = value, () => _leaderEndCondition = old);
            }
        }

        /// <summary>The tag shows the tagged element's type name, as the template's tags label it.</summary>
        public string TagText =>
            TaggedReferences.Select(r => Document.GetElement(r.ElementId)).FirstOrDefault(e => e is not null)?.Name ?? string.Empty;

        public IList<Reference> GetTaggedReferences() => TaggedReferences.ToList();

        public ISet<ElementId> GetTaggedLocalElementIds() => TaggedReferences.Select(r => r.ElementId).ToHashSet();

        /// <summary>Only a free leader end has a position of its own; an attached one follows its element.</summary>
        public XYZ GetLeaderEnd(Reference referenceTagged)
        {
            // The reference is ignored and the tag head's position is returned; Revit returns the
            // free leader end's own point for the tagged reference.
            if (!_hasLeader || _leaderEndCondition != LeaderEndCondition.Free)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The leader end is not free.");
            return _headPosition;
        }

        public void SetLeaderElbow(Reference referenceTagged, XYZ elbowPosition)
        {
            if (!_hasLeader)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tag has no leader.");
            var key = referenceTagged.ElementId;
            var had = _leaderElbows.TryGetValue(key, out var old);
            Modify(() => _leaderElbows[key] = elbowPosition, () => { if (had) _leaderElbows[key] = old!; else _leaderElbows.Remove(key); });
        }

        /// <summary>
        /// A zero-size box at the tag head, whatever the view; Revit's box covers the tag's drawn
        /// graphics.
        /// </summary>
        public override BoundingBoxXYZ? get_BoundingBox(View? view) => new() { Min = _headPosition, Max = _headPosition };

        internal override bool DependsOn(ElementId id) => base.DependsOn(id) || TaggedReferences.Any(r => r.ElementId == id);

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            if (document.GetElement(symbolId) is not FamilySymbol symbol || document.Settings.Categories.Find(symbol.BuiltInCategoryValue) is not { IsTagCategory: true })
                throw new Autodesk.Revit.Exceptions.ArgumentException("symbolId is not a tag type.", nameof(symbolId));
            var host = TaggableElement(document, ownerDBViewId, referenceToTag);
            if (!TagCategories.TryGetValue(host.BuiltInCategoryValue, out var tagCategory) || tagCategory != symbol.BuiltInCategoryValue)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tag type cannot tag this element.", nameof(symbolId));
            return Place(document, symbol, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        /// <summary>Tags by category with the first tag type loaded for the element's category.</summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
            TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var host = TaggableElement(document, ownerDBViewId, referenceToTag);
            // Only tagging by category is accepted in this stub; Revit's IndependentTag.Create
            // also takes the multi-category and material modes when a matching tag type is loaded.
            if (tagMode != TagMode.TM_ADDBY_CATEGORY || !TagCategories.TryGetValue(host.BuiltInCategoryValue, out var tagCategory))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be tagged in this mode.", nameof(referenceToTag));
            var symbol = document.AllElements.OfType<FamilySymbol>().FirstOrDefault(s => s.BuiltInCategoryValue == tagCategory)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is no tag type loaded for the category of the element.");
            return Place(document, symbol, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        private static Element TaggableElement(Document document, ElementId viewId, Reference reference)
        {
            if (document.GetElement(viewId) is not View view || view is ViewSheet)
                throw new Autodesk.Revit.Exceptions.ArgumentException("ownerDBViewId is not a view that can hold tags.", nameof(viewId));
            if (view is View3D { IsLocked: false })
                throw new Autodesk.Revit.Exceptions.ArgumentException("Tags can be placed in 3D views only when they are locked.", nameof(viewId));
            return document.GetElement(reference.ElementId)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not name an element.", nameof(reference));
        }

        private static IndependentTag Place(Document document, FamilySymbol symbol, ElementId viewId, Reference reference,
            bool addLeader, TagOrientation orientation, XYZ point)
        {
            var tag = new IndependentTag(new List<Reference> { reference }, point, addLeader, orientation)
            {
                BuiltInCategoryValue = symbol.BuiltInCategoryValue,
                TypeIdValue = symbol.Id,
                OwnerViewId = viewId,
            };
            return document.AddElement(tag);
        }
    }

    public partial class DimensionType : ElementType
    {
        internal DimensionType(DimensionStyleType styleType)
        {
            BuiltInCategoryValue = BuiltInCategory.OST_Dimensions;
            StyleType = styleType;
            FamilyNameValue = styleType == DimensionStyleType.Linear ? "Linear Dimension Style" : styleType + " Dimension Style";
        }

        public DimensionStyleType StyleType { get; }
    }

    public partial class Dimension : Element
    {
        internal Dimension(Line curve, ReferenceArray references)
        {
            BuiltInCategoryValue = BuiltInCategory.OST_Dimensions;
            Curve = curve;
            References = references;
        }

        public Curve Curve { get; }
        public ReferenceArray References { get; }
        public DimensionType DimensionType => (DimensionType)Document.GetElement(TypeIdValue)!;

        public override BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBoxXYZ.Around(new[] { Curve.GetEndPoint(0), Curve.GetEndPoint(1) });

        internal override bool DependsOn(ElementId id) => base.DependsOn(id) || References.Items.Any(r => r.ElementId == id);
    }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>The creation methods a document offers through Document.Create.</summary>
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;

        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        public Dimension NewDimension(View view, Line line, ReferenceArray references) =>
            NewDimension(view, line, references,
                _document.AllElements.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has no linear dimension type."));

        /// <summary>
        /// A dimension needs two or more geometric references (curves, faces, end points); a reference to a
        /// whole element is not one, as Revit reports.
        /// </summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (view is null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(view));
            if (view is ViewSheet || view is View3D { IsLocked: false })
                throw new Autodesk.Revit.Exceptions.ArgumentException("Dimensions cannot be created in this view.", nameof(view));
            if (references.Size < 2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Invalid number of references.", nameof(references));
            if (references.Items.Any(r => r.Kind == ReferenceKind.Element || _document.GetElement(r.ElementId) is null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("One or more references are not geometric references.", nameof(references));
            var copy = new ReferenceArray();
            foreach (var reference in references.Items) copy.Append(reference);
            return _document.AddElement(new Dimension(line, copy) { TypeIdValue = dimensionType.Id, OwnerViewId = view.Id });
        }
    }
}
