// Part of the Revit API stand-in (RevitAPI.dll): creating pipes and ducts between two points, with their type,
// system type, level and size parameters.
namespace Autodesk.Revit.DB
{
    public partial class MEPCurve
    {
        internal ElementId SystemTypeId { get; private set; } = ElementId.InvalidElementId;

        /// <summary>Places a new pipe or duct; Revit's minimum MEP curve length is 1/10 inch.</summary>
        internal static T Place<T>(T curve, Document document, ElementId systemTypeId, ElementId typeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
            where T : MEPCurve
        {
            if (document.GetElement(levelId) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The ElementId levelId is not a Level.", nameof(levelId));
            if (startPoint.DistanceTo(endPoint) < 1.0 / 120)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The points of startPoint and endPoint are too close.", nameof(endPoint));
            curve.TypeIdValue = typeId;
            curve.LevelIdValue = levelId;
            curve.SystemTypeId = systemTypeId;
            curve.Location = new LocationCurve(Line.CreateBound(startPoint, endPoint));
            curve.AddParameter(CreatedParameters.CurveLength(curve));
            return curve;
        }

        internal override bool DependsOn(ElementId id) => base.DependsOn(id) || SystemTypeId == id;
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe
    {
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (document.GetElement(systemTypeId) is not PipingSystemType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The systemTypeId is not valid piping system type.", nameof(systemTypeId));
            if (document.GetElement(pipeTypeId) is not PipeType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The pipe type pipeTypeId is not valid pipe type.", nameof(pipeTypeId));
            var pipe = Place(new Pipe(), document, systemTypeId, pipeTypeId, levelId, startPoint, endPoint);
            // A new pipe takes the first size of its routing; the stand-in's is DN100.
            pipe.AddParameter(new Parameter(pipe, "Diameter", BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, StorageType.Double, SpecTypeId.PipeSize, 100 / 304.8));
            return document.AddElement(pipe);
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Duct
    {
        /// <summary>A round duct type's ducts have a diameter, the others a width and a height.</summary>
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (document.GetElement(systemTypeId) is not MechanicalSystemType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The systemTypeId is not valid HVAC system type.", nameof(systemTypeId));
            if (document.GetElement(ductTypeId) is not DuctType type)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The duct type ductTypeId is not valid duct type.", nameof(ductTypeId));
            var duct = Place(new Duct(), document, systemTypeId, ductTypeId, levelId, startPoint, endPoint);
            // Every new duct gets 300 mm (300/304.8 feet) for each of its size parameters here,
            // and its shape is judged by its type's family name; Revit takes a duct type's shape
            // from its Shape property.
            var size = 300 / 304.8;
            if (type.FamilyName.StartsWith("Round", StringComparison.OrdinalIgnoreCase))
            {
                duct.AddParameter(new Parameter(duct, "Diameter", BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, StorageType.Double, SpecTypeId.DuctSize, size));
            }
            else
            {
                duct.AddParameter(new Parameter(duct, "Width", BuiltInParameter.RBS_CURVE_WIDTH_PARAM, StorageType.Double, SpecTypeId.DuctSize, size));
                duct.AddParameter(new Parameter(duct, "Height", BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, StorageType.Double, SpecTypeId.DuctSize, size));
            }
            return document.AddElement(duct);
        }
    }
}
