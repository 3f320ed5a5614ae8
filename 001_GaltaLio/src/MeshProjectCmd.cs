/*
 * Projects one mesh onto one or more target meshes, either along a world axis or to closest
 * points, and puts the result in place of the projected mesh in the document. SafeRun uses a
 * single GetObject for two prompts: first any number of targets, then the one mesh to move. The
 * Direction list option is offered in both prompts. Each change is turned into a vector by
 * DirectionFromEnum. The chosen index is saved under DirectionOptionKey only after both selections
 * succeed, and the replaced mesh and every target are left selected.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using Callavo;

namespace GaltaLio
{
    // 'B_MeshProject' 명령은 지정된 메쉬 객체를 대상 메쉬에 투영하는 작업을 수행합니다.
    // 방향 투영은 MeshUtils.Project 메서드를 통해 수행되며, 이 메서드는 지정된 방향으로 한 메쉬를 다른 메쉬의 표면에 투영합니다.
    // ClosestPoint 옵션의 근접점 투영은 MeshUtils.ClosePointProject 메서드를 통해 수행됩니다.
    // 명령 내에서는 방향 설정, 메쉬 선택, 프로젝션 처리, 객체 교체 및 선택 상태 유지를 수행합니다.
    public class MeshProjectCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Holds the most recently constructed instance; each constructor call overwrites it.
        /// </summary>
        static MeshProjectCmd _instance;
        public MeshProjectCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the B_MeshProject command.</summary>
        public static MeshProjectCmd Instance => _instance;

        protected override string CommandContextHelpUrl => "https://plugin-docs.example/docs/utils/#b_meshproject";

        public override string EnglishName => "B_MeshProject";

        /// <summary>
        /// Indices 0–5 follow the order of the Direction option list: negative X, Y, Z, then
        /// positive X, Y, Z. Index 6 (ClosestPoint) gives Vector3d.Unset, which SafeRun treats as
        /// the flag for closest-point projection.
        /// </summary>
        private Rhino.Geometry.Vector3d DirectionFromEnum(int dirOpt)
        {
            Rhino.Geometry.Vector3d dir = -Rhino.Geometry.Vector3d.ZAxis;
            switch (dirOpt)
            {
                case 0:
                    dir = -Rhino.Geometry.Vector3d.XAxis;
                    break;
                case 1:
                    dir = -Rhino.Geometry.Vector3d.YAxis;
                    break;
                case 2:
                    dir = -Rhino.Geometry.Vector3d.ZAxis;
                    break;
                case 3:
                    dir = Rhino.Geometry.Vector3d.XAxis;
                    break;
                case 4:
                    dir = Rhino.Geometry.Vector3d.YAxis;
                    break;
                case 5:
                    dir = Rhino.Geometry.Vector3d.ZAxis;
                    break;
                case 6:
                    dir = Rhino.Geometry.Vector3d.Unset;
                    break;
            }
            return dir;
        }

        // 방향 옵션에서는 지정 하는 방향으로 투영 처리를 적용.
        // DirectionOptionKey는 마지막으로 사용한 방향 옵션의 저장 키입니다.
        // DirectionFromEnum은 정수 인덱스를 Vector3d 값으로 변환하며, 기본값은 하향(-Z)입니다.
        const string DirectionOptionKey = "direction_opt";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<Mesh> meshs = new List<Mesh>();
            List<Guid> ids = new List<Guid>();

            using (GetObject getMesh = new GetObject())
            {
                getMesh.SetCommandPrompt(I18n.Tr("Please select mesh to project to"));
                getMesh.GeometryFilter = ObjectType.Mesh;

                // Default index 2 is NegativeZ, and the same index is passed to AddOptionList as
                // the entry shown first.
                var opt = Settings.GetInteger(DirectionOptionKey, 2);
                Rhino.Geometry.Vector3d dir = DirectionFromEnum(opt);

                int optIdx = getMesh.AddOptionList(I18n.RhinoTr("Direction"), new[] { I18n.RhinoTr("NegativeX"), I18n.RhinoTr("NegativeY"), I18n.RhinoTr("NegativeZ"), I18n.RhinoTr("PositiveX"), I18n.RhinoTr("PositiveY"), I18n.RhinoTr("PositiveZ"), I18n.RhinoTr("ClosestPoint") }, opt);

                // Seeded with Option so the loop runs at least once; every option click re-prompts
                // until something other than an option comes back.
                GetResult getMesh_res = GetResult.Option;

                while (getMesh_res == GetResult.Option)
                {
                    getMesh_res = getMesh.GetMultiple(0, -1);
                    // Only the Direction list changes state; CurrentListOptionIndex is the entry
                    // just picked, so dir always follows the latest choice.
                    if (getMesh_res == GetResult.Option && getMesh.OptionIndex() == optIdx)
                    {
                        opt = getMesh.Option().CurrentListOptionIndex;
                        dir = DirectionFromEnum(opt);
                    }
                }

                // Cancel or any non-object result ends with Failure, and the direction is not
                // saved.
                if (getMesh_res != GetResult.Object)
                {
                    return Result.Failure;
                }

                for (int i = 0; i < getMesh.ObjectCount; i++)
                {
                    var objref = getMesh.Object(i);
                    // Targets are collected in selection order; their ids are kept so they can be
                    // selected again at the end.
                    meshs.Add(objref.Mesh());
                    ids.Add(objref.ObjectId);
                }

                // The same GetObject is reused, so the Direction option keeps its index.
                // Preselection is turned off so that objects already selected, such as the targets
                // just picked, are not accepted as the mesh to project.
                getMesh.SetCommandPrompt(I18n.Tr("Please select mesh to project"));
                getMesh.DisablePreSelect();

                // Reset so the second loop runs at least once.
                getMesh_res = GetResult.Option;

                while (getMesh_res == GetResult.Option)
                {
                    getMesh_res = getMesh.Get();
                    if (getMesh_res == GetResult.Option && getMesh.OptionIndex() == optIdx)
                    {
                        opt = getMesh.Option().CurrentListOptionIndex;
                        dir = DirectionFromEnum(opt);
                    }
                }

                if (getMesh_res != GetResult.Object)
                {
                    return Result.Failure;
                }

                // Reached only when both prompts returned objects, so an aborted run leaves the
                // stored direction unchanged.
                Settings.SetInteger(DirectionOptionKey, opt);

                // Object(0) now refers to the pick from the second prompt, not the first target.
                var id = getMesh.Object(0).ObjectId;
                var mesh = getMesh.Object(0).Mesh();

                // Unset can only come from option index 6; any other index yields a real axis
                // vector.
                if (dir == Rhino.Geometry.Vector3d.Unset)
                {
                    // Every target is passed, so the mesh is projected onto the set of targets as
                    // a whole.
                    var mesh_projected = mesh.ClosePointProject(meshs);
                    // Replace keeps the object id, which is why Select(id) on the next line still
                    // finds the updated object.
                    doc.Objects.Replace(id, mesh_projected);
                    doc.Objects.Select(id);
                }
                else
                {
                    var mesh_projected = mesh.Project(meshs, dir);
                    doc.Objects.Replace(id, mesh_projected);
                    doc.Objects.Select(id);
                }

                // Targets are selected as well, leaving both the projected mesh and its targets
                // selected.
                foreach (var _id in ids)
                {
                    doc.Objects.Select(_id);
                }
            }

            return Result.Success;
        }
    }
}
