// Stand-in for RhinoCommon (Rhino can't be had here): type declarations; members live in the area files beside this one.
namespace Rhino.Geometry
{
    public partial class Curve : GeometryBase { }
    public partial class LineCurve : Curve { }
    public partial class PolylineCurve : Curve { }
    public partial class NurbsCurve : Curve { }
    public partial class ArcCurve : Curve { }
    public partial class PolyCurve : Curve { }
    public partial class Mesh : GeometryBase { }
    public partial class Brep : GeometryBase { }
    public partial class Surface : GeometryBase { }
    public partial class NurbsSurface : Surface { }
    public partial class SubD : GeometryBase { }
    public partial class Extrusion : Surface { }
    public partial class Point : GeometryBase { }
    public partial class PointCloud : GeometryBase { }
    public partial class AnnotationBase : GeometryBase { }
    public partial class TextEntity : AnnotationBase { }
    public partial class InstanceReferenceGeometry : GeometryBase { }
    public partial class MeshingParameters { }
    public partial class MeshPoint { }
    public partial class RTree { }
    public abstract partial class SpaceMorph { }
    public partial class CurveBooleanRegions { }
}
namespace Rhino.Geometry.Morphs
{
    public partial class FlowSpaceMorph : SpaceMorph { }
}
namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection { }
    public partial class CurveIntersections { }
    public partial class IntersectionEvent { }
}
namespace Rhino
{
    public partial class RhinoDoc { }
    public static partial class RhinoApp { }
    public partial class PersistentSettings { }
}
namespace Rhino.DocObjects
{
    public partial class RhinoObject : Rhino.Runtime.CommonObject { }
    public partial class MeshObject : RhinoObject { }
    public partial class CurveObject : RhinoObject { }
    public partial class BrepObject : RhinoObject { }
    public partial class PointObject : RhinoObject { }
    public partial class GripObject : RhinoObject { }
    public partial class ObjRef { }
    public partial class ObjectAttributes : Rhino.Runtime.CommonObject { }
    public partial class Layer : DocComponent { }
    public partial class Material : DocComponent { }
    public partial class Texture : Rhino.Runtime.CommonObject { }
    public partial class DimensionStyle : DocComponent { }
    public partial class HistoryRecord { }
    public partial class ViewportInfo { }
    public partial class TextureMapping { }
}
namespace Rhino.DocObjects.Custom
{
    public partial class UserData { }
    public partial class UserDataList { }
}
namespace Rhino.Collections
{
    public partial class ArchivableDictionary { }
}
namespace Rhino.FileIO
{
    public partial class BinaryArchiveReader { }
    public partial class BinaryArchiveWriter { }
    public partial class BinaryArchiveFile { }
    public partial class File3dm { }
    public partial class FileWriteOptions { }
    public partial class FileReadOptions { }
}
namespace Rhino.Display
{
    public partial class DisplayConduit { }
    public partial class DisplayPipeline { }
    public partial class DisplayMaterial { }
    public partial class RhinoViewport { }
    public partial class DrawEventArgs : System.EventArgs { }
    public partial class CalculateBoundingBoxEventArgs : DrawEventArgs { }
}
namespace Rhino.Render
{
    public partial class RenderContent { }
    public partial class RenderTexture : RenderContent { }
    public partial class RenderMaterial : RenderContent { }
}
namespace Rhino.Commands
{
    public abstract partial class Command { }
}
namespace Rhino.PlugIns
{
    public abstract partial class PlugIn { }
}
namespace Rhino.Input.Custom
{
    public partial class GetBaseClass { }
    public partial class GetPoint : GetBaseClass { }
    public partial class GetObject : GetBaseClass { }
}
