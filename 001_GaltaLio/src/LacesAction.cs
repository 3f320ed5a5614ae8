/*
 * Builds lace meshes over picked surfaces, breps and meshes from the lace constraints held by the
 * document's LacesManager. PickObjectsToAssign requires at least one constraint, collects the
 * target objects and asks for a schema of which constraints the lace uses and at which position,
 * by dialog or by macro when scripted; the same schema is stored for every picked id. Apply later
 * resolves that schema against the current lace state, builds the laces from the profile, size and
 * extremity fields and merges them into one mesh. Read and Write persist the schemas per linked
 * object alongside those settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Eto.Forms;
using Eto.Drawing;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.FileIO;

using Callavo;

namespace GaltaLio
{
    public class LacesAction : AbstractAction
    {
        public static AbstractAction.Descriptor ThisDesc = new AbstractAction.Descriptor()
        {
            Name = "Laces",
            Description = "Create laces",
            ActionKind = AbstractAction.Kind.Laces
        };

        public override Kind ActionKind => Kind.Laces;

        private double m_width = 1.0;
        private double m_thickness = 1.0;

        // action dicts key
        private const string ConstraintSchemaDictKey = "lacesact.constrschemadictkey";
        /// <summary>
        /// Entry i is written under SchemaDictKeysKey plus i, holding the object id, and under
        /// SchemaDictValuesKey plus i, holding its schema sub-dictionary.
        /// </summary>
        private const string SchemaDictValuesKey = "lacesact.constrdictkeykey";
        private const string SchemaDictKeysKey = "lacesact.constrdictvaluekey";

        private const string TypeKey = "lacesact.typekey";
        private const string WidthKey = "lacesact.widthkey";
        private const string ThicknessKey = "lacesact.thicknesskey";
        private const string PiecesInTunnelsKey = "lacesact.pieceskey";
        private const string ExtremitiesKey = "lacesact.extremitieskey";

        // class defining the schema of the constraint as :
        // laceConstraint, position on lace 
        // guid are the constraint with which there is this constraint
        private class ConstraintSchema
        {
            /// <summary>
            /// Keeps only each constraint's object id and its position as an int; a constraint
            /// listed twice keeps its last position.
            /// </summary>
            public static ConstraintSchema Create(List<Tuple<LacesConstraint, LacesConstraint.EPosition>> constrSchema)
            {
                ConstraintSchema schema = new ConstraintSchema();
                schema.UpdateSchema(constrSchema);
                return schema;
            }

            /// <summary>
            /// Holds the given dictionary instance itself rather than a copy, so later changes to
            /// it show through.
            /// </summary>
            public static ConstraintSchema Create(Dictionary<Guid, int> constrSchema)
            {
                ConstraintSchema schema = new ConstraintSchema();
                schema.m_schema = constrSchema;
                return schema;
            }

            /// <summary>
            /// LacesUtils turns the stored ids back into constraint and position pairs against the
            /// given lace state.
            /// </summary>
            public List<Tuple<LacesConstraint, LacesConstraint.EPosition>> GetConstraintSchema(LacesObjects laceObject)
            {
                return LacesUtils.GetConstraintSchema(m_schema, laceObject);
            }

            void UpdateSchema(List<Tuple<LacesConstraint, LacesConstraint.EPosition>> constraintSchema)
            {
                m_schema = new Dictionary<Guid, int>();
                foreach (var ensamble in constraintSchema)
                {
                    Tuple<Guid, LacesConstraint.EPosition> tuple = Tuple.Create(ensamble.Item1.ObjectId, ensamble.Item2);
                    m_schema[ensamble.Item1.ObjectId] = (int)ensamble.Item2;
                }
            }

            private const string DictKeyKey = "constraintschema.guidkey";
            private const string DictValueKey = "constraintschema.positionkey";
            private const string ItemsCountKey = "constraintschema.countkey";

            /// <summary>
            /// Clears the map, then loads entries 0 to count-1. A missing count leaves count at 0,
            /// so nothing is loaded; a missing id or position for an index is read as its type's
            /// default.
            /// </summary>
            public void Read(ArchivableDictionary dict)
            {
                m_schema.Clear();

                int count;
                dict.TryGetInteger(ItemsCountKey, out count);
                for (int i = 0; i < count; i++)
                {
                    Guid guid;
                    dict.TryGetGuid(DictKeyKey + i.ToString(), out guid);
                    int typeInt;
                    dict.TryGetInteger(DictValueKey + i.ToString(), out typeInt);
                    m_schema[guid] = typeInt;
                }
            }

            /// <summary>
            /// Flattens the map into indexed keys plus a count, following dictionary enumeration
            /// order. For example, two entries give constraintschema.guidkey0 and positionkey0,
            /// then guidkey1 and positionkey1, and countkey 2.
            /// </summary>
            public ArchivableDictionary Write()
            {
                ArchivableDictionary dict = new ArchivableDictionary();
                int count = 0;
                foreach (var order in m_schema)
                {
                    // should probably not add IDs supposed to be null
                    dict.Set(DictKeyKey + count.ToString(), order.Key);
                    dict.Set(DictValueKey + count.ToString(), order.Value);
                    count++;
                }
                dict.Set(ItemsCountKey, count);
                return dict;
            }

            /// <summary>
            /// Maps a constraint object id to its LacesConstraint.EPosition, stored as an int.
            /// </summary>
            private Dictionary<Guid, int> m_schema = new Dictionary<Guid, int>();
        }

        /// <summary>
        /// PickObjectsToAssign and Read fill this map, and Apply indexes it by actObj.Id. A target
        /// without an entry makes that lookup throw KeyNotFoundException.
        /// </summary>
        private Dictionary<Guid, ConstraintSchema> m_constraintsSchemaDict = new Dictionary<Guid, ConstraintSchema>();

        public LacesAction()
        {
            Name = "Laces";
        }

        public static AbstractAction Create()
        {
            return new LacesAction();
        }

        /// <summary>
        /// Creates the lace state when the manager has none. If the state holds no constraint, a
        /// message is printed and false is returned before anything is picked.
        /// </summary>
        public override bool PickObjectsToAssign(RhinoDoc doc, out List<Guid> objs, RunMode mode = RunMode.Interactive)
        {
            objs = new List<Guid>();

            var laceMgr = LacesManager.AcquireFromDoc(doc);
            var currentState = laceMgr.Current;
            if (currentState == null)
            {
                currentState = laceMgr.CreateLacesObjects(true);
            }

            if (currentState.LacesConstraints.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("There are no lace constraints in the model, cannot create a lace"));
                return false;
            }

            // select objects on which the lace should sit
            objs = new List<Guid>();
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Please select the objects you want to place the laces on"));
                go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.PolysrfFilter;
                // GetMultiple(0, 0) accepts any number of objects. Any result other than objects,
                // such as cancel, returns false and stores no schema.
                GetResult getRes = go.GetMultiple(0, 0);
                if (getRes != GetResult.Object)
                    return false;
                foreach (ObjRef objRef in go.Objects())
                {
                    objs.Add(objRef.ObjectId);
                }
            }

            // pick the schema for these constraints
            LaceCreationData data = new LaceCreationData();
            // The creation data carries the current UI settings into the schema dialog; the
            // profile type is set only in Apply.
            data.Thickness = m_thickness;
            data.Width = m_width;
            data.ExtremitiesIndex = m_extremitiesIdx;
            data.PiecesInContraints = m_piecesInTunnels;

            ConstraintSchema schema;
            // Scripted runs read the schema as raw id-to-position pairs from the macro, while
            // interactive runs ask through a dialog over the current lace state.
            if(mode == RunMode.Scripted)
            {
                Dictionary<Guid, int> guidToInt;
                if(!LacesUtils.AskLacesSchemaMacro(out guidToInt))
                {
                    return false;
                }
                // not extremly clean, but macro means scripting means guid are identify
                schema = ConstraintSchema.Create(guidToInt);
            }
            else
            {
                List<Tuple<LacesConstraint, LacesConstraint.EPosition>> schemaTmp;
                if (!LacesUtils.AskLacesSchema(data, currentState, out schemaTmp))
                {
                    return false;
                }
                schema = ConstraintSchema.Create(schemaTmp);
            }

            // Every picked object shares this one schema instance, so each gets the same
            // constraints and positions.
            foreach (var guid in objs)
            {
                m_constraintsSchemaDict[guid] = schema;
            }

            return true;
        }

        /// <summary>
        /// Settings come from the fields and constraints from the schema stored for actObj.Id,
        /// resolved against the current lace state, which is created if missing.
        /// </summary>
        public override ActionObject Apply(RhinoDoc doc, ActionObject actObj)
        {
            var laceMgr = LacesManager.AcquireFromDoc(doc);
            var currentState = laceMgr.Current;
            if (currentState == null)
            {
                currentState = laceMgr.CreateLacesObjects(true);
            }

            // close the laces
            LaceCreationData data = new LaceCreationData();
            data.Thickness = m_thickness;
            data.Width = m_width;
            data.ExtremitiesIndex = m_extremitiesIdx;
            data.PiecesInContraints = m_piecesInTunnels;
            data.TypeProfile = m_type;

            Polyline userProfile = null;
            // The User profile needs a planar closed curve from the document. Without one, Apply
            // prints a message and returns null, adding nothing.
            if (data.TypeProfile == LaceCreationData.ETypeProfile.User)
            {
                userProfile = LacesUtils.GetUserProfile(doc);
                if (userProfile == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Invalid user profile. Select a plane closed curve"));
                    return null;
                }
                data.UserProfile = userProfile;
            }

            var constraintSchema = m_constraintsSchemaDict[actObj.Id].GetConstraintSchema(currentState);
            var cloths = LacesUtils.CreateLacesFromSchema(doc, data, currentState, constraintSchema);

            // Appends every piece from CreateLacesFromSchema into one mesh, which is then added or
            // replaced as the document object for actObj.
            Mesh lacesMesh = new Mesh();
            foreach(var tmpCloth in cloths)
            {
                lacesMesh.Append(tmpCloth as Mesh);
            }

            // add new object
            AddOrReplaceInRhinoDoc(doc, actObj, lacesMesh);

            return Links[actObj];
        }

        public override ActionObject ApplyInverse(RhinoDoc doc, ActionObject actObj)
        {
            return null;
        }

        /// <summary>
        /// Attaches a SubD modifier to the object produced for a target.
        /// </summary>
        protected override void AddModifiers(RhinoDoc doc, Guid transformedId)
        {
            LacesUtils.AddSubDModifier(doc, transformedId, true);
        }

        #region UI
        /// <summary>
        /// The dropdown index and this enum value are cast into each other directly, so dropdown
        /// item i stands for ETypeProfile value i.
        /// </summary>
        private LaceCreationData.ETypeProfile m_type = LaceCreationData.ETypeProfile.Round;
        private bool m_piecesInTunnels;
        /// <summary>
        /// Holds the extremity mode as the dropdown index, 0 None, 1 Open or 2 Inside, which is
        /// passed unchanged as LaceCreationData.ExtremitiesIndex.
        /// </summary>
        private int m_extremitiesIdx = 0;

        public override Control GetUiControl(RhinoDoc doc)
        {
            DropDown typeCombo = new DropDown();
            typeCombo.Items.Add(I18n.Tr("Round"));
            typeCombo.Items.Add(I18n.Tr("Flat"));
            typeCombo.Items.Add(I18n.Tr("Square"));
            typeCombo.Items.Add(I18n.Tr("Stitched"));
            typeCombo.Items.Add(I18n.Tr("FlatZero"));
            typeCombo.Items.Add(I18n.Tr("User"));
            typeCombo.SelectedIndex = (int)m_type;
            typeCombo.SelectedIndexChanged += (s, e) =>
            {
                Edit(() =>
                {
                    m_type = (LaceCreationData.ETypeProfile)typeCombo.SelectedIndex;
                });
            };

            NumericStepper thicknessUpDown = new NumericStepper() { Increment = 0.1, DecimalPlaces = 1, Value = m_thickness };
            // Enables thickness only when the section selected as the panel is built is Flat (1)
            // or Stitched (3).
            thicknessUpDown.Enabled = typeCombo.SelectedIndex == 1 || typeCombo.SelectedIndex == 3;
            thicknessUpDown.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() =>
                {
                    m_thickness = thicknessUpDown.Value;
                });
            };
            NumericStepper widthUpDown = new NumericStepper() { Increment = 0.1, DecimalPlaces = 1, Value = m_width };
            widthUpDown.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() =>
                {
                    m_width = widthUpDown.Value;
                });
            };
            GroupBox gpx = new GroupBox()
            {
                Text = I18n.Tr("Geometry"),
                Content = new ModifierLayout()
                {
                    Rows =
                    {
                        ModifierLayout.CreateRow(I18n.Tr("Section"), typeCombo),
                        ModifierLayout.CreateRow(I18n.Tr("Width"), widthUpDown),
                        ModifierLayout.CreateRow(I18n.Tr("Thickness"), thicknessUpDown)
                    }
                }
            };

            DropDown extrCombo = new DropDown();
            extrCombo.Items.Add(I18n.Tr("None"));
            extrCombo.Items.Add(I18n.Tr("Open"));
            extrCombo.Items.Add(I18n.Tr("Inside"));
            extrCombo.SelectedIndex = m_extremitiesIdx;
            extrCombo.SelectedIndexChanged += (s, e) =>
            {
                Edit(() =>
                {
                    m_extremitiesIdx = extrCombo.SelectedIndex;
                });
            };

            CheckBox buildInsideChk = new CheckBox()
            {
                Text = I18n.Tr("Piece in tunnels"),
                Checked = m_piecesInTunnels
            };

            buildInsideChk.CheckedChanged += (s, e) =>
            {
                Edit(() =>
                {
                    // A null, indeterminate check state counts as false.
                    m_piecesInTunnels = buildInsideChk.Checked.GetValueOrDefault();
                });

            };
            GroupBox gpy = new GroupBox()
            {
                Text = I18n.Tr("Parameters"),
                Content = new TableLayout()
                {
                    Padding = new Padding(0, 5, 0, 0),
                    Spacing = new Size(5, 5),
                    Rows =
                    {
                        ModifierLayout.CreateRow(I18n.Tr("Extremities"), extrCombo, buildInsideChk)
                    }
                }
            };

            TableLayout layout = new TableLayout()
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    TableLayout.Horizontal(new TableCell(gpx)),
                    TableLayout.Horizontal(new TableCell(gpy)),
                }
            };

            return layout;
        }
        #endregion

        #region Read Write
        /// <summary>
        /// Returns at once when the schema dictionary is absent, so the settings below also keep
        /// their current values. This matches Write, which omits both together.
        /// </summary>
        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            ArchivableDictionary actionsDict;
            if (!dict.TryGetDictionary(ConstraintSchemaDictKey, out actionsDict))
                return;


            // from link to dictionary (kind of dirty - relies on link list being list of linked objects)
            var linksList = new List<ActionObject>(Links.Keys);
            m_constraintsSchemaDict.Clear();
            // Reads entry indices 0 to Links.Count-1. The link at the same index is only checked
            // for null, and each schema is keyed by the id stored with it rather than by the link.
            // An index missing either its id or its sub-dictionary is skipped.
            for (int i = 0; i < Links.Count; i++)
            {
                var actObj = linksList[i];
                if (actObj == null)
                    continue;

                Guid keyKey;
                ArchivableDictionary valDict;
                if (actionsDict.TryGetGuid(SchemaDictKeysKey + i.ToString(), out keyKey))
                {
                    if(actionsDict.TryGetDictionary(SchemaDictValuesKey + i.ToString(), out valDict))
                    {
                        ConstraintSchema constraintSchema = new ConstraintSchema();
                        constraintSchema.Read(valDict);
                        m_constraintsSchemaDict[keyKey] = constraintSchema;
                    }
                }
            }

            // remaining params
            int actionType;
            // Each setting is assigned only when its key is present; otherwise the field keeps its
            // value.
            if (dict.TryGetInteger(TypeKey, out actionType))
                m_type = (LaceCreationData.ETypeProfile)actionType;
            double width;
            if (dict.TryGetDouble(WidthKey, out width))
                m_width = width;
            double thickness;
            if (dict.TryGetDouble(ThicknessKey, out thickness))
                m_thickness = thickness;
            bool pieceInTunnel;
            if (dict.TryGetBool(PiecesInTunnelsKey, out pieceInTunnel))
                m_piecesInTunnels = pieceInTunnel;
            int extrIdx;
            if (dict.TryGetInteger(ExtremitiesKey, out extrIdx))
                m_extremitiesIdx = extrIdx;
        }

        public override ArchivableDictionary Write()
        {
            // When the schema count differs from the link count only the base data is written. The
            // early return also drops the profile, size and extremity values, which Read then
            // leaves at their current values.
            var mainDict = base.Write();

            // dict to permit links correct resolving when dictionary is read again
            // sort of dirty
            if (m_constraintsSchemaDict.Count != Links.Count)
                return mainDict;

            var actionsDict = new ArchivableDictionary();

            // Entry i pairs an object id with its serialized schema in the map's enumeration
            // order. For example, with schemas for objects A and B, indices 0 and 1 hold A's and
            // B's ids and sub-dictionaries.
            int count = 0;
            foreach (var actData in m_constraintsSchemaDict)
            {
                // keyed by id
                actionsDict.Set(SchemaDictKeysKey + count.ToString(), actData.Key);
                // entry
                ArchivableDictionary valueDict = actData.Value.Write();
                actionsDict.Set(SchemaDictValuesKey + count.ToString(), valueDict);
                count++;
            }

            mainDict.Set(ConstraintSchemaDictKey, actionsDict);

            // local variables
            mainDict.Set(TypeKey, (int)m_type);
            mainDict.Set(WidthKey, m_width);
            mainDict.Set(ThicknessKey, m_thickness);
            mainDict.Set(PiecesInTunnelsKey, m_piecesInTunnels);
            mainDict.Set(ExtremitiesKey, m_extremitiesIdx);

            return mainDict;
        }

        #endregion
    }
}
