/*
 * Builds and updates a blend render texture that previews a digital texture on an object.
 * EditRenderTexture and RotateRenderTexture both find the digital texture modifier in a stack and
 * the render texture stored under its TextureId. EditRenderTexture, and RotateRenderTexture when
 * fading is on, run Refresh, which rebuilds the mask, loads the digital texture by name and passes
 * the modifier values through Data into SetBlendTextureParams. Refresh makes its edits inside an
 * undo record and a BeginChange/EndChange pair, and every exit from that block calls EndChange.
 * After a successful update, mod.SetupWatcher is called.
 */
using Rhino.Render;
using Gp = Rhino.Geometry;
using Rhino.DocObjects;
using System.Drawing;
using Rhino.Display;
using Rhino;
using System.Linq;
using Callavo;

namespace GaltaLio
{
    static class DigitalTexturePreviewUtils
    {

        /// <summary>
        /// Copy of the modifier values that SetBlendTextureParams needs, filled in Refresh.
        /// </summary>
        public struct Data
        {
            public double White;
            public double Black;
            public double Rotation;
            public double Scale;
        }


        public static RenderTexture SetBlendTextureParams(RenderTexture blendTex, RhinoDoc doc, DigitalTexture digitalTexture, UvInfoUserData uvinfo, Data data, RenderTexture maskTexture)
        {

            // Equal levels return the texture untouched: no parameters are set and the mask is not
            // attached.
            if (data.Black == data.White)
            {
                return blendTex;
            }
            // Orders the two levels so that small <= large, e.g. Black 0.8 and White 0.2 give
            // small 0.2 and large 0.8.
            double small = System.Math.Min(data.Black, data.White);
            double large = System.Math.Max(data.Black, data.White);

            // offset to black and white levels
            Color colorOne = DigitalTexturesUtils.ComputeZeroLevelGray(small, large);
            blendTex.SetParameter("color-one", colorOne);

            // main digital texture bitmap
            RenderTexture colorTwo = null;
            // Reuses the bitmap child already under "color-two". A new bitmap texture is made from
            // digitalTexture.Image only when there is none or it is not a RenderTexture.
            object colorTwoObj = blendTex.GetParameter("color-two");
            if (colorTwoObj != null)
            {
                colorTwo = colorTwoObj as RenderTexture;
            }
            if (colorTwo == null)
            {
                colorTwo = RenderTexture.NewBitmapTexture(digitalTexture.Image, doc);


            }
            var scale2 = 1d / data.Scale;

            // The repeat is CanvasSize / (Scale * texture size in model units). Example:
            // CanvasSize 200, Scale 2, WidthInMM 50 in a millimeter model (unit 1) gives ratio 100
            // and an X repeat of 2.
            double ratio = uvinfo.CanvasSize * scale2;
            // Factor that converts millimeters to model units, e.g. 0.1 for a model in
            // centimeters.
            double unit = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            double mmWidth = unit * digitalTexture.WidthInMM;

            double mmHeight = unit * digitalTexture.HeightInMM;



            if (colorTwo != null)
            {
                colorTwo.SetRepeat(new Gp.Vector3d(ratio / mmWidth, ratio / mmHeight, 1), RenderContent.ChangeContexts.Program);
                blendTex.SetChild(colorTwo, "color-two");
            }

            blendTex.SetParameter("blend-factor", 1);

            blendTex.SetParameter("texture-on", true);

            blendTex.SetRotation(new Gp.Vector3d(0, 0, data.Rotation), RenderContent.ChangeContexts.Program);
            // The mask gets the negated angle of the blend texture.
            maskTexture.SetRotation(new Gp.Vector3d(0, 0, -data.Rotation), RenderContent.ChangeContexts.Program);


            // The regenerated mask is attached as the blend child last, after all other parameters
            // are set.
            blendTex.SetChild(maskTexture, "blend-texture");

            return blendTex;
        }


        /// <summary>
        /// Returns false when the stack has no digital texture modifier or no render texture exists
        /// for its TextureId. Otherwise it returns the result of a full Refresh.
        /// </summary>
        public static bool EditRenderTexture(
            RhinoDoc doc,
            ModifierStack stack,
            RhinoObject owner, bool regenerateMask = false)
        {
            if (!DigitalTexturesUtils.FindDigitalTextureMod(stack, out DigitalTextureMod mod))
                return false;
            var dmaterialId = mod.TextureId;

            var blendTex = TextureUtils.FindRenderTexture(doc, dmaterialId);
            if (blendTex is null)
                return false;

            return Refresh(doc, blendTex, owner, mod, regenerateMask);


        }

        static bool Refresh(
               RhinoDoc doc,
            RenderTexture blendTex,
            RhinoObject owner,
            DigitalTextureMod mod, bool regenerateMask)
        {
            using (var blendundo = new ContentUndoHelper(doc, "Edit texture"))
            {
                // Records the content for undo before BeginChange starts the edits.
                blendundo.ModifyContent(blendTex);
                blendTex.BeginChange(RenderContent.ChangeContexts.Program);
                var maskTex = DigitalTexturesUtils.UpdateMaskTexture(
                doc,
                blendTex,
                mod,
                owner, regenerateMask);

                // A failed mask update closes the change and returns false. The using block still
                // disposes the undo helper.
                if (maskTex is null)
                {
                    blendTex.EndChange();
                    return false;
                }


                var docManager = DigitalTexturesManager.Acquire();
                // Rejects both a missing name and an entry that is not a DigitalTexture.
                if (!(docManager.GetTextureFromName(mod.DigitalTextureName) is DigitalTexture digitalTexture))
                {
                    blendTex.EndChange();
                    return false;
                }


                var uvinfo = UvInfoUserData.GetUserData(owner);
                Data data = new Data
                {
                    White = mod.White,
                    Black = mod.Black,
                    Rotation = mod.Rotation,
                    Scale = mod.Scale

                };
                blendTex = SetBlendTextureParams(blendTex, doc, digitalTexture, uvinfo, data, maskTex);

                blendTex.EndChange();

            }
            // Runs only on success, after the undo scope has closed.
            mod.SetupWatcher();
            return true;

        }



        /// <summary>
        /// Applies a rotation change. With fading on, this is a full Refresh that regenerates the
        /// mask. Without fading, only the blend texture rotation is changed.
        /// </summary>
        public static bool RotateRenderTexture(
            RhinoDoc doc,
            ModifierStack stack,
            RhinoObject owner)
        {
            if (!DigitalTexturesUtils.FindDigitalTextureMod(stack, out DigitalTextureMod mod))
                return false;

            var dmaterialId = mod.TextureId;
            var blendTex = TextureUtils.FindRenderTexture(doc, dmaterialId);
            if (blendTex is null)
                return false;

            if (mod.FadeAtBorders)
            {
                return Refresh(doc, blendTex, owner, mod, true);
            }

            // Fast path: uses the RealTimeUI context, creates no undo record and leaves the mask
            // untouched.
            blendTex.BeginChange(RenderContent.ChangeContexts.RealTimeUI);
            blendTex.SetRotation(new Gp.Vector3d(0, 0, mod.Rotation), RenderContent.ChangeContexts.RealTimeUI);
            blendTex.EndChange();
            mod.SetupWatcher();
            return true;

        }
    }
}
