/*
 * Builds a blueprint (a set of drawing views on a chosen paper size) from input geometry, then
 * turns the result into output geometry and, when baked, into Rhino document objects. The solve
 * step reads the geometries, the six view toggles, the optional cross and longitudinal section
 * curves, the side and upside-down flags and the paper label. It copies them into a
 * ToolingDrawerData configuration and runs a ToolingDrawer that writes into a DocAdapter. That
 * adapter stays in a field, so a later bake can rebuild its layers, colours, linetypes and groups.
 * Baking makes the drawer's plan dimension style current while it runs, then restores the previous
 * style.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using Callavo;

namespace LorneVia
{

    public class BlueprintNode : GH_Component
    {
        /// <summary>
        /// Holds the adapter from the latest solve, or null if no solve has run. BakeGeometry reads
        /// it to copy layers, attributes and groups onto the baked objects.
        /// </summary>
        DocAdapter m_docAdapter;

        /// <summary>
        /// Each m_in and m_out field stores the index the parameter manager returned at
        /// registration. Data is read and written by that index.
        /// </summary>
        int m_inGeometries;
        int m_inLateralView;
        int m_inBottomView;
        int m_inMedialView;
        int m_inTopView;
        int m_inToeView;
        int m_inBackView;
        int m_inCrossSectionLines;
        int m_inLongitudinalLines;
        int m_inDrawLeftRight;
        int m_inUpsideDown;
        int m_inPaperTypeLabel;
        int m_outBlueprintEntities;

        /// <summary>
        /// Registers the display name, nickname, description, category and subcategory under which
        /// the component appears.
        /// </summary>
        public BlueprintNode() : base("Blueprint", "Blueprint", "Build a blueprint from selected objects", CallavoCat.Callavo,CallavoCat.GenTools) { }
        /// <summary>
        /// Grasshopper uses this Guid to find the component type when a definition is loaded, so it
        /// must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("742DE8DE-41CF-40AE-B5F9-49D02660AE51");
        protected override System.Drawing.Bitmap Icon => Icons.BlueprintPathIcon;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inGeometries = pManager.AddGenericParameter("Geometries",
                                                            "g",
                                                            "Input geometries",
                                                            GH_ParamAccess.list);
            m_inLateralView = pManager.AddBooleanParameter("Lateral view",
                                                            "lv",
                                                            "Build lateral view",
                                                            GH_ParamAccess.item,
                                                            true);
            m_inBottomView = pManager.AddBooleanParameter("Bottom view",
                                                            "bv",
                                                            "Build bottom view",
                                                            GH_ParamAccess.item,
                                                            true);
            m_inMedialView = pManager.AddBooleanParameter("Medial view",
                                                            "mv",
                                                            "Build medial view",
                                                            GH_ParamAccess.item,
                                                            true);
            m_inTopView = pManager.AddBooleanParameter("Top view",
                                                           "tv",
                                                           "Build top view",
                                                           GH_ParamAccess.item,
                                                           true);
            m_inToeView = pManager.AddBooleanParameter("Toe view",
                                                            "toev",
                                                            "Build toe view",
                                                            GH_ParamAccess.item,
                                                            true);
            m_inBackView = pManager.AddBooleanParameter("Back view",
                                                            "bkv",
                                                            "Build back view",
                                                            GH_ParamAccess.item,
                                                            true);
            m_inCrossSectionLines = pManager.AddGenericParameter("Cross section lines",
                                                                  "sl",
                                                                  "Cross section lines for section view",
                                                                  GH_ParamAccess.list);
            m_inLongitudinalLines = pManager.AddGenericParameter("Longitudinal lines",
                                                                  "ll",
                                                                  "Longitudinal lines for section view",
                                                                  GH_ParamAccess.list);
            // With both section inputs optional, the component still solves when neither is
            // connected. Empty lists then produce no section lines.
            pManager[m_inCrossSectionLines].Optional = true;
            pManager[m_inLongitudinalLines].Optional = true;
            m_inDrawLeftRight = pManager.AddBooleanParameter("Left-Right side",
                                                             "dlr",
                                                             "Left or right object",
                                                             GH_ParamAccess.item,
                                                             false);
            m_inUpsideDown = pManager.AddBooleanParameter("Upside down",
                                                          "ud",
                                                          "Upside down object",
                                                          GH_ParamAccess.item,
                                                          false);
            // Defaults to "A1". SolveInstance parses the text case-insensitively against
            // ToolingDrawerData.EPaperType.
            m_inPaperTypeLabel = pManager.AddTextParameter("Paper type",
                                                           "pt",
                                                           "Paper type (A0,A1,ANSI_D,ANSI_E)",
                                                           GH_ParamAccess.item,
                                                           "A1");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outBlueprintEntities = pManager.AddGenericParameter("Blueprint entities",
                                                                  "be",
                                                                  "Blueprint entities",
                                                                  GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            List<GeometryBase> geos = new List<GeometryBase>();
            DA.GetDataList(m_inGeometries, geos);
            // One null item stops the whole solve with a warning, before any configuration is
            // built, so no partial blueprint is output.
            foreach (GeometryBase geo in geos)
            {
                if (geo == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid geometries");
                    return;
                }
            }
            List<Curve> cslines = new List<Curve>();
            // The generic input is gathered as Curve objects. The null checks below catch items
            // that arrive as null.
            DA.GetDataList(m_inCrossSectionLines, cslines);
            foreach (Curve c in cslines)
            {
                if (c == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid cross lines");
                    return;
                }
            }
            List<Curve> llines = new List<Curve>();
            DA.GetDataList(m_inLongitudinalLines, llines);
            foreach (Curve c in llines)
            {
                if (c == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid longitudinal lines");
                    return;
                }
            }
            string paperType = "";
            DA.GetData(m_inPaperTypeLabel, ref paperType);
            ToolingDrawerData.EPaperType ePaper;
            // The ignoreCase argument is true, so "a1" and "ansi_d" are accepted. Enum.TryParse
            // also accepts integer text.
            if (!Enum.TryParse(paperType, true, out ePaper))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid paper type label: choose 'A0', 'A1', 'ANSI_D' or 'ANSI_E'");
                return;
            }

            // These locals keep their initial values only if GetData finds no data. Normally the
            // registered default of true is what gets read.
            bool drawLateralView = true;
            bool drawBottomView = true;
            bool drawMedialView = true;
            bool drawTopView = true;
            bool drawToeView = true;
            bool drawBackView = true;
            DA.GetData(m_inLateralView, ref drawLateralView);
            DA.GetData(m_inBottomView, ref drawBottomView);
            DA.GetData(m_inMedialView, ref drawMedialView);
            DA.GetData(m_inTopView, ref drawTopView);
            DA.GetData(m_inToeView, ref drawToeView);
            DA.GetData(m_inBackView, ref drawBackView);

            bool drawLeftRight = false;
            bool drawUpsideDown = false;
            DA.GetData(m_inDrawLeftRight, ref drawLeftRight);
            DA.GetData(m_inUpsideDown, ref drawUpsideDown);

            // Starts from the defaults that Create returns. Tuple is immutable, so each view
            // option is rebuilt: Item1 takes the user's toggle and Item2 keeps the default.
            var config = ToolingDrawerData.Create();
            config.MedialOption = new Tuple<bool, string>(drawMedialView, config.MedialOption.Item2);
            config.LateralOption = new Tuple<bool, string>(drawLateralView, config.LateralOption.Item2);
            config.TopOption = new Tuple<bool, string>(drawTopView, config.TopOption.Item2);
            config.BottomOption = new Tuple<bool, string>(drawBottomView, config.BottomOption.Item2);
            config.ToeOption = new Tuple<bool, string>(drawToeView, config.ToeOption.Item2);
            config.BackOption = new Tuple<bool, string>(drawBackView, config.BackOption.Item2);
            // The input named "Left-Right side" maps true to Right and false, its default, to
            // Left.
            config.Side = (drawLeftRight) ? ToolingDrawerData.EToolingSide.Right : ToolingDrawerData.EToolingSide.Left;
            config.UpsideDown = drawUpsideDown;
            config.PaperType = ePaper;
            // The counter runs across both loops, so section letters continue from the cross lines
            // into the longitudinal ones. For example, two cross lines get "A" and "B", and the
            // first longitudinal line gets "C". From the 27th line on, 'A' + counter gives the
            // characters after 'Z', starting with '['.
            int counter = 0;
            foreach (Curve c in cslines)
            {
                string letter = char.ConvertFromUtf32('A' + counter);
                counter++;
                ToolingDrawerData.SectionLine cline = new ToolingDrawerData.SectionLine(letter, ToolingDrawerData.ESectionType.Cross, c);
                // Each section line gets a fresh Guid as its key, so two identical curves still
                // become two separate entries.
                config.SectionLines.Add(System.Guid.NewGuid(), cline);
            }
            foreach (Curve c in llines)
            {
                string letter = char.ConvertFromUtf32('A' + counter);
                counter++;
                // Longitudinal lines are tagged ESectionType.Polyline; cross lines are tagged
                // ESectionType.Cross.
                ToolingDrawerData.SectionLine lline = new ToolingDrawerData.SectionLine(letter, ToolingDrawerData.ESectionType.Polyline, c);
                config.SectionLines.Add(System.Guid.NewGuid(), lline);
            }

            // A new adapter each solve replaces the previous one, so a bake always reflects the
            // most recent solve.
            m_docAdapter = new DocAdapter();
            var toolingDrawer = new ToolingDrawer(geos, config, m_docAdapter);
            List<GeometryBase> outGeo = new List<GeometryBase>();
            // If Build returns false, no output is set, but m_docAdapter still refers to this
            // solve's adapter. The output order follows the enumeration of Doc.Objects.
            if (toolingDrawer.Build())
            {
                foreach (var adapter in toolingDrawer.Doc.Objects)
                    outGeo.Add(adapter.Value.Geometry);
                DA.SetDataList(m_outBlueprintEntities, outGeo);
            }
        }
        public override bool IsBakeCapable => true;

        /// <summary>
        /// Forwards to the base bake, with no layer, attribute or group transfer.
        /// </summary>
        public override void BakeGeometry(Rhino.RhinoDoc doc, List<Guid> obj_ids)
        {
            base.BakeGeometry(doc, obj_ids);
        }
        public override void BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, List<Guid> obj_ids)
        {
            // Saves the current dimension style index, so it can be made current again once baking
            // finishes.
            int prevDimStyleIndex = doc.DimStyles.CurrentIndex;
            // If the document has no style named ToolingDrawer.PlanDimStyle, the current style is
            // left as it is during the base bake.
            var dimStyle = doc.DimStyles.FindName(ToolingDrawer.PlanDimStyle);
            if (dimStyle != null)
                doc.DimStyles.SetCurrent(dimStyle.Index, true);
            base.BakeGeometry(doc, att, obj_ids);
            if (m_docAdapter == null)
                return;
            // Maps each adapter layer index to the index of the matching layer in the document, so
            // baked objects can be moved onto the recreated layers.
            Dictionary<int, int> bakedLayerByAdapterLayerIndex = new Dictionary<int, int>();
            foreach (var kvp in m_docAdapter.AdapterLayers)
            {
                // Each adapter layer is added to the document by its full path, using the index
                // AddPath returns. Its colour and linetype are then set from the adapter layer.
                string path = m_docAdapter.GetLayerFullPath(kvp.Value);
                int dstLayerIndex = doc.Layers.AddPath(path);
                doc.Layers[dstLayerIndex].Color = kvp.Value.Color;
                doc.Layers[dstLayerIndex].LinetypeIndex = kvp.Value.LinetypeIndex;
                bakedLayerByAdapterLayerIndex[kvp.Value.Index] = dstLayerIndex;
            }
            // Adapter objects are paired with obj_ids by position. This pairing depends on the
            // base bake returning one id per adapter object, in the same order as the adapter's
            // dictionary.
            var adapterObjects = new List<ObjectAdapter>(m_docAdapter.Objects.Values);
            // If the counts differ, attributes and groups are not transferred at all; only the
            // layers above are created.
            if (obj_ids.Count == m_docAdapter.Objects.Count)
            {
                Dictionary<Guid, Guid> bakedIdByAdapterId = new Dictionary<Guid, Guid>();
                for (int i = 0; i < obj_ids.Count; i++)
                {
                    var adapter = adapterObjects[i];
                    var rhObj = doc.Objects.Find(obj_ids[i]);
                    // An id with no matching document object is skipped, so it also drops out of
                    // any group rebuilt below.
                    if (rhObj == null)
                        continue;
                    bakedIdByAdapterId[adapter.Id] = rhObj.Id;
                    // The layer is reassigned only when the adapter object's layer was recreated
                    // above. Otherwise it keeps the layer from the base bake.
                    if (bakedLayerByAdapterLayerIndex.TryGetValue(adapter.Attributes.LayerIndex, out int newLayerIdx))
                        rhObj.Attributes.LayerIndex = newLayerIdx;
                    // Colour is copied only when the adapter object sets its own colour. Otherwise
                    // the baked object keeps the colour source from the base bake attributes.
                    if (adapter.Attributes.ColorSource == Rhino.DocObjects.ObjectColorSource.ColorFromObject)
                    {
                        rhObj.Attributes.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
                        rhObj.Attributes.ObjectColor = adapter.Attributes.ObjectColor;
                    }
                    if (adapter.Attributes.LinetypeSource == Rhino.DocObjects.ObjectLinetypeSource.LinetypeFromObject)
                    {
                        rhObj.Attributes.LinetypeSource = Rhino.DocObjects.ObjectLinetypeSource.LinetypeFromObject;
                        rhObj.Attributes.LinetypeIndex = adapter.Attributes.LinetypeIndex;
                    }
                    // Writes the attribute edits above to the document object.
                    rhObj.CommitChanges();
                }
                // Recreates each adapter group under its key as the name, translating member ids
                // through bakedIdByAdapterId. Members with no baked object are dropped, and a
                // group left with no members is not added.
                foreach (var grp in m_docAdapter.Groups)
                {
                    List<Guid> bakedMemberIds = new List<Guid>();
                    foreach (var adapterId in grp.Value)
                    {
                        if (bakedIdByAdapterId.TryGetValue(adapterId, out Guid bakedId))
                            bakedMemberIds.Add(bakedId);
                    }
                    if (bakedMemberIds.Count > 0)
                        doc.Groups.Add(grp.Key, bakedMemberIds);
                }
            }
            // Restores the dimension style that was current before baking.
            doc.DimStyles.SetCurrent(prevDimStyleIndex, true);
        }
    }
}
