// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Built-in categories and parameters, with the names and storage the stand-in gives them.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Columns = -2000100,
        OST_GenericModel = -2000151,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_Materials = -2000700,
        OST_Lines = -2000051,
        OST_SketchLines = -2000045,
        OST_Fascia = -2000450,
        OST_Gutter = -2000451,
        OST_RoofSoffit = -2000452,
        OST_EdgeSlab = -2000453,
        OST_StructuralColumns = -2001330,
        OST_StructuralFraming = -2001320,
        OST_Toposolid = -2001352,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001203,
        FAMILY_LEVEL_PARAM = -1001352,
        INSTANCE_ELEVATION_PARAM = -1001360,
        INSTANCE_FREE_HOST_OFFSET_PARAM = -1001364,
        INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM = -1001370,
        SCHEDULE_LEVEL_PARAM = -1001371,
        SCHEDULE_BASE_LEVEL_PARAM = -1001372,
    }

    internal static class BuiltInCategories
    {
        /// <summary>
        /// A category missing from this switch gets its enum identifier, not the display name Revit
        /// would give it.
        /// </summary>
        internal static string DisplayName(BuiltInCategory category)
        {
            switch (category)
            {
                case BuiltInCategory.OST_Walls: return "Walls";
                case BuiltInCategory.OST_Floors: return "Floors";
                case BuiltInCategory.OST_Roofs: return "Roofs";
                case BuiltInCategory.OST_Columns: return "Columns";
                case BuiltInCategory.OST_GenericModel: return "Generic Models";
                case BuiltInCategory.OST_Levels: return "Levels";
                case BuiltInCategory.OST_Views: return "Views";
                case BuiltInCategory.OST_Materials: return "Materials";
                case BuiltInCategory.OST_Lines: return "Lines";
                case BuiltInCategory.OST_SketchLines: return "Sketch";
                case BuiltInCategory.OST_Fascia: return "Fascias";
                case BuiltInCategory.OST_Gutter: return "Gutters";
                case BuiltInCategory.OST_RoofSoffit: return "Roof Soffits";
                case BuiltInCategory.OST_EdgeSlab: return "Slab Edges";
                case BuiltInCategory.OST_StructuralColumns: return "Structural Columns";
                case BuiltInCategory.OST_StructuralFraming: return "Structural Framing";
                case BuiltInCategory.OST_Toposolid: return "Toposolid";
                default: return category.ToString();
            }
        }
    }

    internal static class BuiltInParameters
    {
        /// <summary>
        /// A parameter missing from this switch gets its enum identifier as its name,
        /// StorageType.None and an empty data type. In Revit, each built-in parameter has its own
        /// name and storage type.
        /// </summary>
        internal static (string name, StorageType storageType, ForgeTypeId dataType) Describe(BuiltInParameter parameter)
        {
            switch (parameter)
            {
                case BuiltInParameter.ALL_MODEL_MARK: return ("Mark", StorageType.String, SpecTypeId.String.Text);
                case BuiltInParameter.FAMILY_LEVEL_PARAM: return ("Level", StorageType.ElementId, new ForgeTypeId());
                case BuiltInParameter.INSTANCE_ELEVATION_PARAM: return ("Elevation from Level", StorageType.Double, SpecTypeId.Length);
                case BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM: return ("Offset from Host", StorageType.Double, SpecTypeId.Length);
                case BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM: return ("Schedule Level", StorageType.ElementId, new ForgeTypeId());
                case BuiltInParameter.SCHEDULE_LEVEL_PARAM: return ("Schedule Level", StorageType.ElementId, new ForgeTypeId());
                case BuiltInParameter.SCHEDULE_BASE_LEVEL_PARAM: return ("Base Level", StorageType.ElementId, new ForgeTypeId());
                default: return (parameter.ToString(), StorageType.None, new ForgeTypeId());
            }
        }
    }
}
