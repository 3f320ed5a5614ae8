using System.Drawing;
using System.Reflection;

namespace LorneVia
{
    internal static class Icons
    {
        /// <summary>
        /// Cache slots for the icon properties below; null means not loaded yet. They are public,
        /// so assigning one replaces what the matching property returns from then on. Every caller
        /// shares one instance, so disposing a returned bitmap would affect every later user of
        /// that icon.
        /// </summary>
        public static Bitmap s_remapIcon;
        public static Bitmap s_deformCageIcon;
        public static Bitmap s_cageCreateIcon;
        public static Bitmap s_deformCageFromPoints;
        public static Bitmap s_unwrapIcon;
        public static Bitmap s_meshLoftIcon;
        public static Bitmap s_ccsubdIcon;
        public static Bitmap s_meshProjIcon;
        public static Bitmap s_curveViewIcon;
        public static Bitmap s_planarquadIcon;
        public static Bitmap s_planartriIcon;
        public static Bitmap s_thickenIcon;
        public static Bitmap s_stitchPattIcon;
        public static Bitmap s_stitchingIcon;
        public static Bitmap s_prefabPatternIcon;
        public static Bitmap s_copyOnMeshIcon;
        public static Bitmap s_gradeGeometryIcon;
        public static Bitmap s_measureLastIcon;
        public static Bitmap s_arrayOnMeshIcon;
        public static Bitmap s_bindingsIcon;
        public static Bitmap s_snapmeshIcon;
        public static Bitmap s_multiresIcon;
        public static Bitmap s_dodgecrvIcon;
        public static Bitmap s_uvtransferIcon;
        public static Bitmap s_displaceIcon;
        public static Bitmap s_remeshIcon;
        public static Bitmap s_meshRepairIcon;
        public static Bitmap s_fillHolesIcon;
        public static Bitmap s_orientNormalsIcon;
        public static Bitmap s_weldVertsIcon;
        public static Bitmap s_laplacianDeformerIcon;
        public static Bitmap s_snapVerticesIcon;
        public static Bitmap s_flowEdgeIcon;
        public static Bitmap s_geodesicPathIcon;
        public static Bitmap s_gradeuvIcon;
        public static Bitmap s_blueprintPathIcon;
        public static Bitmap s_unweldIcon;

        /// <summary>
        /// res is a path relative to the assembly's default namespace. The "LorneVia.Rhino8."
        /// prefix has to match the embedded manifest names, or the stream comes back null and the
        /// Bitmap constructor throws.
        /// </summary>
        public static Bitmap BitmapFromResource(string res)
        {
            // GetExecutingAssembly is the assembly that holds this code, so the lookup searches
            // this plugin's own manifest no matter which assembly calls in.
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            // The stream is disposed once the Bitmap is built. GDI+ can need the source stream to
            // stay open for the bitmap's lifetime, so the returned bitmap is a copy that does not
            // depend on it.
            using (var stream = currentAssembly.GetManifestResourceStream("LorneVia.Rhino8." + res))
            using (var loaded = new Bitmap(stream))
            {
                return new Bitmap(loaded);
            }
        }

        /// <summary>
        /// RemapNode.Icon uses this property. The first read resolves the manifest name
        /// "LorneVia.Rhino8.Resources.ic_remap.png" and stores the result in s_remapIcon for every
        /// later read.
        /// </summary>
        public static Bitmap RemapIcon
        {
            get
            {
                if (s_remapIcon is null)
                {
                    s_remapIcon = BitmapFromResource("Resources.ic_remap.png");
                }

                return s_remapIcon;
            }
        }

        /// <summary>
        /// A null field triggers a single load of ic_deformcage.png; after that, the cached bitmap
        /// is returned without reading the resource again.
        /// </summary>
        public static Bitmap DeformCageIcon
        {
            get
            {
                if (s_deformCageIcon is null)
                {
                    s_deformCageIcon = BitmapFromResource("Resources.ic_deformcage.png");
                }

                return s_deformCageIcon;
            }
        }

