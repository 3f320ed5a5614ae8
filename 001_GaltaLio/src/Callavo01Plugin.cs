/*
 * Declares the enumerations for the plug-in's editing choices: the current mouse action, the
 * selection style, which vertices a selection takes, soft-edit falloff, colouring and distance
 * measure, and straightening modes. There is no logic here; each enum is a named list of options.
 * MouseAction, SelectionStyle, SelectionVertices and StraightenMode are internal, and the three
 * SoftEdit enums are public.
 */
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

using Callavo;



using PlugIn = Rhino.PlugIns.PlugIn;
using Label = Eto.Forms.Label;
using TextBox = Eto.Forms.TextBox;
using Button = Eto.Forms.Button;
using ComboBox = Eto.Forms.DropDown;
using Mesh = Rhino.Geometry.Mesh;
using Point3d = Rhino.Geometry.Point3d;
using Vector3d = Rhino.Geometry.Vector3d;
using Rectangle = Eto.Drawing.Rectangle;
using Plane = Rhino.Geometry.Plane;
using Eto.Drawing;
using Line = Rhino.Geometry.Line;
using Point = Rhino.Geometry.Point;
using Eto.Forms;
using GroupBox = Eto.Forms.GroupBox;

namespace GaltaLio
{
    internal enum MouseAction
    {
        /// <summary>
        /// None is the first member and so has value zero, which means an unassigned MouseAction
        /// field reads as None.
        /// </summary>
        None,
        RectSelection,
        BrushSelection,
        VertexMove,
        VertexRotate,
        VertexScaleX,
        VertexScaleY,
        Warping
    }

    internal enum SelectionStyle
    {
        Rect,
        Brush,
        Warp
    }

    internal enum SelectionVertices
    {
        All,
        Edges,
        Inners,
        Island
    }

    public enum SoftEditMode
    {
        Linear,
        Smooth,
        Sphere,
        Constant,
        Noise
    }

    public enum SoftEditColors
    {
        None,
        Selection,
        Heatmap
    }

    public enum SoftEditDistance
    {
        Radius,
        Edge
    }

    internal enum StraightenMode
    {
        FitLine,
        AlongX,
        AlongY
    }
}
