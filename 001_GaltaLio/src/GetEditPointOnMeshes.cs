using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Callavo;
using System;
using Rhino.Display;
using System.Drawing;

namespace GaltaLio
{
	/// <summary>
	/// The combination for the equip point of processing to take from the container in meshes
	/// </summary>
	internal class GetEditPointOnMeshes : GetBaseEditPoint
	{
		private class GetEditPointConduit : GetBaseEditPointConduit
		{
			public Mesh Mesh { get; set; }

			public GetEditPointConduit(RhinoDoc doc) : base(doc) { }

			protected override void PostDrawObjects(DrawEventArgs e)
			{
				base.PostDrawObjects(e);
				// Draws the combined wireframe of all the source meshes as a guide.
				e.Display.DrawMeshWires(Mesh, Color.Black);
			}
		}

		/// <summary>
		/// initialize the point information based on the coordinates of the mesh
		/// </summary>
		internal GetEditPointOnMeshes(RhinoDoc doc, Guid source) : base(doc, source) { }

		protected override void SetConduit(RhinoDoc doc)
		{
			m_editConduit = new GetEditPointConduit(doc);
		}

		internal override void InitializeEditPoints()
		{
			base.InitializeEditPoints();
			var rhinoObject = m_doc.Objects.Find(m_source);
			if (rhinoObject == null) return;
			// Every vertex of each stored mesh becomes an edit point in order, so an edit point's
			// index is its vertex's position across all the meshes in sequence.
			var storages = UvUtils.GetUvMeshCoords(rhinoObject, false, false);
			var meshes = new Mesh[storages.Count];
			for (int i = 0; i < storages.Count; i++)
			{
				var mesh = storages[i].OriginalMesh;
				meshes[i] = mesh;
				var Vertices = mesh.Vertices;
				foreach (var vertex in Vertices)
				{
					AddConstructionPoint(vertex);
					m_editPoints.Add(vertex);
				}
			}
			var editConduit = m_editConduit as GetEditPointConduit;
			// Set only when the object is found. An object that is missing leaves Mesh null for
			// the conduit to draw.
			editConduit.Mesh = MeshUtils.AggregateMeshes(meshes, false);
		}
	}
}
