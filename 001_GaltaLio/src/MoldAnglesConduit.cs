using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Callavo;
namespace GaltaLio
{
	/// <summary>
	/// Draws the analysed meshes textured by their angle to the mold direction, plus an arrow along
	/// that direction.
	/// </summary>
	public class MoldAnglesConduit : CallavoDisplayConduit, IDisposable
	{
		/// <summary>
		/// Tolerance in degrees around boundary angles such as 90, used by the default patterns.
		/// </summary>
		public static double AngleTolerance = 1;


		HashSet<Guid> m_analyzedObjects = new HashSet<Guid>();

		// true if the mold should be split in multiple layers
		bool m_split;
		public bool Split { get { return m_split; } internal set { m_split = value; } }
        List<Tuple<Mesh, List<Vector3d>>> m_meshesToAnalyze = new List<Tuple<Mesh, List<Vector3d>>>();

		// distance between the slices of split mode
		double m_splitSpace = 5;

		Vector3d m_moldDirection = Vector3d.ZAxis;

		public Vector3d Direction { get { return m_moldDirection; } set { m_moldDirection = value; } }

		bool m_showDirection = true;

		List<Box> m_materialBoxes = new List<Box>();
		List<Vector3d> m_splitTranslations = new List<Vector3d>();
		List<int[]> m_allFaces = new List<int[]>();

		List<List<int[]>> m_normalsFacesSet;

		MoldAngleAnalysisPattern m_pattern;

		List<Tuple<double, DisplayMaterial>> m_materialsSet;

		BoundingBox m_bbox = BoundingBox.Empty;

		Box m_dirBBox = Box.Unset;

		public MoldAnglesConduit(Rhino.RhinoDoc doc) : base(doc)
		{
			Enabled = true;
		}

		public void Dispose()
		{
			Enabled = false;
		}

		/// <summary>
		/// Removes the display mode overrides added by this conduit and clears the list
		/// </summary>
		public void ResetMeshes(Rhino.RhinoDoc doc)
		{
			m_meshesToAnalyze.Clear();
			m_dirBBox = Rhino.Geometry.Box.Unset;
			m_bbox = BoundingBox.Unset;

			foreach (var meshId in m_analyzedObjects)
			{
				var ro = doc.Objects.FindId(meshId);
				if (ro != null)
				{
					ro.Attributes.RemoveDisplayModeOverride();
					ro.CommitChanges();
				}
			}

			Enabled = false;
		}

		public bool SetMeshesToAnalyze(HashSet<Guid> objectIds, List<Tuple<Mesh, List<Vector3d>>> meshesToAnalyze)
		{
			m_analyzedObjects = objectIds;
			m_meshesToAnalyze = meshesToAnalyze;
			return AnalyzeMeshes();

		}

		public bool AnalyzeMeshes()
		{
			m_bbox = BoundingBox.Empty;
			// to store the bounding box orthogonalized along the mold direction
			var oriented_bbox = BoundingBox.Empty;

			// A zero direction has no angle to measure against, and an empty mesh list has nothing
			// to bound. In both cases the boxes stay empty and false is returned.
			if (m_moldDirection == Vector3d.Zero || m_meshesToAnalyze == null || m_meshesToAnalyze.Count == 0)
			{
				return false;
			}

			// The plane's normal is the mold direction, so Z in plane space is the height along
			// that direction.
			Plane oriented_plane = new Plane(Point3d.Origin, m_moldDirection);

			foreach (var m in m_meshesToAnalyze)
			{
				// Store a plain non oriented bbox - used for showing the main mold direction arrow
				m_bbox.Union(m.Item1.GetBoundingBox(false));

				if (m_moldDirection != Vector3d.Zero)
				{
					// get an oriented bounding box to
					var ob = m.Item1.GetBoundingBox(oriented_plane);
					oriented_bbox.Union(ob);
				}
			}

			// This box supplies the arrow's centre and length in DrawMoldDirectionArrow.
			m_dirBBox = new Box(oriented_plane, oriented_bbox);
			return true;
		}

