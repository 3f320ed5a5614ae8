// Stand-in for RhinoCommon (Rhino can't be had here): Rhino.Collections lists, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Collections
{
    public class RhinoList<T> : List<T>
    {
        public RhinoList() { }
        public RhinoList(int capacity) : base(capacity) { }
        public RhinoList(IEnumerable<T> items) : base(items) { }
        public T First => Count > 0 ? this[0] : default(T);
        public T Last => Count > 0 ? this[Count - 1] : default(T);
        public RhinoList<T> Duplicate() => new RhinoList<T>(this);
        public void SetAllX() { }
    }

    public class Point3dList : RhinoList<Point3d>
    {
        public Point3dList() { }
        public Point3dList(int capacity) : base(capacity) { }
        public Point3dList(IEnumerable<Point3d> points) : base(points) { }
        public Point3dList(params Point3d[] points) : base(points) { }
        public new Point3dList Duplicate() => new Point3dList(this);
        public void Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public BoundingBox BoundingBox => new BoundingBox(this);
        public int ClosestIndex(Point3d p) => ClosestIndexInList(this, p);
        public static int ClosestIndexInList(IList<Point3d> list, Point3d p)
        {
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < list.Count; i++) { double d = list[i].DistanceToSquared(p); if (d < bd) { bd = d; best = i; } }
            return best;
        }
        public static Point3d ClosestPointInList(IEnumerable<Point3d> list, Point3d p) { var l = list.ToList(); int i = ClosestIndexInList(l, p); return i < 0 ? Point3d.Unset : l[i]; }
        public void Transform(Transform xf) { for (int i = 0; i < Count; i++) this[i] = xf * this[i]; }
        public void SetAllZ(double z) { for (int i = 0; i < Count; i++) this[i] = new Point3d(this[i].X, this[i].Y, z); }
        /// <summary>
        /// Each of these gives a new array, so writing into it leaves the points unchanged;
        /// RhinoCommon's X, Y and Z accessors write through to the list.
        /// </summary>
        public double[] X => this.Select(p => p.X).ToArray();
        public double[] Y => this.Select(p => p.Y).ToArray();
        public double[] Z => this.Select(p => p.Z).ToArray();
    }
}
