/*
 * Builds a new mesh from one selected mesh by shrink-wrapping it, remeshing it with marching
 * cubes, or both in that order, and adds the result as a new object. The selected mesh is not
 * replaced. VoxelSize sets the resolution for both strategies. The Strategy list defaults to Both,
 * and its index is tracked through the prompt loop. Nothing is saved between runs, and an invalid
 * result is reported with its log instead of being added.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using System;
using Callavo;

namespace GaltaLio
{
    [CommandStyle(Style.Hidden)]
    public class MeshSolidifyCmd : ExceptionSafeCommand
    {
        static MeshSolidifyCmd _instance;
        public MeshSolidifyCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the B_MeshSolidify command.</summary>
        public static MeshSolidifyCmd Instance => _instance;

        public override string EnglishName => "B_MeshSolidify";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // The voxel size starts at 1 on every run; it is not read from or written to settings.
            OptionDouble voxelSize = new OptionDouble(1);
            // false selects Box and true selects Sphere; the value goes straight to ShrinkWrap.
            OptionToggle shrinkwrapShape = new OptionToggle(false, I18n.RhinoTr("Box"), I18n.RhinoTr("Sphere"));
            using (GetObject getMesh = new GetObject()) //get user interaction
            {
                getMesh.SetCommandPrompt(I18n.Tr("Please select a mesh to solidify"));
                getMesh.GeometryFilter = ObjectType.Mesh;

                //Add options
                getMesh.AddOptionDouble(I18n.RhinoTr("VoxelSize"), ref voxelSize);
                getMesh.AddOptionToggle(I18n.RhinoTr("ShrinkwrapShape"), ref shrinkwrapShape);

                // Index 2 is Both; like the other options, it resets on every run.
                int strategyIndex = 2;
                int listOptionIdx = getMesh.AddOptionList((string)I18n.RhinoTr("Strategy"), new string[] { (string)I18n.RhinoTr("Shrinkwrap"), (string)I18n.RhinoTr("MarchingCubes"), (string)I18n.RhinoTr("Both") }, strategyIndex);

                GetResult gotMesh = GetResult.Option;

                //get user input
                while (gotMesh == GetResult.Option)
                {
                    gotMesh = getMesh.Get();
                    if (gotMesh == GetResult.Option && getMesh.OptionIndex() == listOptionIdx)
                    {
                        strategyIndex = getMesh.Option().CurrentListOptionIndex;
                    }
                }

                if (gotMesh != GetResult.Object)
                {
                    return Rhino.Commands.Result.Failure;
                }

                Mesh mesh = getMesh.Object(0).Mesh();
                // newMesh starts as the input, so case 1 passes the selected mesh itself to
                // Solidify.
                Mesh newMesh = mesh;
                switch (strategyIndex)
                {
                    case 0:
                        newMesh = mesh.ShrinkWrap(voxelSize.CurrentValue, shrinkwrapShape.CurrentValue);
                        break;

                    case 1:
                        newMesh = Solidify(newMesh, voxelSize.CurrentValue);
                        break;

                    case 2:
                        newMesh = mesh.ShrinkWrap(voxelSize.CurrentValue, shrinkwrapShape.CurrentValue);
                        // With Both, the shrink-wrap output, not the original mesh, is fed into
                        // marching cubes.
                        newMesh = Solidify(newMesh, voxelSize.CurrentValue);
                        break;
                }

                // Checked before adding, so an invalid result only prints its log and the document
                // is left unchanged.
                if (!newMesh.IsValidWithLog(out string log))
                {
                    RhinoApp.WriteLine(I18n.Tr("There were some errors with the mesh") + ": " + log);
                    return Rhino.Commands.Result.Failure;
                }

                doc.Objects.Add(newMesh);
            }
            return Rhino.Commands.Result.Success;
        }
        /// <summary>
        /// Runs MarchingCube step times at the voxel size converted to float, each pass remeshing
        /// the previous result. After each pass, RemoveFarVertices is called on the input mesh with
        /// that result and the voxel size. With the default step of 1 this is a single pass, and a
        /// step of 0 would return the input unchanged.
        /// </summary>
        Mesh Solidify(Mesh mesh, double voxelSize, int step = 1)
        {
            float size = Convert.ToSingle(voxelSize);
            Mesh target = mesh;
            for (int i = 0; i < step; i++)
            {
                target = target.MarchingCube(size);
                mesh.RemoveFarVertices(target, voxelSize);
            }
            return target;
        }
    }
}
