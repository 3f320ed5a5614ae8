/*
 * Loads texture images and creates or edits Rhino materials for document objects. LoadAndRotate
 * reads an image file, undoes the camera rotation recorded in its metadata and returns an Eto
 * bitmap. GetColorTexture finds an object's material through its layer or through the object
 * itself, then loads that material's bitmap texture with LoadAndRotate; GetUvStorageTexture
 * applies it to each object named by the UV storage entries. The assign, create and SetColor
 * methods add Material and RenderMaterial entries to the tables of the document they are given,
 * and they attach those entries to objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino.UI;
using Callavo;

namespace GaltaLio
{
    public static class MaterialUtils
    {
        /// <summary>
        /// Loads an image and adjusts the rotation based on the embedded EXIF information. Images
        /// from some cameras will be rotated 90 degrees (e.g. when phone is held with landscape
        /// orientation) or flipped 180 degrees (e.g. when the phone is held upside-down).
        /// To work with textures, we need to undo this rotation. The function detects the rotation
        /// information from image metadata and rotates and flips the image to an upright orientation.
        /// </summary>
        /// <param name="filename"></param>
        public static Eto.Drawing.Bitmap LoadAndRotate(string filename)
        {
            // Load the system.drawing.image from disk
            System.Drawing.Image img = System.Drawing.Image.FromFile(filename);

            // Image rotation info, embedded in the jpeg image exif tags
            List<int> propertyIdList = new List<int>(img.PropertyIdList);

            // Property 274 holds the rotation value, and images without it are copied unchanged.
            if (propertyIdList.Contains(274))
            {
                System.Drawing.Imaging.PropertyItem rotationProperty = img.GetPropertyItem(274);
                // The value is read as an unsigned 16-bit number from the first two property
                // bytes, in the machine's byte order.
                int rotationValue = BitConverter.ToUInt16(rotationProperty.Value, 0);
                System.Drawing.RotateFlipType rotationFlip = System.Drawing.RotateFlipType.RotateNoneFlipNone;

                // Values 3 to 8 choose the rotation in pairs, while 1, 2 and values outside 1 to 8
                // leave it at none.
                if (rotationValue == 3 || rotationValue == 4)
                {
                    rotationFlip = System.Drawing.RotateFlipType.Rotate180FlipNone;
                }
                else if (rotationValue == 5 || rotationValue == 6)
                {
                    rotationFlip = System.Drawing.RotateFlipType.Rotate90FlipNone;
                }
                else if (rotationValue == 7 || rotationValue == 8)
                {
                    rotationFlip = System.Drawing.RotateFlipType.Rotate270FlipNone;
                }

                // Values 2, 4, 5 and 7 also mirror: or-ing in RotateNoneFlipX turns a rotation
                // member into its FlipX form, so value 4 gives Rotate180FlipX and value 5 gives
                // Rotate90FlipX.
                if (rotationValue == 2 ||
                    rotationValue == 4 ||
                    rotationValue == 5 ||
                    rotationValue == 7)
                {
                    rotationFlip |= System.Drawing.RotateFlipType.RotateNoneFlipX;
                }

                // Value 1 and unknown values skip the RotateFlip call.
                if (rotationFlip != System.Drawing.RotateFlipType.RotateNoneFlipNone)
                {
                    img.RotateFlip(rotationFlip);
                }
            }

            // The pixels are copied into a new Bitmap so the loaded image can be disposed, which
            // releases the file that Image.FromFile holds open. The copy is what gets converted to
            // Eto.
            var no_exif = new System.Drawing.Bitmap(img);
            img.Dispose();

            return no_exif.ToEto();
        }

        /// <summary>
        /// Tries to grab color texture from the given RhinoObject
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Eto.Drawing.Bitmap GetColorTexture(Rhino.DocObjects.RhinoObject obj)
        {
            // Only the layer and object material sources are handled; every other source falls
            // through to the final null.
            var doc = obj.Document;
            switch (obj.Attributes.MaterialSource)
            {
                case Rhino.DocObjects.ObjectMaterialSource.MaterialFromLayer:
                    var layer = doc.Layers[obj.Attributes.LayerIndex];
                    if (layer == null) return null;

                    Rhino.DocObjects.Texture layerTexture = null;
                    // A render material index of -1 means the layer has no material, so no texture
                    // is looked up.
                    if (layer.RenderMaterialIndex != -1)
                    {
                        var mat = doc.Materials[layer.RenderMaterialIndex];
                        layerTexture = mat.GetBitmapTexture();
                    }

                    // Returns null when the material has no bitmap texture; otherwise the
                    // texture's file is loaded upright.
                    if (layerTexture == null) return null;
                    else return MaterialUtils.LoadAndRotate(layerTexture.FileName);

                case Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject:
                    // An object material index of -1 means the object has no material, as in the
                    // layer branch.
                    if (obj.Attributes.MaterialIndex == -1) return null;
                    var objTexture = doc.Materials[obj.Attributes.MaterialIndex].GetBitmapTexture();
                    if (objTexture == null) return null;
                    else return MaterialUtils.LoadAndRotate(objTexture.FileName);

            }

            return null;
        }

        /// <summary>
        /// Tries to grab a color texture from the UV Storage reports
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="uvStorage"></param>
        /// <returns></returns>
        public static Eto.Drawing.Bitmap GetUvStorageTexture(Rhino.RhinoDoc doc, List<UvUtils.MeshStorage> uvStorage)
        {
            // Entries are tried in order, and the first texture found is returned. An entry whose
            // RhinoId is not in the document ends the search with null, even if a later entry has
            // a texture.
            foreach (var mesh_storage in uvStorage)
            {
                var obj = doc.Objects.Find(mesh_storage.RhinoId);
                if (obj == null) return null;
                var texture = MaterialUtils.GetColorTexture(obj);
                if (texture != null) return texture;
            }
            return null;
        }


        public static void AssignNewMaterialWithNewTexture(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject obj, int canvasSize, string filename, string displFilename)
        {
            // Builds a square canvas that is canvasSize pixels on each side, so 512 gives 512 by
            // 512. The canvas is filled white and saved as a PNG to filename.
            var bmp = new Eto.Drawing.Bitmap(canvasSize, canvasSize, Eto.Drawing.PixelFormat.Format24bppRgb);
            using (var gfx = new Eto.Drawing.Graphics(bmp))
            {
                gfx.FillRectangle(Eto.Drawing.Brushes.White, 0, 0, canvasSize, canvasSize);
            }
            bmp.Save(filename, Eto.Drawing.ImageFormat.Png);
            // When displFilename is given, the same bitmap is refilled black and saved there, so
            // both files have the same size. Only filename becomes the material's texture.
            if (!string.IsNullOrEmpty(displFilename))
            {
                using (var gfx = new Eto.Drawing.Graphics(bmp))
                {
                    gfx.FillRectangle(Eto.Drawing.Brushes.Black, 0, 0, canvasSize, canvasSize);
                }
                bmp.Save(displFilename, Eto.Drawing.ImageFormat.Png);
            }
            AssignNewMaterialWithTexture(doc, obj, filename);
        }

        public static void AssignNewMaterialWithTexture(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject obj, string fileName)
        {
            // The material gets a white diffuse color and fileName as its bitmap texture, and it
            // is converted to physically based before being wrapped as a render material. That
            // render material is added to the document's table and set on the object, and
            // CommitChanges writes the change back.
            var rhino_mat = new Rhino.DocObjects.Material();
            rhino_mat.DiffuseColor = System.Drawing.Color.White;
            rhino_mat.SetBitmapTexture(fileName);
            rhino_mat.ToPhysicallyBased();

            var render_mat = Rhino.Render.RenderMaterial.FromMaterial(rhino_mat, doc);
            doc.RenderMaterials.Add(render_mat);
            obj.RenderMaterial = render_mat;
            obj.CommitChanges();
        }


        public static Rhino.Render.RenderMaterial CreateMaterialWithImage(Rhino.RhinoDoc doc, string textfilename, string matName, double transparency = 0)
        {
            // The template is added to the material table before its texture is set. The returned
            // render material goes into the document but is attached to no object, and
            // transparency defaults to 0.
            var tmpl = new Rhino.DocObjects.Material();

            tmpl.DiffuseColor = System.Drawing.Color.White;
            tmpl.Transparency = transparency;
            doc.Materials.Add(tmpl);

            tmpl.SetBitmapTexture(textfilename);

            var mat = Rhino.Render.RenderMaterial.CreateBasicMaterial(tmpl, doc);
            mat.Name = matName;
            doc.RenderMaterials.Add(mat);

            return mat;
        }

        public static bool SetColor(Rhino.DocObjects.RhinoObject obj, System.Drawing.Color col, bool copyMat)
        {
            var doc = obj.Document;
            // The index starts at -1. A layer without a material, and any source other than object
            // or layer, leave it there, so the default material is used.
            int materialIndex = -1;

            switch (obj.Attributes.MaterialSource)
            {
                case Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject:
                    materialIndex = obj.Attributes.MaterialIndex;
                    break;

                case Rhino.DocObjects.ObjectMaterialSource.MaterialFromLayer:
                    var layer = doc.Layers[obj.Attributes.LayerIndex];
                    if (layer == null) return false;
                    if (layer.RenderMaterialIndex != -1)
                    {
                        materialIndex = layer.RenderMaterialIndex;
                    }
                    break;
            }

            Rhino.DocObjects.Material mat = null;
            // A negative index, including an object MaterialIndex of -1, falls back to the default
            // material. copyMat is then forced on, so the colored material is added as a new table
            // entry instead of being modified in place.
            if (materialIndex < 0)
            {
                mat = Rhino.DocObjects.Material.DefaultMaterial;
                copyMat = true;
            }
            else
            {
                mat = doc.Materials[materialIndex];
            }

            if (!mat.IsPhysicallyBased)
                mat.ToPhysicallyBased();

            // Both the physically based base color and the diffuse color receive col.
            mat.PhysicallyBased.BaseColor = new Rhino.Display.Color4f(col);
            mat.DiffuseColor = col;


            // The copy path adds mat as a new material, wraps the stored entry in a basic render
            // material and points the object's attributes at it. The in-place path edits the
            // shared material, so every object using that material changes color.
            if (copyMat)
            {
                // Create a new material
                var new_material_id = doc.Materials.Add(mat);
                var new_material = doc.Materials[new_material_id];
                var render_mat = Rhino.Render.RenderMaterial.CreateBasicMaterial(new_material, doc);
                doc.RenderMaterials.Add(render_mat);
                obj.Attributes.RenderMaterial = render_mat;
            }
            else
            {
                // Update in place
                doc.Materials.Modify(mat, mat.Index, true);
            }

            // A duplicate of the attributes is passed to ModifyAttributes, which pushes any render
            // material change on obj.Attributes into the document object.
            var obj_attributes = obj.Attributes.Duplicate();
            doc.Objects.ModifyAttributes(obj, obj_attributes, true);

            // Returns false only when the layer lookup fails; every other path returns true.
            return true;
        }

        public static Rhino.Render.RenderMaterial FindRenderMaterial(Rhino.RhinoDoc doc, System.Guid id)
        {
            // Linear search by Id that returns null when no render material matches.
            foreach (var mat in doc.RenderMaterials)
            {
                if (mat.Id == id)
                    return mat;
            }
            return null;
        }
    }
}
