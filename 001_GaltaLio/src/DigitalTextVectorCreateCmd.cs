/*
 * Creates a named vectorized digital texture. It reuses DisplaceAlongCurvesCmd.AskCurvesAndBound
 * to collect curves and a bounding curve, then prompts for a name on the command line. It
 * registers the curves, boundary and name with the digital textures manager and refreshes the
 * textures panel. A missing curve set or a non-string prompt result ends with Failure before the
 * manager is touched.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;

namespace GaltaLio
{
    /// <summary>
    /// Command to create a new vectorized digital texture
    /// </summary>
    public class DigitalTextVectorCreateCmd : ExceptionSafeCommand
    {
        public DigitalTextVectorCreateCmd()
        {
            Instance = this;
        }

        ///<summary>The only instance of the DigitalTextVectorCreateCmd command.</summary>
        public static DigitalTextVectorCreateCmd Instance
        {
            get;
            private set;
        }

        public override string EnglishName
        {
            get { return "B_CreateVectorizedDigText"; }
        }

        protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, RunMode mode)
        {
            Curve boundCrv;
            var curvesToCut = DisplaceAlongCurvesCmd.AskCurvesAndBound(doc, out boundCrv);
            // A null list means no curves were supplied, and boundCrv is not used in that case.
            if (curvesToCut == null)
                return Rhino.Commands.Result.Failure;

            //Then choose a nom for the vectorized dig text
            string texName = "";
            using (GetString gs = new GetString())
            {
                gs.SetCommandPrompt(I18n.Tr("Please type the name of the new digital texture"));
                var r = gs.Get();
                // The check reads gs.Result() rather than r, and any result other than a typed
                // string, such as a cancel, ends the command.
                if (gs.Result() != GetResult.String)
                    return Rhino.Commands.Result.Failure;
                texName = gs.StringResult();
            }

            //And finally acquire new dig text
            var manager = DigitalTexturesManager.Acquire();
            manager.AddVectorized(texName, curvesToCut, boundCrv);
            UX.DigitalTexturesPanel.RefreshTexturesList(doc);
            return Rhino.Commands.Result.Success;
        }
    }
}
