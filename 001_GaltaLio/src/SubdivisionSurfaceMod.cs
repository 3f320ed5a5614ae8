/*
 * Subdivides a mesh in one of two ways: repeated Catmull-Clark passes, or Rhino's SubD built from
 * the mesh and then meshed again at a chosen level. The level, the edge and angle options and the
 * strategy are kept as properties. They are saved to and loaded from an ArchivableDictionary under
 * "subdsurf.*" keys and copied by Duplicate. Each UI control handler calls BeginEdit, changes one
 * property and then calls Refresh, so every edit re-runs Apply. Both Apply branches finish by
 * rebuilding normals on the mesh they return.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Drawing;

namespace GaltaLio
{
    public class SubdivisionSurfaceMod : Modifier
    {
        /// <summary>
        /// The explicit values 1 and 2 are what Write stores as an integer and what Read casts
        /// back, so renumbering them changes the meaning of saved data.
        /// </summary>
        internal enum Strategy { CatMullClark = 1, RhinoSubD = 2 };

        #region Static

        /// <summary>
        /// Mesh.Weld takes an angle tolerance in radians, so this value is an angle and not a
        /// distance.
        /// </summary>
        private const double WeldTolerance = 1.0472;
        /// <summary>
        /// This constant and the two below are used only by the RhinoSubD branch of Apply, for the
        /// UV transfer.
        /// </summary>
        private const double k_UVsTransferDistance = 50;
        private const int k_subDivisions = 3;
        private const TextureUtils.TransferMethod k_transferMethod = TextureUtils.TransferMethod.Distance;

        #endregion

        #region Members

        /// <summary>
        /// GetUiControl writes this field directly, while Read and Duplicate go through
        /// SurfaceStrategy; both paths change the same value.
        /// </summary>
        private Strategy m_surfKind = Strategy.CatMullClark;

        #endregion

        #region Properties

        public override Kind ModKind => Modifier.Kind.SubdivisionSurf;

        internal Strategy SurfaceStrategy
        {
            get => m_surfKind;
            set => m_surfKind = value;
        }

        /// <summary>
        /// This is the number of Catmull-Clark passes, or the level given to Mesh.CreateFromSubD.
        /// With 0 the Catmull-Clark loop does not run, and the input mesh itself gets its normals
        /// rebuilt and is returned.
        /// </summary>
        internal int Subdivision { get; set; } = 2;
        internal bool EdgeSmoothing { get; set; } = true;
        /// <summary>
        /// Only the Catmull-Clark branch reads this flag.
        /// </summary>
        internal bool SkipVertexAngle { get; set; } = false;

        #endregion

        #region Constants
        public const string SurfStrategyPropName = "SurfaceKind";
        public const string SubdivisionsPropName = "Subdivision";
        public const string SmoothEdgePropName = "SmoothEdges";
        #endregion

        public static Modifier Create(Guid id)
        {
            return new SubdivisionSurfaceMod(id);
        }

        private SubdivisionSurfaceMod(Guid id) : base("Subdiv surf", id)
        { }

        public SubdivisionSurfaceMod() : base("Subdiv surf", Guid.Empty)
        { }

        private static void DebugAddPoint(Rhino.Geometry.Point3f pt, int kind)
        {
            Color col = Color.Green;
            if (kind == 1)
                col = Color.Blue;
            if (kind == 2)
                col = Color.Red;
            RhinoDoc.ActiveDoc.Objects.AddPoint(pt, new Rhino.DocObjects.ObjectAttributes()
            {
                ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject,
                ObjectColor = col
            });
        }

        /// <summary>
        /// Each key falls back to the current value when it is missing. The stored kind is cast
        /// without a range check, and Apply treats any value other than RhinoSubD as Catmull-Clark.
        /// </summary>
        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            Subdivision = dict.GetInteger("subdsurf.subd", Subdivision);
            EdgeSmoothing = dict.GetBool("subdsurf.edgesmooth", EdgeSmoothing);
            SkipVertexAngle = dict.GetBool("subdsurf.skipangle", SkipVertexAngle);
            SurfaceStrategy = (Strategy)dict.GetInteger("subdsurf.kind", (int)m_surfKind);
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);
            dict.Set("subdsurf.subd", Subdivision);
            dict.Set("subdsurf.edgesmooth", EdgeSmoothing);
            dict.Set("subdsurf.skipangle", SkipVertexAngle);
            dict.Set("subdsurf.kind", (int)SurfaceStrategy);
        }

        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            Mesh current_mesh = input;
            if (SurfaceStrategy == Strategy.RhinoSubD)
            {
                // With InterpolateMeshVertices off, the mesh serves as the SubD control net, so
                // the result does not pass through the input vertices.
                SubDCreationOptions opt = new SubDCreationOptions() { InterpolateMeshVertices = false };
                // When smoothing is off, creases are kept at the mesh's creased edges instead of
                // being smoothed away.
                if (!EdgeSmoothing)
                    opt.InteriorCreaseTest = SubDCreationOptions.InteriorCreaseOption.AtMeshCrease;

                var subD = SubD.CreateFromMesh(current_mesh, opt);
                // If either conversion fails, the untouched input is returned straight away, and
                // its normals are not rebuilt.
                if (subD == null)
                    return input;
                current_mesh = Mesh.CreateFromSubD(subD, Subdivision);
                if (current_mesh == null)
                    return input;

                // Welding merges the vertices that the SubD mesher split wherever the angle
                // between faces is within WeldTolerance.
                current_mesh.Weld(WeldTolerance);

                // The new mesh has a different topology, so UVs are carried over from the input by
                // distance. An input without UVs leaves the result with none either.
                if (input.TextureCoordinates.Count > 0)
                    TextureUtils.TransferUvs(input, current_mesh, k_transferMethod, k_UVsTransferDistance);
                else
                    current_mesh.TextureCoordinates.Clear();

            }
            else
            {
                // Each pass subdivides the previous pass's output, so Subdivision = 3 runs three
                // nested subdivisions of the input.
                for (int i = 0; i < Subdivision; ++i)
                {
                    current_mesh = current_mesh.CatmulClarkSubdiv(EdgeSmoothing, SkipVertexAngle);
                    // Coordinates that a pass creates are discarded when the source had none, so
                    // an untextured input stays untextured.
                    if (input.TextureCoordinates.Count == 0)
                        current_mesh.TextureCoordinates.Clear();
                }
            }

            current_mesh.RebuildNormals();
            return current_mesh;
        }

        /// <summary>
        /// Depends on base.Duplicate returning a SubdivisionSurfaceMod; all four settings are then
        /// copied by hand.
        /// </summary>
        public override Modifier Duplicate()
        {
            var dup = base.Duplicate() as SubdivisionSurfaceMod;
            dup.Subdivision = Subdivision;
            dup.EdgeSmoothing = EdgeSmoothing;
            dup.SurfaceStrategy = SurfaceStrategy;
            dup.SkipVertexAngle = SkipVertexAngle;
            return dup;
        }

        public override Control GetUiControl(RhinoDoc doc)
        {
            // Subdivides
            var subdStepper = new NumericStepper()
            {
                DecimalPlaces = 0,
                MinValue = 0,
                MaxValue = 20,
                Value = Subdivision
            };
            // Convert.ToInt32 rounds the stepper's double. The 0 to 20 range bounds Subdivision
            // only when it is set from the UI.
            subdStepper.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                Subdivision = Convert.ToInt32(subdStepper.Value);
                Refresh(ModifierOps.Refresh);
            };

            // Edge smooth
            var edgeSmoothCheck = new ToggleButton
            {
                Text = I18n.Tr("Smooth"),
                Checked = EdgeSmoothing
            };

            edgeSmoothCheck.CheckedChanged += (e, s) =>
            {
                BeginEdit(doc);
                EdgeSmoothing = edgeSmoothCheck.Checked;
                Refresh(ModifierOps.Refresh);
            };

            // Skip borders angles
            var skipAngles = new ToggleButton
            {
                Text = I18n.Tr("Skip angles"),
                Checked = SkipVertexAngle
            };

            skipAngles.CheckedChanged += (e, s) =>
            {
                BeginEdit(doc);
                SkipVertexAngle = skipAngles.Checked;
                Refresh(ModifierOps.Refresh);
            };

            // Subd kind
            var subKind = new DropDown();
            subKind.Items.Add("Catmull-Clark");
            subKind.Items.Add("Rhino SubD");
            // Index 0 maps to CatMullClark and index 1 to RhinoSubD, matching the order in which
            // the items were added above; the handler below uses the same mapping.
            subKind.SelectedIndex = m_surfKind == Strategy.CatMullClark ? 0 : 1;
            subKind.SelectedIndexChanged += (s, e) =>
            {
                BeginEdit(doc);
                m_surfKind = subKind.SelectedIndex == 0 ? Strategy.CatMullClark : Strategy.RhinoSubD;
                Refresh(ModifierOps.Refresh);
            };

            return new ModifierLayout()
            {
                Rows =
                {
                    ModifierLayout.CreateRow(I18n.Tr("Subdivisions"), subdStepper),
                    ModifierLayout.CreateRow(I18n.Tr("Edges"), new StackLayout()
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 2,
                        Items =
                        {
                            new StackLayoutItem(edgeSmoothCheck, true),
                            new StackLayoutItem(skipAngles, true)
                        }
                    }),
                    ModifierLayout.CreateRow(I18n.Tr("Strategy"), subKind)
                }
            };
        }

        public static Descriptor ThisDesc = new Descriptor()
        {
            Name = I18n.Tr("Subdivision surface"),
            Description = I18n.Tr("Apply subdivision surface to the current object"),
            ModKind = Kind.SubdivisionSurf
        };
    }
}