        /// <summary>
        /// If the resource is missing or misnamed, BitmapFromResource throws inside this getter.
        /// The field then stays null, so the load is tried again on the next read.
        /// </summary>
        public static Bitmap CageCreateIcon
        {
            get
            {
                if (s_cageCreateIcon is null)
                {
                    s_cageCreateIcon = BitmapFromResource("Resources.ic_cagecreate.png");
                }

                return s_cageCreateIcon;
            }
        }

        /// <summary>
        /// The backing field here is s_deformCageFromPoints, which has no Icon suffix; this getter
        /// is the only link between the property and that field.
        /// </summary>
        public static Bitmap DeformCageFromPointsIcon
        {
            get
            {
                if (s_deformCageFromPoints is null)
                {
                    s_deformCageFromPoints = BitmapFromResource("Resources.ic_deformcagefrompoints.png");
                }

                return s_deformCageFromPoints;
            }
        }

        /// <summary>
        /// UnwrapMeshNode.Icon uses this property.
        /// </summary>
        public static Bitmap UnwrapIcon
        {
            get
            {
                if (s_unwrapIcon is null)
                {
                    s_unwrapIcon = BitmapFromResource("Resources.ic_unwrap.png");
                }

                return s_unwrapIcon;
            }
        }

        /// <summary>
        /// The path given here is relative; BitmapFromResource adds the namespace prefix before the
        /// lookup.
        /// </summary>
        public static Bitmap MeshLoftIcon
        {
            get
            {
                if (s_meshLoftIcon is null)
                {
                    s_meshLoftIcon = BitmapFromResource("Resources.ic_meshloft.png");
                }

                return s_meshLoftIcon;
            }
        }

        public static Bitmap CcSubdIcon
        {
            get
            {
                if (s_ccsubdIcon is null)
                {
                    s_ccsubdIcon = BitmapFromResource("Resources.ic_ccsubd.png");
                }

                return s_ccsubdIcon;
            }
        }

        public static Bitmap MeshProjIcon
        {
            get
            {
                if (s_meshProjIcon is null)
                {
                    s_meshProjIcon = BitmapFromResource("Resources.ic_meshproj.png");
                }

                return s_meshProjIcon;
            }
        }

        public static Bitmap CurveViewIcon
        {
            get
            {
                if (s_curveViewIcon is null)
                {
                    s_curveViewIcon = BitmapFromResource("Resources.ic_curveview.png");
                }

                return s_curveViewIcon;
            }
        }
        /// <summary>
        /// Manifest resource lookup is case-sensitive, so "ic_planarquad.png" must match the
        /// embedded file name exactly.
        /// </summary>
        public static Bitmap PlanarQuadIcon
        {
            get
            {
                if (s_planarquadIcon is null)
                {
                    s_planarquadIcon = BitmapFromResource("Resources.ic_planarquad.png");
                }

                return s_planarquadIcon;
            }
        }
        /// <summary>
        /// The resource file name does not follow the property name: this property loads
        /// ic_trimesh.png.
        /// </summary>
        public static Bitmap PlanarTriIcon
        {
            get
            {
                if (s_planartriIcon is null)
                {
                    s_planartriIcon = BitmapFromResource("Resources.ic_trimesh.png");
                }

                return s_planartriIcon;
            }
        }
        /// <summary>
        /// ThickenMeshNode.Icon uses this property.
        /// </summary>
        public static Bitmap ThickenIcon
        {
            get
            {
                if (s_thickenIcon is null)
                {
                    s_thickenIcon = BitmapFromResource("Resources.ic_thicken.png");
                }

                return s_thickenIcon;
            }
        }

        /// <summary>
        /// This property reads ic_createNewPattern.png. The mixed case must match the embedded
        /// name, or the stream comes back null and the load throws.
        /// </summary>
        public static Bitmap StitchPatternIcon
        {
            get
            {
                if (s_stitchPattIcon is null)
                {
                    s_stitchPattIcon = BitmapFromResource("Resources.ic_createNewPattern.png");
                }

                return s_stitchPattIcon;
            }
        }

