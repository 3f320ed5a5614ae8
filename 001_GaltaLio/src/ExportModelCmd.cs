/*
 * Exports the document's objects, or only the selected ones, to a glTF/GLB, OBJ, 3DM or STL file
 * whose format is chosen from the file name's ending. The export options come from stored settings
 * and then from a dialog or, when scripted, from command-line prompts; the result is saved back to
 * settings before exporting. Every format shares one mesh handler that converts each object to a
 * mesh and reports digital textures. OBJ and 3DM go through a temporary headless document that
 * collects the meshes and materials, while STL and glTF read the source document directly.
 */
using System.IO;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.UI;
using TextureUtils = Callavo.TextureUtils;
using Callavo.STL;
using System;

namespace GaltaLio
{
	public class ExportModelCmd : ExceptionSafeCommand
	{
		public ExportModelCmd Instance { get; private set; }

		public ExportModelCmd()
		{
			Instance = this;
		}

		public override string EnglishName => "B_ExportModel";

		protected override string CommandContextHelpUrl
		{
			get
			{	
				return "https://plugin-docs.example/utils/#b_exportmodel";
			}
		}

		protected override Result SafeRun(RhinoDoc doc, RunMode mode)
		{
			// The toggle's starting value is stored into the config before the saved settings are
			// read, so the settings can override it.
			var exportSelected = new OptionToggle(true, I18n.RhinoTr("All"), I18n.RhinoTr("OnlySelected"));

			var cfg = new ExportConfig();
			cfg.ExportSelected = exportSelected.CurrentValue;
			cfg.ReadFromSettings(Settings);

			if (mode == RunMode.Interactive)
			{
				var dialog = new ExportModelDialog(cfg);
				dialog.ShowModal();

				if (!dialog.DialogResult) return Result.Nothing;

				cfg = dialog.GetConfig();
			}
			else
			{
				// Scripted path: a command-line toggle chooses all or selected objects, then a
				// plain string gives the output file name.
				using (var getExportSelected = new GetOption())
				{
					getExportSelected.SetCommandPrompt(I18n.Tr("Select objects to export"));
					getExportSelected.AddOptionToggle(I18n.RhinoTr("ObjectsToExport"), ref exportSelected);
					getExportSelected.AcceptNothing(true);

					var getResult = getExportSelected.Get();

					// Each option click re-prompts, so the loop ends only when Enter or Escape is
					// pressed.
					while (getResult == GetResult.Option)
					{
						getResult = getExportSelected.Get();
					}

					if (getResult == GetResult.Cancel)
						return Result.Cancel;
				}

				cfg.ExportSelected = exportSelected.CurrentValue;

				string filename = "";
				var saveFile = RhinoGet.GetString(I18n.Tr("Filename to save"), false, ref filename);

				if (saveFile != Result.Success)
					return saveFile;

				cfg.Filename = filename;
			}

			// Settings are saved before the file name is checked, so chosen options persist even
			// if the export stops because no file was given.
			cfg.WriteToSettings(Settings);

			// One handler instance, holding the final config, is passed to every exporter.
			IExportMeshHandling meshHandling = new ExportMeshHandler() { Config = cfg };

			string file = cfg.Filename;

			if (string.IsNullOrEmpty(file))
			{
				RhinoApp.WriteLine(I18n.Tr("No file selected"));
				return Result.Nothing;
			}

			// The match ignores case and the dot; a name matching no branch is reported as a
			// failure.
			if (file.EndsWith("glb", StringComparison.OrdinalIgnoreCase) || file.EndsWith("gltf", StringComparison.OrdinalIgnoreCase))
			{
				return ExportGltf(doc, cfg, meshHandling);
			}

			if (file.EndsWith("obj", StringComparison.OrdinalIgnoreCase))
			{
				return ExportObj(doc, cfg, meshHandling);
			}


			if (file.EndsWith("3dm", StringComparison.OrdinalIgnoreCase))
			{
				return Export3dm(doc, cfg, meshHandling);
			}

			if (file.EndsWith("stl", StringComparison.OrdinalIgnoreCase))
			{
				return ExportStl(doc, cfg, meshHandling);
			}

			RhinoApp.WriteLine(I18n.Tr("Unsupported file type"));
			return Result.Failure;
		}

