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
	/// Combination of the equip point of processing to take from the container in curve
	/// </summary>
	internal class GetEditPointOnCurve : GetBaseEditPoint, IDisposable
	{
		private class GetEditPointConduit : GetBaseEditPointConduit
		{
			public GetEditPointConduit(RhinoDoc doc) : base(doc) { }

			protected override void PostDrawObjects(DrawEventArgs e)
			{
				// Judgment of display eligibility
				if (!IsValidDoc(e)) return;

				base.PostDrawObjects(e);

				// Guide display by dotted line
				for (int i = 0; i < m_editPoints.Count; i++)
				{
					var Pt = m_editPoints[i];
					// Joins consecutive grips to show the control polygon; the last point has no
					// successor.
					if (i < m_editPoints.Count - 1)
						e.Display.DrawDottedLine(Pt, m_editPoints[i + 1], Color.Black);
				}


			}
		}

		/// <summary>
		/// Constructor
		/// The initialization of the equip point information based on the location of the control point of the NURBS curve object
		/// </summary>
		/// <param name="doc"> valid Rhino model object </param>
		/// <param name="source"> rhinoObjectGuid, the object of the point extraction </param>
		internal GetEditPointOnCurve(RhinoDoc doc, Guid source) : base(doc, source) { }

		/// <summary>
		/// Display conduit settings
		/// </summary>
		/// <param name="doc"> Currently running model object </param>
		protected override void SetConduit(RhinoDoc doc)
		{
			m_editConduit = new GetEditPointConduit(doc);
		}

		/// <summary>
		/// Initialization of the equip point information
		/// </summary>
		internal override void InitializeEditPoints()
		{
			// Run the method in the parent class before default initialization
			base.InitializeEditPoints();

			// Retrieval of curve objects
			var rhinoObject = m_doc.Objects.Find(m_source);
			// Objects that are not curves leave the list of edit points empty.
			if (!(rhinoObject is CurveObject curveObject)) return;
			// Grips exist only while they are on, so they are switched on to read their locations
			// and switched off again afterwards.
			curveObject.GripsOn = true; // No grippers unless they turn on the grippers

			// The gripper point of the curve object is added to the list as is
			var grips = curveObject.GetGrips();
			if (grips != null)
				for (int i = 0; i < grips.Length; i++)
				{
					// Grips whose geometry is not a point are skipped, so the indices follow only
					// the point grips that were kept.
					var grip = grips[i].Geometry as Rhino.Geometry.Point;
					if (grip != null)
					{
						AddConstructionPoint(grip.Location);
						m_editPoints.Add(grip.Location);
					}
				}
			curveObject.GripsOn = false;
			return;
		}
	}
}
