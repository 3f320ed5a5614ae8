/*
 * Caches one prepared Remapper per ordered pair of source and target object ids, so each pair's UV
 * meshes are fetched and prepared once. AcquireRemapper returns a cached entry or builds one, and
 * Clear or DeleteCache drop entries so the next call rebuilds them.
 */
using Callavo;
using Rhino;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;

namespace GaltaLio
{
    static public class RemapperCache
    {
        static Dictionary<RemapperKey, Remapper> s_remappers = new Dictionary<RemapperKey, Remapper>();

        static public Remapper AcquireRemapper(RhinoDoc doc, Guid sourceId, Guid targetId)
        {
            // Order matters: (A, B) and (B, A) are separate keys.
            var key = new RemapperKey(sourceId, targetId);
            Remapper val;
            if (s_remappers.TryGetValue(key, out val))
                return val;

            var remapper = CreateRemapper(doc, sourceId, targetId);
            // Only successful builds are cached, so a failing pair is retried on every call.
            if (remapper != null)
            {
                key = new RemapperKey(sourceId, targetId);
                s_remappers.Add(key, remapper);
            }
            return remapper;
        }

        static public void Clear()
        {
            s_remappers.Clear();
        }

        static public void DeleteCache(Guid sourceId, Guid targetId)
        {
            var key = new RemapperKey(sourceId,targetId);
            // Removing a key that is absent does nothing.
            s_remappers.Remove(key);
        }

        static private Remapper CreateRemapper(RhinoDoc doc, Guid sourceId, Guid targetId)
        {
            // Returns null if either id is empty, either object is missing, or either object
            // yields no UV mesh.
            if (targetId == Guid.Empty || sourceId == Guid.Empty)
                return null;

            var remapper = new Remapper(0.1f, 0.1f);

            var obj = doc.Objects.FindId(sourceId);
            if (obj == null)
                return null;
            var sourceMesh = UvUtils.GetCorrectUvMesh(obj);
            if (sourceMesh == null)
                return null;
            remapper.SetSourceMesh(sourceMesh);

            obj = doc.Objects.FindId(targetId);
            if (obj == null)
                return null;
            var targetMesh = UvUtils.GetCorrectUvMesh(obj);
            if (targetMesh == null)
                return null;
            remapper.SetTargetMesh(targetMesh);
            // Prepare runs only after both meshes are set.
            remapper.Prepare();
            return remapper;
        }
    }

    public class RemapperKey : IEquatable<RemapperKey>
    {
        public Guid SourceId { get; set; }
        public Guid TargetId { get; set; }

        public RemapperKey(Guid sourceId, Guid targetId)
        {
            SourceId = sourceId;
            TargetId = targetId;
        }

        public bool Equals(RemapperKey other)
        {
            // Keys match when both ids match in the same order; the dictionary compares keys
            // through this IEquatable method.
            return SourceId == other.SourceId && TargetId == other.TargetId;

        }

        public override int GetHashCode()
        {
            // Combines the two id hashes with the common 17/31 scheme, so swapped ids usually hash
            // differently.
            int hash = 17;
            hash = (hash * 31) + SourceId.GetHashCode();
            hash = (hash * 31) + TargetId.GetHashCode();
            return hash;
        }
    }
}
