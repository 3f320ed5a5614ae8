/*
 * Connects a digital texture modifier to its saved archive data and to the Eto controls of its
 * panel. Write stores each value under a "digitaltexture.*" key and Read loads them back, with
 * defaults for missing keys. CreateControls fills a DTcontrols holder from the modifier, and
 * SetFields copies the user's edits back into the modifier. Scale is written only as "newscale".
 * Archives that hold only the "scale" key are converted by GetNewScaleValue when read.
 */
using System;
using System.Text;
using Callavo;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Render;

namespace GaltaLio
{
    /// <summary>
    /// Holder for panel controls. CreateControls sets most fields, but RefreshBttn,
    /// ExportSubdUpDown, SubDUpDown and EdgeLenUpDown are not assigned there and stay null until
    /// set elsewhere.
    /// </summary>
    public class DTcontrols
    {
        public Eto.Forms.TextBox NameTextbox;

        public Eto.Forms.TextBox HeightTextbox, WidthTextbox;

        public Eto.Forms.ToggleButton PreviewBttn;

        public Eto.Forms.NumericStepper RotationUpDown, ScaleUpDown,
            BlackUpDown, WhiteUpDown, FadeUpDown;

        public Eto.Forms.ToggleButton FadeToggleBttn;

        public Rhino.UI.Controls.ImageButton RefreshBttn;

        public Eto.Forms.NumericStepper ExportSubdUpDown, SubDUpDown, EdgeLenUpDown;

    }

    public static class DTmodifierUtils
    {
        /// <summary>
        /// CreateControls picks the preview button image from these two icons according to
        /// PreviewMode.
        /// </summary>
        public static Eto.Drawing.Bitmap s_previewOnIcon = Resources.PreviewOnIcon;
        public static Eto.Drawing.Bitmap s_previewOffIcon = Resources.PreviewOffIcon;



        public const int PreviewSize = 145;
        public const int LabelWidth = 55;
        public const int TextboxWidth = 75;


        /// <summary>
        /// Copies every value that Write persists, including Scale, from mod into copy.
        /// </summary>
        public static void Duplicate(this IDTmodifier mod, IDTmodifier copy)
        {
            copy.DigitalTextureName = mod.DigitalTextureName;

            copy.Black = mod.Black;
            copy.White = mod.White;
            copy.Width = mod.Width;
            copy.Height = mod.Height;
            copy.Rotation = mod.Rotation;
            copy.Scale = mod.Scale;
       
            copy.FadeAtBorders = mod.FadeAtBorders;
            copy.FadeAmount = mod.FadeAmount;

            copy.PreviewMode = mod.PreviewMode;
            
        }

        /// <summary>
        /// Missing keys fall back to defaults: an empty name, zero for width, height, rotation and
        /// fade amount, fading off, and the manager's initial black, white and preview mode.
        /// </summary>
        public static void Read(this IDTmodifier mod, Rhino.Collections.ArchivableDictionary dict)
        {
            mod.DigitalTextureName = dict.GetString("digitaltexture.filename", "");
            mod.Width = dict.GetDouble("digitaltexture.width", 0d);
            mod.Height = dict.GetDouble("digitaltexture.height", 0d);
            mod.Black = dict.GetDouble("digitaltexture.black", DigitalTexturesManager.InitialBlack);
            mod.White = dict.GetDouble("digitaltexture.white", DigitalTexturesManager.InitialWhite);
            mod.Rotation = dict.GetDouble("digitaltexture.rotation", 0d);


            // "newscale" takes precedence. Only when it is absent is the legacy "scale" value read
            // and converted.
            if (dict.TryGetDouble("digitaltexture.newscale", out double y))
            {
                mod.Scale = y;
            }
            else
            {
                // If neither scale key exists, x is 0, so Scale becomes 0 because Sign(0) is 0.
                double x = dict.GetDouble("digitaltexture.scale", 0d);
                mod.Scale=GetNewScaleValue(x);
            }

          
            // The "flade" key spellings match the ones Write uses, so a written value reads back
            // the same; renaming one side alone breaks loading.
            mod.FadeAtBorders = dict.GetBool("digitaltexture.flade", false);
            mod.FadeAmount = dict.GetDouble("digitaltexture.fladeamount", 0d);
            mod.PreviewMode = dict.GetBool("digitaltexture.previewmode", DigitalTexturesManager.InitialPreviewMode);


        }

        /// <summary>
        /// Maps a legacy scale as sign * (|old| * 0.1 + 1). For example, 5 becomes 1.5, -5 becomes
        /// -1.5 and 0 stays 0.
        /// </summary>
        static double GetNewScaleValue(double oldScale)
        {
            return System.Math.Sign(oldScale) * (System.Math.Abs(oldScale) * 0.1 + 1);
        }

