/*
 * Loads images embedded in this assembly and hands them out as cached, shared objects. Four static
 * helpers turn a short name such as "Icons.ic_eye.png" into a full manifest resource name by
 * putting a fixed prefix in front of it. Each helper then opens the resource stream and builds an
 * image from it: an Eto bitmap, a System.Drawing icon, a System.Drawing bitmap, or an icon made
 * from a bitmap. Each public property keeps its result in its own private static field, loads it
 * on first read through BitmapFromResource or IconFromRes, and returns that same object on every
 * later read. Nothing loads until a property is read, so a misnamed resource shows up only at that
 * first read.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using System.IO;
using System.Reflection;

namespace GaltaLio
{
    /// <summary>
    /// Unqualified Bitmap in this class is Eto.Drawing.Bitmap, because Eto.Drawing is the only
    /// imported namespace that declares a Bitmap. The System.Drawing image types are always written
    /// out in full, which keeps the two Bitmap classes from clashing. Properties typed Bitmap
    /// therefore return Eto images, and properties typed System.Drawing.Icon return the
    /// System.Drawing type.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Fixed prefix for every manifest resource name. Embedded resources are named as this
        /// prefix, a dot, then the folder path with dots in place of slashes, then the file name.
        /// For example, "Icons.ic_eye.png" is looked up as "GaltaLio.Rhino7.Icons.ic_eye.png". The
        /// prefix is a constant and is not read from the assembly. If the project's default
        /// namespace or assembly name changes, this string must change with it, or every lookup
        /// below finds nothing.
        /// </summary>
        const string ProperAssemblyName = "GaltaLio.Rhino7";

        /// <summary>
        /// Opens a new stream and builds a new Bitmap on every call; no caching happens here, only
        /// in the properties. The argument must already use dots between folder and file and must
        /// include the extension. Manifest resource names are matched case-sensitively, so
        /// "icons.ic_eye.png" would not find the "Icons" resource.
        /// </summary>
        public static Bitmap BitmapFromResource(string res)
        {
            // GetExecutingAssembly returns the assembly that contains this method, which is where
            // the images are embedded. Moving this class into a different assembly would make
            // every lookup search that other assembly instead.
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null when no resource has the composed name. A
            // using block accepts a null and just skips the dispose, so that null is passed on to
            // the constructor below.
            using (Stream stream = assembly.GetManifestResourceStream(ProperAssemblyName + "." + res))
            {
                // Returning from inside the using block still disposes the stream before the
                // caller receives the Bitmap.
                return new Bitmap(stream);
            }
        }
        /// <summary>
        /// Same lookup rule as BitmapFromResource, but the stream goes to the System.Drawing.Icon
        /// constructor. The argument should therefore name an icon file, and every property below
        /// that calls this method passes a name ending in ".ico".
        /// </summary>
        public static System.Drawing.Icon IconFromRes(string res)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The same prefix rule as BitmapFromResource: "Icons.ic_outliner.ico" becomes
            // "GaltaLio.Rhino7.Icons.ic_outliner.ico".
            res = ProperAssemblyName + "." + res;
            using (Stream stream = assembly.GetManifestResourceStream(res))
            {
                return new System.Drawing.Icon(stream);
            }
        }
        /// <summary>
        /// Gives a System.Drawing.Bitmap instead of the Eto type, for code that works with
        /// System.Drawing images. Nothing is cached, so each call reopens the resource and returns
        /// a separate bitmap object.
        /// </summary>
        public static System.Drawing.Bitmap SystemBmpFromResource(string res)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            res = ProperAssemblyName + "." + res;
            using (Stream stream = assembly.GetManifestResourceStream(res))
            {
                return new System.Drawing.Bitmap(stream);
            }
        }
        /// <summary>
        /// Makes an icon out of any bitmap resource, such as a PNG, so no .ico file is needed. It
        /// decodes the stream into a System.Drawing.Bitmap, asks for a Windows icon handle with
        /// GetHicon, and wraps that handle with Icon.FromHandle. Like the other helpers, each call
        /// builds a new object.
        /// </summary>
        public static System.Drawing.Icon IconFromBitmapRes(string res)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            res = ProperAssemblyName + "." + res;
            using (Stream stream = assembly.GetManifestResourceStream(res))
            {
                System.Drawing.Bitmap ico = new System.Drawing.Bitmap(stream);
                return System.Drawing.Icon.FromHandle(ico.GetHicon());
            }
        }
        /// <summary>
        /// Null means "not loaded yet". The getter assigns this field only after BitmapFromResource
        /// has returned. If loading throws, the field stays null and the next read tries again.
        /// Every other cache field in this class follows the same rule.
        /// </summary>
        static Bitmap s_visibleIcon;
        /// <summary>
        /// Loads ic_eye.png. This is a different file from the one behind Visibile, which loads
        /// ic_panel-visible.png, so the two properties give different images.
        /// </summary>
        public static Bitmap VisibleIcon
        {
            get
            {
                if (s_visibleIcon == null)
                {
                    // Every reader of VisibleIcon gets this one instance. Disposing or changing it
                    // through one caller affects every other place that shows it.
                    s_visibleIcon = BitmapFromResource("Icons.ic_eye.png");
                }
                return s_visibleIcon;
            }
        }

        static Bitmap s_previewOffIcon;
        /// <summary>
        /// PreviewOffIcon and PreviewOnIcon come from two separate files with separate cache
        /// fields. Reading one property does not load the other, so the first switch between them
        /// pays for one more load.
        /// </summary>
        public static Bitmap PreviewOffIcon
        {
            get
            {
                if (s_previewOffIcon == null)
                {
                    s_previewOffIcon = BitmapFromResource("Icons.ic_seepreview_off16.png");
                }
                return s_previewOffIcon;
            }
        }
        static Bitmap s_previewOnIcon;
        public static Bitmap PreviewOnIcon
        {
            get
            {
                if (s_previewOnIcon == null)
                {
                    s_previewOnIcon = BitmapFromResource("Icons.ic_seepreview_on16.png");
                }
                return s_previewOnIcon;
            }
        }
        static Bitmap s_pointerIcon;
        public static Bitmap PointerIcon
        {
            get
            {
                if (s_pointerIcon == null)
                {
                    s_pointerIcon = BitmapFromResource("Icons.ic_pointer_16.png");
                }
                return s_pointerIcon;
            }
        }
        static Bitmap s_pickIcon;
        /// <summary>
        /// Loads ic_picking.png. The file name does not repeat the property name, so look up the
        /// string, not the name, when replacing the image.
        /// </summary>
        public static Bitmap PickIcon
        {
            get
            {
                if (s_pickIcon == null)
                {
                    s_pickIcon = BitmapFromResource("Icons.ic_picking.png");
                }
                return s_pickIcon;
            }
        }
        /// <summary>
        /// This file sits in the Resources folder, not the Icons folder, so its name starts with
        /// "Resources." rather than "Icons.". The same applies to SplashIcon, UVGridIcon and
        /// CallavoLogoIcon.
        /// </summary>
        static Bitmap s_curveMapImage;
        /// <summary>
        /// Loads from the Resources folder, so the full name looked up is
        /// "GaltaLio.Rhino7.Resources.curvemap.png".
        /// </summary>
        public static Bitmap CurveMapBitmap
        {
            get
            {
                if (s_curveMapImage == null)
                {
                    s_curveMapImage = BitmapFromResource("Resources.curvemap.png");
                }
                return s_curveMapImage;
            }
        }
        static Bitmap s_lockedIcon;
        /// <summary>
        /// LockedIcon and UnlockedIcon form a pair, ic_panel-locked.png and ic_panel-unlocked.png.
        /// Each stays cached after its first read, so switching back and forth never reopens a
        /// stream.
        /// </summary>
        public static Bitmap LockedIcon
        {
            get
            {
                if (s_lockedIcon == null)
                {
                    s_lockedIcon = BitmapFromResource("Icons.ic_panel-locked.png");
                }
                return s_lockedIcon;
            }
        }
        static Bitmap s_unlockedIcon;
        public static Bitmap UnlockedIcon
        {
            get
            {
                if (s_unlockedIcon == null)
                {
                    s_unlockedIcon = BitmapFromResource("Icons.ic_panel-unlocked.png");
                }
                return s_unlockedIcon;
            }
        }

        static Bitmap s_parentSourceIcon;
        /// <summary>
        /// ParentSourceIcon, LayerSourceIcon and DisplaySourceIcon load three sibling files that
        /// share the pattern ic_&lt;kind&gt;-source.png. Renaming one file means changing only the
        /// string in its own getter.
        /// </summary>
        public static Bitmap ParentSourceIcon
        {
            get
            {
                if (s_parentSourceIcon == null)
                {
                    s_parentSourceIcon = BitmapFromResource("Icons.ic_parent-source.png");
                }
                return s_parentSourceIcon;
            }
        }
        static Bitmap s_layerSourceIcon;
        public static Bitmap LayerSourceIcon
        {
            get
            {
                if (s_layerSourceIcon == null)
                {
                    s_layerSourceIcon = BitmapFromResource("Icons.ic_layer-source.png");
                }
                return s_layerSourceIcon;
            }
        }
        static Bitmap s_displaySourceIcon;
        public static Bitmap DisplaySourceIcon
        {
            get
            {
                if (s_displaySourceIcon == null)
                {
                    s_displaySourceIcon = BitmapFromResource("Icons.ic_display-source.png");
                }
                return s_displaySourceIcon;
            }
        }
        static Bitmap s_emptyIcon;
        /// <summary>
        /// Loads a real embedded file, ic_empty.png. Once its first read succeeds, this property
        /// returns a loaded Bitmap and not null.
        /// </summary>
        public static Bitmap EmptyIcon
        {
            get
            {
                if (s_emptyIcon == null)
                {
                    s_emptyIcon = BitmapFromResource("Icons.ic_empty.png");
                }
                return s_emptyIcon;
            }
        }
        static Bitmap s_curveIcon;
        /// <summary>
        /// CurveIcon, AnnotationIcon, MeshIcon, SubDIcon and SurfaceIcon each have their own field.
        /// Code that shows only some of these object kinds loads only those images.
        /// </summary>
        public static Bitmap CurveIcon
        {
            get
            {
                if (s_curveIcon == null)
                {
                    s_curveIcon = BitmapFromResource("Icons.ic_curve.png");
                }
                return s_curveIcon;
            }
        }
        static Bitmap s_annotationIcon;
        public static Bitmap AnnotationIcon
        {
            get
            {
                if (s_annotationIcon == null)
                {
                    s_annotationIcon = BitmapFromResource("Icons.ic_annotation.png");
                }
                return s_annotationIcon;
            }
        }
        static Bitmap s_meshIcon;
        public static Bitmap MeshIcon
        {
            get
            {
                if (s_meshIcon == null)
                {
                    s_meshIcon = BitmapFromResource("Icons.ic_mesh.png");
                }
                return s_meshIcon;
            }
        }
        static Bitmap s_subdIcon;
        public static Bitmap SubDIcon
        {
            get
            {
                if (s_subdIcon == null)
                {
                    s_subdIcon = BitmapFromResource("Icons.ic_subd.png");
                }
                return s_subdIcon;
            }
        }
        static Bitmap s_surfaceIcon;
        public static Bitmap SurfaceIcon
        {
            get
            {
                if (s_surfaceIcon == null)
                {
                    s_surfaceIcon = BitmapFromResource("Icons.ic_surface.png");
                }
                return s_surfaceIcon;
            }
        }

        static Bitmap s_newLayerIcon;
        /// <summary>
        /// NewLayerIcon and NewSubLayerIcon read ic_newlayer.png and ic_newsublayer.png. These
        /// names have no separator, unlike ic_new-layer-from-objects.png further down, so each
        /// string has to match its file exactly.
        /// </summary>
        public static Bitmap NewLayerIcon
        {
            get
            {
                if (s_newLayerIcon == null)
                {
                    s_newLayerIcon = BitmapFromResource("Icons.ic_newlayer.png");
                }
                return s_newLayerIcon;
            }
        }
        static Bitmap s_newSubLayerIcon;
        public static Bitmap NewSubLayerIcon
        {
            get
            {
                if (s_newSubLayerIcon == null)
                {
                    s_newSubLayerIcon = BitmapFromResource("Icons.ic_newsublayer.png");
                }
                return s_newSubLayerIcon;
            }
        }
        static Bitmap s_binIcon;
        public static Bitmap BinIcon
        {
            get
            {
                if (s_binIcon == null)
                {
                    s_binIcon = BitmapFromResource("Icons.ic_bin.png");
                }
                return s_binIcon;
            }
        }
        static Bitmap s_plusIcon;
        public static Bitmap PlusIcon
        {
            get
            {
                if (s_plusIcon == null)
                {
                    s_plusIcon = BitmapFromResource("Icons.ic_plus.png");
                }
                return s_plusIcon;
            }
        }
        static Bitmap s_minusIcon;
        public static Bitmap MinusIcon
        {
            get
            {
                if (s_minusIcon == null)
                {
                    s_minusIcon = BitmapFromResource("Icons.ic_minus.png");
                }
                return s_minusIcon;
            }
        }
        static Bitmap s_newLayerFromObjectsIcon;
        public static Bitmap NewLayerFromObjectsIcon
        {
            get
            {
                if (s_newLayerFromObjectsIcon == null)
                {
                    // The hyphens are part of the embedded file name. For example, the full name
                    // looked up is "GaltaLio.Rhino7.Icons.ic_new-layer-from-objects.png".
                    s_newLayerFromObjectsIcon = BitmapFromResource("Icons.ic_new-layer-from-objects.png");
                }
                return s_newLayerFromObjectsIcon;
            }
        }
        static Bitmap s_upIcon;
        /// <summary>
        /// UpArrowIcon and LeftArrowIcon use the "Icon" suffix, while their counterparts DownArrow
        /// and RightArrow further down do not. All four are Eto bitmaps from the Icons folder and
        /// are cached the same way.
        /// </summary>
        public static Bitmap UpArrowIcon
        {
            get
            {
                if (s_upIcon == null)
                {
                    s_upIcon = BitmapFromResource("Icons.ic_up.png");
                }
                return s_upIcon;
            }
        }
        static Bitmap s_leftIcon;
        public static Bitmap LeftArrowIcon
        {
            get
            {
                if (s_leftIcon == null)
                {
                    s_leftIcon = BitmapFromResource("Icons.ic_left.png");
                }
                return s_leftIcon;
            }
        }

        static Bitmap s_columnFilterIcon;
        public static Bitmap ColumnFilterIcon
        {
            get
            {
                if (s_columnFilterIcon == null)
                {
                    s_columnFilterIcon = BitmapFromResource("Icons.ic_column-filter.png");
                }
                return s_columnFilterIcon;
            }
        }
        static Bitmap s_locateIcon;
        public static Bitmap LocateIcon
        {
            get
            {
                if (s_locateIcon == null)
                {
                    s_locateIcon = BitmapFromResource("Icons.ic_locate.png");
                }
                return s_locateIcon;
            }
        }
        static Bitmap s_browseIcon;
        public static Bitmap BrowseIcon
        {
            get
            {
                if (s_browseIcon == null)
                {
                    // The string ends in "16" and must match the embedded file name character for
                    // character, including that suffix.
                    s_browseIcon = BitmapFromResource("Icons.ic_browse16.png");
                }
                return s_browseIcon;
            }
        }
        static Bitmap s_playIcon;
        public static Bitmap PlayIcon
        {
            get
            {
                if (s_playIcon == null)
                {
                    s_playIcon = BitmapFromResource("Icons.ic_play.png");
                }
                return s_playIcon;
            }
        }
        static Bitmap s_stopIcon;
        public static Bitmap StopIcon
        {
            get
            {
                if (s_stopIcon == null)
                {
                    s_stopIcon = BitmapFromResource("Icons.ic_stop.png");
                }
                return s_stopIcon;
            }
        }
        static Bitmap s_ccSubDIcon;
        /// <summary>
        /// The property name and the file name differ: this property reads ic_ccsubd.png. A search
        /// for the file name will find only this string, not a property with a matching name.
        /// </summary>
        public static Bitmap LimitSurfaceIcon
        {
            get
            {
                if (s_ccSubDIcon == null)
                {
                    s_ccSubDIcon = BitmapFromResource("Icons.ic_ccsubd.png");
                }
                return s_ccSubDIcon;
            }
        }

        static Bitmap s_splashIcon;
        /// <summary>
        /// Lives in the Resources folder, so the lookup name is
        /// "GaltaLio.Rhino7.Resources.splash.png". A name starting with "Icons." would find
        /// nothing.
        /// </summary>
        public static Bitmap SplashIcon
        {
            get
            {
                if (s_splashIcon == null)
                {
                    s_splashIcon = BitmapFromResource("Resources.splash.png");
                }
                return s_splashIcon;
            }
        }
        static Bitmap s_collapseIcon;
        public static Bitmap CollapseIcon
        {
            get
            {
                if (s_collapseIcon == null)
                {
                    s_collapseIcon = BitmapFromResource("Icons.ic_collapse.png");
                }
                return s_collapseIcon;
            }
        }
        static Bitmap s_uvGridIcon;
        public static Bitmap UVGridIcon
        {
            get
            {
                if (s_uvGridIcon == null)
                {
                    // Another Resources-folder image. The composed name is
                    // "GaltaLio.Rhino7.Resources.uvgrid.png".
                    s_uvGridIcon = BitmapFromResource("Resources.uvgrid.png");
                }
                return s_uvGridIcon;
            }
        }
        static Bitmap s_unwrapIcon;
        public static Bitmap UnwrapIcon
        {
            get
            {
                if (s_unwrapIcon == null)
                {
                    s_unwrapIcon = BitmapFromResource("Icons.ic_unwrap.png");
                }
                return s_unwrapIcon;
            }
        }
        static Bitmap s_layoutIcon;
        public static Bitmap LayoutIcon
        {
            get
            {
                if (s_layoutIcon == null)
                {
                    s_layoutIcon = BitmapFromResource("Icons.ic_layout.png");
                }
                return s_layoutIcon;
            }
        }
        static Bitmap s_uvMenuIcon;
        public static Bitmap UVMenuIcon
        {
            get
            {
                if (s_uvMenuIcon == null)
                {
                    s_uvMenuIcon = BitmapFromResource("Icons.ic_uvmenu.png");
                }
                return s_uvMenuIcon;
            }
        }
        static Bitmap s_uvSelectIcon;
        public static Bitmap UVSelectIcon
        {
            get
            {
                if (s_uvSelectIcon == null)
                {
                    s_uvSelectIcon = BitmapFromResource("Icons.ic_uvselect.png");
                }
                return s_uvSelectIcon;
            }
        }
        static Bitmap s_exportIcon;
        /// <summary>
        /// ExportIcon and Export2Icon read two different files, ic_export16.png and
        /// ic_export2_16.png. Each has its own cache field, so they never share an instance.
        /// </summary>
        public static Bitmap ExportIcon
        {
            get
            {
                if (s_exportIcon == null)
                {
                    s_exportIcon = BitmapFromResource("Icons.ic_export16.png");
                }
                return s_exportIcon;
            }
        }
        static Bitmap s_uvWarpingIcon;
        public static Bitmap UVWarpingIcon
        {
            get
            {
                if (s_uvWarpingIcon == null)
                {
                    s_uvWarpingIcon = BitmapFromResource("Icons.ic_uvwarping.png");
                }
                return s_uvWarpingIcon;
            }
        }
        static Bitmap s_importIcon;
        public static Bitmap ImportIcon
        {
            get
            {
                if (s_importIcon == null)
                {
                    s_importIcon = BitmapFromResource("Icons.ic_import16.png");
                }
                return s_importIcon;
            }
        }
        static Bitmap s_export2Icon;
        public static Bitmap Export2Icon
        {
            get
            {
                if (s_export2Icon == null)
                {
                    s_export2Icon = BitmapFromResource("Icons.ic_export2_16.png");
                }
                return s_export2Icon;
            }
        }
        static Bitmap s_saveIcon;
        public static Bitmap SaveIcon
        {
            get
            {
                if (s_saveIcon == null)
                {
                    s_saveIcon = BitmapFromResource("Icons.ic_save16.png");
                }
                return s_saveIcon;
            }
        }
        static Bitmap s_refreshIcon;
        public static Bitmap RefreshIcon
        {
            get
            {
                if (s_refreshIcon == null)
                {
                    s_refreshIcon = BitmapFromResource("Icons.ic_refresh.png");
                }
                return s_refreshIcon;
            }
        }
        static Bitmap s_marginPointAddIcon;
        /// <summary>
        /// Three of the four margin-point files use hyphens and end in "_24". MarginPointMoveIcon
        /// uses underscores instead, ic_margin_point_move.png, and has no suffix. Because lookups
        /// must match exactly, the pattern of one name cannot be used to work out another.
        /// </summary>
        public static Bitmap MarginPointAddIcon
        {
            get
            {
                if (s_marginPointAddIcon == null)
                {
                    s_marginPointAddIcon = BitmapFromResource("Icons.ic_margin-point-add_24.png");
                }
                return s_marginPointAddIcon;
            }
        }
        static Bitmap s_marginPointRemoveIcon;
        public static Bitmap MarginPointRemoveIcon
        {
            get
            {
                if (s_marginPointRemoveIcon == null)
                {
                    s_marginPointRemoveIcon = BitmapFromResource("Icons.ic_margin-point-remove_24.png");
                }
                return s_marginPointRemoveIcon;
            }
        }
        static Bitmap s_marginPointSelectIcon;
        public static Bitmap MarginPointSelectIcon
        {
            get
            {
                if (s_marginPointSelectIcon == null)
                {
                    s_marginPointSelectIcon = BitmapFromResource("Icons.ic_margin-point-select_24.png");
                }
                return s_marginPointSelectIcon;
            }
        }
        static Bitmap s_marginPointMoveIcon;
        public static Bitmap MarginPointMoveIcon
        {
            get
            {
                if (s_marginPointMoveIcon == null)
                {
                    s_marginPointMoveIcon = BitmapFromResource("Icons.ic_margin_point_move.png");
                }
                return s_marginPointMoveIcon;
            }
        }
        static Bitmap s_addIcon;
        public static Bitmap AddIcon
        {
            get
            {
                if (s_addIcon == null)
                {
                    s_addIcon = BitmapFromResource("Icons.ic_add.png");
                }
                return s_addIcon;
            }
        }
        static Bitmap s_callavoLogoIcon;
        public static Bitmap CallavoLogoIcon
        {
            get
            {
                if (s_callavoLogoIcon == null)
                {
                    // Loaded from the Resources folder like SplashIcon, giving
                    // "GaltaLio.Rhino7.Resources.callavo_logo.png".
                    s_callavoLogoIcon = BitmapFromResource("Resources.callavo_logo.png");
                }
                return s_callavoLogoIcon;
            }
        }

        static Bitmap s_chevronbmp;
        /// <summary>
        /// The cache fields from here to ModifierProp end in "bmp" rather than "Icon". They hold
        /// the same Eto Bitmap type and follow the same load-once rule.
        /// </summary>
        public static Bitmap Chevron
        {
            get
            {
                if (s_chevronbmp == null)
                {
                    s_chevronbmp = BitmapFromResource("Icons.ic_downchevron.png");
                }
                return s_chevronbmp;
            }
        }
        static Bitmap s_dragbmp;
        public static Bitmap Dragger
        {
            get
            {
                if (s_dragbmp == null)
                {
                    s_dragbmp = BitmapFromResource("Icons.ic_dragmod.png");
                }
                return s_dragbmp;
            }
        }
        static Bitmap s_downarrbmp;
        public static Bitmap DownArrow
        {
            get
            {
                if (s_downarrbmp == null)
                {
                    s_downarrbmp = BitmapFromResource("Icons.ic_down.png");
                }
                return s_downarrbmp;
            }
        }
        static Bitmap s_rightarrbmp;
        public static Bitmap RightArrow
        {
            get
            {
                if (s_rightarrbmp == null)
                {
                    s_rightarrbmp = BitmapFromResource("Icons.ic_right.png");
                }
                return s_rightarrbmp;
            }
        }
        static Bitmap s_visiblebmp;
        /// <summary>
        /// Reads ic_panel-visible.png and is paired with Hidden, which reads ic_panel-hidden.png.
        /// The two use separate fields, so reading one does not load the other.
        /// </summary>
        public static Bitmap Visibile
        {
            get
            {
                if (s_visiblebmp == null)
                {
                    s_visiblebmp = BitmapFromResource("Icons.ic_panel-visible.png");
                }
                return s_visiblebmp;
            }
        }
        static Bitmap s_hiddenbmp;
        public static Bitmap Hidden
        {
            get
            {
                if (s_hiddenbmp == null)
                {
                    s_hiddenbmp = BitmapFromResource("Icons.ic_panel-hidden.png");
                }
                return s_hiddenbmp;
            }
        }
        static Bitmap s_modifierbmp;
        /// <summary>
        /// Loads the PNG ic_modifiersmall.png as an Eto bitmap. ModifiersIcon further down loads a
        /// different file, ic_modifier.ico, as a System.Drawing.Icon, so the two types cannot
        /// replace each other.
        /// </summary>
        public static Bitmap ModifierProp
        {
            get
            {
                if (s_modifierbmp == null)
                {
                    s_modifierbmp = BitmapFromResource("Icons.ic_modifiersmall.png");
                }
                return s_modifierbmp;
            }
        }

        /// <summary>
        /// From here through ActionsIcon, the fields hold System.Drawing.Icon and load through
        /// IconFromRes. Each name must point at an .ico resource, because a PNG name here would be
        /// handed to the Icon constructor instead of a bitmap constructor.
        /// </summary>
        static System.Drawing.Icon s_uvEditorIcon;
        public static System.Drawing.Icon UVEditorIcon
        {
            get
            {
                if (s_uvEditorIcon == null)
                {
                    s_uvEditorIcon = IconFromRes("Icons.ic_uveditor.ico");
                }
                return s_uvEditorIcon;
            }
        }

        static System.Drawing.Icon s_outlinerIcon;
        /// <summary>
        /// Same pattern as UVEditorIcon: the full name looked up is
        /// "GaltaLio.Rhino7.Icons.ic_outliner.ico". The icon is cached after its first successful
        /// read.
        /// </summary>
        public static System.Drawing.Icon OutlinerIcon
        {
            get
            {
                if (s_outlinerIcon == null)
                {
                    s_outlinerIcon = IconFromRes("Icons.ic_outliner.ico");
                }
                return s_outlinerIcon;
            }
        }
        static System.Drawing.Icon s_softEditIcon;
        public static System.Drawing.Icon SoftEditIcon
        {
            get
            {
                if (s_softEditIcon == null)
                {
                    s_softEditIcon = IconFromRes("Icons.ic_softedit.ico");
                }
                return s_softEditIcon;
            }
        }
        static System.Drawing.Icon s_stitchingIcon;
        public static System.Drawing.Icon StitchingIcon
        {
            get
            {
                if (s_stitchingIcon == null)
                {
                    s_stitchingIcon = IconFromRes("Icons.ic_stitch.ico");
                }
                return s_stitchingIcon;
            }
        }
        static System.Drawing.Icon s_colorsIcon;
        public static System.Drawing.Icon ColorsIcon
        {
            get
            {
                if (s_colorsIcon == null)
                {
                    s_colorsIcon = IconFromRes("Icons.ic_colors.ico");
                }
                return s_colorsIcon;
            }
        }

        static System.Drawing.Icon s_bindingsIcon;
        public static System.Drawing.Icon BindingsIcon
        {
            get
            {
                if (s_bindingsIcon == null)
                {
                    s_bindingsIcon = IconFromRes("Icons.ic_bindings.ico");
                }
                return s_bindingsIcon;
            }
        }
        static System.Drawing.Icon s_digitalTextIcon;
        public static System.Drawing.Icon DigitalTextIcon
        {
            get
            {
                if (s_digitalTextIcon == null)
                {
                    // The file name ic_digitaltextures.ico does not follow the property name
                    // DigitalTextIcon, so keep this string in step with the embedded file, not
                    // with the property.
                    s_digitalTextIcon = IconFromRes("Icons.ic_digitaltextures.ico");
                }
                return s_digitalTextIcon;
            }
        }
        static System.Drawing.Icon s_modifiersIcon;
        public static System.Drawing.Icon ModifiersIcon
        {
            get
            {
                if (s_modifiersIcon == null)
                {
                    s_modifiersIcon = IconFromRes("Icons.ic_modifier.ico");
                }
                return s_modifiersIcon;
            }
        }
        static System.Drawing.Icon s_actionsIcon;
        public static System.Drawing.Icon ActionsIcon
        {
            get
            {
                if (s_actionsIcon == null)
                {
                    s_actionsIcon = IconFromRes("Icons.ic_actions.ico");
                }
                return s_actionsIcon;
            }
        }

        static Bitmap s_refreshmaskIcon;
        /// <summary>
        /// RefreshMaskIcon, RefreshIcon and Refresh24Icon load three separate files:
        /// ic_refreshmask16.png, ic_refresh.png and ic_refresh24.png. Each is cached on its own.
        /// </summary>
        public static Bitmap RefreshMaskIcon
        {
            get
            {
                if (s_refreshmaskIcon == null)
                {
                    s_refreshmaskIcon = BitmapFromResource("Icons.ic_refreshmask16.png");
                }
                return s_refreshmaskIcon;
            }
        }
        static Bitmap s_refresh24Icon;
        public static Bitmap Refresh24Icon
        {
            get
            {
                if (s_refresh24Icon == null)
                {
                    s_refresh24Icon = BitmapFromResource("Icons.ic_refresh24.png");
                }
                return s_refresh24Icon;
            }
        }
        static Bitmap s_openIcon;
        public static Bitmap OpenIcon
        {
            get
            {
                if (s_openIcon == null)
                {
                    s_openIcon = BitmapFromResource("Icons.ic_open16.png");
                }
                return s_openIcon;
            }
        }
        static Bitmap s_addpointIcon;
        /// <summary>
        /// AddPointIcon, RemovePointIcon and MovePointIcon read ic_addpoint24.png,
        /// ic_removepoint24.png and ic_movepoint24.png. These are different files from the
        /// margin-point images above, even though the names are similar.
        /// </summary>
        public static Bitmap AddPointIcon
        {
            get
            {
                if (s_addpointIcon == null)
                {
                    s_addpointIcon = BitmapFromResource("Icons.ic_addpoint24.png");
                }
                return s_addpointIcon;
            }
        }
        static Bitmap s_removepointIcon;
        public static Bitmap RemovePointIcon
        {
            get
            {
                if (s_removepointIcon == null)
                {
                    s_removepointIcon = BitmapFromResource("Icons.ic_removepoint24.png");
                }
                return s_removepointIcon;
            }
        }
        static Bitmap s_movepointIcon;
        public static Bitmap MovePointIcon
        {
            get
            {
                if (s_movepointIcon == null)
                {
                    s_movepointIcon = BitmapFromResource("Icons.ic_movepoint24.png");
                }
                return s_movepointIcon;
            }
        }

        static Bitmap s_moveIcon;
        /// <summary>
        /// MoveVertexGroupIcon reads ic_move21.png, and its field is named s_moveIcon. Changing the
        /// image means editing this string, since neither name matches the file.
        /// </summary>
        public static Bitmap MoveVertexGroupIcon
        {
            get
            {
                if (s_moveIcon == null)
                {
                    s_moveIcon = BitmapFromResource("Icons.ic_move21.png");
                }
                return s_moveIcon;
            }
        }
    }
}
