/*
 * Hidden command that writes pending UV edits back onto objects already in the document. Callers
 * fill ObjectsToBake with mesh storage lists keyed by object Id. The command clears the selection,
 * then replaces each object's UVs through UvUtils.ReplaceUvs. It selects every object it updated,
 * so the result is visible afterwards.
 */
using System.Collections.Generic;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;

namespace GaltaLio
{
    [Rhino.Commands.CommandStyle(Style.Hidden)]
    public class ApplyUvChangesCmd : ExceptionSafeCommand
    {
        static ApplyUvChangesCmd _instance;

        public ApplyUvChangesCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the ApplyUvChangesCmd command.</summary>
        public static ApplyUvChangesCmd Instance => _instance;

        public override string EnglishName => "B_ApplyUvChanges";

        /// <summary>
        /// Keyed by the Id of the target object; each value list is passed unchanged to
        /// UvUtils.ReplaceUvs.
        /// </summary>
        internal Dictionary<System.Guid, List<UvUtils.MeshStorage>> ObjectsToBake { get; set; }

        protected override Rhino.Commands.Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            if (ObjectsToBake == null || ObjectsToBake.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot bake UV meshes. Run the command from the panel"));
                return Result.Failure;
            }

            // Unselecting first leaves only the updated objects selected when the command ends.
            doc.Objects.UnselectAll();
            foreach(var obj in ObjectsToBake)
            {
                // FindId returns null for an Id that is no longer in the document; such keys
                // are skipped.
                var rObj = doc.Objects.FindId(obj.Key);
                if (rObj == null)
                    continue;
                UvUtils.ReplaceUvs(doc, rObj, obj.Value);
                doc.Objects.Select(rObj.Id, true);
            }
            return Result.Success;
        }
    }
}
