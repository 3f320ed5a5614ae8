/*
 * Keeps named mesh-offset templates, so an offset setup made on one mesh can be reapplied to
 * another mesh of different size. Each template is a list of offset points, stored in coordinates
 * normalised to the mesh bounding box, plus a cluster parameter. A single manager instance is
 * created on the first Acquire call, and its constructor loads the templates from a JSON file in
 * the application data folder; Store writes them back. Template and PresetPoint each read and
 * write their own JSON object, nested under the manager's root dictionary.
 */
using Rhino.Geometry;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Callavo
{
    public class MeshOffsetTemplatesManager
    {
        const string TemplatesDictKey = "meshoffset.templates";

        /// <summary>
        /// Returned by every Acquire call; it is assigned only when still null.
        /// </summary>
        static MeshOffsetTemplatesManager s_instance;
        Dictionary<string, Template> m_templates = new Dictionary<string, Template>();

        public Dictionary<string, Template> Templates { get { return m_templates; } }

        string TemplatesFilepath {
            get {
                var filepath = System.IO.Path.Combine(FileUtils.AppDataFolder, "mesh_offset_templates.mot");
                return filepath;
            }
        }

        public static MeshOffsetTemplatesManager Acquire()
        {
            if (s_instance == null) {
                s_instance = new MeshOffsetTemplatesManager();
            }
            return s_instance;
        }

        /// <summary>
        /// Private, so instances come only from Acquire; because loading happens here, Templates is
        /// already filled when Acquire returns.
        /// </summary>
        MeshOffsetTemplatesManager()
        {
            ReadFromFile(TemplatesFilepath);
        }

        /// <summary>
        /// Stores a normalised copy of presets under name, replacing any template with the same
        /// name. Nothing reaches disk until Store is called.
        /// </summary>
        public void AddTemplate(string name, MeshUtils.MeshOffsetData presets)
        {
            this.m_templates[name] = Template.Create(presets);
        }

        public void Store()
        {
            WriteToFile(TemplatesFilepath);
        }

        /// <summary>
        /// A file that cannot be opened, or whose root is not a JSON object, is ignored and the
        /// current templates stay as they are.
        /// </summary>
        public void ReadFromFile(string filename)
        {
            string asFile; string error;
            error = FileUtils.TryOpenFile(filename, out asFile);
            if (!string.IsNullOrEmpty(error)) {
                return;
            }

            JSONNode root = JSON.Parse(asFile);
            if (!root.IsObject) {
                return;
            }

            var rootObj = root.AsObject;
            ReadFromJson(rootObj);
        }

        public void WriteToFile(string filename)
        {
            var root = WriteToJson();
            var sb = new StringBuilder();
            // Writes indented JSON; File.WriteAllText replaces any existing file.
            root.WriteToStringBuilder(sb, 4, 2, JSONTextMode.Indent);
            System.IO.File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// Adds each entry of the templates object to m_templates, overwriting entries with the
        /// same name and keeping all others. The result is true in every case.
        /// </summary>
        public bool ReadFromJson(JSONObject root)
        {
            bool flag = true;
            JSONNode dict;

            // Templates
            dict = root[TemplatesDictKey];
            foreach (var node in dict) {
                Template tmpl = new Template();
                tmpl.Read(node.Value);
                m_templates[node.Key] = tmpl;
            }

            return flag;
        }

        public JSONObject WriteToJson()
        {
            var root = new JSONObject();

            JSONObject templatesDict = new JSONObject();
            foreach (var templatePair in m_templates) {
                templatesDict[templatePair.Key] = templatePair.Value.Write();
            }
            root[TemplatesDictKey] = templatesDict;

            return root;
        }

        /// <summary>
        /// Holds one template's normalised preset points and cluster parameter, converting them to
        /// and from a mesh's offset data and JSON.
        /// </summary>
        public class Template
        {
            List<PresetPoint> m_presets = new List<PresetPoint>();
            int m_clusterParameter;

            const string PresetArrayKey = "template.presetarray";
            const string ClusterParamKey = "template.clusterparam";

            /// <summary>
            /// Creates a template by copying the points and their offsets in
            /// data in normalized space
            /// </summary>
            public static MeshOffsetTemplatesManager.Template Create(MeshUtils.MeshOffsetData data)
            {
                var mesh = data.OriginalMesh;
                var points = data.OffsetPoints;

                var tmpl = new MeshOffsetTemplatesManager.Template();
                BoundingBox meshBounds = mesh.GetBoundingBox(true);
                // The reciprocals map each axis onto 0 to 1. On an axis where the box is flat every
                // point lies at the minimum, so that axis's coordinate is 0.
                var d = meshBounds.Diagonal;
                double invX = d.X > 0 ? 1.0 / d.X : 0, invY = d.Y > 0 ? 1.0 / d.Y : 0, invZ = d.Z > 0 ? 1.0 / d.Z : 0;

                // Example: box minimum (10,0,0), diagonal (20,5,0), point (15,5,0): subtracting
                // the minimum gives (5,5,0), and scaling gives (0.25,1,0). Z is 0 because the box
                // is flat on that axis.
                foreach (var oPoint in points) {
                    var pCoord = oPoint.Point.Point;
                    pCoord = new Point3d(pCoord - meshBounds.Min);
                    double coordX = pCoord.X * invX, coordY = pCoord.Y * invY, coordZ = pCoord.Z * invZ;

                    tmpl.m_presets.Add(new PresetPoint(
                        new Point3d(coordX, coordY, coordZ),
                        oPoint.Offset
                    ));
                }
                tmpl.m_clusterParameter = data.ClusterParameter;
                return tmpl;
            }

            /// <summary>
            /// Changes data's values to reflect those stored in this template
            /// </summary>
            public void ApplyToMeshData(ref MeshUtils.MeshOffsetData data)
            {
                // Maps each stored normalised point back into this mesh's bounding box and moves
                // it to the closest point on the mesh, so the template scales to the target's
                // size. Presets for which no closest point is returned are dropped.
                BoundingBox meshBounds = data.OriginalMesh.GetBoundingBox(true);
                List<MeshUtils.OffsetPoint> points = new List<MeshUtils.OffsetPoint>();

                foreach (var preset in m_presets) {
                    var pCoords = preset.Coords;
                    Point3d pAbs = meshBounds.PointAt(pCoords.X, pCoords.Y, pCoords.Z);
                    MeshPoint mP; if ((mP = data.OriginalMesh.ClosestMeshPoint(pAbs, 0)) != null) {
                        var oP = new MeshUtils.OffsetPoint(mP, preset.Offset);
                        points.Add(oP);
                    }
                }

                // OffsetPoints is replaced, not merged; data is passed by ref so these assignments
                // reach the caller's variable.
                data.OffsetPoints = points;
                data.ClusterParameter = m_clusterParameter;
            }

            public JSONNode Write()
            {
                JSONObject dict = new JSONObject();

                JSONArray presets = new JSONArray();
                for (int i = 0; i < m_presets.Count; i++)
                    presets.Add(m_presets[i].Write());
                dict[PresetArrayKey] = presets;

                dict[ClusterParamKey] = m_clusterParameter;

                return dict;
            }

            /// <summary>
            /// Appends to any presets already held, so reading into a Template that already has
            /// presets adds to them.
            /// </summary>
            public void Read(JSONNode node)
            {
                var presets = node[PresetArrayKey];
                foreach (var element in presets) {
                    var point = new PresetPoint();
                    point.Read(element.Value);
                    m_presets.Add(point);
                }
                m_clusterParameter = (int)node[ClusterParamKey];
            }
        }

        public class PresetPoint
        {
            const string CoordsKey = "presetpoint.coords";
            const string OffsetKey = "presetpoint.offset";

            // Coords are relative to the object bounding box (ie coords are in the 0,1 range)
            public Point3d Coords { get; private set; }
            public double Offset { get; private set; }

            public PresetPoint() { }
            public PresetPoint(Point3d coords, double offset)
            {
                this.Coords = coords;
                this.Offset = offset;
            }

            public JSONNode Write()
            {
                JSONObject obj = new JSONObject();

                JSONArray pCoords = new JSONArray();
                // Coordinates are written as a three-element array [x, y, z], which Read takes
                // back by index 0 to 2.
                pCoords.Add(new JSONNumber(Coords.X));
                pCoords.Add(new JSONNumber(Coords.Y));
                pCoords.Add(new JSONNumber(Coords.Z));
                obj[CoordsKey] = pCoords;

                obj[OffsetKey] = Offset;

                return obj;
            }

            public void Read(JSONNode dict)
            {
                var pCoords = dict[CoordsKey];
                Coords = new Point3d((double)pCoords[0], (double)pCoords[1], (double)pCoords[2]);
                Offset = (double)dict[OffsetKey];
            }
        }
    }
}
