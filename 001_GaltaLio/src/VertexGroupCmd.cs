/*
 * Opens a vertex-group dialog for a picked mesh or SubD object. VertexGroupUserData is attached to
 * the object's attributes when none exists, the object and its data are passed to the dialog, and
 * the object's changes are committed once the dialog closes.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;

using Callavo;
using GaltaLio.UX;

namespace GaltaLio
{
    public class VertexGroupCmd : ExceptionSafeCommand
    {
        public static VertexGroupCmd Instance { get; private set; }

        public VertexGroupCmd()
        {
            Instance = this;
        }

        public override string EnglishName => "B_VertexGroup";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            RhinoObject rObj = null;
            using (var go = new GetObject())
            {
                // The getter has no geometry filter, so any object can be picked; types other than
                // mesh and SubD are rejected afterwards with Cancel.
                var res = go.Get();

                if (res != GetResult.Object)
                {
                    return Result.Cancel;
                }
                rObj = go.Object(0).Object();
            }
            if (rObj.ObjectType != ObjectType.Mesh && rObj.ObjectType != ObjectType.SubD)
            {
                return Result.Cancel;
            }
            
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // Get or create userdatta
            var udata = GaltaLio.VertexGroupUserData.Get(rObj);
            // Created only when missing, so data already on the object is kept between runs.
            if (udata == null)
            {
                udata = new GaltaLio.VertexGroupUserData();
                rObj.Attributes.UserData.Add(udata);
            }
            
            using (var dlg = new VertexGroupDialog(rObj, udata))
            {
                dlg.ShowSemiModal(doc, Rhino.UI.RhinoEtoApp.MainWindow);
                // Committed however the dialog was closed, since there is no DialogResult check.
                rObj.CommitChanges();
            }
            return Result.Success;
        }
    }
}
