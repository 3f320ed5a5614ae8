/*
 * Bakes the color texture of a source object into a new square image laid out in the UV space of a
 * target object, then assigns that image to the target as a material. GetMesh runs twice, storing
 * the source and target objects and their triangulated mesh copies in the four fields, which
 * SafeRun and GetSourceMeshNaturalDirection then read, so GetMesh must succeed for both before the
 * rest runs. Each output pixel is mapped to a target UV, located on a target triangle through a UV
 * R-tree, and turned into a world point. A line through that point along the projection direction
 * is intersected with the source mesh. Each hit is located on a source triangle through a 3D
 * R-tree, interpolated to a source UV, and sampled from the source texture. The result is saved as
 * a numbered PNG next to the document or in the temp folder.
 */
namespace GaltaLio
{
    using Callavo;
    using Rhino;
    using Rhino.Commands;
    using Rhino.DocObjects;
    using Rhino.Input;
    using Rhino.Input.Custom;
    using Rhino.Geometry;
    using Rhino.Geometry.Intersect;
    using System.IO;
    using Rhino.UI;
    using System.Collections.Generic;
    using System;
    using Rhino.Display;
    using Eto.Drawing;
    using System.Threading.Tasks;

    public class ProjectImageCmd : ExceptionSafeCommand
    {
        public ProjectImageCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the ProjectImageCmd command.</summary>
        private static ProjectImageCmd _instance;
        public static ProjectImageCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "B_ProjectImage"; }
        }

        protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/utils/#b_projectimage";

        /// <summary>
        /// Set by GetMesh: the selected document objects and duplicated, triangulated meshes built
        /// from them.
        /// </summary>
        private RhinoObject m_sourceMeshObj;
        private RhinoObject m_targetMeshObj;
        private Mesh m_sourceMesh;
        private Mesh m_targetMesh;

        private string ProjDirectionKey = "proj-direction";
        private string ImageSizeKey = "image-size";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // false selects the source mesh's averaged normals and true the active camera
            // direction. Only this toggle is written back to Settings, at the end of option
            // handling.
            var projDirectionOption = new OptionToggle(Settings.GetBool(ProjDirectionKey, false), Callavo.I18n.RhinoTr("MeshNatural"), Callavo.I18n.RhinoTr("Camera"));
            var imgSizeOption = new OptionInteger(Settings.GetInteger(ImageSizeKey, 1024));

            using (var go = new GetObject())
            {
                // Surfaces, Breps and SubDs are accepted and turned into meshes by GetMesh.
                go.GeometryFilter = ObjectType.Mesh | ObjectType.Surface | ObjectType.Brep | ObjectType.SubD;
                go.AddOptionToggle(I18n.RhinoTr("ProjectionDirection"), ref projDirectionOption);
                go.AddOptionInteger(I18n.Tr("ImageSize"), ref imgSizeOption, I18n.Tr("Size of the target image if <= 0 then original size is used"));
                // The same GetObject is reused for both picks, so both options stay available on
                // each prompt. A Cancel or Failure from either pick ends the command.
                var result = GetMesh(doc, go, true);
                if (result != Result.Success)
                    return result;
                result = GetMesh(doc, go, false);
                if (result != Result.Success)
                    return result;
            }

            Vector3d projDirection = Vector3d.XAxis;
            if (projDirectionOption.CurrentValue == true)
            {
                // Camera direction runs from the camera location to its target and is unitized so
                // the 100000 offset used later is in model units.
                var cameraPos = doc.Views.ActiveView.ActiveViewport.CameraLocation;
                var target = doc.Views.ActiveView.ActiveViewport.CameraTarget;
                var camDir = target - cameraPos;
                camDir.Unitize();
                projDirection = camDir;
            }
            else
            {
                // Falls back to the averaged normal of the source mesh.
                projDirection = GetSourceMeshNaturalDirection();
            }
            Settings.SetBool(ProjDirectionKey, projDirectionOption.CurrentValue);

            // A MaterialIndex of -1 means the object has no material of its own to take a texture
            // from.
            if (m_sourceMeshObj.Attributes.MaterialIndex == -1)
            {
                RhinoApp.WriteLine(Callavo.I18n.Tr("The source mesh has no material assigned"));
                return Result.Failure;
            }

            // Compared by Id, so the same object picked twice is rejected even though GetMesh made
            // separate mesh copies.
            if (m_sourceMeshObj.Id == m_targetMeshObj.Id)
            {
                RhinoApp.WriteLine(Callavo.I18n.Tr("Cannot use the same object as image and target"));
                return Result.Failure;
            }

            // Get texture image
            var sourceImage = MaterialUtils.GetColorTexture(m_sourceMeshObj);
            if (sourceImage == null)
            {
                RhinoApp.WriteLine(Callavo.I18n.Tr("The source mesh has no valid texture assigned"));
                return Result.Failure;
            }


            // The target needs UVs because every output pixel is located through them. The source
            // needs them to turn hit points into texture lookups.
            if (m_targetMesh.TextureCoordinates.Count == 0)
            {
                RhinoApp.WriteLine(Callavo.I18n.Tr("The target mesh has no texture coordinates, unwrap it before projecting"));
                return Result.Failure;
            }
            if (m_sourceMesh.TextureCoordinates.Count == 0)
            {
                RhinoApp.WriteLine(Callavo.I18n.Tr("The source mesh has no texture coordinates"));
                return Result.Failure;
            }

            // UV Tree for target mesh
            var targetUVTree = ComputeUVTree(m_targetMesh);

            // Mesh vertices tree used for point intersection for the source mesh
            var sourceVerticesTree = ComputeVerticesTree(m_sourceMesh);

            // The image is always square. Example: a 2048x1024 source gives 2048x2048 when the
            // option is 0 or less, and an option of 512 gives 512x512.
            var maxDim = Math.Max(sourceImage.Width, sourceImage.Height);
            if (imgSizeOption.CurrentValue > 0)
                maxDim = imgSizeOption.CurrentValue;
            var targetImage = new Eto.Drawing.Bitmap(maxDim, maxDim, PixelFormat.Format32bppRgb);

            // Pixels that receive no sample stay white.
            using (var g = new Graphics(targetImage))
            {
                // Clear the image to white
                g.Clear(Color.FromArgb(255, 255, 255, 255));
            }

            // The meter range is the total pixel count, maxDim squared.
            StatusBar.ShowProgressMeter(0, maxDim * maxDim, "Projecting...", true, true);

            // Both bitmaps stay locked for the whole pixel loop and are unlocked right after it,
            // before saving.
            var projImgData = new LockBitmap(targetImage);
            projImgData.LockBits();

            var imgData = new LockBitmap(sourceImage);
            imgData.LockBits();

            // Set from any worker thread once a texel is sampled. It decides whether an image is
            // saved and assigned at all.
            bool intersectionFound = false;

            {
                // Iterate pixel rows
                Parallel.For(0, projImgData.Height, (int j) =>
                {
                    // Pixel row j maps to V = j / Height. Example: j = 512 of 1024 gives 0.5, so V
                    // covers [0, 1) in steps of 1/Height.
                    float srcV = (float)(j) / projImgData.Height;

                    // This dictionary will contain a list of intersection points for each coordinate i used in the next for loop
                    var isectPoints = new Dictionary<int, List<Point3d>>();

                    for (int i = 0; i < projImgData.Width; i++)
                    {
                        float srcU = (float)(i) / projImgData.Width;
                        // intersection point from mesh
                        Line ray = Line.Unset;

                        // search in the uv tree if the current coordinates are within a triangle 
                        targetUVTree.Search(new Sphere(new Point3d(srcU, srcV, 0), 0.1), (object s, RTreeEventArgs e) =>
                        {
                            var face = m_targetMesh.Faces[e.Id];
                            
                            // check if the current uv coords are really in the triangle (barycentric check)
                            var res = ComputeBarycentricCoords(
                                new Point2f(srcU, srcV),
                                m_targetMesh.TextureCoordinates[face.A],
                                m_targetMesh.TextureCoordinates[face.B],
                                m_targetMesh.TextureCoordinates[face.C],
                            out var u, out var v, out var w);
                            // if it's ok then get the world coords with the barycentric coords and the projection direction
                            if (res)
                            {
                                Point3d pnt = Point3d.Unset;
                                // The barycentric weights (u, v, w) go on vertices A, B and C. The
                                // fourth weight is 0 because all faces were triangulated in
                                // GetMesh.
                                pnt = m_targetMesh.PointAt(e.Id, u, v, w, 0);

                                // The line reaches 100000 units both ways from the target point,
                                // so source geometry in front of or behind the target is hit.
                                ray = new Line(pnt - projDirection * 100000, pnt + projDirection * 100000);
                                // Every intersection is kept for column i, so one pixel can
                                // receive several source samples.
                                var sourceIntersections = Rhino.Geometry.Intersect.Intersection.MeshLine(m_sourceMesh, ray);
                                if (!isectPoints.ContainsKey(i))
                                    isectPoints[i] = new List<Point3d>();
                                isectPoints[i].AddRange(sourceIntersections);
                            }
                        });
                    }

                    // After finding an intersection for the whole coordinate uv row, try to find a texture value
                    // for each intersection index (x) 
                    foreach (var item in isectPoints)
                    {
                        foreach (var pnt in item.Value)
                        {
                            // Use the source MeshFaces rtree
                            sourceVerticesTree.Search(new Sphere(pnt, 0.1), (object s, RTreeEventArgs e) =>
                            {
                                var face = m_sourceMesh.Faces[e.Id];

                                // This uses the 3D overload, which effectively tests the point's
                                // projection onto each candidate triangle's plane.
                                var found = ComputeBarycentricCoords(pnt, m_sourceMesh.Vertices[face.A],
                                                                            m_sourceMesh.Vertices[face.B],
                                                                            m_sourceMesh.Vertices[face.C],
                                                                            out var u, out var v, out var w);

                                if (found)
                                {
                                    intersectionFound = true;
                                    // Calculate the uv coords of the point pnt
                                    Point2d uvCoords = new Point2d(
                                        m_sourceMesh.TextureCoordinates[face.A].X * u + m_sourceMesh.TextureCoordinates[face.B].X * v + m_sourceMesh.TextureCoordinates[face.C].X * w,
                                        m_sourceMesh.TextureCoordinates[face.A].Y * u + m_sourceMesh.TextureCoordinates[face.B].Y * v + m_sourceMesh.TextureCoordinates[face.C].Y * w
                                        );
                                    // keep only the fractional part of the coordinates
                                    uvCoords.X = Math.Abs(uvCoords.X);
                                    uvCoords.X = uvCoords.X - Math.Floor(uvCoords.X);
                                    uvCoords.Y = Math.Abs(uvCoords.Y);
                                    uvCoords.Y = uvCoords.Y - Math.Floor(uvCoords.Y);
                                    // Rounding can land one past the edge. For example, 0.9996 *
                                    // 1024 rounds to 1024, which the bounds check below skips.
                                    int textureCoordX = (int)Math.Round(uvCoords.X * imgData.Width);
                                    int textureCoordY = (int)Math.Round(uvCoords.Y * imgData.Height);
                                    if (textureCoordX >= 0 && textureCoordX < imgData.Width &&
                                    textureCoordY >= 0 && textureCoordY < imgData.Height)
                                        projImgData.SetPixel(item.Key, projImgData.Height - j - 1, imgData.GetPixel(textureCoordX, imgData.Height - textureCoordY - 1));
                                }
                            });
                        }
                    }
                });
            }

            projImgData.UnlockBits();
            imgData.UnlockBits();

            if (intersectionFound)
            {
                // An unsaved document has no Path, so the image goes to the temp folder; otherwise
                // it goes to the folder holding the document file.
                var dirInfo = doc.Path == null ? new DirectoryInfo(Path.GetTempPath()) : Directory.GetParent(doc.Path);

                // D4 pads the counter, giving projectedTexture-0001.png, projectedTexture-0002.png
                // and so on. The counter rises until no file of that name exists.
                var number = 1;
                var filename = Path.Combine(dirInfo.FullName, "projectedTexture-" + number.ToString("D4") + ".png");

                // Look for the first free file name
                while (File.Exists(filename))
                {
                    number++;
                    filename = Path.Combine(dirInfo.FullName, "projectedTexture-" + number.ToString("D4") + ".png");
                }
                // Save the image
                targetImage.Save(filename, ImageFormat.Png);

                // Switches the target to the Rendered display mode so the assigned texture shows
                // in the viewport.
                m_targetMeshObj.Attributes.SetDisplayModeOverride(DisplayModeDescription.GetDisplayMode(DisplayModeDescription.RenderedId));
                MaterialUtils.AssignNewMaterialWithTexture(doc, m_targetMeshObj, filename);
            }

            // Runs whether or not anything was found. A run with no intersections still returns
            // Success, with no file written.
            StatusBar.HideProgressMeter();

            sourceImage.Dispose();
            targetImage.Dispose();

            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Sums the stored normals of the source mesh and unitizes the total. Example: a flat patch
        /// facing +Z sums to a multiple of +Z and returns (0, 0, 1).
        /// </summary>
        Vector3d GetSourceMeshNaturalDirection()
        {
            var normalsSum = Vector3d.Zero;
            foreach (var normal in m_sourceMesh.Normals)
                normalsSum += normal;
            normalsSum.Unitize();
            return normalsSum;
        }

        /// <summary>
        /// Fills either the source fields or the target fields, depending on isSource.
        /// </summary>
        Result GetMesh(RhinoDoc doc, GetObject go, bool isSource) 
        {
            // Clears the document selection before prompting.
            doc.Objects.UnselectAll();
            go.SetCommandPrompt(isSource ? I18n.Tr("Select image surface/mesh") : I18n.Tr("Select target mesh for projection"));

            // Re-prompts on option clicks or other results until an object is picked. Only Cancel
            // ends the loop early.
            for (GetResult gr = go.Get(); gr != GetResult.Object; gr = go.Get())
            {
                if (gr == GetResult.Cancel)
                    return Result.Cancel;
            }

            var obj = go.Object(0).Object();

            if (obj == null)
            {
                RhinoApp.WriteLine(Callavo.I18n.Tr("The selected object is not valid"));
                return Result.Failure;
            }
            Mesh tmpMesh = null;

            // Meshes are used as they are, SubDs are meshed at density 3, and Breps are meshed
            // with default parameters, with all their meshes joined into one.
            if (obj is MeshObject meshObj)
                tmpMesh = meshObj.MeshGeometry;
            else if (obj is SubDObject subdObj)
                tmpMesh = Mesh.CreateFromSubD(subdObj.Geometry as SubD, 3);
            else if (obj is BrepObject brepObj)
            {
                var meshes = Mesh.CreateFromBrep(brepObj.BrepGeometry, MeshingParameters.Default);
                tmpMesh = new Mesh();
                foreach (var m in meshes)
                    tmpMesh.Append(m);
            }

            if (tmpMesh == null)
            {
                RhinoApp.WriteLine(Callavo.I18n.Tr("The selected object is not a mesh"));
                return Result.Failure;
            }
            // Works on a duplicate so that triangulating does not touch the geometry the document
            // object holds. The barycentric tests read only A, B and C, so all faces must be
            // triangles.
            tmpMesh = tmpMesh.DuplicateMesh();
            tmpMesh.Faces.ConvertQuadsToTriangles();

            // If we are collecting the source image
            if (isSource)
            {
                m_sourceMeshObj = obj;
                m_sourceMesh = tmpMesh;
            }
            else
            {
                m_targetMeshObj = obj;
                m_targetMesh = tmpMesh;
            }
            return Result.Success;
        }

        /// <summary>
        /// Builds an R-tree of each face's 3D bounding box, keyed by face index, so a world point
        /// can be narrowed to candidate faces.
        /// </summary>
        RTree ComputeVerticesTree(Mesh mesh)
        {
            var tree = new RTree();
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var meshFace = mesh.Faces[i];
                var points = new List<Point3d>() {
                    mesh.Vertices[meshFace.A],
                    mesh.Vertices[meshFace.B],
                    mesh.Vertices[meshFace.C]
                };
                if (meshFace.IsQuad)
                    points.Add(mesh.Vertices[meshFace.D]);
                var bBox = new BoundingBox(points);
                tree.Insert(bBox, i);
            }
            return tree;
        }

        /// <summary>
        /// Same as the vertices tree, but built from texture coordinates placed at z = 0, so UV
        /// points can be searched as 3D points.
        /// </summary>
        RTree ComputeUVTree(Mesh mesh)
        {
            var tree = new RTree();
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var meshFace = mesh.Faces[i];
                var points = new List<Point2f>() {
                    mesh.TextureCoordinates[meshFace.A],
                    mesh.TextureCoordinates[meshFace.B],
                    mesh.TextureCoordinates[meshFace.C]
                };
                if (meshFace.IsQuad)
                    points.Add(mesh.TextureCoordinates[meshFace.D]);
                var bBox = BoundingBox.Empty;
                foreach (var point in points)
                    bBox.Union(new Point3d(point.X, point.Y, 0));
                tree.Insert(bBox, i);
            }
            return tree;
        }


        //Compute barycentric coordinates (u, v, w) for
        //point p with respect to triangle (a, b, c)
        private bool ComputeBarycentricCoords(Point3d p, Point3d a, Point3d b, Point3d c, out double u, out double v, out double w)
        {
            // Uses the standard dot-product solution. Example: a(0,0), b(1,0), c(0,1),
            // p(0.25,0.25) gives d00=1, d01=0, d11=1, d20=d21=0.25 and denom=1, so v=0.25, w=0.25,
            // u=0.5, which is inside.
            var v0 = b - a;
            var v1 = c - a;
            var v2 = p - a;

            double d00 = Vector3d.Multiply(v0, v0);
            double d01 = Vector3d.Multiply(v0, v1);
            double d11 = Vector3d.Multiply(v1, v1);
            double d20 = Vector3d.Multiply(v2, v0);
            double d21 = Vector3d.Multiply(v2, v1);

            double denom = d00 * d11 - d01 * d01;
            v = (d11 * d20 - d01 * d21) / denom;
            w = (d00 * d21 - d01 * d20) / denom;
            u = 1.0f - v - w;

            // The point lies inside the triangle if the barycentric coordinates are all within the [0,1] range and their sum is less than or equal to 1, and false otherwise
            if(u < 0 || u > 1)
                return false;
            if (v < 0 || u + v > 1)
                return false;
            return true;
        }

        /// <summary>
        /// The same computation on 2D points, used for target UV lookups. Vector2f.Multiply is the
        /// dot product.
        /// </summary>
        private bool ComputeBarycentricCoords(Point2f p, Point2f a, Point2f b, Point2f c, out double u, out double v, out double w)
        {
            var v0 = b - a;
            var v1 = c - a;
            var v2 = p - a;

            double d00 = Vector2f.Multiply(v0, v0);
            double d01 = Vector2f.Multiply(v0, v1);
            double d11 = Vector2f.Multiply(v1, v1);
            double d20 = Vector2f.Multiply(v2, v0);
            double d21 = Vector2f.Multiply(v2, v1);

            double denom = d00 * d11 - d01 * d01;
            v = (d11 * d20 - d01 * d21) / denom;
            w = (d00 * d21 - d01 * d20) / denom;
            u = 1.0f - v - w;

            // The point lies inside the triangle if the barycentric coordinates are all within the [0,1] range and their sum is less than or equal to 1, and false otherwise
            if (u < 0 || u > 1)
                return false;
            if (v < 0 || u + v > 1)
                return false;
            return true;
        }

    }
}