		public void UpdateMeshWithTexture()
		{
			if (m_meshesToAnalyze.Count <= 0)
				return;

			m_texturedMat = null;
			var bitmap = m_pattern.GetTexture();
			// The pattern texture is rewritten to TexturePath on every update. m_texturedMat is
			// cleared so PostDrawObjects reloads it.
			bitmap.Save(TexturePath, Eto.Drawing.ImageFormat.Png);
			m_allFaces.Clear();

			for (int i = 0; i < m_meshesToAnalyze.Count; ++i)
			{
				var mesh = m_meshesToAnalyze[i].Item1;
				mesh.TextureCoordinates.Clear();
				for (int j = 0; j < mesh.Normals.Count; ++j)
				{
					// U is the vertex normal angle divided by pi, mapping 0 to 180 degrees onto 0
					// to 1 across the texture. For example, 90 degrees gives 0.5.
					double angle = Math.Abs(Vector3d.VectorAngle(mesh.Normals[j], m_moldDirection)) / Math.PI;
					mesh.TextureCoordinates.Add(RhinoMath.Clamp(angle, 0, 1), 0);
				}
				int[] all_face = new int[mesh.Faces.Count];
				for(int j = 0; j < mesh.Faces.Count; ++j)
				{
					all_face[j] = j;
				}
				m_allFaces.Add(all_face);
				m_meshesToAnalyze[i] = Tuple.Create(mesh, m_meshesToAnalyze[i].Item2);
			}

		}


		/// <summary>
		/// Groups each mesh's faces by angle range, using the per-face normals in Item2 rather than
		/// the mesh normals. In split mode it also computes one translation per range.
		/// </summary>
		public void UpdateMeshColors()
		{
			m_normalsFacesSet = new List<List<int[]>>();

			if (m_meshesToAnalyze.Count > 0)
			{
				foreach (var mesh_normals in m_meshesToAnalyze)
				{
					var mesh = mesh_normals.Item1;
					var normals = mesh_normals.Item2;
					// BuildMaterialSet must have run first so m_materialsSet is populated.
					List<int>[] face_sets = new List<int>[m_materialsSet.Count];
					for (int i = 0; i < m_materialsSet.Count; ++i)
					{
						face_sets[i] = new List<int>();
					}
					for (int i = 0; i < mesh.Faces.Count; ++i)
					{
						var face = mesh.Faces[i];
						var normal = normals[i];

						var angle = Math.Abs(Vector3d.VectorAngle(normal, m_moldDirection));

						// Ranges are checked in ascending order and the first upper bound at or
						// above the angle wins. For example, 45 degrees lands in the range ending
						// at 89 in the Default pattern.
						for (int j = 0; j < m_materialsSet.Count; ++j)
						{
							if (angle <= m_materialsSet[j].Item1)
							{
								face_sets[j].Add(i);
								break;
							}
						}
					}
					List<int[]> s = new List<int[]>();
					foreach (var faces in face_sets)
					{
						s.Add(faces.ToArray());
					}
					m_normalsFacesSet.Add(s);
				}

				// To Split the Mesh into layers, we translate the indexes of the triangle after the first by the height
				// of the mesh along the mold direction. To avoid artifacts, we need to translate the points of the mesh
				// by enough distance.
				m_splitTranslations = new List<Vector3d>();
				if (m_split)
				{
					var oriented_plane = new Plane(Point3d.Origin, m_moldDirection);

					m_materialBoxes.Clear();

					for (int i = 0; i < m_materialsSet.Count; ++i)
					{
						// To merge all the boxes, we could just have bboxes, but then
						// in split mode, boxes could overlap, because the oriented
						// bounding box is not the same as the AABB.
						// Instead we store the AABB of the levels for translation
						// purposes, ie. to avoid overlap.
						var bbox = BoundingBox.Empty;
						for (int j = 0; j < m_meshesToAnalyze.Count; ++j)
						{
							int[] faces = m_normalsFacesSet[j][i];
							foreach (int f in faces)
							{
								var face = m_meshesToAnalyze[j].Item1.Faces[f];
								var vertexes = face.IsTriangle ? new int[] { face.A, face.B, face.C } : new int[] { face.A, face.B, face.C, face.D };
								foreach (int v in vertexes)
								{
									Point3d pt;
									oriented_plane.RemapToPlaneSpace(m_meshesToAnalyze[j].Item1.Vertices[v], out pt);
									bbox.Union(pt);
								}
							}
						}

						m_materialBoxes.Add(new Rhino.Geometry.Box(oriented_plane, bbox));
					}
					// The first range stays in place, and each later range is shifted along the
					// mold direction.
					m_splitTranslations.Add(Vector3d.Zero);
					for (int i = 1; i < m_materialBoxes.Count; ++i)
					{
						var b0 = m_materialBoxes[i - 1];
						var b1 = m_materialBoxes[i];
						// For example, with b0.Z.Min = 0, b1.Z.Max = 10, i = 1 and a spacing of 5,
						// d is 15. The spacing grows with i, so gaps widen for later ranges.
						var d = b1.Z.Max - b0.Z.Min + m_splitSpace * i;
						var mt = d * m_moldDirection;
						m_splitTranslations.Add(mt);
					}
				}
			}
		}

