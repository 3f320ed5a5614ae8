/*
 * Builds an adjacency graph over a list of Breps by testing every pair for edge curves that
 * overlap within tolerance. Edge curves are duplicated once per Brep up front. Each pair i<j is
 * then passed to BrepsShareEdgePart, which returns the midpoint of the first overlapping edge
 * portion it finds. Both directions of a matching pair get that midpoint as their contact point.
 * The midpoints are also clustered through an RTree, and clusters fed by more than one pair are
 * counted as T-junctions, added to the active document as points and reported on the command line.
 */
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Commands;
using Callavo;

namespace GaltaLio
{
    public static class BrepAdjacencyGraph
    {
        /// <summary>
        /// Crée un dictionnaire d'adjacence à partir d'une liste de brep.
        /// </summary>
        /// <param name="breps">Liste des Breps</param>
        /// <param name="tolerance">Tolérance pour la détection des contacts</param>
        /// <returns>Dictionnaire : index brep -> HashSet de (index brep voisin, point de contact)</returns>
        public static Dictionary<int, HashSet<Tuple<int, Point3d>>> BuildGraph(
            IList<Brep> breps, double tolerance, double overlapTolerance = -1)
        {
            // A negative overlap tolerance, including the default of -1, means the contact
            // tolerance is reused for overlap detection.
            if (overlapTolerance < 0)
            {
                overlapTolerance = tolerance;
            }
            RTree tree = new RTree();
            // Liste de Tuples (point de contact, liste d'index des Breps impliqués)
            List<Tuple<Point3d, List<int>>> allTPoints = new List<Tuple<Point3d, List<int>>>();
            var adj = new Dictionary<int, HashSet<Tuple<int, Point3d>>>();

            // Every index gets an entry, even a null or isolated Brep, so callers can look up any
            // index without hitting a missing key.
            for (int i = 0; i < breps.Count; i++)
                adj[i] = new HashSet<Tuple<int, Point3d>>();

            // Pré-calcul des courbes d'arêtes : une seule fois par brep, pas par paire
            List<List<Curve>> edgesPerBrep = new List<List<Curve>>();
            for (int i = 0; i < breps.Count; i++)
            {
                List<Curve> edges = new List<Curve>();
                // A null Brep still gets an empty edge list so edgesPerBrep stays index-aligned
                // with breps, and it then matches nothing.
                if (breps[i] != null)
                {
                    foreach (var edge in breps[i].Edges)
                    {
                        Curve ec = edge.DuplicateCurve();
                        // Edges no longer than tolerance are dropped, since they could not yield
                        // an overlap longer than tolerance anyway.
                        if (ec != null && ec.IsValid && ec.GetLength() > tolerance)
                        {
                            edges.Add(ec);
                        }
                    }
                }
                edgesPerBrep.Add(edges);
            }

            for (int i = 0; i < breps.Count; i++)
            {
                // Starting at i + 1 tests each unordered pair once; symmetry comes from adding
                // both adjacency entries below.
                for (int j = i + 1; j < breps.Count; j++)
                {

                    if (BrepsShareEdgePart(edgesPerBrep[i], edgesPerBrep[j], tolerance, overlapTolerance,
                                            out Point3d midOverlapPoint, out Vector3d tangentA, out Vector3d tangentB))
                    {
                        // Les deux Breps ont au moins une arête en commun (partagent une surface de contact)
                        adj[i].Add(new Tuple<int, Point3d>(j, midOverlapPoint));
                        adj[j].Add(new Tuple<int, Point3d>(i, midOverlapPoint));



                        int idxFound = -1; // signifit rien trouvé
                        // Looks for an earlier contact point within tolerance of this one; if
                        // several are found, the last one reported by the callback wins.
                        tree.Search(new Sphere(midOverlapPoint, tolerance), (s, e) =>
                        {
                            idxFound = e.Id;
                        });

                        if (idxFound == -1)
                        {
                            // A new cluster's RTree id is its index in allTPoints, so an id
                            // returned by a later search indexes the list directly.
                            idxFound = allTPoints.Count;
                            tree.Insert(midOverlapPoint, allTPoints.Count);
                            allTPoints.Add(new Tuple<Point3d, List<int>>(midOverlapPoint, new List<int>()));
                        }

                        Tuple<Point3d, List<int>> detectedTPoint = allTPoints[idxFound];
                        // Both indices are appended for every pair, so a cluster fed by a single
                        // pair holds two entries and one shared by two or more pairs holds four or
                        // more, with indices possibly repeated.
                        detectedTPoint.Item2.Add(i);
                        detectedTPoint.Item2.Add(j);
                    }
                }
            }

            int nbTJunc = 0;
            foreach (var tPoint in allTPoints)
            {
                // More than two entries means at least two pairs produced contacts within
                // tolerance; for example, Breps 0, 1 and 2 meeting at one spot give pairs (0,1),
                // (0,2) and (1,2), which is six entries.
                if (tPoint.Item2.Count > 2)
                {
                    nbTJunc++;
                    // Side effect: each T-junction becomes a point object in the active document.
                    RhinoDoc.ActiveDoc.Objects.AddPoint(tPoint.Item1);
                }
            }

            RhinoApp.WriteLine("Number of T-Junction found: {0}", nbTJunc);

            return adj;
        }


