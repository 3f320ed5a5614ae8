/*
 * Produces the final mesh for an object, running its modifier stack when there is one, and
 * optionally reduces a mesh's polygon count from export settings.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;



namespace GaltaLio
{
    class ModifierApplier
    {

        static public Mesh Apply(RhinoObject obj, bool export)
        {
            // The plain render mesh is returned when the object has no stack, or when no
            // ModifierRenderMeshProvider has been constructed yet.
            var mstack = ModifierStack.Get(obj);

            if (mstack == null || ModifierRenderMeshProvider.Instance == null)
                return Callavo.MeshUtils.GetRenderMesh(obj, false);

            try
            {
                // Exporting is a static flag that every modifier can see while the stack builds.
                // The finally block clears it, so a failed build cannot leave it switched on.
                Modifier.Exporting = export;
                var meshes = mstack.BuildRenderMeshesFromObject(obj);
                return Callavo.MeshUtils.AggregateMeshes(meshes, false);
            }
            finally
            {
                Modifier.Exporting = false;
            }
        }
        
        static public Mesh ReduceMesh(Mesh input, ExportConfig cfg)
        {
            // The target is either a fixed count or a share of the current faces. For example,
            // 1000 faces at a percentage of 0.25 gives 250.
            int tPoly = cfg.ReduceTgtPolycount ? cfg.ReducePolyCountValue : Convert.ToInt32(input.Faces.Count*cfg.GetReducePercentage());
            // The mesh is reduced in place, and the same instance is returned.
            input.Reduce(tPoly, cfg.ReduceAllowDistortion, cfg.ReduceAccuracy, false, true);
            return input;
        }

    }
}