		/// <summary>
		/// Builds an unsaved document that holds one mesh per exported object, with its material
		/// and any baked texture image, for the OBJ and 3DM writers.
		/// </summary>
		private RhinoDoc WriteToHeadlessDoc(RhinoDoc doc, IExportMeshHandling convertMesh, bool onlySelected, string targetFolder)
		{
			RhinoDoc newDoc = RhinoDoc.CreateHeadless(null);

			// The meter covers every object in the document, but it only advances for objects that
			// reach the end of the loop; skipped ones leave it short.
			StatusBar.ShowProgressMeter(0, doc.Objects.Count, I18n.Tr("Exporting data"), true, false);

			int textureIndex = 0;

			// Create object attributes and mesh
			foreach (var obj in doc.Objects)
			{
				if (onlySelected && obj.IsSelected(true) == 0)
					continue;

				Material material = obj.GetMaterial(true);

				// Materials are matched by Id, so objects sharing a material reuse one entry in
				// the new document instead of adding a duplicate.
				Material newMaterial = newDoc.Materials.FindId(material.Id);

				if (newMaterial == null)
				{
					int idVm = newDoc.Materials.Add(material);
					newMaterial = newDoc.Materials[idVm];
				}

				int idMaterial = newMaterial.MaterialIndex;

				var mesh = convertMesh.ConvertRhinoObject(obj);

				// Objects that produce no vertices or faces are left out of the file.
				if (mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
					continue;

				if (convertMesh.HasDigitalTextures(obj, out Guid digitalTexture))
				{
					RenderTexture rt = TextureUtils.FindRenderTexture(doc, digitalTexture);

					// Texture files are numbered in the order they are baked, e.g. DT0.png,
					// DT1.png, placed next to the output file.
					string texturePath = Path.Combine(targetFolder, "DT" + textureIndex + ".png");

					rt.SaveAsImage(texturePath, 2560, 2560, 32);
					Material texMaterial = new Material();
					texMaterial.CopyFrom(material);
					// A fresh Id keeps the textured copy apart from the untextured material, which
					// is still found by its original Id.
					texMaterial.Id = Guid.NewGuid();
					texMaterial.SetBitmapTexture(texturePath);
					idMaterial = newDoc.Materials.Add(texMaterial);

					textureIndex++;
				}


				ObjectAttributes oa = newDoc.CreateDefaultAttributes();
				oa.MaterialSource = ObjectMaterialSource.MaterialFromObject;
				oa.MaterialIndex = idMaterial;

				newDoc.Objects.AddMesh(mesh, oa);

				// Relative update: the meter moves forward by one.
				StatusBar.UpdateProgressMeter(1, false);

				// Lets Rhino process pending UI messages so the window stays responsive during
				// long exports.
				RhinoApp.Wait();
			}

			StatusBar.HideProgressMeter();

			return newDoc;
		}

		/// <summary>
		/// Turns an object into an export mesh using the config's digital-texture and
		/// mesh-reduction options.
		/// </summary>
		class ExportMeshHandler : IExportMeshHandling
		{
			public ExportConfig Config { get; set; }

			public Mesh ConvertRhinoObject(RhinoObject obj)
			{
				// The digital-texture image flag is switched on only around the modifier
				// application and reduction, then switched back off.
				if (Config.DigitalTexAsImg)
				{
					DigitalTextureMod.ExportingImages = true;
				}

				var mesh = ModifierApplier.Apply(obj, true);

				if (Config.ReduceMesh)
				{
					mesh = ModifierApplier.ReduceMesh(mesh, Config);
				}

				if (Config.DigitalTexAsImg)
				{
					DigitalTextureMod.ExportingImages = false;
				}

				return mesh;
			}

			/// <summary>
			/// Returns false, with an empty Guid, when texture export is off or the object has no
			/// modifier stack.
			/// </summary>
			public bool HasDigitalTextures(RhinoObject obj, out Guid textureId)
			{
				textureId = Guid.Empty;

				if (!Config.DigitalTexAsImg)
					return false;

				var modStack = ModifierStack.Get(obj);

				if (modStack == null)
					return false;

				return modStack.HasDigitalTexture(out textureId);
			}
		}


		private Result ExportObj(RhinoDoc doc, ExportConfig cfg, IExportMeshHandling convertMesh)
		{
			string exportFolder = Path.GetDirectoryName(cfg.Filename);

			RhinoDoc rhinoDoc = WriteToHeadlessDoc(doc, convertMesh, cfg.ExportSelected, exportFolder);

			var wo = new FileWriteOptions();

			// Meshes are written as triangles with normals and texture coordinates, Z is mapped to
			// Y, and material definitions are written alongside.
			var options = new FileObjWriteOptions(wo)
			{
				ExportNormals = true,
				ExportAsTriangles = true,
				ExportTcs = true,
				MapZtoY = true,
				ExportMaterialDefinitions = true
			};

			var warnOk = FileObj.Write(cfg.Filename, rhinoDoc, options);

			// Only an outright Failure counts as an error; other write results are reported as
			// success.
			if (warnOk == Rhino.PlugIns.WriteFileResult.Failure)
			{
				RhinoApp.WriteLine(I18n.Tr("An error occurred while exporting"));
				return Result.Failure;
			}

			return Result.Success;
		}

		private Result Export3dm(RhinoDoc doc, ExportConfig cfg, IExportMeshHandling convertMesh)
		{
			string exportFolder = Path.GetDirectoryName(cfg.Filename);

			RhinoDoc newDoc = WriteToHeadlessDoc(doc, convertMesh, cfg.ExportSelected, exportFolder); ;

			// The headless document is saved as version 7 with its bitmap table so baked textures
			// travel with it; user data is left out and no dialogs appear.
			var options = new FileWriteOptions
			{
				FileVersion = 7,
				IncludeBitmapTable = true,
				WriteUserData = false,
				SuppressDialogBoxes = true
			};

			if (!newDoc.Write3dmFile(cfg.Filename, options))
			{
				RhinoApp.WriteLine(I18n.Tr("An error occurred while exporting"));
				return Result.Failure;
			}

			return Result.Success;
		}

		/// <summary>
		/// STL is built straight from the source document through the mesh handler; no headless
		/// document or texture baking is involved.
		/// </summary>
		private Result ExportStl(RhinoDoc doc, ExportConfig cfg, IExportMeshHandling convertMesh)
		{
			STLDocument stl = STLDocument.FromRhinoDoc(doc, cfg.ExportSelected, convertMesh, I18n.Tr("Exporting data"));
			stl.SaveAsBinary(cfg.Filename);

			return Result.Success;
		}

		private Result ExportGltf(RhinoDoc doc, ExportConfig cfg, IExportMeshHandling convertMesh)
		{
			// The same flag fills all three Boolean export arguments, so a .gltf name passes false
			// for each.
			bool isGlb = cfg.Filename.EndsWith("glb", StringComparison.OrdinalIgnoreCase);

			using (var writer = new GltfWriter())
			{
				writer.WriteDocument(doc, cfg.ExportSelected, convertMesh, I18n.Tr("Exporting data"), true);


				if (!writer.Export(cfg.Filename, isGlb, isGlb, isGlb))
				{
					RhinoApp.WriteLine(I18n.Tr("An error occurred while exporting"));
					return Result.Failure;
				}
			}

			return Result.Success;
		}
	}
}
