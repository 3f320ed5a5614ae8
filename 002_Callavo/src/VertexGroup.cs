/*
 * Holds a named set of mesh or SubD vertex indices, each with a weight, as two parallel lists that
 * always change together. Weights let a transform move vertices partially and can be turned into a
 * per-vertex weight map. Soft selection keeps only the fully weighted entries. It then adds nearby
 * vertices found through an RTree, weighted by distance and the attenuation mode. Groups are saved
 * to and loaded from an ArchivableDictionary under numbered keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;
using Rhino.Geometry;

namespace Callavo
{
    public class VertexGroup
    {

        /// <summary>
        /// Shared by all groups; used only by the Noise attenuation.
        /// </summary>
        private static System.Random s_random = new Random();

        public enum SoftAttenuation
        {
            None = 0,
            Smooth = 1,
            Linear = 2,
            InverseRamp = 3,
            Noise = 4
        }

        public Guid Id { get; set; }

        public SoftAttenuation Attenuation { get; set; }

        public double AttenuationRadius { get; set; }

        public string Name { get; set; } = "";

        /// <summary>
        /// Indices[i] pairs with Weights[i]; every method here adds and removes entries in both
        /// lists at the same position.
        /// </summary>
        public List<int> Indices { get; private set; } = new List<int>();

        public List<float> Weights { get; private set; } = new List<float>();

        public VertexGroup()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Every index gets weight 1, which counts as fully selected for soft selection.
        /// </summary>
        public VertexGroup(IEnumerable<int> indices)
        {
            foreach (int idx in indices)
            {
                Indices.Add(idx);
                Weights.Add(1);
            }
            Id = Guid.NewGuid();
        }

        public VertexGroup(IList<int> indices, IList<double> weights)
        {
            for (int i = 0; i < indices.Count; i++)
            {
                Indices.Add(indices[i]);
                Weights.Add(Convert.ToSingle(weights[i]));
            }
            Id = Guid.NewGuid();
        }

        public VertexGroup(IList<int> indices, IList<float> weights)
        {
            for (int i = 0; i < indices.Count; i++)
            {
                Indices.Add(indices[i]);
                Weights.Add(weights[i]);
            }
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Only the upper bound is checked against the vertex count.
        /// </summary>
        public bool IsValidFor(Mesh mesh)
        {
            for (int i = 0; i < Indices.Count; i++)
            {
                if (Indices[i] >= mesh.Vertices.Count)
                {
                    return false;
                }
            }
            return true;
        }

        public Mesh SmoothTransform(Mesh input, Transform trafo, bool duplicate)
        {
            Mesh result = input;
            if (duplicate)
            {
                result = input.DuplicateMesh();
            }

            for (int i = 0; i < Indices.Count; i++)
            {
                int idx = Indices[i];
                float w = Weights[i];
                // The vertex moves by w times the full displacement. With w = 0.5 and a
                // translation of (10, 0, 0), it shifts by (5, 0, 0). When duplicate is false, the
                // input mesh itself is changed.
                Point3d moved = trafo * (Point3d)result.Vertices[idx];
                Vector3d delta = moved - (Point3d)result.Vertices[idx];
                result.Vertices.SetVertex(idx, new Point3d(result.Vertices[idx]) + w * delta);
            }
            return result;
        }

        /// <summary>
        /// talking to mesh
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public Dictionary<int,float> GetIndexToWeightMap(Mesh m, bool invert)
        {
            // Vertices outside the group get 1 when inverted and 0 otherwise. Group members get 1
            // − w or w, so a member with w = 0.25 maps to 0.75 when inverted.
            Dictionary<int,float> weightsDictionary = InitWeightMap(m,invert ? 1 : 0);
        
            if(invert)
            {
                for (int i = 0; i < Indices.Count; i++)
                {
                    int idx = Indices[i];
                    float w = Weights[i];

                    weightsDictionary[idx] = 1 - w;
                }
            }
            else
            {
                for (int i = 0; i < Indices.Count; i++)
                {
                    int idx = Indices[i];
                    float w = Weights[i];

                    weightsDictionary[idx] = w;
                }
            }

            return weightsDictionary;
        }

        /// <summary>
        /// Keys run from 0 to the vertex count minus 1, all set to val.
        /// </summary>
        public static Dictionary<int,float> InitWeightMap(Mesh m, float val)
        {
            Dictionary<int,float> Result = new Dictionary<int,float>();
            for(int i=0;i < m.Vertices.Count; i++)
            {
                Result[i] = val;
            }
            return Result;
        }
        

        public Dictionary<int,float> GetIndexToWeightMap(SubD subd, Mesh controlmesh, bool invert, double tolerance = 0.01)
        {
            Dictionary<int,float> weightsDictionary = InitWeightMap(controlmesh, invert ? 1 : 0);
           RTree rt = MeshUtils.GenRtree(controlmesh);

            for (int i = 0; i < Indices.Count; i++)
            {
                
                int idx = Indices[i];
                float w = Weights[i];
                // Group indices are SubD vertex Ids here. Each weight is copied to every
                // control-mesh element the RTree reports within tolerance of that vertex's
                // control-net point.
                SubDVertex vtx = subd.Vertices.Find(idx);
                rt.Search(new Sphere(vtx.ControlNetPoint,tolerance), (s,e) => {
                    if(invert)
                    {
                        weightsDictionary[e.Id] = 1 - w;
                    }
                    else
                    {
                        weightsDictionary[e.Id] = w;
                    }
                });
            }

            return weightsDictionary;
        }

        // IO

        public static void Write(ArchivableDictionary dict, List<VertexGroup> groups)
        {
            // The count key tells Read how many numbered key sets to look for.
            dict.Set("callavo.vertexgroup.count",groups.Count);
            for(int i= 0; i < groups.Count;i++)
            {
                dict.Set("callavo.vertexgroup.index_" + i, groups[i].Indices);
                dict.Set("callavo.vertexgroup.weight_" + i, groups[i].Weights);
                dict.Set("callavo.vertexgroup.attenu_" + i, (int)groups[i].Attenuation);
                dict.Set("callavo.vertexgroup.attenuradius_" + i, groups[i].AttenuationRadius);
                dict.Set("callavo.vertexgroup.name_" + i, groups[i].Name);
                dict.Set("callavo.vertexgroup.id_" + i, groups[i].Id);

            }
        }

        public static List<VertexGroup> Read(ArchivableDictionary dict)
        {
            // A missing count reads as 0, so an empty list is returned.
            int count = dict.GetInteger("callavo.vertexgroup.count", 0);

            List<VertexGroup> Result = new List<VertexGroup>();
            for(int i=0;i< count;i++)
            {
                int[] indices = dict["callavo.vertexgroup.index_"+i] as int[];
                float[] weights = dict["callavo.vertexgroup.weight_" + i] as float[];
                SoftAttenuation att = (SoftAttenuation)dict.GetInteger("callavo.vertexgroup.attenu_" + i, 0);
                double attenuRadius = dict.GetDouble("callavo.vertexgroup.attenuradius_" + i, 0);
                string name = dict.GetString("callavo.vertexgroup.name_" + i, String.Empty);
                // A missing id gets a fresh Guid. Other missing scalars fall back to None
                // attenuation, radius 0 and an empty name.
                Guid id = dict.GetGuid("callavo.vertexgroup.id_"+i,Guid.NewGuid());
                VertexGroup group = new VertexGroup(indices,weights) { Name = name, Attenuation = att, AttenuationRadius = attenuRadius, Id = id};


                Result.Add(group);
            }
            return Result;
        }


        public float ComputeWeight(Point3f reference, Point3f target, double radius)
        {
            double dist = reference.DistanceTo(target);
            if (dist > radius)
            {
                return 0;
            }
            else 
            {
                // The falloff is 1 at the reference point and 0 at the radius. With radius 4 and
                // distance 1 it is 0.75: Linear returns 0.75 and Noise scales 0.75 by a random
                // value in [0, 1). Smooth and InverseRamp pass it through MathUtils functions, and
                // None returns 0.
                double clampedDist = 1.0 - (dist / radius);
                switch(Attenuation)
                {
                    case SoftAttenuation.Noise:
                        return Convert.ToSingle(clampedDist * s_random.NextDouble());

                    case SoftAttenuation.Linear:
                        return Convert.ToSingle(clampedDist);

                    case SoftAttenuation.Smooth:
                        return Convert.ToSingle(MathUtils.SmoothStep(0,1,clampedDist));

                    case SoftAttenuation.InverseRamp:
                        return Convert.ToSingle(MathUtils.InverseRamp(0,1,clampedDist));

                    default:
                        return 0;
                }
            }
        }

        public void PerformSoftSelection(Mesh m, double radius)
        {
            RTree rtree = MeshUtils.GenRtree(m);
            // The mesh vertex list serves directly as the position list, so RTree ids and list
            // indices agree.
            SoftSelectFromRTree(rtree, m.Vertices, radius);
        }

        private void SoftSelectFromRTree(RTree rtree, IList<Point3f> positions, double radius)
        {
            HashSet<int> checkSet = new HashSet<int>();   

            // Entries below weight 1 are left from an earlier soft selection and are dropped.
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for(int i= Indices.Count -1 ; i >=0;i--)
            {
                if(Weights[i] < 1)
                {
                    Indices.RemoveAt(i);
                    Weights.RemoveAt(i);
                }
                else
                {
                    checkSet.Add(Indices[i]);
                }
            }

           

            // With no attenuation, the selection is just the fully weighted core.
            if(Attenuation == SoftAttenuation.None)
            {
                return;
            }

            Dictionary<int, int> front = new Dictionary<int, int>();
            // q starts at the count of core entries, so vertices appended during the search are
            // never searched around themselves.
            for(int q = Indices.Count - 1; q>=0; q--)
            {
                int idx = Indices[q];
                rtree.Search(new Sphere((Point3d)positions[idx],radius),(s,e) => 
                {
                    // We have a pair of two, one belongs to Indices, and one does not:
                    // Add the second to the set
                    if(!checkSet.Contains(e.Id))
                    {
                        int arrayIdx;
                        // front maps each added vertex to its list slot, so a neighbour found from
                        // several core vertices is added only once.
                        if(!front.TryGetValue(e.Id,out arrayIdx))
                        {
                            arrayIdx = Indices.Count;
                            Indices.Add(e.Id);
                            Weights.Add(0);
                            front[e.Id] = arrayIdx;
                        }

                        // The highest weight over all core vertices wins. A neighbour 1 from one
                        // core vertex and 3 from another, with radius 4 and Linear, keeps 0.75
                        // rather than 0.25.
                        float w = ComputeWeight(positions[idx],positions[e.Id],radius);

                        // Select the largest weight
                        if(w > Weights[arrayIdx])
                        {
                            Weights[arrayIdx] = w;
                        }
                    }

                });
            }
        }

        private RTree BuildRTree(SubD s, out List<Point3f> positions)
        {
            // Slot 0 is a placeholder, so positions[id] matches the SubD vertex Id used as the
            // RTree id.
            positions = new List<Point3f>() { Point3f.Unset };

            RTree r = new RTree();
            uint maxId = 0;
            foreach (SubDVertex v in s.Vertices) maxId = Math.Max(maxId, v.Id);
            // Gaps in the Id range get Unset positions and no tree entry, which keeps later slots
            // lined up.
            for (int i = 1; i <= maxId; ++i)
            {
                SubDVertex vtx = s.Vertices.Find(i);
                if (vtx == null)
                {
                    positions.Add(Point3f.Unset);
                    continue;
                }

      
                Point3d pos = vtx.ControlNetPoint;
                r.Insert(pos, i);
               
                positions.Add(new Point3f(Convert.ToSingle(pos.X), Convert.ToSingle(pos.Y), Convert.ToSingle(pos.Z)));

            }
            return r;
        }

        public void PerformSoftSelection(SubD s, double radius)
        {
            RTree rtree = BuildRTree(s, out List<Point3f> positions);
            SoftSelectFromRTree(rtree, positions, radius);
        }
    }
}