        /// <summary>
        /// The string must match the embedded file name character for character, which here is
        /// ic_stiching.png.
        /// </summary>
        public static Bitmap StitchingIcon
        {
            get
            {
                if (s_stitchingIcon is null)
                {
                    s_stitchingIcon = BitmapFromResource("Resources.ic_stiching.png");
                }

                return s_stitchingIcon;
            }
        }
        /// <summary>
        /// The mixed-case name ic_prefabPatterns.png has to match the embedded resource exactly.
        /// </summary>
        public static Bitmap PrefabPatternsIcon
        {
            get
            {
                if (s_prefabPatternIcon is null)
                {
                    s_prefabPatternIcon = BitmapFromResource("Resources.ic_prefabPatterns.png");
                }

                return s_prefabPatternIcon;
            }
        }
        /// <summary>
        /// This property loads ic_copyObject.png, a file named differently from the property.
        /// </summary>
        public static Bitmap CopyOnMeshIcon
        {
            get
            {
                if (s_copyOnMeshIcon is null)
                {
                    s_copyOnMeshIcon = BitmapFromResource("Resources.ic_copyObject.png");
                }

                return s_copyOnMeshIcon;
            }
        }
        public static Bitmap GradeGeometryIcon
        {
            get
            {
                if (s_gradeGeometryIcon is null)
                {
                    s_gradeGeometryIcon = BitmapFromResource("Resources.ic_gradegeometry.png");
                }

                return s_gradeGeometryIcon;
            }
        }
        public static Bitmap MeasureLastIcon
        {
            get
            {
                if (s_measureLastIcon is null)
                {
                    s_measureLastIcon = BitmapFromResource("Resources.ic_measurelast.png");
                }

                return s_measureLastIcon;
            }
        }
        /// <summary>
        /// This property loads ic_array_on_mesh_24.png, the only resource here whose name carries a
        /// size suffix.
        /// </summary>
        public static Bitmap ArrayOnMeshIcon
        {
            get
            {
                if (s_arrayOnMeshIcon is null)
                {
                    s_arrayOnMeshIcon = BitmapFromResource("Resources.ic_array_on_mesh_24.png");
                }

                return s_arrayOnMeshIcon;
            }
        }
        public static Bitmap BindingsIcon
        {
            get
            {
                if (s_bindingsIcon is null)
                {
                    s_bindingsIcon = BitmapFromResource("Resources.ic_bindings.png");
                }

                return s_bindingsIcon;
            }
        }
        public static Bitmap SnapMeshIcon
        {
            get
            {
                if (s_snapmeshIcon is null)
                {
                    s_snapmeshIcon = BitmapFromResource("Resources.ic_snapmesh.png");
                }

                return s_snapmeshIcon;
            }
        }
        public static Bitmap MultiResIcon
        {
            get
            {
                if (s_multiresIcon is null)
                {
                    s_multiresIcon = BitmapFromResource("Resources.ic_multires.png");
                }

                return s_multiresIcon;
            }
        }
        /// <summary>
        /// The property name is singular, but it loads ic_dodgecurves.png.
        /// </summary>
        public static Bitmap DodgeCurveIcon
        {
            get
            {
                if (s_dodgecrvIcon is null)
                {
                    s_dodgecrvIcon = BitmapFromResource("Resources.ic_dodgecurves.png");
                }

                return s_dodgecrvIcon;
            }
        }
        /// <summary>
        /// UVTransferNode.Icon uses this property.
        /// </summary>
        public static Bitmap UvTransferIcon
        {
            get
            {
                if (s_uvtransferIcon is null)
                {
                    s_uvtransferIcon = BitmapFromResource("Resources.ic_uvtransfer.png");
                }

                return s_uvtransferIcon;
            }
        }
        public static Bitmap DisplaceIcon
        {
            get
            {
                if (s_displaceIcon is null)
                {
                    s_displaceIcon = BitmapFromResource("Resources.ic_displace.png");
                }

                return s_displaceIcon;
            }
        }
        public static Bitmap RemeshIcon
        {
            get
            {
                if (s_remeshIcon is null)
                {
                    s_remeshIcon = BitmapFromResource("Resources.ic_remesh.png");
                }

                return s_remeshIcon;
            }
        }
        public static Bitmap MeshRepairIcon
        {
            get
            {
                if (s_meshRepairIcon is null)
                {
                    s_meshRepairIcon = BitmapFromResource("Resources.ic_meshrepair.png");
                }

                return s_meshRepairIcon;
            }
        }
        