		/// <summary>
		/// Builds a display material for each angle range of the pattern, paired with
		/// the range's upper angle in radians.
		/// </summary>
		public void BuildMaterialSet()
		{
			m_materialsSet = new List<Tuple<double, DisplayMaterial>>();

			// Entry 0 is only the lower bound of the first range. Each later entry i gives the
			// upper angle and the colour of one range.
			for (int i = 1; i < m_pattern.AngleRanges.Count; ++i)
			{
				var angle_color = m_pattern.AngleRanges[i];

				var mat = new DisplayMaterial(angle_color.Item2);

				m_materialsSet.Add(new Tuple<double, DisplayMaterial>(RhinoMath.ToRadians(angle_color.Item1), mat));
			}
		}

		protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
		{
			if (!IsValidDoc(e))
				return;

			base.CalculateBoundingBox(e);

			e.IncludeBoundingBox(m_bbox);
		}

		// The material showing the angle pattern texture on the analyzed meshes
		DisplayMaterial m_texturedMat;

		protected override void PostDrawObjects(DrawEventArgs e)
		{

			if (!IsValidDoc(e))
				return;

			base.PostDrawObjects(e);

			// The material is created lazily because it needs e.Display, and it is rebuilt after
			// UpdateMeshWithTexture clears it.
			if (m_texturedMat == null)
			{                
                m_texturedMat = TextureUtils.CreateTexturedMateral(e.Display, "", true);

				var tex = new Rhino.DocObjects.Texture();
				tex.FileName = TexturePath;
				m_texturedMat.SetBitmapTexture(tex, true);
			}

			for (int i = 0; i < m_meshesToAnalyze.Count; ++i)
			{
				var mesh_and_normal = m_meshesToAnalyze[i];
				var mesh = mesh_and_normal.Item1;
				e.Display.DrawMeshShaded(mesh, m_texturedMat);
			}

			if (m_showDirection)
				DrawMoldDirectionArrow(e);
		}

		void DrawMoldDirectionArrow(DrawEventArgs e)
		{
			// The arrow head sits half the box height behind the box centre along the direction.
			// The shaft extends another half height further back.
			var origin = m_dirBBox.Center - 0.5 * m_dirBBox.Z.Length * m_moldDirection;
			var color = Color.Red;
			e.Display.DrawArrowHead(origin, m_moldDirection, color, 20, 0);
			e.Display.DrawLine(origin - 0.5 * m_dirBBox.Z.Length * m_moldDirection, origin, color, 2);
		}

		// Debug
		[Conditional("DEBUG")]
		void DrawMoldBox(DrawEventArgs e)
		{
			if (!m_split)
				e.Display.DrawBox(m_dirBBox, Color.Black, 3);
		}

		internal void SetDirection(Vector3d moldDirection, bool show)
		{
			m_moldDirection = moldDirection;
			m_showDirection = show;
		}

		public string TexturePath
		{
			get
			{
				// The file is a single shared temp file, overwritten on each texture update.
				return Path.Combine(Path.GetTempPath(), "moldpattern.png");
			}
		}

		internal void SetPattern(MoldAngleAnalysisPattern pattern)
		{
			m_pattern = pattern;
			BuildMaterialSet();
		}
	}

}
