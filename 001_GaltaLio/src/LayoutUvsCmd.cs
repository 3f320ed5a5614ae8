/*
 * Lets the user pick meshes, SubDs or polysurfaces, with ImageSize and Padding options, and then
 * packs the UV islands of all picked objects into one shared layout. Each object's UV meshes are
 * gathered into one flat list, and the number each object added is recorded. The whole list goes
 * to the packer in one batch. It is then sliced back per object in the same order using the
 * recorded counts, so gathering and write-back must walk the objects identically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Callavo;
using Rhino.DocObjects;

namespace GaltaLio
{
    [System.Runtime.InteropServices.Guid("6aa09702-5683-48ee-90b9-2d327f89213e")]
    public class LayoutUvsCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        static LayoutUvsCmd _instance;

        public LayoutUvsCmd()
        {
            _instance = this;
        }

        public static LayoutUvsCmd Instance => _instance;

        public override string EnglishName => "B_LayoutUvs";

        protected override string CommandContextHelpUrl => "http://uv-plugin-docs.example/docs/uvedit/#b_layoutuvs";

        protected override Rhino.Commands.Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            return Exec(doc, mode);
        }

        internal Rhino.Commands.Result Exec(RhinoDoc doc, RunMode mode)
        {
            // Image size starts at 1024 and padding at 4; both are later handed to the layout as
            // unsigned integers.
            OptionInteger sizeOpt = new OptionInteger(1024);
            OptionInteger padOpt = new OptionInteger(4);
            var objs = new List<RhinoObject>();
            using (var go = new GetObject())
            {
                go.SetCommandPrompt("Please select the mesh");
                go.GeometryFilter = ObjectType.Mesh | ObjectType.SubD | ObjectType.Brep;
                go.AddOptionInteger("ImageSize", ref sizeOpt);
                go.AddOptionInteger("Padding", ref padOpt);
                // Seeding with Option enters the loop, and each option click returns Option and
                // prompts again, so the loop ends only on a selection, a cancel or another result.
                var geCommand = GetResult.Option;
                while (geCommand == GetResult.Option)
                    geCommand = go.GetMultiple(0, 0);

                // Any result other than a selection, cancel included, ends the command with
                // Nothing.
                if (geCommand != GetResult.Object)
                    return Rhino.Commands.Result.Nothing;
                var count = go.ObjectCount;
                for (int i = 0; i < count; i++)
                    objs.Add(go.Object(i).Object());
            }

            // Convert.ToUInt32 throws an OverflowException for a negative option value instead of
            // wrapping it.
            return LayoutUvsForObjects(doc, objs, Convert.ToUInt32(sizeOpt.CurrentValue), Convert.ToUInt32(padOpt.CurrentValue));
        }

        internal Rhino.Commands.Result LayoutUvsForObjects(RhinoDoc doc, List<RhinoObject> objs, uint imageSize, uint padding)
        {
            // Holds how many UV meshes each object added, e.g. [2, 1] when the first object yields
            // two storages and the second yields one.
            var uvsPerObject = new List<int>();
            var meshStorages = new List<UvUtils.MeshStorage>();
            for (int i = 0; i < objs.Count; i++)
            {
                var sms = UvUtils.GetUvMeshCoords(objs[i]);
                meshStorages.AddRange(sms);
                uvsPerObject.Add(sms.Count);
            }
            // Fails when none of the selected objects yields any UV mesh.
            if (meshStorages.Count == 0)
                return Rhino.Commands.Result.Failure;

            // All storages are laid out in one call, so islands from different objects share one
            // image area.
            var meshes = UvUtils.GetPureUvMeshes(meshStorages); 
            // If the layout reports failure, nothing is written to any object.
            var oSuccess = UnwrapUtils.LayoutMeshes(meshes, imageSize, padding);
            if (!oSuccess)
                return Rhino.Commands.Result.Failure;

            // Running index into the flat list: with counts [2, 1], object 0 receives storages 0
            // and 1 and object 1 receives storage 2.
            var meshIterator = 0;
            for (int i = 0; i < objs.Count; i++)
            {
                var uvOb = new List<UvUtils.MeshStorage>();
                for (int j = 0; j < uvsPerObject[i]; j++)
                {
                    uvOb.Add(meshStorages[meshIterator]);
                    meshIterator++;
                }
                UvUtils.ReplaceUvs(doc, objs[i], uvOb);
            }

            // Refreshes the UV editor panel once all objects are updated.
            UvEditorPanel.UpdateSelection(doc);
            return Rhino.Commands.Result.Success;
        }
    }
}
