// Part of the Revit API stand-in (RevitAPI.dll): the enumerations of Autodesk.Revit.DB that the add-in uses.
namespace Autodesk.Revit.DB;

/// <summary>
/// Revit's built-in parameter ids. The numeric values here are the stand-in's own; callers use the names.
/// </summary>
public enum BuiltInParameter : long
{
    INVALID = -1,
    ALL_MODEL_INSTANCE_COMMENTS = -1010106,
    ALL_MODEL_MARK = -1001203,
    LEVEL_ELEV = -1007000,
    VIEW_SCALE = -1005110,
    VIEW_DISCIPLINE = -1005163,
    SHEET_NUMBER = -1007401,
    SHEET_NAME = -1007400,
    VIEWPORT_SHEET_NUMBER = -1005207,
    PROJECT_NAME = -1006903,
    PROJECT_NUMBER = -1006904,
    CLIENT_NAME = -1006905,
    CURVE_ELEM_LENGTH = -1004005,
    FAMILY_WIDTH_PARAM = -1001301,
    FAMILY_HEIGHT_PARAM = -1001300,
    WALL_ATTR_WIDTH_PARAM = -1001000,
    FLOOR_ATTR_DEFAULT_THICKNESS_PARAM = -1001001,
}

public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }

public enum UnitSystem { Imperial = 0, Metric = 1 }

public enum ViewType
{
    Undefined = 0,
    FloorPlan = 1,
    CeilingPlan = 2,
    Elevation = 3,
    ThreeD = 4,
    Schedule = 5,
    DrawingSheet = 6,
    ProjectBrowser = 7,
    Report = 8,
    DraftingView = 10,
    Legend = 11,
    EngineeringPlan = 115,
    AreaPlan = 116,
    Section = 117,
    Detail = 118,
    Internal = 214,
}

public enum ViewFamily
{
    Invalid = 0,
    ThreeDimensional = 102,
    Walkthrough = 103,
    ImageView = 104,
    Schedule = 105,
    CostReport = 106,
    Legend = 108,
    Elevation = 109,
    Section = 110,
    Detail = 111,
    FloorPlan = 112,
    CeilingPlan = 113,
    AreaPlan = 114,
    StructuralPlan = 115,
    Drafting = 116,
    Sheet = 117,
}

public enum ViewDiscipline
{
    Architectural = 1,
    Structural = 2,
    Mechanical = 4,
    Electrical = 8,
    Plumbing = 16,
    Coordination = 4095,
}

public enum TemporaryViewMode
{
    RevealHiddenElements = 0,
    TemporaryHideIsolate = 1,
    WorksharingDisplay = 2,
    RevealConstraints = 3,
    TemporaryViewProperties = 4,
}

public enum ShellLayerType { Interior = 0, Exterior = 1 }

public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }

public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }

public enum LeaderEndCondition { Attached = 0, Free = 1 }

public enum DimensionStyleType { Linear = 0, Angular = 1, Radial = 2, ArcLength = 3, SpotElevation = 4, SpotCoordinate = 5, Diameter = 7, LinearFixed = 9 }

public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }

public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }

public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2, WaitForUserInput = 3 }

public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
