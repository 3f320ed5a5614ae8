/*
 * Grasshopper component that carries a list of geometries from a source mesh onto a target mesh
 * through Callavo.Remapper. SolveInstance reads both meshes and the tuning inputs. It then sets up
 * one Remapper inside a using block in a fixed order: source, target, smoothing, strategy, then
 * Prepare. Each input item is offered first to a RemapperMorph built on that prepared remapper,
 * which changes it in place. Items it does not morph go through RemapGeo, and the returned pieces
 * are appended. Items that cast neither to GeometryBase nor to Point3d are dropped.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorneVia.Nodes
{
    public class RemapNode : GH_Component
    {
        /// <summary>
        /// These hold the parameter indices that the managers return at registration; SolveInstance
        /// reads and writes through them.
        /// </summary>
        private int m_inSourceMesh;
        private int m_inTargetMesh;
        private int m_inGeometries;
        private int m_inTolerance;
        private int m_inSegmentLength;
        private int m_inSmooth;
        private int m_inStategy;

        private int m_outGeometries;

        public RemapNode()
          : base("Remap", "RM", "Remap objects from a source mesh to a target mesh", CallavoCat.Callavo, CallavoCat.GenTools)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inSourceMesh = pManager.AddMeshParameter("sourceMesh", "sm", "Original mesh where the remapping begins", GH_ParamAccess.item);
            m_inTargetMesh = pManager.AddMeshParameter("targetMesh", "tm", "Target mesh where the remapping ends", GH_ParamAccess.item);
            // These registered defaults are what GetData yields when an input is left unwired.
            // Registration order also fixes the slots, with geometries added last.
            m_inTolerance = pManager.AddNumberParameter("searchTolerance", "t", "Tolerance for remapping search", GH_ParamAccess.item, 0.02);
            m_inSegmentLength = pManager.AddNumberParameter("segmentLength", "s", "Length of the segment reconstruction for curves", GH_ParamAccess.item, 5.0);
            m_inSmooth = pManager.AddBooleanParameter("smooth", "sm", "Smooth result to avoid faceting transfer", GH_ParamAccess.item, true);
            m_inStategy = pManager.AddIntegerParameter("strategy", "strat", "0 - UV mapping, 1 - Skinning", GH_ParamAccess.item, 0);
            m_inGeometries = pManager.AddGeometryParameter("geometries", "geos", "Geometry to remap from source to target", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outGeometries = pManager.AddGeometryParameter("outputGeos", "outgeo", "Output remapped geometries", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh sMesh = null, tMesh = null;
            DA.GetData(m_inSourceMesh, ref sMesh);
            DA.GetData(m_inTargetMesh, ref tMesh);

            // These fallbacks survive only if GetData returns false; an unwired tolerance arrives
            // as the registered 0.02, not 20.0.
            double tol = 20.0;
            double segLength = 10.0;
            bool smooth = true;
            int remapStrat = 0;

            DA.GetData(m_inTolerance, ref tol);
            DA.GetData(m_inSegmentLength, ref segLength);
            DA.GetData(m_inSmooth, ref smooth);
            DA.GetData(m_inStategy, ref remapStrat);

            // Any strategy value other than 0 or 1 falls through the switch and keeps UvMap, so 2
            // or -1 both remap by UV mapping.
            var strat = Callavo.Remapper.Strategy.UvMap;
            switch (remapStrat)
            {
                case 0:
                    {
                        strat = Callavo.Remapper.Strategy.UvMap;
                        break;
                    }
                case 1:
                    {
                        strat = Callavo.Remapper.Strategy.Skinning;
                        break;
                    }
            }

            // Tolerance and segment length are narrowed from double to float for the constructor.
            // The using block disposes the remapper even on the early returns below.
            using (var remapper = new Callavo.Remapper(Convert.ToSingle(tol), Convert.ToSingle(segLength)))
            {
                // If the source or target mesh cannot be set, the solve stops with an error
                // message and nothing is written to the output.
                bool success = remapper.SetSourceMesh(sMesh);
                if (!success)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error while setting source mesh");
                    return;
                }
                success = remapper.SetTargetMesh(tMesh);
                if (!success)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error while setting target mesh");
                    return;
                }
                remapper.SetSmooth(smooth);
                remapper.SetStrategy(strat);
                List<IGH_GeometricGoo> geoIn = new();
                DA.GetDataList(m_inGeometries, geoIn);

                // Prepare runs after both meshes, smoothing and strategy are set, and before
                // RemapperMorph wraps the remapper, so both paths below see the finished
                // configuration.
                remapper.Prepare();
                List<GeometryBase> geoOut = new();

                Callavo.RemapperMorph morph = new Callavo.RemapperMorph(remapper);
                foreach (var geo in geoIn)
                {
                    // A GeometryBase cast is tried first. When it fails, a Point3d cast is tried
                    // and the result is wrapped in a Point, so points take the same path; anything
                    // else is skipped.
                    var testForBrep = geo.CastTo(out GeometryBase brepGeo);
                    if (!testForBrep)
                    {
                        var testForPoint = geo.CastTo(out Point3d ptGoo);
                        if (!testForPoint)
                            continue;
                        brepGeo = new Point(ptGoo);
                    }

                    // A true result means brepGeo was changed in place and is output as is. On
                    // false, RemapGeo returns a collection that may hold several pieces, or null,
                    // in which case the item adds nothing.
                    bool hasMorphed = morph.MorhpBrep(brepGeo);
                    if (hasMorphed)
                    {
                        geoOut.Add(brepGeo);
                        continue;
                    }

                    var outGeo = remapper.RemapGeo(brepGeo);
                    if (outGeo is not null)
                        geoOut.AddRange(outGeo);
                }

                // Output order follows input order, with each item contributing zero, one or
                // several geometries.
                DA.SetDataList(m_outGeometries, geoOut);
            }

        }

        protected override System.Drawing.Bitmap Icon => Icons.RemapIcon;

        public override Guid ComponentGuid => new Guid("4A1E66DC-D17C-41EB-8836-33FB0E3FC52A");
    }
}
