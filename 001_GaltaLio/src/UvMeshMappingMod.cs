/*
 * Replaces the input mesh's texture coordinates with ones taken from another mesh object chosen in
 * the document. The object id, the search distance and the transfer method (distance based or
 * raycasting) are set from the UI, copied by Duplicate and saved under "uvtransfer.*" keys. Apply
 * finds the object, gets its mapping mesh, and passes both meshes and the settings to
 * TextureUtils.TransferUvs. It writes to a copy, so the input is never changed.
 */
using System;
using System.Drawing;

using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

using Eto.Drawing;
using Eto.Forms;
using Callavo;
using static Callavo.TextureUtils;

namespace GaltaLio
{
    class UvMeshMappingMod : Modifier
    {
        public override Kind ModKind => Kind.UVTransfer;

        public Guid Locator
        {
            get => m_locatorId;
            set
            {
                m_locatorId = value;
            }
        }

        public TransferMethod Method
        {
            get => m_method;
            set => m_method = value;
        }

        public double Distance
        {
            get => m_distance;
            set => m_distance = value;
        }

        public static Modifier Create(Guid id)
        {
            return new UvMeshMappingMod(id);
        }

        /// <summary>
        /// Guid.Empty means no source is set, and Apply then returns the input as it is.
        /// </summary>
        Guid m_locatorId = Guid.Empty;
        double m_distance = 10.0;
        /// <summary>
        /// Until the UI or Read assigns it, this holds TransferMethod's default value.
        /// </summary>
        TransferMethod m_method;

        /// <summary>
        /// MeshKey stores the source object's id, not mesh data.
        /// </summary>
        const string MeshKey = "uvtransfer.mesh";
        const string DistanceKey = "uvtransfer.distance";
        const string MethodKey = "uvtransfer.method";

        private UvMeshMappingMod(Guid id) : base("UV map", id)
        {
        }

        public UvMeshMappingMod() : base("UV map", Guid.Empty)
        {
        }

        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            if (m_locatorId == Guid.Empty)
                return input;

            // If the source object has been deleted since it was picked, the input is returned
            // unchanged.
            var mappingObj = doc.Objects.FindId(m_locatorId);
            if (mappingObj == null)
                return input;

            Mesh mesh = input.DuplicateMesh();

            var locatorMesh = UvUtils.GetMappingMesh(mappingObj, true, true);
            var transferData = new TransferUvsData(m_method, locatorMesh, mesh, m_distance);

            // When the transfer fails, the copy keeps its original coordinates.
            if (TransferUvs(transferData, false, out var transferCoord, out var transferError))
            {
                // The coordinates are cleared before AddRange so the transferred set replaces the
                // old one instead of being added after it.
                mesh.TextureCoordinates.Clear();
                mesh.TextureCoordinates.AddRange(transferCoord);
            }

            return mesh;
        }

        public override Control GetUiControl(RhinoDoc doc)
        {
            Button getMeshbtn = new Button();
            // The button shows the picked object, or "Nothing set" when there is none.
            getMeshbtn.Text = CommonUtils.GetPickButtonText(doc, m_locatorId, I18n.Tr("Nothing set"));
            getMeshbtn.ToolTip = I18n.Tr("Pick source mesh");
            getMeshbtn.Image = Resources.PickIcon;
            getMeshbtn.Click += OnPickMeshesClicked;

            NumericStepper distanceUpDown = new NumericStepper()
            {
                Value = m_distance,
            };

            distanceUpDown.ValueChanged += (s, e) =>
            {
                SetDistanceValue(distanceUpDown.Value);
            };

            var methodCombo = new DropDown();
            methodCombo.Items.Add(I18n.Tr("Distance based"));
            methodCombo.Items.Add(I18n.Tr("Raycasting"));
            // Index 0 means Distance; any other stored method shows as Raycasting, and choosing
            // index 1 stores RayCast.
            methodCombo.SelectedIndex = m_method == TransferMethod.Distance ? 0 : 1;
            methodCombo.SelectedIndexChanged += (s, e) =>
            {
                if (methodCombo.SelectedIndex == 0)
                    m_method = TransferMethod.Distance;
                else
                    m_method = TransferMethod.RayCast;

                Refresh(ModifierOps.Refresh);
            };

            return new ModifierLayout()
            {
                Rows =
                {
                    ModifierLayout.CreateRow( I18n.Tr("Pick"), getMeshbtn ),
                    ModifierLayout.CreateRow( I18n.Tr("Distance"), distanceUpDown ),
                    ModifierLayout.CreateRow( I18n.Tr("Method"), methodCombo )
                }
            };
        }

        void SetDistanceValue(double val)
        {
            m_distance = val;
            Refresh(ModifierOps.Refresh);
        }

        void OnPickMeshesClicked(object sender, EventArgs e)
        {
            // Pre-selection is turned off so the user has to click a mesh. If the user cancels, or
            // the result is anything other than an object, the method returns before the id
            // changes and no refresh happens.
            using (var go = new Rhino.Input.Custom.GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select the meshes to use as UV locator to"));
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
                go.DisablePreSelect();

                var res = go.Get();
                if (res != Rhino.Input.GetResult.Object)
                    return;

                m_locatorId = go.Object(0).ObjectId;
                var doc = go.Object(0).Object().Document;
                // After the pick, the selection goes back to the object that owns this modifier.
                doc.Objects.UnselectAll();
                doc.Objects.Select(OwnerId);
            }
            Refresh(ModifierOps.Refresh);
        }

        public override Modifier Duplicate()
        {
            var mod = base.Duplicate() as UvMeshMappingMod;
            mod.m_method = m_method;
            mod.m_distance = m_distance;
            mod.m_locatorId = m_locatorId;
            return mod;
        }

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            m_distance = dict.GetDouble(DistanceKey, m_distance);
            // The stored integer is cast without a range check; Apply passes whatever value it
            // gets straight to the transfer.
            m_method = (TransferMethod)dict.GetInteger(MethodKey, (int)m_method);
            m_locatorId = dict.GetGuid(MeshKey, m_locatorId);
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);
            dict.Set(DistanceKey, m_distance);
            dict.Set(MethodKey, (int)m_method);
            dict.Set(MeshKey, m_locatorId);
        }

        public static Descriptor ThisDesc = new Descriptor()
        {
            Name = I18n.Tr("UV transfer"),
            Description = I18n.Tr("Transfer uvs from a mesh"),
            ModKind = Kind.UVTransfer
        };
    }
}
