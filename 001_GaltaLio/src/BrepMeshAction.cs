/*
 * Turns a Brep or Surface into a single mesh using the stored MeshingParameters, with optional
 * welding. Apply meshes each face, merges the results, heals naked edges on solids, rebuilds
 * normals and welds if asked. The panel edits the meshing parameters and weld settings through
 * PauseAndEdit, and Read and Write store them under fixed keys.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using System.Collections.Generic;
using System;
using static GaltaLio.CommonUtils;

namespace GaltaLio
{
    class BrepMeshAction : AbstractAction
    {
        public override AbstractAction.Kind ActionKind => AbstractAction.Kind.BrepMesh;

        MeshingParameters m_params = MeshingParameters.Default;
        bool m_weld;
        /// <summary>
        /// Weld angle in radians; the default of pi, shown as 180 degrees, lets Mesh.Weld join
        /// vertices whatever the angle between their normals.
        /// </summary>
        double m_weldAngle = Math.PI;

        public BrepMeshAction()
        {
            Name = "Surface mesh";
        }

        public static AbstractAction Create()
        {
            return new BrepMeshAction();
        }

        /// <summary>
        /// Accepts a Brep as it is and converts a Surface; any other geometry, including a mesh or
        /// an extrusion, gives null, and Apply then returns null.
        /// </summary>
        Brep ToBrep(GeometryBase geo)
        {
            if (geo is Brep b)
                return b;
            if (geo is Surface s)
                return s.ToBrep();

            return null;
        }

        public override ActionObject Apply(RhinoDoc doc, ActionObject actObj)
        {
            var geometry = doc.Objects.FindGeometry(actObj.Id);
            if (geometry == null)
                return null;
            var brep = ToBrep(geometry);
            if (brep == null)
                return null;

            // CreateFromBrep gives one mesh per Brep face; appending them gives one mesh object
            // with the faces still unjoined.
            var meshes = Mesh.CreateFromBrep(brep, m_params);
            var outputMesh = new Mesh();

            foreach (var mesh in meshes)
            {
                outputMesh.Append(mesh);
            }

            // Healing uses the document's absolute tolerance and runs only for closed Breps, where
            // naked edges are gaps between faces that should meet.
            if(brep.IsSolid)
                outputMesh.HealNakedEdges(doc.ModelAbsoluteTolerance);

            // Normals are rebuilt after appending and healing so they match the final vertices
            // before the optional weld.
            outputMesh.RebuildNormals();

            if(m_weld)
                outputMesh.Weld(m_weldAngle);

            AddOrReplaceInRhinoDoc(doc, actObj, outputMesh);
            
            return Links[actObj];
        }

        /// <summary>
        /// Meshing has no inverse here; this always returns null.
        /// </summary>
        public override ActionObject ApplyInverse(RhinoDoc doc, ActionObject actObj)
        {
            return null;
        }

        public override Eto.Forms.Control GetUiControl(RhinoDoc doc)
        {
            CheckBox stitchBox = new CheckBox
            {
                Text = I18n.Tr("Jagged Seams"),
                Checked = m_params.JaggedSeams,
            };

            stitchBox.CheckedChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_params.JaggedSeams = stitchBox.Checked.GetValueOrDefault(); });
            };

            CheckBox simpleBox = new CheckBox
            {
                Text = I18n.Tr("Simple Planes"),
                Checked = m_params.SimplePlanes,
            };

            simpleBox.CheckedChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_params.SimplePlanes = simpleBox.Checked.GetValueOrDefault(); });
            };

            CheckBox refineBox = new CheckBox
            {
                Text = I18n.Tr("Refine Mesh"),
                Checked = m_params.RefineGrid,
            };

            refineBox.CheckedChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_params.RefineGrid = refineBox.Checked.GetValueOrDefault(); });
            };

            // Counts go through Convert.ToInt32, which rounds halves to the even number: 2.5
            // becomes 2 and 3.5 becomes 4.
            NumericStepper minCountStepper = new NumericStepper { Value = m_params.GridMinCount, DecimalPlaces = 0 };
            minCountStepper.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_params.GridMinCount = Convert.ToInt32(minCountStepper.Value); });
            };

            NumericStepper maxCountStepper = new NumericStepper { Value = m_params.GridMaxCount, DecimalPlaces = 0 };
            maxCountStepper.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_params.GridMaxCount = Convert.ToInt32(maxCountStepper.Value); });
            };

            NumericStepper aspectStepper = new NumericStepper { Value = m_params.GridAspectRatio, DecimalPlaces = 2 };
            aspectStepper.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_params.GridAspectRatio = aspectStepper.Value; });
            };

            NumericStepper maxDistStepper = new NumericStepper { Value = m_params.Tolerance, DecimalPlaces = 2 };
            maxDistStepper.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_params.Tolerance = maxDistStepper.Value; });
            };

            // GridAngle is stored in radians and shown in degrees; 0.5236 radians appears as about
            // 30.0.
            NumericStepper maxAngleStepper = new NumericStepper { Value = RhinoMath.ToDegrees(m_params.GridAngle), DecimalPlaces = 1 };
            maxAngleStepper.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_params.GridAngle = RhinoMath.ToRadians(maxAngleStepper.Value); });
            };

            NumericStepper minEdgeStepper = new NumericStepper { Value = m_params.MinimumEdgeLength, DecimalPlaces = 2 };
            minEdgeStepper.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_params.MinimumEdgeLength = minEdgeStepper.Value; });
            };

            NumericStepper maxEdgeStepper = new NumericStepper { Value = m_params.MaximumEdgeLength, DecimalPlaces = 2 };
            maxEdgeStepper.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_params.MaximumEdgeLength = maxEdgeStepper.Value; });
            };

            ToggleButton weldtoggle = new ToggleButton
            {
                Text= I18n.Tr("Weld"),
                Checked = m_weld
            };

            weldtoggle.CheckedChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_weld = weldtoggle.Checked; });
            };

            // Same conversion as the grid angle: the default pi shows as 180.0.
            NumericStepper weldangleStepper = new NumericStepper { Value = RhinoMath.ToDegrees(m_weldAngle), DecimalPlaces = 1 };
            weldangleStepper.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() => { m_weldAngle = RhinoMath.ToRadians(weldangleStepper.Value); });
            };

            var layout = new ModifierLayout();

            layout.Rows.Add(TableRow.Scaled(stitchBox, 
                TableLayout.Horizontal(5, simpleBox, refineBox)));

            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Aspect Ratio"), aspectStepper));
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Max Distance"), 
                TableLayout.Horizontal(5, new TableCell(maxDistStepper, true), 
                    new Label{ Text = I18n.Tr("Angle"), Width = 50 }, new TableCell(maxAngleStepper, true))));
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Min Count"), 
                TableLayout.Horizontal(5, new TableCell(minCountStepper, true), 
                    new Label{ Text = I18n.Tr("Max"), Width = 50}, new TableCell(maxCountStepper, true))));
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Min Edge Length"), 
                TableLayout.Horizontal(5, new TableCell(minEdgeStepper, true), 
                    new Label{ Text = I18n.Tr("Max"), Width = 50}, new TableCell(maxEdgeStepper, true))));

            layout.Rows.Add(ModifierLayout.CreateRow(weldtoggle, weldangleStepper));
            return layout;
        }

        readonly string MeshingParamKey = "brepaction.param";
        readonly string MeshingWeldKey = "brepaction.weld";
        readonly string MeshingAngleKey = "brepaction.weldangle";
        public static Descriptor ThisDesc = new Descriptor
        {
            Name = "Surface mesh",
            Description = "Create a mesh starting from a group of surfaces",
            ActionKind = AbstractAction.Kind.BrepMesh
        };

        public override void Read(ArchivableDictionary dict) 
        {
            base.Read(dict);

            // The stored parameters replace m_params only when the entry is a MeshingParameters;
            // otherwise the current settings stay.
            if (dict.ContainsKey(MeshingParamKey))
            {
                if (dict[MeshingParamKey] is MeshingParameters meshingParams)
                    m_params = meshingParams;
            }

            m_weld = dict.GetBool(MeshingWeldKey, false);
            // A missing weld angle keeps the current value instead of a fixed default.
            m_weldAngle = dict.GetDouble(MeshingAngleKey, m_weldAngle);
        }

        public override ArchivableDictionary Write() 
        {
            var dict = base.Write();
            dict.Set(MeshingParamKey, m_params);
            dict.Set(MeshingWeldKey, m_weld);
            dict.Set(MeshingAngleKey, m_weldAngle);
            return dict;
        }
    }
}
