using Callavo;
using static Callavo.UnwrapUtils;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GaltaLio
{
    public static class UvUtils
    {
        private const double EpsilonTolerance = 0.001;

        /// <summary>
        /// Container for storing a geometry uvs and related metadata
        /// </summary>
        public class MeshStorage
        {
            public Transform StoredTrafo;
            public Guid RhinoId;

            public UvMesh Uvs;
            public int Channel;

            /// <summary>
            /// Original rhino mesh component
            /// </summary>
            public Mesh OriginalMesh;

            public double CanvasSize = 500;
            public HashSet<int> SelectedVerts = new HashSet<int>();
            public HashSet<int> PinnedVerts = new HashSet<int>();

            /// <summary>
            /// Vertices that a warp transform was applied to
            /// </summary>
            public HashSet<int> WarpedVerts = new HashSet<int>();

            internal int[] TriangleCache;
            internal int[] QuadCache;
            internal bool[] EdgeCache;
            internal Arap ArapUnwrapper;

            internal MeshStorage(Guid id)
            {
                RhinoId = id;
            }

            /// <summary>
            /// Builds cache of vertices, faces and edges
            /// </summary>
            public void ResetCache()
            {
                // With no mesh, the caches are empty arrays rather than null, so later index
                // lookups fail on range instead of on null.
                if (OriginalMesh == null)
                {
                    TriangleCache = new int[0];
                    QuadCache = new int[0];
                    EdgeCache = new bool[0];
                    return;
                }

                var trisId = new List<int>();
                var quadsId = new List<int>();

                // Load faces
                foreach (var face in OriginalMesh.Faces)
                {
                    if (face.IsTriangle)
                    {
                        trisId.Add(face.A);
                        trisId.Add(face.B);
                        trisId.Add(face.C);
                    }
                    else if (face.IsQuad)
                    {
                        quadsId.Add(face.A);
                        quadsId.Add(face.B);
                        quadsId.Add(face.C);
                        quadsId.Add(face.D);
                    }
                }

                // Load edges
                EdgeCache = new bool[OriginalMesh.Vertices.Count];
                for (int e = 0; e < OriginalMesh.TopologyEdges.Count; e++)
                {
                    var faces = OriginalMesh.TopologyEdges.GetConnectedFaces(e);
                    if (faces.Length == 1 || OriginalMesh.TopologyEdges.IsEdgeUnwelded(e))
                    {
                        var topo = OriginalMesh.TopologyEdges.GetTopologyVertices(e);
                        var v1 = OriginalMesh.TopologyVertices.MeshVertexIndices(topo.I);
                        var v2 = OriginalMesh.TopologyVertices.MeshVertexIndices(topo.J);

                        foreach (var id in v1)
                        {
                            EdgeCache[id] = true;
                        }
                        foreach (var id in v2)
                        {
                            EdgeCache[id] = true;
                        }
                    }
                }

                TriangleCache = trisId.ToArray();
                QuadCache = quadsId.ToArray();
            }

            /// <summary>
            /// Check for invalid stuff in the original mesh
            /// </summary>
            /// <returns>Whether this mesh is valid or not</returns>
            public bool IsValid(out string err)
            {
                if (OriginalMesh == null)
                {
                    err = "Original mesh is not set";
                    return false;
                }

                // Check non manifold edges
                var nmEdges = OriginalMesh.ExtractNonManifoldEdges(false);
                // Passing false means naked edges are not reported, so a result that is not null
                // means real non-manifold edges.
                if (nmEdges != null)
                {
                    err = "Mesh has non-manifold edges";
                    return false;
                }

                // Check disjoint
                if (OriginalMesh.DisjointMeshCount != 1)
                {
                    err = "Mesh split in multiple components";
                    return false;
                }

                err = "";
                return true;
            }

            /// <summary>
            /// Extract properly formatted pinned vertices
            /// </summary>
            /// <param name="pinnedIdx">arap pinned indices</param>
            /// <returns>arap pinned uvs</returns>
            public float[] GetPinnedVertices(out uint[] pinnedIdx)
            {
                var pinnedPos = new List<float>();
                var pinned = new List<uint>();

                // Pinned indices are taken to lie below the UV vertex count; AddPinned filters
                // them, but direct additions to PinnedVerts are not checked here.
                foreach (var p in PinnedVerts)
                {
                    pinnedPos.Add(Uvs.Uvs[p * 2]);
                    pinnedPos.Add(Uvs.Uvs[p * 2 + 1]);
                    pinned.Add(Convert.ToUInt32(p));
                }

                pinnedIdx = pinned.ToArray();
                return pinnedPos.ToArray();
            }

            /// <summary>
            /// Initialize the arap unwrapper context, use DestroyUnwrapper to free
            /// memory afterwards
            /// </summary>
            /// <returns>Whether the arap unwrapper was created</returns>
            public bool CreateLiveUnwrapper()
            {
                if (OriginalMesh == null)
                {
                    return false;
                }

                if (Uvs.Uvs.Length == 0)
                {
                    Uvs.InitUvs(OriginalMesh.Vertices.Count);
                }

                // Any previous native context is released before a new one replaces it.
                DestroyUnwrapper();

                float[] pinnedPos;
                uint[] pinned;
                pinnedPos = GetPinnedVertices(out pinned);

                // Cannot live unwrap if all vertices are pinned
                if (pinned.Length == OriginalMesh.Vertices.Count)
                {
                    return false;
                }

                ArapUnwrapper = Arap.Create(OriginalMesh.Vertices.ToFloatArray(),
                        OriginalMesh.Vertices.Count, Uvs.Triangles, Uvs.TriangleCount,
                        pinnedPos, pinned, Uvs.Uvs, true, CanvasSize);

                return true;
            }

            /// <summary>
            /// Destroy unwrapper
            /// </summary>
            public void DestroyUnwrapper()
            {
                if (ArapUnwrapper != null)
                {
                    ArapUnwrapper.Dispose();
                    ArapUnwrapper = null;
                }
            }
            
            /// <summary>
            /// Recreate the arap data with new pins
            /// </summary>
            public void UpdatePins()
            {
                if (ArapUnwrapper != null)
                {
                    float[] pinnedPos;
                    uint[] pinned;
                    pinnedPos = GetPinnedVertices(out pinned);

                    ArapUnwrapper.ChangePinPosition(pinned, pinnedPos);
                }
            }

            /// <summary>
            /// Get user data from uv storage
            /// </summary>
            public UvInfoUserData GetUserData()
            {
                UvInfoUserData userdata = new UvInfoUserData();
                userdata.CanvasSize = CanvasSize;
                return userdata;
            }

            /// <summary>
            /// Select all vertices of uvmesh
            /// </summary>
            internal void SelectAll()
            {
                for (var i = 0; i < Uvs.VertexCount; i++)
                {
                    SelectedVerts.Add(i);
                }
            }

            /// <summary>
            /// Select one vertices with connectivity filter
            /// </summary>
            internal void SelectionWithFilter(int i, SelectionVertices selVertices)
            {
                switch (selVertices)
                {
                    case SelectionVertices.Edges: {
                            if (EdgeCache[i])
                            {
                                SelectedVerts.Add(i);
                            }
                        }
                        break;
                    case SelectionVertices.Inners: {
                            if (!EdgeCache[i])
                            {
                                SelectedVerts.Add(i);
                            }
                        }
                        break;
                    default: {
                            SelectedVerts.Add(i);
                        }
                        break;
                }
            }

            /// <summary>
            /// Create a wireframe copy of the original mesh using uvs as 3d coordinates and
            /// vertices index as vertex labels
            /// </summary>
            internal Mesh BuildUvMesh()
            {
                var debugMesh = new Mesh();

                // Add faces
                debugMesh.Faces.AddFaces(OriginalMesh.Faces);

                // Add verts and uvs
                for (int i = 0; i < Uvs.VertexCount; i++)
                {
                    debugMesh.Vertices.Add(Uvs.Uvs[i * 2], Uvs.Uvs[i * 2 + 1], 0);
                    debugMesh.TextureCoordinates.Add(Uvs.Uvs[i * 2], Uvs.Uvs[i * 2 + 1]);
                }

                // Scale mesh by canvas size
                debugMesh.Scale(CanvasSize);

                debugMesh.RebuildNormals();
                debugMesh.Compact();

                return debugMesh;
            }

            internal void AddPinned(int[] pinnedids)
            {
                foreach (var id in pinnedids)
                {
                    // Ids past the current UV vertex count are dropped, since stored pins may come
                    // from an older topology. Negative ids are not filtered.
                    if (id < Uvs.VertexCount)
                    {
                        PinnedVerts.Add(id);
                    }
                }
            }

            #region InstanceMethods

            private const string UvsKey = "uvskey";
            private const string SelectedVertsKey = "selectedkey";
            private const string PinnedVertsKey = "pinnedkey";

            public void Write(ArchivableDictionary dict)
            {
                // Copy arrays, please
                var localUvs = new float[Uvs.Uvs.Length];
                for (int i = 0; i < Uvs.Uvs.Length; i++)
                {
                    localUvs[i] = Uvs.Uvs[i];
                }

                dict.Set(UvsKey, localUvs);
                dict.Set(SelectedVertsKey, new HashSet<int>(SelectedVerts));
                dict.Set(PinnedVertsKey, new HashSet<int>(PinnedVerts));
            }

            public void Read(ArchivableDictionary dict)
            {
                // Values are copied into the existing UV buffer; a stored array longer than the
                // current buffer throws on overrun.
                var localUvs = new float[Uvs.Uvs.Length];
                if (dict.ContainsKey(UvsKey))
                {
                    localUvs = dict[UvsKey] as float[];
                }

                for (int i = 0; i < localUvs.Length; i++)
                {
                    Uvs.Uvs[i] = localUvs[i];
                }

                if (dict.ContainsKey(SelectedVertsKey))
                {
                    SelectedVerts = new HashSet<int>(dict[SelectedVertsKey] as HashSet<int>);
                }

                if (dict.ContainsKey(PinnedVertsKey))
                {
                    PinnedVerts = new HashSet<int>(dict[PinnedVertsKey] as HashSet<int>);
                }
            }
            
            /// <summary>
            /// Welds selected UV points across different storages that lie within distance of each
            /// other. Each point joins at most one group, and the shared position is the plain
            /// average of the group.
            /// </summary>
            public static void StitchUvs(List<MeshStorage> storages, double distance)
            {
                var spatialTree = new RTree();
                var selectedItems = new List<Tuple<int, int>>();

                for (var m = 0; m < storages.Count; m++)
                {
                    foreach (var vert in storages[m].SelectedVerts)
                    {
                        var treeId = selectedItems.Count;
                        selectedItems.Add(Tuple.Create(m, vert));
                        var geomvert2 = storages[m].Uvs.GetPointAtIndex(vert);
                        spatialTree.Insert(new Point3d(geomvert2.X, geomvert2.Y, 0), treeId);
                    }
                }

                var allocatedVerts = new Dictionary<int, HashSet<int>>();
                for (var m = 0; m < storages.Count; m++)
                {
                    allocatedVerts[m] = new HashSet<int>();
                }

                for (var m = 0; m < storages.Count; m++)
                {
                    foreach (var vert in storages[m].SelectedVerts)
                    {
                        if (allocatedVerts[m].Contains(vert))
                        {
                            continue;
                        }

                        // This value is never read.
                        var targetVertIndex = selectedItems.Count;
                        var geomvert1 = storages[m].Uvs.GetPointAtIndex(vert);
                        var neardict = new Dictionary<int, int>();

                        // Only points from other storages are candidates, and a storage that is
                        // hit more than once keeps just its closest point. That way each group
                        // holds at most one vertex per storage.
                        spatialTree.Search(new Sphere(new Point3d(geomvert1.X, geomvert1.Y, 0), distance),
                            (s, e) =>
                            {
                                var item = selectedItems[e.Id];
                                if (item.Item1 == m)
                                {
                                    return;
                                }
                                var resmesh = item.Item1;
                                var resvert = item.Item2;

                                // Check if if it already taken
                                if (allocatedVerts[resmesh].Contains(resvert))
                                {
                                    return;
                                }

                                var projCandidate = storages[resmesh].Uvs.GetPointAtIndex(resvert);
                                if (neardict.TryGetValue(resmesh, out var previousVert))
                                {

                                    var projPrev = storages[resmesh].Uvs.GetPointAtIndex(previousVert);
                                    if (projPrev.DistanceTo(geomvert1) > projCandidate.DistanceTo(geomvert1))
                                    {
                                        neardict[resmesh] = resvert;
                                    }
                                }
                                else
                                {
                                    neardict[resmesh] = resvert;
                                }
                            });

                        // With a source at (0,0) and matches at (0.2,0) and (0,0.4), the shared
                        // position is (0.0667, 0.1333).
                        if (neardict.Count > 0)
                        {
                            var avgCoord = geomvert1;
                            foreach (var pair in neardict)
                            {
                                var mesh = pair.Key;
                                var vertex = pair.Value;
                                var uv = storages[mesh].Uvs.GetPointAtIndex(vertex);
                                avgCoord.X += uv.X;
                                avgCoord.Y += uv.Y;
                            }

                            avgCoord.X /= neardict.Count + 1;
                            avgCoord.Y /= neardict.Count + 1;

                            // Marking both the source and its matches as allocated stops them
                            // being re-averaged when later points search over the same area.
                            allocatedVerts[m].Add(vert);
                            storages[m].Uvs.SetPointAtIndex(vert, avgCoord);

                            foreach (var pair in neardict)
                            {
                                allocatedVerts[pair.Key].Add(pair.Value);
                                storages[pair.Key].Uvs.SetPointAtIndex(pair.Value, avgCoord);
                            }
                        }
                    }
                }
            }

            #endregion
        }

        #region grasshoppermethods
        public static List<Callavo.UvMesh> GetPureUvMeshes(List<MeshStorage> storage)
        {
            var ret = new List<UvMesh>();
            for (var i = 0; i < storage.Count; i++)
            {
                ret.Add(storage[i].Uvs);
            }

            return ret;
        }
        #endregion grasshoppermethods

        /// <summary>
        /// Get mesh with uvs depending on whether it is the render mesh or the mapping mesh
        /// </summary>
        /// <param name="obj">Mesh object</param>
        /// <param name="fromRenderMesh">Extract uvs from the render mesh, that is normalised to 0-1 on UVs</param>
        /// <param name="useControlPolygon">For subd object take the control polygon as mapping mesh</param>
        /// <returns>The mesh with the desired uvs</returns>
        public static Mesh GetMappingMesh(RhinoObject obj, bool fromRenderMesh = false, bool useControlPolygon = false)
        {
            Mesh renderMesh = null;
            int channel;
            TextureMapping mapping;
            return GetMappingMesh(obj, fromRenderMesh, useControlPolygon, out channel, out mapping, ref renderMesh);
        }

        /// <summary>
        /// Get mesh with uvs depending on whether it is the render mesh or the mapping mesh
        /// </summary>
        /// <param name="obj">Mesh object</param>
        /// <param name="fromRenderMesh">Extract uvs from the render mesh, that is normalised to 0-1 on UVs</param>
        /// <param name="useControlPolygon">For subd object take the control polygon as mapping mesh</param>
        /// <param name="channel">To pass the current texture channel</param>
        /// <param name="mapping">Textur mapping</param>
        /// <param name="renderMesh">Mesh with uvreference</param>
        /// <returns>The mesh with the desired uvs</returns>
        public static Mesh GetMappingMesh(RhinoObject obj, bool fromRenderMesh, bool useControlPolygon, out int channel, out TextureMapping mapping, ref Mesh renderMesh)
        {
            var channels = obj.GetTextureChannels();
            // Channel 1 is used when the object reports no texture channels.
            channel = 1;
            if (channels.Length > 0)
            {
                channel = channels[0];
            }

            renderMesh = MeshUtils.GetRenderMesh(obj, false);
            var mappingMesh = renderMesh;

            // Get uvs from the uv texture mapping
            mapping = obj.GetTextureMapping(channel);
            Mesh uvMesh;

            // For custom mapping we want to always use the embedded mapping for compatibility
            if (!fromRenderMesh && mapping != null)
            {
                if (!mapping.TryGetMappingMesh(out uvMesh))
                    return renderMesh;
            }
            else
            {
                // Mapping mesh for subd is different for control mesh
                if (useControlPolygon)
                {
                    var subdobj = obj as SubDObject;
                    if (subdobj != null)
                    {
                        var subd = subdobj.Geometry as SubD;
                        uvMesh = Mesh.CreateFromSubDControlNet(subd);
                    }
                    else
                    {
                        uvMesh = mappingMesh;
                    }
                }
                else
                {
                    uvMesh = mappingMesh;
                }
            }

            // Mapping mesh can be null for various reasons
            if (uvMesh == null)
            {
                uvMesh = mappingMesh;
            }

            return uvMesh;
        }

        /// <summary>
        /// Extract indivisual mesh uvs from meshes, by compacting them
        /// </summary>
        /// <param name="obj">Object that contains the mesh</param>
        /// <param name="fromRenderMesh">Whether to use the rendermesh instead of the mappingmesh</param>
        /// <param name="useControlPolygon">Use the control polygon as a mapping mesh</param>
        /// <returns>Array of indivisual mesh with extracted uvs</returns>
        public static List<MeshStorage> GetUvMeshCoords(RhinoObject obj, bool fromRenderMesh = false, bool useControlPolygon = false)
        {
            Mesh renderMesh = null;
            int channel;
            TextureMapping mapping;
            var mesh = GetMappingMesh(obj, fromRenderMesh, useControlPolygon, out channel, out mapping, ref renderMesh);

            mesh.Compact();

            // Create new copy of the mesh, bake the mesh if it is a mesh
            var storedtransform = Transform.Identity;
            var meshobj = obj as MeshObject;
            if (meshobj != null)
            {
                var bakemesh = meshobj.MeshGeometry;

                // If both have same topology take the uvs
                if (bakemesh.Vertices.Count == mesh.TextureCoordinates.Count)
                {
                    bakemesh.TextureCoordinates.Clear();
                    for (int i = 0; i < bakemesh.Vertices.Count; i++)
                    {
                        bakemesh.TextureCoordinates.Add(mesh.TextureCoordinates[i]);
                    }
                }

                mesh = bakemesh;
            }
            // If normal mesh does not bake it completely the rendermesh might be too detailed
            else if (MeshUtils.HaveSameTopology(mesh, renderMesh))
            {
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    mesh.Vertices[i] = renderMesh.Vertices[i];
                }
            }

            // Since the mesh is the mapping mesh, vertices are generally far away
            // So we bring them to the plane for easier working
            if (mapping != null)
            {
                Transform itrafo;
                // The mapping mesh is moved back into the primitive's local space. The forward
                // transform is kept so ReplaceUvs can restore world placement.
                if (mapping.PrimitiveTransform.TryGetInverse(out itrafo))
                {
                    mesh.Transform(itrafo);
                    storedtransform = mapping.PrimitiveTransform;
                }
            }

            var uvdata = UvInfoUserData.GetUserData(obj);

            // Split mesh in same topology sub parts
            var meshes = MeshUtils.ExplodeMesh(mesh);
            var ts = 0.0;
            // Texel density is measured only when the object has no stored canvas size.
            if (uvdata == null)
            {
                ts = MeshUtils.MeasureTexelDensity(mesh);
            }

            // Copy to different storage
            var unwrappedmeshes = new List<MeshStorage>();

            for (var i = 0; i < meshes.Length; i++)
            {
                if (meshes[i].DisjointMeshCount != 1)
                {
                    Log.Error($"Component[{i}] is uneven\n");
                }

                var storeMesh = new MeshStorage(obj.Id)
                {
                    Uvs = new UvMesh
                    {
                        Uvs = meshes[i].TextureCoordinates.ToFloatArray(),
                        Triangles = meshes[i].Faces.ToIntArray(true)
                    },
                    OriginalMesh = meshes[i],
                    Channel = channel,
                    StoredTrafo = storedtransform
                };

                if (uvdata != null)
                {
                    storeMesh.CanvasSize = uvdata.CanvasSize;
                    // Pins are stored per exploded part by index, so they only apply while the
                    // explode order stays the same.
                    if (uvdata.PinnedVertices.Count > i)
                    {
                        storeMesh.AddPinned(uvdata.PinnedVertices[i]);
                    }
                }
                else
                {
                    storeMesh.CanvasSize = ts;
                }

                storeMesh.ResetCache();
                unwrappedmeshes.Add(storeMesh);
            }

            return unwrappedmeshes;
        }

        /// <summary>
        /// Mark selected vertices for the MeshStorage
        /// </summary>
        /// <param name="obj">Original 3d rhinoobject</param>
        /// <param name="meshstorages"> UiMesh ids to mark</param>
        public static void MarkSelectedVerts(RhinoObject obj, List<MeshStorage> meshstorages)
        {
            var selection = obj.GetSelectedSubObjects();
            if (selection == null)
            {
                return;
            }

            var meshes = new Mesh[meshstorages.Count];
            for (var i = 0; i < meshstorages.Count; i++)
            {
                meshes[i] = meshstorages[i].OriginalMesh;
            }

            var aggregate = MeshUtils.AggregateMeshes(meshes, false);
            var flatverts = new List<int>();

            // Process to find the selected vertices from the mesh selection
            foreach (var s in selection)
            {
                switch (s.ComponentIndexType)
                {
                    case ComponentIndexType.MeshVertex:
                        {
                            flatverts.Add(s.Index);
                        }
                        break;
                    case ComponentIndexType.MeshTopologyEdge:
                        {
                            var topindex = s.Index;
                            var topo = aggregate.TopologyEdges.GetTopologyVertices(topindex);

                            flatverts.AddRange(aggregate.TopologyVertices.MeshVertexIndices(topo.I));
                            flatverts.AddRange(aggregate.TopologyVertices.MeshVertexIndices(topo.J));
                        }
                        break;
                    case ComponentIndexType.MeshFace:
                        {
                            var faceindex = s.Index;
                            var face = aggregate.Faces[faceindex];
                            flatverts.Add(face.A);
                            flatverts.Add(face.B);
                            flatverts.Add(face.C);
                            if (face.IsQuad)
                            {
                                flatverts.Add(face.D);
                            }
                        }
                        break;
                }
            }

            // Selection indices refer to the joined mesh, whose vertices come from each part in
            // order. For parts with 10 and 8 vertices, index 13 maps to part 1, vertex 3.
            foreach (var v in flatverts)
            {
                var ai = v;
                var resultindex = 0;

                // An index past every part ends up in part 0, holding whatever remains after the
                // subtractions.
                for (var m = 0; m < meshstorages.Count; m++)
                {
                    if (ai < meshstorages[m].OriginalMesh.Vertices.Count)
                    {
                        resultindex = m;
                        break;
                    }
                    else
                    {
                        ai -= meshstorages[m].OriginalMesh.Vertices.Count;
                    }
                }

                meshstorages[resultindex].SelectedVerts.Add(ai);
            }
        }

        [Conditional("DEBUG")]
        public static void DebugAddUvMesh(RhinoDoc doc, UvMesh uvmesh)
        {
            var newmesh = new Mesh();
            string log;
            for (var v = 0; v < uvmesh.VertexCount; v++)
            {
                newmesh.Vertices.Add(
                    uvmesh.Uvs[v * 2],
                    uvmesh.Uvs[v * 2 + 1],
                    0);
            }

            for (var v = 0; v < uvmesh.TriangleCount; v++)
            {
                newmesh.Faces.AddFace(
                    uvmesh.Triangles[v * 3],
                    uvmesh.Triangles[v * 3 + 1],
                    uvmesh.Triangles[v * 3 + 2]);
            }

            if (!newmesh.IsValidWithLog(out log))
            {
                RhinoApp.WriteLine("Error adding uv mesh: " + log);
            }

            doc.Objects.Add(newmesh);
        }

        /// <summary>
        /// Scales all the uvs inside a mesh with respect to canvas size
        /// </summary>
        /// <param name="obj">Object to update</param>
        /// <param name="canvasSize">Size of the canvas</param>
        public static List<MeshStorage> ScaleCanvas(RhinoObject obj, double canvasSize)
        {
            var storages = GetUvMeshCoords(obj, false);
            foreach (var s in storages)
            {
                string log;
                if (!s.IsValid(out log))
                {
                    Log.Error("Error scaling canvas: " + log);
                    continue;
                }

                // This is the old canvas size divided by the new one. Going from 500 to 1000
                // halves every UV, so the same canvas units keep their size.
                var factor = Convert.ToSingle(s.CanvasSize / canvasSize);

                for (int i = 0; i < s.Uvs.Uvs.Length; i++)
                {
                    s.Uvs.Uvs[i] *= factor;
                }

                s.CanvasSize = canvasSize;
            }

            return storages;
        }

        /// <summary>
        /// Changes the canvas size without changing the uvs
        /// </summary>
        /// <param name="obj">Object to update</param>
        /// <param name="canvasSize">Size of the unit length in map coordinates</param>
        public static List<MeshStorage> SetCanvasSize(RhinoObject obj, double canvasSize)
        {
            // Unlike ScaleCanvas, the UVs are left as they are, so the texture appears at a
            // different scale.
            var storages = GetUvMeshCoords(obj, false);
            foreach (var s in storages)
            {
                string log;
                if (!s.IsValid(out log))
                {
                    Log.Error("Error scaling canvas: " + log);
                    continue;
                }

                s.CanvasSize = canvasSize;
            }

            return storages;
        }

        /// <summary>
        /// Gets a uvmesh which could be 3d
        /// </summary>
        /// <param name="obj">Object with correct uv setup</param>
        /// <returns>Mesh with the correct uvs</returns>
        public static Mesh GetCorrectUvMesh(this RhinoObject obj)
        {
            var storages = GetUvMeshCoords(obj, false);
            var flat = MergeUvs(storages);
            var newuvs = new Mesh();

            foreach (var m in flat)
            {
                newuvs.Append(m);
            }

            newuvs.Compact();
            return newuvs;
        }

        /// <summary>
        /// Merge the original mesh components with the custom uvs
        /// </summary>
        /// <param name="storages">Storage list to repopulate</param>
        public static List<Mesh> MergeUvs(List<MeshStorage> storages)
        {
            var flat = new List<Mesh>();

            foreach (var s in storages)
            {
                string log;
                if (!s.IsValid(out log))
                {
                    Log.Error("Cannot merge UVs: " + log);
                    continue;
                }

                var bakemesh = s.OriginalMesh.DuplicateMesh();
                bakemesh.TextureCoordinates.Clear();
                for (int i = 0; i < s.Uvs.VertexCount; i++)
                {
                    bakemesh.TextureCoordinates.Add(s.Uvs.Uvs[i * 2], s.Uvs.Uvs[i * 2 + 1]);
                }

                flat.Add(bakemesh);
            }

            return flat;
        }

        /// <summary>
        /// Replace uvs of original object
        /// </summary>
        /// <param name="doc">Document to operate</param>
        /// <param name="obj">Original object which uvs should be replaced</param>
        /// <param name="uvmeshes">Uvs extracted from objects</param>
        public static void ReplaceUvs(RhinoDoc doc, RhinoObject obj, List<MeshStorage> uvmeshes)
        {
            var bakemesh = new Rhino.Geometry.Mesh();
            UvInfoUserData newUserData = uvmeshes.Count > 0 ? uvmeshes[0].GetUserData() : null;
            var channel = 1;
            var trafo = Transform.Identity;

            for (var i = 0; i < uvmeshes.Count; i++)
            {
                newUserData?.AddPinned(uvmeshes[i].PinnedVerts);
                channel = uvmeshes[i].Channel;
                trafo = uvmeshes[i].StoredTrafo;

                // We want to keep the same vertices in the component, since we just
                // want to change the uvs, and not the geometry one
                var mesh = uvmeshes[i].OriginalMesh;
                mesh.TextureCoordinates.Clear();
                for (int j = 0; j < mesh.Vertices.Count; j++)
                {
                    mesh.TextureCoordinates.Add(uvmeshes[i].Uvs.Uvs[j * 2], uvmeshes[i].Uvs.Uvs[j * 2 + 1]);
                }

                bakemesh.Append(mesh);
            }

            // Pins from every part are gathered into the first part's user data. Canvas size also
            // comes only from the first part.
            var mapping = TextureMapping.CreateCustomMeshMapping(bakemesh);

            // An identity transform is used because the baked mesh is still in mapping-local
            // space.
            obj.SetTextureMapping(channel, mapping, Transform.Identity);

            // Changing a mesh into a custommeshmapping changes the geometry a bit
            if (obj as MeshObject != null)
            {
                var changedMesh = bakemesh.DuplicateMesh();
                // For mesh objects the geometry is replaced by the baked mesh, moved back by the
                // stored primitive transform of the last part.
                changedMesh.Transform(trafo);

                doc.Objects.Replace(obj.Id, changedMesh);
                // Replace swaps in a new document object, so it is looked up again before user
                // data is attached and committed.
                obj = doc.Objects.FindId(obj.Id);
            }

            if (newUserData != null)
            {
                UvInfoUserData.ReplaceUserData(obj, newUserData);
            }

            obj.CommitChanges();
        }
        #region utilities

        public static float[] ConvertToFloatArray(Point2f[] points)
        {
            var arr = new float[points.Length * 2];
            for(var i = 0; i < points.Length; i ++)
            {
                var c = i * 2;
                arr[c] = points[i].X;
                arr[c + 1] = points[i].Y;
            }

            return arr;
        }

        /// <summary>
        /// Create planar projected uvs
        /// </summary>
        /// <param name="mesh">The original mesh, with vertices</param>
        /// <param name="side">The real world length of the map plane</param>
        /// <param name="plane">The plane to project uvs</param>
        public static float[] CreateUVsOnPlane(Mesh mesh, double side, Plane plane)
        {
            var normals = MeshUtils.GetAverageNormal(mesh);

            // Special world plane avoid interference
            if (Vector3d.VectorAngle(plane.Normal, normals) > Math.PI / 2)
            {
                plane.Flip();
            }

            // Dividing by side makes one side length equal one UV unit; with side 200, a point 50
            // units along X gets u = 0.25.
            var scalex = 1.0 / side;
            var retgraph = new float[2 * mesh.Vertices.Count];

            // We reface the projection on an xy dron
            var toProj = Transform.PlaneToPlane(plane, Plane.WorldXY);
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var pt = mesh.Vertices[i];
                var closest = plane.ClosestPoint(pt);
                var uvpt = toProj * closest;

                var uvu = Convert.ToSingle(uvpt.X * scalex);
                var uvv = Convert.ToSingle(uvpt.Y * scalex);

                retgraph[i *2] = uvu;
                retgraph[i * 2 + 1] = uvv;
            }

            return retgraph;
        }

        /// <summary>
        /// Determines whether the selected objects are too complicated
        /// </summary>
        public static bool IsComplicated(IEnumerable<RhinoObject> objs, bool fromRenderMesh, out string message, out string buttonStr)
        {
            var size = new List<RhinoObject>(objs).Count;
            var disjoint = CountComponents(objs, fromRenderMesh, out var edgeCount, out var textureCoords, out var vertices);

            // These limits (100 parts, 100000 edges, 50000 vertices) only drive a warning; loading
            // still goes ahead.
            if (disjoint > 100 || edgeCount > 100000 ||
                vertices > 50000)
            {
                message = I18n.Tr("Selected meshes are complicated, loading them in\nthe UV editor may take some time");
                buttonStr = I18n.Tr("Load");
                return true;
            }

            message = "";
            buttonStr = "";
            return false;
        }

        public static bool HasTextureCoords(IEnumerable<RhinoObject> objs, bool fromRenderMesh, out string message, out string buttonStr)
        {
            message = "";
            buttonStr = "";

            var size = new List<RhinoObject>(objs).Count;
            CountComponents(objs, fromRenderMesh, out var edgeCount, out var textureCoords, out var vertices);
            // Selecting nothing is not treated as missing coordinates.
            if (size != 0 && textureCoords == 0)
            {
                message = I18n.Tr("No texture coordinates on selected object");
                buttonStr = I18n.Tr("Unwrap");
                return false;
            }

            return true;
        }

        public static int CountComponents(IEnumerable<RhinoObject> objs, bool fromRenderMesh, out int edgeCount, out int textureCoords, out int vertexCount)
        {
            var disjointMeshes = 0;
            edgeCount = 0;
            textureCoords = 0;
            vertexCount = 0;

            foreach (RhinoObject obj in objs)
            {
                var channels = obj.GetTextureChannels();
                var channel = 1;

                if (channels.Length > 0)
                {
                    channel = channels[0];
                }

                Mesh[] meshes = null;

                // Get uvs from the uv texture mapping
                var mapping = obj.GetTextureMapping(channel);
                // For custom mapping we want to always use the embedded mapping for compatibility
                if (!fromRenderMesh && mapping != null && mapping.MappingType == TextureMappingType.MeshMappingPrimitive)
                {
                    meshes = new Mesh[1];
                    mapping.TryGetMappingMesh(out meshes[0]);
                }
                else
                {
                    // Retrieve rendermesh
                    meshes = obj.GetMeshes(MeshType.Render);

                    // Fallback to making the mesh
                    if (meshes == null || meshes.Length == 0)
                    {
                        // Render meshes are built on demand when none exist yet.
                        RhinoObject.GetRenderMeshes(new RhinoObject[] { obj }, true, true);
                        meshes = obj.GetMeshes(MeshType.Render);
                    }
                }

                if (meshes != null)
                {
                    foreach (var mesh in meshes)
                    {
                        if (mesh != null)
                        {
                            disjointMeshes += mesh.DisjointMeshCount;
                            edgeCount += mesh.TopologyEdges.Count;
                            vertexCount += mesh.Vertices.Count;
                            textureCoords += mesh.TextureCoordinates.Count;
                        }
                    }
                }
            }

            return disjointMeshes;
        }

        public static Bitmap GenerateUvMaskTexture(RhinoObject obj, double borderInMillimeters, double pixelSize = 0.2, int grayLevel = -1, int bitmapSize = 0)
        {
            return GenerateUvMaskTexture(new List<RhinoObject>() { obj }, borderInMillimeters, pixelSize, grayLevel, bitmapSize);
        }

        /// <summary>
        /// Given a collection of rhino objects create uv mask texture for them
        /// </summary>
        /// <param name="objs">List of objects to get bitmap from</param>
        /// <param name="borderInMillimeters">Border in milimeters</param>
        /// <param name="pixelSize">Size of a pixel in a millimeters</param>
        /// <param name="grayLevel">Gray level for fill color, alpha is computed as border black/transparent texture</param>
        /// <param name="bitmapSize">Easy way to shape the scale of the mesh, 0 will compute theoretical memory bitmap size based on pixelSize</param>
        /// <returns>Bitmap representing the uv bounds of a list of mesh</returns>
        public static Bitmap GenerateUvMaskTexture(List<RhinoObject> objs, double borderInMillimeters, double pixelSize = 0.2, int grayLevel = -1, int bitmapSize = 0)
        {
            var isTransparentMode = true;
            // A grayLevel of -1 selects opaque white/gray output; any other value gives
            // transparent output filled with that gray, with alpha fading across the border.
            if (grayLevel == -1)
            {
                isTransparentMode = false;
            }

            var meshes = new List<Mesh>();
            foreach (var obj in objs)
            {
                var bound = GetMappingMesh(obj, false, false);
                meshes.AddRange(MeshUtils.ExplodeMesh(bound));
            }

            // Figure out canvas size error
            // This is a hack because we still don't normalise all ouputs size, but implementing that would also require 
            // to modify the stitch and snap to mesh algorithms with proper canvas space scaling
            double maxCanvasSize;

            var width = ComputeMaskSize(objs, pixelSize, out maxCanvasSize);

            if (bitmapSize == 0)
            {
                bitmapSize = width;
            }

            // maxCanvasSize takes the default storage canvas size when no object carries UV user
            // data.
            var possiblePixels = bitmapSize / (float)maxCanvasSize;

            var bmp = new Bitmap(bitmapSize, bitmapSize);

            // Create white mask if it is a square mask with no border
            if (RhinoMath.EpsilonEquals(borderInMillimeters, 0, EpsilonTolerance))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.FillRectangle(Brushes.White, 0, 0, bitmapSize, bitmapSize);
                }

                return bmp;
            }

            // Flatten the uvs and merge them
            var nakedEdges = new List<Polyline>();
            var flatMesh = new Mesh();
            foreach (var mesh in meshes)
            {
                // This rewrites the vertices of the exploded mesh in place, so each part must be a
                // copy the caller may alter.
                var bitmapUvs = GetFlattenUvMesh(mesh, bitmapSize);
                flatMesh.Append(bitmapUvs);
                var fillBounds = bitmapUvs.GetNakedEdges() ?? new Polyline[0];
                nakedEdges.AddRange(fillBounds);
            }

            // possiblePixels is pixels per canvas unit. With bitmapSize 2500 and maxCanvasSize 500
            // it is 5, so a 2 mm border becomes 10 pixels.
            var borderInPixels = borderInMillimeters * possiblePixels;
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            var bmpData = bmp.LockBits(rect, ImageLockMode.ReadWrite, bmp.PixelFormat);

            var ptr = bmpData.Scan0;
            var bytes = Math.Abs(bmpData.Stride) * bmp.Height;
            var rgbValues = new byte[bytes];

            Marshal.Copy(ptr, rgbValues, 0, bytes);

            var bpp = Image.GetPixelFormatSize(bmpData.PixelFormat) / 8;

            // Process every pixel
            Parallel.For(0, bitmapSize, y =>
            {
                for (var x = 0; x < bitmapSize; x++)
                {
                    var ptPositionInBitmapUv = new Point3f(x, y, 0);
                    var outputColor = isTransparentMode ? Color.Transparent : Color.White;

                    int bcachepos = 0, gcachepos = 0, rcachepos = 0;
                    TextureUtils.GetPixelColorIndices(x, y, bmpData.Stride, bpp, out bcachepos, out gcachepos, out rcachepos);

                    // ClosestMeshPoint returns null when nothing lies within borderInPixels. A
                    // pixel counts as inside only when its closest mesh point coincides with the
                    // pixel itself, within EpsilonTolerance.
                    var meshPt = flatMesh.ClosestMeshPoint(ptPositionInBitmapUv, borderInPixels);
                    bool insideFlatMesh = false;
                    if (meshPt != null)
                    {
                        var uvPt = meshPt.Point;
                        insideFlatMesh = uvPt.EpsilonEquals(ptPositionInBitmapUv, EpsilonTolerance);
                    }

                    // If the point is inside a flat mesh we want to get distance to the nearest naked edges, otherwise it is black
                    if (insideFlatMesh)
                    {
                        // Find closest naked edge polyline
                        var closestDistance = double.MaxValue;
                        for (var i = 0; i < nakedEdges.Count; i++)
                        {
                            var insidePt = nakedEdges[i].ClosestPoint(ptPositionInBitmapUv);
                            var distance = insidePt.DistanceTo(ptPositionInBitmapUv);

                            if (distance < closestDistance)
                            {
                                closestDistance = distance;
                            }
                        }

                        if (closestDistance <= borderInPixels)
                        {
                            // The ratio runs from 0 on the edge to 1 at the border width. With
                            // borderInPixels 10 and a distance of 4, it gives 0.4: colorLevel 102
                            // in opaque mode, or alpha 153 in transparent mode.
                            var colorPercentage = closestDistance / borderInPixels;

                            var alpha = 255;
                            var colorLevel = (int)Math.Floor(255 * colorPercentage);
                            if (isTransparentMode)
                            {
                                alpha = (int)Math.Floor(255 * (1 - colorPercentage));
                                colorLevel = grayLevel;
                            }

                            outputColor = Color.FromArgb(alpha, colorLevel, colorLevel, colorLevel);
                        }
                    }
                    else
                    {
                        outputColor = Color.Black;
                    }

                    rgbValues[bcachepos] = outputColor.B;
                    rgbValues[gcachepos] = outputColor.G;
                    rgbValues[rcachepos] = outputColor.R;
                    // The alpha byte is taken to sit right after red, which holds for the 32-bit
                    // ARGB format a new Bitmap uses by default.
                    rgbValues[rcachepos + 1] = outputColor.A;
                }
            });

            Marshal.Copy(rgbValues, 0, ptr, bytes);
            bmp.UnlockBits(bmpData);

            return bmp;
        }

        /// <summary>
        /// Given a list of uv containing rhino objects compute the max size of a uv constrained canvas
        /// </summary>
        /// <param name="objs">Objects with mesh inside uv information</param>
        /// <param name="pixelSize">Size of a pixel in milimeters of a given bitmap size</param>
        /// <param name="maxCanvasSize">Out parameter of maximum canvas size in set in the uv constrained mesh</param>
        /// <returns>The theoric size of a maximum uv constrained texture</returns>
        public static int ComputeMaskSize(List<RhinoObject> objs, double pixelSize, out double maxCanvasSize)
        {
            maxCanvasSize = double.MinValue;
            foreach (var obj in objs)
            {
                var uvinfo = UvInfoUserData.GetUserData(obj);
                if (uvinfo != null && uvinfo.CanvasSize > maxCanvasSize)
                {
                    maxCanvasSize = uvinfo.CanvasSize;
                }
            }

            // Objects without UV user data fall back to the default storage canvas size
            if (maxCanvasSize == double.MinValue)
            {
                maxCanvasSize = new MeshStorage(Guid.Empty).CanvasSize;
            }

            // With a canvas of 500 and pixelSize 0.2 this gives 2500 pixels per side. Ceiling
            // keeps the last partial pixel.
            var bmpSize = (int)Math.Ceiling((maxCanvasSize) / pixelSize);
            return bmpSize;
        }

        /// <summary>
        /// Same mesh, with normalised uvs and z = 0 on all uvs
        /// </summary>
        private static Mesh GetFlattenUvMesh(Mesh mesh, float scale)
        {
            // Position all vertices in uv space
            for (var i = 0; i < mesh.Vertices.Count; i++)
            {
                var uvpt = mesh.TextureCoordinates[i];
                var vert = mesh.Vertices;
                // V is flipped because bitmap rows grow downward while V grows upward. A UV of
                // (0.25, 0.75) at scale 1000 lands at (250, 250).
                vert.SetVertex(i, uvpt.X * scale, (1 - uvpt.Y) * scale, 0);
            }

            return mesh;
        }

        /// <summary>
        /// Extracts the boundary polygon of a bitmap mesh
        /// </summary>
        private static List<PointF> GetNakedEdgesUvsPolygon(Mesh mesh, UvInfoUserData uvinfo, float scale = 1)
        {
            var pts = new List<PointF>();
            var naked = mesh.GetNakedEdgePointStatus();

            // Find a naked vertex
            var index = 0;
            foreach (var a in naked)
            {
                if (a) break;
                index++;
            }

            //process all adjacent edges to find a loop
            var prev = index;
            var curpt = mesh.TopologyVertices[prev];
            for (int current = index, p = 0; p == 0 || current != index; p++)
            {
                var topoverts = mesh.TopologyVertices.ConnectedTopologyVertices(current);

                foreach (var topovert in topoverts)
                {
                    if (naked[topovert] && topovert != prev)
                    {
                        var topovertpt = mesh.TopologyVertices[topovert];

                        // Texture coordinates are indexed with topology vertex indices, which
                        // matches only when the mesh has no unwelded duplicates.
                        var pt = mesh.TextureCoordinates[current];
                        var ptpoint = mesh.TextureCoordinates[topovert];

                        var pointuv = new PointF(
                                Convert.ToSingle(pt.X * uvinfo.CanvasSize * scale),
                                Convert.ToSingle((1 - pt.Y) * uvinfo.CanvasSize * scale));
                        var pointuvpoint = new PointF(
                                Convert.ToSingle(ptpoint.X * uvinfo.CanvasSize * scale),
                                Convert.ToSingle((1 - ptpoint.Y) * uvinfo.CanvasSize * scale));

                        pts.Add(pointuv);
                        curpt = topovertpt;
                        prev = current;
                        current = topovert;
                        break;
                    }
                }
            }

            pts.Add(pts[0]);
            return pts;
        }
        #endregion

    }
}
