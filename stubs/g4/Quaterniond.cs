// Stand-in for geometry4Sharp's Quaterniond (not served by any registry): the members the laces code calls.
using System;

namespace g4
{
    public struct Quaterniond
    {
        public double x, y, z, w;

        public Quaterniond(double x, double y, double z, double w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }

        /// <summary>Spherical interpolation along the shorter arc between two unit quaternions.</summary>
        public static Quaterniond Slerp(Quaterniond a, Quaterniond b, double t)
        {
            double dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0)
            {
                dot = -dot;
                b = new Quaterniond(-b.x, -b.y, -b.z, -b.w);
            }
            double wa = 1 - t, wb = t;
            if (dot < 0.9995)
            {
                double angle = Math.Acos(dot), sin = Math.Sin(angle);
                wa = Math.Sin((1 - t) * angle) / sin;
                wb = Math.Sin(t * angle) / sin;
            }
            var r = new Quaterniond(wa * a.x + wb * b.x, wa * a.y + wb * b.y, wa * a.z + wb * b.z, wa * a.w + wb * b.w);
            double len = Math.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
            return len > 0 ? new Quaterniond(r.x / len, r.y / len, r.z / len, r.w / len) : r;
        }
    }
}
