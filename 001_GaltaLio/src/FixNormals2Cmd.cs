/*
 * Repairs inconsistent face orientation across the chosen Breps and surfaces, including every
 * member of any group they belong to. Only pieces that have naked edges are collected. FixNormals2
 * then links pieces that lie close together through an adjacency graph and walks each connected
 * set depth-first, flipping a neighbour when the two normals at a shared point are more than 45
 * degrees apart and the boundary tangents there run the same way. The checked pieces are added as
 * new objects, offset along X by 1.5 times the width of the selection's bounding box.
 * Area-weighted normal helpers serve a sort-and-flip routine that the command reaches only when
 * the FixNormals2 path is turned off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GaltaLio
{
	[CommandStyle(Style.ScriptRunner)]
	public class FixNormals2Cmd : ExceptionSafeCommand
	{
		public FixNormals2Cmd()
		{
			Instance = this;
		}

		public static FixNormals2Cmd Instance { get; private set; }

		public override string EnglishName => "B_FixNormals2";

		protected override Result SafeRun(RhinoDoc doc, RunMode mode)
		{
			// Select an object
			var replaceCopy = false;

			using (var go = new GetObject())
			{
				var copyToggle = new OptionToggle(replaceCopy, I18n.RhinoTr("Replace"), I18n.RhinoTr("Copy"));
				go.AddOptionToggle(I18n.RhinoTr("Copy"), ref copyToggle);
			
				go.SetCommandPrompt(I18n.Tr("Select the object"));
				go.AcceptNothing(false);
				go.GeometryFilter = ObjectType.Brep | ObjectType.Surface;
				// At least one object is required and there is no upper limit (-1).
				GetResult result = go.GetMultiple(1, -1);
				
				while (result == GetResult.Option)
				{
					result = go.GetMultiple(1, -1);
				}
				
				// The toggle's value is read after the option loop, so the last click before
				// picking objects wins.
				replaceCopy = copyToggle.CurrentValue;
				
				if (result != GetResult.Object)
				{
					return Result.Cancel;
				}


				// A set, so an object picked directly and again through its group is processed
				// once.
				var objIds = new HashSet<Guid>();

				var groupsToHide = new HashSet<int>();

				for (int i = 0; i < go.ObjectCount; i++)
				{
					// ObjRef holds a Guid, Index, and Transform
					ObjRef obj_ref = go.Object(i);
					RhinoObject rhino_obj = obj_ref.Object();

					objIds.Add(rhino_obj.Id);

					objIds.UnionWith(GetObjectsInGroups(doc, rhino_obj, groupsToHide));
				}


				Dictionary<Guid, Brep> breps = new Dictionary<Guid, Brep>();

				// Accumulates the extent of every processed object; its X diagonal sets how far
				// the results are shifted.
				BoundingBox bbox = BoundingBox.Empty;

				int edgeCount = 0;
				int errors = 0;

				foreach (Guid objId in objIds)
				{
					RhinoObject rhino_obj = doc.Objects.FindId(objId);

					if (rhino_obj == null)
						continue;

					bbox.Union(rhino_obj.Geometry.GetBoundingBox(false));

					Brep b = null;

					if (rhino_obj.Geometry is Brep brepObj)
					{
						b = brepObj;
					}
					else if (rhino_obj.Geometry is Surface srfObj)
					{
						// Plain surfaces are turned into single-face Breps so both kinds are
						// handled the same way.
						b = srfObj.ToBrep();
					}

					if (b == null)
					{
						errors++;
						continue;
					}

					// A naked edge touches only one face; an object with none is closed and is not
					// collected.
					int naked = 0;
					foreach (var edge in b.Edges)
					{
						if (edge.Valence == EdgeAdjacency.Naked)
						{
							naked++;
						}
					}

					// try to repair the brep if it's not valid
					if (!b.IsValid)
					{
						// Repair runs on a duplicate with tolerance 0.01; if it fails, the error
						// is counted and the unrepaired Brep is kept.
						var bExtra = b.DuplicateBrep();
						if (bExtra.Repair(0.01))
						{
							b = bExtra;
						}
						else
						{
							errors++;
						}
					}

					if (naked > 0)
					{
						breps[rhino_obj.Id] = b;
					}

					edgeCount += naked;

				}

				var bError = new List<Tuple<Brep, Vector3d, double>>();

				bool featureFixNormals = true;

				// With featureFixNormals set to true, the command finishes inside FixNormals2 and
				// returns there.
				if (breps.Count > 0)
				{
					double cuttingPlaneSeparation = 0.1;

					var breps_arr = breps.Values.ToArray();

					if (featureFixNormals)
					{
						FixNormals2(doc, breps_arr, new Vector3d(bbox.Diagonal.X * 1.5, 0.0, 0.0));
						return Result.Success;
					}
					else
					{
						// first join breps
						var joinedBreps = Brep.JoinBreps(breps_arr, cuttingPlaneSeparation);

						if (joinedBreps != null)
						{
							foreach (var b in joinedBreps)
							{
								if (b.IsValid)
								{
									// calculate average normal vector
									var normalSum = GetAverageNormal(b, out double areaSum);
									bError.Add(Tuple.Create(b, normalSum, areaSum));
								}
								else
								{
									// treat each face as a separate item

									foreach (var face in b.Faces)
									{
										var faceBrep = face.DuplicateFace(false);

										var normalSum = GetAverageNormal(faceBrep, out double areaSum);

										bError.Add(Tuple.Create(faceBrep, normalSum, areaSum));
									}
								}
							}
						}
						else
						{
							foreach (var b in breps_arr)
							{
								var normalSum = GetAverageNormal(b, out double areaSum);
								bError.Add(Tuple.Create(b, normalSum, areaSum));
							}
						}

						if (!replaceCopy)
						{
							// Delete original objects
							foreach (var objId in breps.Keys)
							{
								RhinoObject rhino_obj = doc.Objects.FindId(objId);

								if (rhino_obj == null)
									continue;

								doc.Objects.Delete(rhino_obj, true);
							}
						}
						else
						{
							foreach (var tuple in bError)
							{
								tuple.Item1.Translate(new Vector3d(bbox.Diagonal.X * 1.5, 0.0, 0.0));
							}
						}

						// sort breps by largest first
						bError.Sort((a, b) =>
						{
							return b.Item3 > a.Item3 ? 1 : -1;
						});

						foreach (var tuple in bError)
						{
							if (tuple.Item2.Z < 0)
							{
								tuple.Item1.Flip();
							}
						}

						foreach (var tuple in bError)
						{
							doc.Objects.Add(tuple.Item1);
						}
					}
				}

				return Result.Success;
			}
		}

		/// <summary>
		/// Half the length of the edge cross product; e.g. (0,0,0),(1,0,0),(0,1,0) gives cross
		/// (0,0,1), area 0.5.
		/// </summary>
		static double TriArea(Point3d a, Point3d b, Point3d c)
		{
		    var ab = b - a;
		    var ac = c - a;

		    return Vector3d.CrossProduct(ab, ac).Length / 2.0;
		}


		/// <summary>
		/// Returns a face's area and its unit normal; a quad is split along its A–C diagonal into
		/// triangles ABC and ACD.
		/// </summary>
		static double GetFaceAreaAndNormal(Mesh mesh, int idxFace, out Vector3d normal)
		{
		    var face = mesh.Faces[idxFace];

		    var A = (Point3d)mesh.Vertices[face.A];
		    var B = (Point3d)mesh.Vertices[face.B];
		    var C = (Point3d)mesh.Vertices[face.C];

		    if (face.IsTriangle)
		    {
		        normal = Vector3d.CrossProduct(B - A, C - A);
		        normal.Unitize();

		        return TriArea(A, B, C);
		    }
		    else
		    {
		        var D = (Point3d)mesh.Vertices[face.D];

		        var normal1 = Vector3d.CrossProduct(B - A, C - A);
		        var normal2 = Vector3d.CrossProduct(C - A, D - A);

		        // Each cross product is twice its triangle's area long, so this average weights
		        // each half by its area. Unit square A(0,0,0),B(1,0,0),C(1,1,0),D(0,1,0): both
		        // give (0,0,1), normal (0,0,1), area 0.5+0.5=1.
		        normal = (normal1 + normal2) / 2.0;
		        normal.Unitize();
		        return TriArea(A, B, C) + TriArea(A, C, D);
		    }
		}

		/// <summary>
		/// Meshes the Brep and returns the area-weighted mean of its unit face normals, with the
		/// total area as an out value; the result's length is 1 for a flat piece and shorter as the
		/// faces turn away from each other.
		/// </summary>
		private Vector3d GetAverageNormal(Brep brep, out double areaSum)
		{
			Vector3d normalSum = Vector3d.Zero;
			areaSum = 0;

			var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);

			foreach (var mesh in meshes)
			{
				for (int iF = 0; iF < mesh.Faces.Count; iF++)
				{
					var area = GetFaceAreaAndNormal(mesh, iF, out Vector3d normal);

					normalSum += area * normal;
					areaSum += area;
				}
			}

			normalSum /= areaSum;

			return normalSum;
		}

		/// <summary>
		/// Returns every member of each group containing the object, recording those group indices;
		/// an ungrouped object returns just itself.
		/// </summary>
		private static HashSet<Guid> GetObjectsInGroups(RhinoDoc doc, RhinoObject obj, HashSet<int> groupToHideIndices)
		{
			HashSet<Guid> objIds = new HashSet<Guid>();

			// objects can also be in groups
			if (obj.GroupCount != 0)
			{
				foreach (var group in doc.Groups)
				{
					int iGroup = group.Index;
					var objectsInGroup = doc.Groups.GroupMembers(iGroup);

					foreach (var objInGroup in objectsInGroup)
					{
						// Once the object is found in a group, the whole group is added and the
						// scan moves on to the next group.
						if (objInGroup.Id == obj.Id)
						{
							foreach (var objGroup in objectsInGroup)
							{
								objIds.Add(objGroup.Id);
							}

							groupToHideIndices.Add(group.Index);
							break;
						}
					}
				}
			}
			else
			{
				objIds.Add(obj.Id);
			}

			return objIds;
		}

		/// <summary>
		/// When the closest-point hit lies on an edge, picks the nearest adjacent face and takes
		/// its normal and point there; for edge or face hits it also returns the tangent of that
		/// face's outer boundary at the point nearest testPt, and otherwise leaves the tangent
		/// Unset.
		/// </summary>
		private void CheckNormals(Brep brep,
		  						  ComponentIndex ci, Point3d testPt, double maxDist,
								  ref Point3d ptOnSurface,
								  ref Vector3d normal, out Vector3d tangent)
		{
			tangent = Vector3d.Unset;

			if (ci.ComponentIndexType == ComponentIndexType.BrepEdge)
			{
				var brepEdge = brep.Edges[ci.Index];
				var adjFaces = brepEdge.AdjacentFaces();

				int iClosestFace = -1;
				double iClosestFaceDist = double.MaxValue;
				double iClosestFaceU = 0;
				double iClosestFaceV = 0;

				foreach (var face in adjFaces)
				{
					var brepFace = brep.Faces[face];

					if (brepFace.ClosestPoint(testPt, out double u, out double v))
					{
						var ptFaceClosest = brepFace.PointAt(u, v);
						var distTo = ptFaceClosest.DistanceTo(testPt);

						if (distTo < iClosestFaceDist)
						{
							iClosestFaceDist = distTo;
							iClosestFace = face;
							iClosestFaceU = u;
							iClosestFaceV = v;
						}
					}
				}

				if (iClosestFace >= 0)
				{
					var face = brep.Faces[iClosestFace];
					normal = face.NormalAt(iClosestFaceU, iClosestFaceV);
					ptOnSurface = face.PointAt(iClosestFaceU, iClosestFaceV);

					var brepEdgeFace = face.OuterLoop;
					var curve3d = brepEdgeFace.To3dCurve();
					curve3d.ClosestPoint(testPt, out double cT);
					tangent = curve3d.TangentAt(cT);
				}
			}
			else if (ci.ComponentIndexType == ComponentIndexType.BrepFace)
			{
				var face = brep.Faces[ci.Index];
				var brepEdgeFace = face.OuterLoop;
				var curve3d = brepEdgeFace.To3dCurve();
				curve3d.ClosestPoint(testPt, out double cT);
				tangent = curve3d.TangentAt(cT);
			}
		}


		private bool FixNormals2(RhinoDoc doc, Brep[] breps, Vector3d translateCopies)
		{
			double tol = 0.01;

			// Adjacency pairs each Brep index with neighbour entries whose second item is a shared
			// sample point.
			var adjGraph = BrepAdjacencyGraph.BuildGraph(breps, tol, 10 * tol);

			bool debug = false;

			// debug adjacency graph
			if (adjGraph != null && debug)
			{
				foreach (var kv in adjGraph)
				{
					int i = kv.Key;
					var adj = kv.Value;

					foreach (var closestPt in adj)
					{
						doc.Objects.AddPoint(closestPt.Item2);
					}
				}
			}

			// Indices are marked visited when popped, so every connected set is walked once and
			// numGroups counts them.
			var bVisited = new HashSet<int>();
			
			double verticalMaxDist = 10 * tol;


			int numGroups = 0;

			for (int i = 0; i < breps.Length; ++i)
			{
				if (bVisited.Contains(i))
					continue;

				++numGroups;

				// if not visited, iterate through all adjacents
				var stack = new Stack<int>();

				stack.Push(i);
				
				while(stack.Count > 0)
				{
					int n = stack.Pop();
					bVisited.Add(n);

					var adj = adjGraph[n];

					foreach(var neighbor in adj)
					{
						var iNeighbor = neighbor.Item1;
						
						if (bVisited.Contains(iNeighbor))
							continue;
						
						var originalBrep = breps[n];
						var neighborBrep = breps[iNeighbor];

						// Both Breps must have a surface point within 10 times the tolerance of
						// the shared point, otherwise the pair is left unchanged.
						if (originalBrep.ClosestPoint(neighbor.Item2, out var ptOnSrfOrig,
													  out var compIdOrig,
													  out double uOrig, out double vOrig,
													  verticalMaxDist, out Vector3d normalOrig)
							&& neighborBrep.ClosestPoint(neighbor.Item2, out var ptOnSrfNb,
						                                 out var compIdNb,
						                                 out double uNb, out double vNb,
						                                 verticalMaxDist, out Vector3d normalNb))
						{
							CheckNormals(originalBrep, compIdOrig,
							             neighbor.Item2, verticalMaxDist,
							             ref ptOnSrfOrig, ref normalOrig, out Vector3d tangentOrig);

							CheckNormals(neighborBrep, compIdNb,
						                 neighbor.Item2, verticalMaxDist,
							             ref ptOnSrfNb, ref normalNb, out Vector3d tangentNb);
							
							double dot = Vector3d.Multiply(normalOrig, normalNb);

							// √2/2 ≈ 0.707 is cos 45°, so only normals more than 45 degrees apart
							// go on to the tangent test.
							if (dot < Math.Sqrt(2) / 2.0)
							{
								double tangentDot = Vector3d.Multiply(tangentOrig, tangentNb);
								
								// Adjacent faces with matching orientation run their shared
								// boundary in opposite directions, so tangents pointing the same
								// way (positive dot) mean the neighbour is reversed.
								if (tangentDot > 0)
								{
									neighborBrep.Flip();
								}
							}
						}

						// The neighbour is pushed whether or not a flip happened, so the walk
						// keeps spreading through the connected set.
						stack.Push(iNeighbor);
					}
				}
			}
			
			RhinoApp.WriteLine("NumGroups in fixing: {0}", numGroups);

			// Results are added as new objects beside the originals, offset by translateCopies.
			foreach (var brep in breps)
			{
				brep.Translate(translateCopies);

				doc.Objects.Add(brep);
			}

			return true;
		}
	}
}