        public static void Write(this IDTmodifier mod, Rhino.Collections.ArchivableDictionary dict)
        {
            dict.Set("digitaltexture.filename", mod.DigitalTextureName);
            dict.Set("digitaltexture.width", mod.Width);
            dict.Set("digitaltexture.height", mod.Height);
            dict.Set("digitaltexture.black", mod.Black);
            dict.Set("digitaltexture.white", mod.White);
            dict.Set("digitaltexture.rotation", mod.Rotation);
            // Only the new key is written, so a saved modifier always takes the "newscale" branch
            // when read back.
            dict.Set("digitaltexture.newscale", mod.Scale);
            dict.Set("digitaltexture.flade", mod.FadeAtBorders);
            dict.Set("digitaltexture.fladeamount", mod.FadeAmount);
            dict.Set("digitaltexture.previewmode", mod.PreviewMode);


           

        }

        /// <summary>
        /// Compares nine values with exact == on doubles, so values that differ by rounding count
        /// as different.
        /// </summary>
        public static bool IsEqualTo(this IDTmodifier mod, IDTmodifier otherMod)
        {
            return mod.Black == otherMod.Black
                && mod.White == otherMod.White
                && mod.FadeAmount == otherMod.FadeAmount
                && mod.FadeAtBorders == otherMod.FadeAtBorders
                && mod.DigitalTextureName == otherMod.DigitalTextureName
                && mod.Rotation == otherMod.Rotation
                && mod.Height == otherMod.Height
                && mod.Width == otherMod.Width
                && mod.PreviewMode == otherMod.PreviewMode;
        }


        /// <summary>
        /// Builds new controls on each call, with values taken from the modifier. Name, width and
        /// height are shown read-only and are not edited through these controls.
        /// </summary>
        public static DTcontrols CreateControls(this IDTmodifier mod)
        {
            DTcontrols controls = new DTcontrols();


            controls.NameTextbox = new Eto.Forms.TextBox { ReadOnly = true, Text = mod.DigitalTextureName };
            controls.PreviewBttn = new Eto.Forms.ToggleButton
            {
                Text = I18n.Tr("Preview"),
                Checked = mod.PreviewMode,
                Image = mod.PreviewMode ? s_previewOnIcon : s_previewOffIcon
            };

            // Uses invariant culture with two decimals, so width 12.5 shows as "12.50" whatever
            // the UI locale.
            controls.WidthTextbox = new Eto.Forms.TextBox { Text = mod.Width.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), Width = TextboxWidth, ReadOnly = true };
            controls.HeightTextbox = new Eto.Forms.TextBox { Text = mod.Height.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), Width = TextboxWidth, ReadOnly = true };
            // Rotation in steps of 3 between -360 and 360.
            controls.RotationUpDown = new Eto.Forms.NumericStepper
            {
                Width = TextboxWidth,
                DecimalPlaces = 2,
                Increment = 3.0,
                MinValue = -360.0,
                MaxValue = 360.0,
                Value = mod.Rotation
            };


            // Scale in steps of 0.001 between 0.001 and 100.
            controls.ScaleUpDown = new Eto.Forms.NumericStepper
            {
                DecimalPlaces = 3,
                Increment = 0.001,
                MinValue = 0.001,
                MaxValue = 100.0,
                Value = mod.Scale
            };

            controls.BlackUpDown = new Eto.Forms.NumericStepper
            {
                Width = TextboxWidth,
                Increment = 0.05,
                DecimalPlaces = 3,
                MinValue = -100.0,
                MaxValue = 100.0,
            };
            controls.BlackUpDown.Value = mod.Black;

            controls.WhiteUpDown = new Eto.Forms.NumericStepper
            {
                Increment = 0.05,
                DecimalPlaces = 3,
                MinValue = -100.0,
                MaxValue = 100.0,
            };
            controls.WhiteUpDown.Value = mod.White;


            // The fade amount can be edited only while fading at borders is on.
            controls.FadeUpDown = new Eto.Forms.NumericStepper
            {
                MinValue = 0.0,
                MaxValue = 100.0,
                Increment = 0.5,
                DecimalPlaces = 2,
                Enabled = mod.FadeAtBorders,
            };
            controls.FadeUpDown.Value = mod.FadeAmount;

            controls.FadeToggleBttn = new Eto.Forms.ToggleButton
            {
                Checked = mod.FadeAtBorders,
                Text = I18n.Tr("Fade edges"),
            };


            return controls;
        }

        /// <summary>
        /// Copies edited values back into the modifier. Checked is a nullable bool, so "== true"
        /// turns an unset state into false. The name, width and height are not read back.
        /// </summary>
        public static void SetFields(this IDTmodifier mod, DTcontrols controls)
        {
            mod.PreviewMode = controls.PreviewBttn.Checked == true;
            mod.Rotation = controls.RotationUpDown.Value;
            mod.Scale = controls.ScaleUpDown.Value;
            mod.FadeAmount = controls.FadeUpDown.Value;
            mod.FadeAtBorders = controls.FadeToggleBttn.Checked == true;
            mod.White = controls.WhiteUpDown.Value;
            mod.Black = controls.BlackUpDown.Value;
        }



    }
}
