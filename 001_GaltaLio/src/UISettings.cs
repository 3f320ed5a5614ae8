/*
 * Holds UI colours, sizes and paths as static fields. Each editable setting has a matching Default
 * field. RestoreDefaults copies the defaults back, Load fills the fields from a Rhino
 * PersistentSettings store, and Store writes them out again. Colours pass through the store as
 * ARGB integers via ToArgb and FromArgb. Load and Store also carry several DigitalTexturesManager
 * values: some are static members and the mask editor path is on the instance returned by Acquire.
 */
using Callavo;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GaltaLio
{
    //By storing and managing global ui settings here i can avoid having to keep passing them through class calls
    //every time i wanna open a new instance of a uv mapper for example i can simply grab the updated static 
    //settings here and use those.
    public static class UISettings
    {
        public const int ButtonHeight = 24;
        public const int Padding = 5;
        public const int LargePadding = 10;
        public const int SmallSpacing = 2;
        /// <summary>
        /// These keys are shared by Load and Store, so both methods read and write the same
        /// entries.
        /// </summary>
        private const string DefaultBlackKey = "displacement-black";
        private const string DefaultWhiteKey = "displacement-white";
        private const string PreviewResolutionKey = "displacement-resolution";
        private const string PreviewModeDefaultKey = "displacement-preview-default";
        private const string FadePixelSizeKey = "displacement-fade-pixelsize";
        private const string MaskEditorKey = "digitaltextures-maskeditor";
        /// <summary>
        /// Load falls back to this name, not to the current LastFlattenLayerName.
        /// </summary>
        public const string LastFlattenDefaultLayerName = "2D_LastCopy";

        /// <summary>
        /// The Default fields are the values RestoreDefaults assigns. The matching non-Default
        /// fields below start equal to them.
        /// </summary>
        public static Eto.Drawing.Color UvClearColorDefault = Eto.Drawing.Color.FromArgb(170, 166, 166, 255);
        public static Eto.Drawing.Color UvInnerColorDefault = Eto.Drawing.Color.FromArgb(138, 135, 135, 255);
        public static Eto.Drawing.Color UvLineColorDefault = Eto.Drawing.Color.FromArgb(76, 76, 76, 255);
        public static Eto.Drawing.Color UvSelectionInternalDefault = Eto.Drawing.Color.FromArgb(51, 118, 221, 51);
        public static Eto.Drawing.Color UvEdgeColorDefault = Eto.Drawing.Color.FromArgb(69, 123, 155, 255);
        public static Eto.Drawing.Color UvVertexColorDefault = Eto.Drawing.Color.FromArgb(29, 53, 87, 255);
        public static Eto.Drawing.Color UvSelectedColorDefault = Eto.Drawing.Color.FromArgb(168, 218, 220, 255);
        public static Eto.Drawing.Color UvPinnedColorDefault = Eto.Drawing.Color.FromArgb(230, 57, 70, 255);
        public static Eto.Drawing.Color UvMovementCircleColorDefault = Eto.Drawing.Color.FromArgb(204, 204, 204, 255);
        public static Eto.Drawing.Color UvWarpColorDefault = Eto.Drawing.Color.FromArgb(255, 200, 25, 255);
        public static string UvBackgroundImageDefault = "";
        public static float UvBrushRadiusDefault = 25;

        public static Eto.Drawing.Color UvClearColor = UvClearColorDefault;
        public static Eto.Drawing.Color UvInnerColor = UvInnerColorDefault;
        public static Eto.Drawing.Color UvLineColor = UvLineColorDefault;
        public static Eto.Drawing.Color UvSelectionInternal = UvSelectionInternalDefault;
        public static Eto.Drawing.Color UvEdgeColor = UvEdgeColorDefault;
        public static Eto.Drawing.Color UvVertexColor = UvVertexColorDefault;
        public static Eto.Drawing.Color UvSelectedColor = UvSelectedColorDefault;
        public static Eto.Drawing.Color UvPinnedColor = UvPinnedColorDefault;
        public static Eto.Drawing.Color UvMovementCircleColor = UvMovementCircleColorDefault;
        public static Eto.Drawing.Color UvWarpColor = UvWarpColorDefault;
        public static string UvGridImage = UvBackgroundImageDefault;
        /// <summary>
        /// Maps an image path to a display name. Load and Store persist it as index-matched path
        /// and name entries.
        /// </summary>
        public static Dictionary<string, string> UvBackgroundImages = new Dictionary<string, string>();
        public static float UvBrushRadius = UvBrushRadiusDefault;

        public static Eto.Drawing.Color FlatMedialColorDefault = Eto.Drawing.Color.FromArgb(240, 17, 184, 255);
        public static Eto.Drawing.Color FlatLateralColorDefault = Eto.Drawing.Colors.Blue;
        public static Eto.Drawing.Color FlatBottomColorDefault = Eto.Drawing.Colors.Green;
        public static Eto.Drawing.Color FlatOtherColorDefault = Eto.Drawing.Colors.Black;
        public static Eto.Drawing.Color FlatConstructionColorDefault = Eto.Drawing.Colors.Gray;

        public static Eto.Drawing.Color FlatMedialColor = FlatMedialColorDefault;
        public static Eto.Drawing.Color FlatLateralColor = FlatLateralColorDefault;
        public static Eto.Drawing.Color FlatBottomColor = FlatBottomColorDefault;
        public static Eto.Drawing.Color FlatOtherColor = FlatOtherColorDefault;
        public static Eto.Drawing.Color FlatConstructionColor = FlatConstructionColorDefault;
        public static string LastFlattenLayerName = LastFlattenDefaultLayerName;


        /// <summary>
        /// Puts every setting in this class back to its default. It does not touch the
        /// DigitalTexturesManager values that Load and Store also handle.
        /// </summary>
        public static void RestoreDefaults()
        {
            UvClearColor = UvClearColorDefault;
            UvInnerColor = UvInnerColorDefault;
            UvLineColor = UvLineColorDefault;
            UvSelectionInternal = UvSelectionInternalDefault;
            UvEdgeColor = UvEdgeColorDefault;
            UvVertexColor = UvVertexColorDefault;
            UvSelectedColor = UvSelectedColorDefault;
            UvPinnedColor = UvPinnedColorDefault;
            UvMovementCircleColor = UvMovementCircleColorDefault;
            UvWarpColor = UvWarpColorDefault;
            UvGridImage = UvBackgroundImageDefault;
            // A new dictionary is assigned rather than the old one cleared, so code still holding
            // the old instance keeps its entries.
            UvBackgroundImages = new Dictionary<string, string>();
            UvBrushRadius = UvBrushRadiusDefault;
            FlatMedialColor = FlatMedialColorDefault;
            FlatLateralColor = FlatLateralColorDefault;
            FlatBottomColor = FlatBottomColorDefault;
            FlatOtherColor = FlatOtherColorDefault;
            FlatConstructionColor = FlatConstructionColorDefault;
            LastFlattenLayerName = LastFlattenDefaultLayerName;
        }
        public static void Load(PersistentSettings settings)
        {
            // Each lookup passes the current value as the fallback, so a key missing from the
            // store leaves the field unchanged. That field may hold its default or a value from an
            // earlier Load.
            UvClearColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("uv-clear-color", UvClearColor.ToArgb()));
            UvInnerColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("uv-inner-color", UvInnerColor.ToArgb()));
            UvLineColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("uv-line-color", UvLineColor.ToArgb()));
            UvSelectionInternal = UvSelectionInternal = Eto.Drawing.Color.FromArgb(settings.GetInteger("uv-selection-internal", UvSelectionInternal.ToArgb()));
            UvEdgeColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("uv-edge-color", UvEdgeColor.ToArgb()));
            UvVertexColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("uv-vertex-color", UvVertexColor.ToArgb()));
            UvSelectedColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("uv-selected-color", UvSelectedColor.ToArgb()));
            UvPinnedColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("uv-pinned-color", UvPinnedColor.ToArgb()));
            // The key spelling "cicle" must stay the same here and in Store, or saved values stop
            // loading.
            UvMovementCircleColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("uv-movement-cicle-color", UvMovementCircleColor.ToArgb()));
            UvWarpColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("uv-warp-color", UvWarpColor.ToArgb()));
            UvGridImage = settings.GetString("uv-bgimg", UvGridImage);

            // Entries are added to the existing dictionary without clearing it first. With a count
            // of 2, this reads uv-backgrounds-paths0 and uv-backgrounds-names0, then paths1 and
            // names1. A repeated path overwrites the earlier name for it.
            if (settings.TryGetInteger("uv-backgrounds-count", out int count))
            {
                for (int i = 0; i < count; i++)
                {
                    // A missing path entry becomes the key "", so several missing paths collapse
                    // into one entry.
                    string path = settings.GetString("uv-backgrounds-paths" + i, "");
                    string name = settings.GetString("uv-backgrounds-names" + i, "");
                    UvBackgroundImages[path] = name;
                }
            }


            // The radius is saved as a double and narrowed back to float here.
            UvBrushRadius = (float) settings.GetDouble("uv-brushradius", UvBrushRadius);

            FlatMedialColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("flat-Medial-color", FlatMedialColor.ToArgb()));
            FlatLateralColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("flat-Lateral-color", FlatLateralColor.ToArgb()));
            FlatBottomColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("flat-Bottom-color", FlatBottomColor.ToArgb()));
            FlatOtherColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("flat-Other-color", FlatOtherColor.ToArgb()));
            FlatConstructionColor = Eto.Drawing.Color.FromArgb(settings.GetInteger("flat-Construction-color", FlatConstructionColor.ToArgb()));
            // Unlike the other lookups, a missing key resets the name to "2D_LastCopy" instead of
            // keeping the current value.
            LastFlattenLayerName = settings.GetString("last-flatten-layername", LastFlattenDefaultLayerName);

            // Because the key is checked first, the fallback literals here are never used for a
            // missing key. In that case the manager keeps whatever value it already has.
            if (settings.Keys.Contains(DefaultBlackKey))
            {
                DigitalTexturesManager.InitialBlack = settings.GetDouble(DefaultBlackKey, -0.15);
            }

            if (settings.Keys.Contains(DefaultWhiteKey))
            {
                DigitalTexturesManager.InitialWhite = settings.GetDouble(DefaultWhiteKey, 0.15);
            }

            if (settings.Keys.Contains(PreviewResolutionKey))
            {
                DigitalTexturesManager.PreviewResolution = settings.GetInteger(PreviewResolutionKey, 2048);
            }
            if (settings.Keys.Contains(PreviewModeDefaultKey))
            {
                DigitalTexturesManager.InitialPreviewMode = settings.GetBool(PreviewModeDefaultKey, false);
            }
            if (settings.Keys.Contains(FadePixelSizeKey))
            {
                DigitalTexturesManager.FadePixelSize = settings.GetDouble(FadePixelSizeKey, 0.2);
            }
            
            // Acquire is called whether or not the mask editor key exists.
            var manager = DigitalTexturesManager.Acquire();
            if (settings.Keys.Contains(MaskEditorKey))
            {
                // GetString is called without a default, which is acceptable only because the key
                // was just checked.
                manager.MaskEditorFilepath = settings.GetString(MaskEditorKey);
            }

            
        }
        /// <summary>
        /// Writes every setting that Load reads, using the same keys, so a Store followed by a Load
        /// restores the same values.
        /// </summary>
        public static void Store(PersistentSettings settings)
        {
            settings.SetInteger("uv-clear-color", UvClearColor.ToArgb());
            settings.SetInteger("uv-inner-color", UvInnerColor.ToArgb());
            settings.SetInteger("uv-line-color", UvLineColor.ToArgb());
            settings.SetInteger("uv-selection-internal", UvSelectionInternal.ToArgb());
            settings.SetInteger("uv-edge-color", UvEdgeColor.ToArgb());
            settings.SetInteger("uv-vertex-color", UvVertexColor.ToArgb());
            settings.SetInteger("uv-selected-color", UvSelectedColor.ToArgb());
            settings.SetInteger("uv-pinned-color", UvPinnedColor.ToArgb());
            settings.SetInteger("uv-movement-cicle-color", UvMovementCircleColor.ToArgb());
            settings.SetDouble("uv-brushradius", UvBrushRadius);
            settings.SetString("uv-bgimg", UvGridImage);
            // The count is written before the entries, and Load reads only that many pairs.
            // Entries left from an earlier, larger count are ignored.
            settings.SetInteger("uv-backgrounds-count", UvBackgroundImages.Count);
            int i = 0;
            // The two loops walk the same unchanged dictionary, so both visit the pairs in the
            // same order. That keeps each pathN entry matched with its nameN entry.
            foreach (var pair in UvBackgroundImages)
            {
                settings.SetString("uv-backgrounds-paths" + i, pair.Key);
                i++;
            }
            i = 0;
            foreach (var pair in UvBackgroundImages)
            {
                settings.SetString("uv-backgrounds-names" + i, pair.Value);
                i++;
            }
            // The position of this line among the other writes does not matter, because each
            // setting is stored under its own key.
            settings.SetInteger("uv-warp-color", UvWarpColor.ToArgb());

            settings.SetInteger("flat-Medial-color", FlatMedialColor.ToArgb());
            settings.SetInteger("flat-Lateral-color", FlatLateralColor.ToArgb());
            settings.SetInteger("flat-Bottom-color", FlatBottomColor.ToArgb());
            settings.SetInteger("flat-Other-color", FlatOtherColor.ToArgb());
            settings.SetInteger("flat-Construction-color", FlatConstructionColor.ToArgb());
            settings.SetString("last-flatten-layername", LastFlattenLayerName);

            // These static manager values are always written, so a later Load finds their keys and
            // overrides the manager's own values.
            settings.SetDouble(DefaultBlackKey, DigitalTexturesManager.InitialBlack);
            settings.SetDouble(DefaultWhiteKey, DigitalTexturesManager.InitialWhite);
            settings.SetInteger(PreviewResolutionKey, DigitalTexturesManager.PreviewResolution);
            settings.SetBool(PreviewModeDefaultKey, DigitalTexturesManager.InitialPreviewMode);
            settings.SetDouble(FadePixelSizeKey, DigitalTexturesManager.FadePixelSize);
            var manager = DigitalTexturesManager.Acquire();
            // The mask editor path is read from the instance returned by Acquire, the same one
            // Load assigns to.
            settings.SetString(MaskEditorKey, manager.MaskEditorFilepath);
        }
    }
}
