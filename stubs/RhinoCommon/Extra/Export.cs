// Stand-in for Rhino (Rhino can't be had here): Rhino's own -ExportWithOrigin command, written from what the project calls.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Rhino.Commands
{
    /// <summary>
    /// Rhino's -ExportWithOrigin for an Adobe Illustrator file: origin point, file name, then Name=Value options up to
    /// Enter (Unit=point or millimeter); writes the selected curves, relative to the origin, as Illustrator (PostScript) paths.
    /// </summary>
    sealed class ExportWithOriginCommand : Command
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterBuiltIn() => Register(new ExportWithOriginCommand());

        public override string EnglishName => "ExportWithOrigin";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var gp = new GetPoint();
            if (gp.Get() != GetResult.Point) return Result.Cancel;
            var origin = gp.Point();
            var gs = new GetString();
            if (gs.Get() != GetResult.String) return Result.Cancel;
            var file = gs.StringResult();
            double scale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Inches) * 72;
            gs.AcceptNothing(true);
            GetResult r;
            while ((r = gs.Get()) == GetResult.String)
            {
                var kv = gs.StringResult().Split('=');
                if (kv.Length == 2 && kv[0].TrimStart('_', '-').Equals("Unit", StringComparison.OrdinalIgnoreCase) && kv[1].TrimStart('_').StartsWith("mil", StringComparison.OrdinalIgnoreCase))
                    scale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
            }
            if (r == GetResult.Cancel) return Result.Cancel;

            string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
            var paths = new StringBuilder();
            var box = BoundingBox.Empty;
            foreach (var curve in doc.Objects.GetSelectedObjects(false, false).Select(o => o.Geometry).OfType<Curve>())
            {
                var pts = curve.TryGetPolyline(out Polyline pl) ? pl.ToArray() : curve.DivideByCount(64, true).Select(curve.PointAt).ToArray();
                for (int i = 0; i < pts.Length; i++)
                {
                    var p = (pts[i] - origin) * scale;
                    box.Union(new Point3d(p.X, p.Y, 0));
                    paths.Append($"{F(p.X)} {F(p.Y)} {(i == 0 ? "m" : "l")}\n");
                }
                paths.Append("S\n");
            }
            if (!box.IsValid) box = new BoundingBox(Point3d.Origin, Point3d.Origin);
            // Whatever extension the file name has, this always writes this PostScript text, while
            // Rhino's own export picks the file format from the extension.
            File.WriteAllText(file, "%!PS-Adobe-3.0\n%%Creator: Rhino stand-in\n" +
                $"%%BoundingBox: {Math.Floor(box.Min.X)} {Math.Floor(box.Min.Y)} {Math.Ceiling(box.Max.X)} {Math.Ceiling(box.Max.Y)}\n%%EndComments\n" +
                "0 G 1 w\n" + paths + "%%EOF\n");
            return Result.Success;
        }
    }
}