        /// <summary>
        /// Returns true at the first overlap between any edge of A and any edge of B whose portion
        /// on the A edge is longer than tolerance, and gives its midpoint plus the tangents of both
        /// edges there; otherwise returns false with all outputs left Unset.
        /// </summary>
        private static bool BrepsShareEdgePart(
            List<Curve> edgesA, List<Curve> edgesB, double tolerance, double overlapTolerance,
            out Point3d midOverlapPoint, out Vector3d tangentA, out Vector3d tangentB)
        {
            midOverlapPoint = Point3d.Unset;
            tangentA = Vector3d.Unset;
            tangentB = Vector3d.Unset;

            foreach (Curve edgeA in edgesA)
            {
                // Pré-filtrage par bounding box avant d'appeler CurveCurve
                var bboxA = edgeA.GetBoundingBox(true);
                // Inflating both boxes by tolerance keeps edges that touch within tolerance even
                // when their exact boxes are disjoint.
                bboxA.Inflate(tolerance);  // marge de sécurité

                foreach (Curve edgeB in edgesB)
                {
                    var bboxB = edgeB.GetBoundingBox(true);
                    bboxB.Inflate(tolerance);

                    // Si les bboxes ne se touchent pas → pas d'intersection possible
                    if (!BoundingBox.Intersection(bboxA, bboxB).IsValid) continue;

                    Rhino.Geometry.Intersect.CurveIntersections ci =
                        Rhino.Geometry.Intersect.Intersection.CurveCurve(edgeA, edgeB, tolerance, overlapTolerance);

                    if (ci != null)
                    {
                        foreach (var ev in ci)
                        {
                            // Only overlaps count; a single-point crossing shows Breps touching at
                            // a point, not sharing part of an edge.
                            if (ev.IsOverlap)
                            {
                                double t0 = ev.OverlapA.T0;
                                double t1 = ev.OverlapA.T1;
                                // on garde le portion de la courbe A qui s'overlap 
                                if (Math.Abs(t1 - t0) <= RhinoMath.ZeroTolerance) continue;

                                // Overlap parameters may come reversed, so the interval is ordered
                                // before trimming.
                                Interval part = new Interval(Math.Min(t0, t1), Math.Max(t0, t1));
                                Curve overlapRegion = edgeA.Trim(part);

                                if (overlapRegion != null && overlapRegion.GetLength() > tolerance)
                                {
                                    double mid = overlapRegion.Domain.Mid;
                                    midOverlapPoint = overlapRegion.PointAt(mid);
                                    tangentA = edgeA.TangentAt(mid);


                                    // tangentB stays Unset if the closest-point search on edge B
                                    // fails, but the overlap still counts.
                                    if (edgeB.ClosestPoint(midOverlapPoint, out double tParamB))
                                    {
                                        tangentB = edgeB.TangentAt(tParamB);
                                    }
                                    return true;
                                }
                            }

                        }
                    }
                }
            }
            return false;
        }


    }
}