        public static Bitmap FillHolesIcon
        {
            get
            {
                if (s_fillHolesIcon is null)
                {
                    s_fillHolesIcon = BitmapFromResource("Resources.ic_fillholes.png");
                }

                return s_fillHolesIcon;
            }
        }
        public static Bitmap OrientNormalsIcon
        {
            get
            {
                if (s_orientNormalsIcon is null)
                {
                    s_orientNormalsIcon = BitmapFromResource("Resources.ic_orientnormals.png");
                }

                return s_orientNormalsIcon;
            }
        }
        /// <summary>
        /// This property loads ic_weldverts.png; the resource name abbreviates vertices.
        /// </summary>
        public static Bitmap WeldVerticesIcon
        {
            get
            {
                if (s_weldVertsIcon is null)
                {
                    s_weldVertsIcon = BitmapFromResource("Resources.ic_weldverts.png");
                }

                return s_weldVertsIcon;
            }
        }
        public static Bitmap LaplacianDeformerIcon
        {
            get
            {
                if (s_laplacianDeformerIcon is null)
                {
                    s_laplacianDeformerIcon = BitmapFromResource("Resources.ic_laplaciandeformer.png");
                }

                return s_laplacianDeformerIcon;
            }
        }

        /// <summary>
        /// This property loads ic_snapverts.png.
        /// </summary>
        public static Bitmap SnapVerticesIcon
        {
            get
            {
                if (s_snapVerticesIcon is null)
                {
                    s_snapVerticesIcon = BitmapFromResource("Resources.ic_snapverts.png");
                }

                return s_snapVerticesIcon;
            }
        }

        public static Bitmap FlowEdgeIcon
        {
            get
            {
                if (s_flowEdgeIcon is null)
                {
                    s_flowEdgeIcon = BitmapFromResource("Resources.ic_flowedge.png");
                }

                return s_flowEdgeIcon;
            }
        }
        /// <summary>
        /// The mixed-case name ic_geodesicPath.png has to match the embedded resource exactly.
        /// </summary>
        public static Bitmap GeodesicPathIcon
        {
            get
            {
                if (s_geodesicPathIcon is null)
                {
                    s_geodesicPathIcon = BitmapFromResource("Resources.ic_geodesicPath.png");
                }

                return s_geodesicPathIcon;
            }
        }

        /// <summary>
        /// This property loads ic_grade_uvs.png, whose underscores differ from the property name.
        /// </summary>
        public static Bitmap GradeUvIcon
        {
            get
            {
                if (s_gradeuvIcon is null)
                {
                    s_gradeuvIcon = BitmapFromResource("Resources.ic_grade_uvs.png");
                }

                return s_gradeuvIcon;
            }
        }
        /// <summary>
        /// The mixed-case name ic_blueprintPath.png has to match the embedded resource exactly.
        /// </summary>
        public static Bitmap BlueprintPathIcon
        {
            get
            {
                if (s_blueprintPathIcon is null)
                {
                    s_blueprintPathIcon = BitmapFromResource("Resources.ic_blueprintPath.png");
                }

                return s_blueprintPathIcon;
            }
        }

        /// <summary>
        /// UnweldByCurveNode.Icon uses this property.
        /// </summary>
        public static Bitmap UnweldIcon
        {
            get
            { 
                if (s_unweldIcon is null)
                {
                    s_unweldIcon = BitmapFromResource("Resources.ic_unweld.png");
                }

                return s_unweldIcon;
            }
        }
    }
}
