/*
 * Rescales the UV canvas of the selected objects so their color texture maps at a chosen texel
 * density. Canvas size and image size come from a dialog in interactive runs or from command-line
 * options otherwise, and the last values are saved in the command's settings for the next run. For
 * each object, the new canvas side is the texture's larger pixel dimension times the canvas size
 * per image pixel. Objects without a color texture fall back to the canvas size itself and are
 * counted as errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Eto;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI;
using Callavo;

namespace GaltaLio
{
    [System.Runtime.InteropServices.Guid("33f362a2-f0a9-4320-a10c-f5a23c998165")]
    public class SetTexelDensityCmd : ExceptionSafeCommand
    {
        static SetTexelDensityCmd _instance;

        /// <summary>
        /// Settings keys under which the last entered values are kept between runs.
        /// </summary>
        string CanvasSizeKey = "canvas-size";
        string ImageSizeKey = "image-size";


        public SetTexelDensityCmd()
        {
            _instance = this;
        }

        public static SetTexelDensityCmd Instance => _instance;

        public override string EnglishName => "B_SetTexelDensity";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var objs = new List<RhinoObject>();
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select objects to set the texel density"));
                go.GeometryFilter = ObjectType.Mesh | ObjectType.SubD | ObjectType.Surface | ObjectType.Brep;
                var geCommand = go.GetMultiple(1, 0);
                if (geCommand != GetResult.Object)
                    return Rhino.Commands.Result.Nothing;
                var count = go.ObjectCount;
                for (int i = 0; i < count; i++)
                    objs.Add(go.Object(i).Object());
            }

            // On the first run, these fall back to 500 and 1024.
            var canvasSize = base.Settings.GetDouble(CanvasSizeKey, 500);
            var imageSize = base.Settings.GetInteger(ImageSizeKey, 1024);

            if (mode == RunMode.Interactive)
            {
                using (var dlg = new Callavo.UX.TextureDensityDialog(doc, canvasSize, imageSize))
                {
                    dlg.ShowModal();
                    // A false Result ends with Failure before anything is saved or changed.
                    if (dlg.Result == false)
                        return Result.Failure;
                    canvasSize = dlg.CanvasSize;
                    imageSize = dlg.ImageSize;
                }
            }
            else
            {
                // Both options accept values from 1 to 1e9, so the image size is never zero and
                // the division in SetTextureDensity is defined.
                var canvasSizeOption = new OptionDouble(canvasSize, 1, 1000000000);
                var imageSizeOption = new OptionInteger(imageSize, 1, 1000000000);
                using (var go = new GetOption())
                {
                    go.AddOptionDouble(I18n.RhinoTr("CanvasSize"), ref canvasSizeOption);
                    go.AddOptionInteger(I18n.RhinoTr("ImageSize"), ref imageSizeOption);
                    var geCommand = GetResult.Option;
                    // Option clicks loop back to the prompt; whatever result ends the loop, the
                    // current option values are used.
                    while (geCommand == GetResult.Option)
                    {
                        geCommand = go.Get();
                    }
                }
                canvasSize = canvasSizeOption.CurrentValue;
                imageSize = imageSizeOption.CurrentValue;
            }
            // Saved before the objects are processed, so the next run starts from these values.
            base.Settings.SetDouble(CanvasSizeKey, canvasSize);
            base.Settings.SetInteger(ImageSizeKey, imageSize);

            var failures = SetTextureDensity(doc, objs, canvasSize, imageSize);
            // Fails only when every object lacked a texture; partial misses are reported, but the
            // command still returns Success.
            if (failures == objs.Count)
                return Result.Failure;
            if (failures > 0)
                RhinoApp.WriteLine(I18n.Tr("Not all the objects had proper texel density set.") + " " + failures.ToString() + " " + I18n.Tr("errors"));
            return Rhino.Commands.Result.Success;
        }

        public int SetTextureDensity(RhinoDoc doc, List<RhinoObject> objs, double canvasSize, int imageSize)
        {
            // Canvas units per image pixel; e.g. canvas 500 and image 1024 give about 0.488, so a
            // 2048 by 1024 texture gives a side of 2048 × 0.488 ≈ 1000.
            var uvScale = canvasSize / imageSize;
            int numErrors = 0;
            for (int i = 0; i < objs.Count; i ++)
            {
                var texture = MaterialUtils.GetColorTexture(objs[i]);
                // Without a texture, the side stays at canvasSize, and the object is still
                // rescaled and written back.
                var sideLength = canvasSize;
                if (texture == null)
                {
                    numErrors++;
                }
                else
                {
                    var maxSize = Math.Max(texture.Width, texture.Height);
                    sideLength = maxSize * uvScale;
                }
                var uvInfos = UvUtils.ScaleCanvas(objs[i], sideLength);
                UvUtils.ReplaceUvs(doc, objs[i], uvInfos);

            }
            return numErrors;
        }
    }
}
