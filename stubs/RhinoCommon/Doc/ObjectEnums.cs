// Stand-in for RhinoCommon (Rhino can't be had here): document object enums, written from what the project calls.
using System;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 16, Mesh = 32, Light = 256, Annotation = 512,
        InstanceDefinition = 2048, InstanceReference = 4096, TextDot = 8192, Grip = 16384, Detail = 32768, Hatch = 65536,
        MorphControl = 131072, SubD = 262144, BrepLoop = 524288, BrepVertex = 1048576, PolysrfFilter = 2097152, EdgeFilter = 4194304,
        PolyedgeFilter = 8388608, MeshVertex = 16777216, MeshEdge = 33554432, MeshFace = 67108864, Cage = 134217728,
        Phantom = 268435456, ClipPlane = 536870912, Extrusion = 1073741824, AnyObject = 4294967295
    }

    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
    public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3 }
    public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }
    public enum TextureType { None = 0, Bitmap = 1, Diffuse = 1, Bump = 2, Transparency = 3, Opacity = 3, Emap = 86, PBR_BaseColor = 1, PBR_Subsurface = 10, PBR_SubsurfaceScattering = 11, PBR_SubsurfaceScatteringRadius = 12, PBR_Metallic = 13, PBR_Specular = 14, PBR_SpecularTint = 15, PBR_Roughness = 16, PBR_Anisotropic = 17, PBR_Anisotropic_Rotation = 18, PBR_Sheen = 19, PBR_SheenTint = 20, PBR_Clearcoat = 21, PBR_ClearcoatRoughness = 22, PBR_OpacityIor = 23, PBR_OpacityRoughness = 24, PBR_Emission = 25, PBR_AmbientOcclusion = 26, PBR_Displacement = 28, PBR_ClearcoatBump = 29, PBR_Alpha = 30 }
    public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2, Auto = 3 }
    public enum TextVerticalAlignment { Top = 0, MiddleOfTop = 1, BottomOfTop = 2, Middle = 3, MiddleOfBottom = 4, Bottom = 5, BottomOfBoundingBox = 6 }
    public enum ActiveSpace { None = 0, ModelSpace = 1, PageSpace = 2 }
    public enum SelectionMethod { Other = 0, MousePick = 1, WindowBox = 2, CrossingBox = 3 }
}

namespace Rhino.Geometry
{
    public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }
}
