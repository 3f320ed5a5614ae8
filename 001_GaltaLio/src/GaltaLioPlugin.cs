/*
 * Rhino plug-in entry point that loads at startup and rejects any Rhino major version other than
 * 7. It checks or installs a license, then registers render mesh providers, per-document panels
 * and settings pages. ReadDocument and WriteDocument move the data of several document managers
 * through one archivable dictionary, with one string key per section, so a missing key just skips
 * that section on read. OnShutdown stores UI settings and checks a floating license back in when
 * this is the only matching Rhino process and no checkout is kept. It also saves texture
 * categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Reflection;

using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;

using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Collections;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.Runtime;
using Callavo;

namespace GaltaLio
{
	public class GaltaLioPlugin:Rhino.PlugIns.PlugIn
	{
		/// <summary>
		/// Also the default for the stored last version that CheckForUpdates compares against.
		/// </summary>
		public const string CurrentVersion = "2026.2.3";

		/// <summary>
		/// Prefix of embedded resource names, joined with ".Resources.eval-license.dat" to find the
		/// evaluation license.
		/// </summary>
		const string ProperAssemblyName = "GaltaLio.Rhino7";
		/// <summary>
		/// Keys of sections in the document dictionary. Renaming one stops files written under the
		/// old key from loading that section.
		/// </summary>
		const string TreeStateKey = "callavo.treestate";
		const string ColumnStateKey = "callavo.columnstate";
		const string StitchingKey = "callavo.stitching";
		const string LacingKey = "callavo.lacing";
		const string ToolingKey = "callavo.tooling";
		const string DigTextMaskPathKey = "callavo.digitaltexturemasknew";
		const string DTstorageKey = "callavo.digitaltexturestorage";
		const string ActionGroupsKey = "callavo.actiongroups";
		const string MaterialWaysKey = "callavo.materialways";
		/// <summary>
		/// These two keys live in plug-in settings, not in the document.
		/// </summary>
		const string UpdateKey = "callavo.askforupdates";
		const string LastVersionKey = "callavo.lastversion";

		public GaltaLioPlugin()
		{
			Instance = this;
		}

		public static GaltaLioPlugin Instance { get; private set; }

		public bool FloatingCheckout
		{
			// Kept in plug-in settings with a default of false. When it is true, OnShutdown leaves
			// the floating license checked out.
			get => this.Settings.GetBool("float-license.checkout", false);
			set => this.Settings.SetBool("float-license.checkout", value);
		}

		void RhinoLogPrint(string message)
		{
			RhinoApp.WriteLine(message);
		}

		public override PlugInLoadTime LoadTime
		{
			get { return PlugInLoadTime.AtStartup; }
		}

		/// <summary>
		/// Checks the license file first. If it is not licensed, a dialog offers three choices:
		/// Select copies a chosen file into the app data folder as license.dat, Evaluate writes the
		/// embedded evaluation license to the evaluation path, and Disable stops. The license is
		/// then checked once more. err is Success or ErrorShowDialog from that result, or
		/// ErrorNoDialog when the user disables or cancels.
		/// </summary>
		bool CheckLicense(System.Reflection.Assembly thisAssembly, out LoadReturnCode err)
		{
			string licensePath, evalpath;
			licensePath = FileUtils.GetLicenseFilename(out evalpath);

			bool installed = CallavoNative.IsLicensed(licensePath);
			if (!installed)
			{
				LicenseCheckView.LicenseAction action;
				using (LicenseCheckView dlg = new LicenseCheckView())
				{
					dlg.ShowModal();
					action = dlg.SelectedAction;
				}

				// Any other selection leaves the path unchanged, so the second check repeats the
				// first result.
				switch (action)
				{
					case LicenseCheckView.LicenseAction.Select:
						var fileDialog = new Rhino.UI.OpenFileDialog();
						fileDialog.DefaultExt = "dat";
						if (!fileDialog.ShowOpenDialog())
						{
							err = LoadReturnCode.ErrorNoDialog;
							return false;
						}
						// copy selected license to the right place
						var fld = FileUtils.AppDataFolder;
						var path = Path.Combine(fld, "license.dat");
						// The third argument overwrites any existing license.dat.
						File.Copy(fileDialog.FileName, path, true);
						licensePath = path;
						break;
					case LicenseCheckView.LicenseAction.Disable:
						err = LoadReturnCode.ErrorNoDialog;
						return false;
					case LicenseCheckView.LicenseAction.Evaluate:
						//write eval license to file and use it
						using (Stream evalRes = thisAssembly.GetManifestResourceStream(ProperAssemblyName + ".Resources.eval-license.dat"))
						{
							using (FileStream f = File.Create(evalpath))
							{
								evalRes.CopyTo(f);
							}
						}
						licensePath = evalpath;
						break;
				}
				installed = CallavoNative.IsLicensed(licensePath);
			}

			err = installed ? LoadReturnCode.Success : LoadReturnCode.ErrorShowDialog;
			return installed;
		}

		protected override LoadReturnCode OnLoad(ref string errorMessage)
		{
			try
			{
				const int RHINO_VERSION = 7;
				// Any other major version ends loading without a dialog, before licensing or any
				// registration.
				if (Rhino.RhinoApp.Version.Major != RHINO_VERSION) return LoadReturnCode.ErrorNoDialog;

				var thisAssembly = GetType().Assembly;
				I18n.ReadTranslation(FileUtils.AssemblyPath, ApplicationSettings.AppearanceSettings.LanguageIdentifier);

				//licensing
				CallavoNative.SetLoggerDelegate(RhinoLogPrint);
				bool success;
				LoadReturnCode ret;
				success = CheckLicense(thisAssembly, out ret);
				if (!success)
				{
					// The translated text is joined with the native last error, and ret from
					// CheckLicense decides whether Rhino shows a dialog.
					errorMessage = I18n.Tr("Callavo is either unlicensed or expired") + ".\n" + "Error:" + CallavoNative.GetLastError();
					return ret;
				}
				// Static flag on the command base class, set only after the license check passes.
				ExceptionSafeCommand.LicenseInitialized = true;

				RhinoWatchDog.Init();

				CustomRenderMeshProvider.RegisterProviders(thisAssembly, Id);

				System.Drawing.Icon iconUv, iconOutliner, iconSoftEdit, iconStitch, iconColors, iconBindings, iconDigText, iconModifiers, iconActions, iconLaces, iconMolds;
				iconUv = Resources.IconFromBitmapRes("Icons.ic_uveditmac.png");
				iconOutliner = Resources.IconFromBitmapRes("Icons.ic_outlinermac.png");
				iconSoftEdit = Resources.IconFromBitmapRes("Icons.ic_softeditmac.png");
				iconStitch = Resources.IconFromBitmapRes("Icons.ic_stitchmac.png");
				iconColors = Resources.IconFromBitmapRes("Icons.ic_colorsmac.png");
				iconBindings = Resources.IconFromBitmapRes("Icons.ic_bindingsmac.png");
				iconDigText = Resources.IconFromBitmapRes("Icons.ic_digitaltexturesmac.png");
				iconModifiers = Resources.IconFromBitmapRes("Icons.ic_modifiers.png");
				iconActions = Resources.IconFromBitmapRes("Icons.ic_actions.png");
				iconLaces = Resources.IconFromBitmapRes("Icons.ic_laces_schema.png");
				iconMolds = Resources.IconFromBitmapRes("Icons.ic_molds.png");

				// Eleven panels are registered as PerDoc, so Rhino gives each open document its
				// own instance, each with a translated title.
				Panels.RegisterPanel(this, typeof(UvEditorPanel), I18n.Tr("Callavo UV editor"), iconUv, PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(ModelOutlinerPanel), I18n.Tr("Callavo Model Outliner"), iconOutliner, PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(SoftEditPanel), I18n.Tr("Callavo soft edit"), iconSoftEdit, PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(UX.StitchingPanel), I18n.Tr("Callavo stitching"), iconStitch, PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(ColorsPanel), I18n.Tr("Callavo colors"), iconColors, PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(UX.BindingsPanel), I18n.Tr("Callavo bindings"), iconBindings, PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(UX.DigitalTexturesPanel), I18n.Tr("Callavo digital textures"), iconDigText, PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(ModifiersPanel), I18n.Tr("Callavo modifiers"), iconModifiers, PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(ActionGroupsPanel), I18n.Tr("Callavo actions"), iconActions, PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(UX.LacesSchemaPanel), I18n.Tr("Callavo laces"), iconLaces, PanelType.PerDoc);
				Panels.RegisterPanel(this, typeof(UX.MoldPanel), I18n.Tr("Callavo normal analysis"), iconMolds, PanelType.PerDoc);

				UISettings.Load(this.Settings);

				Log.Info("Callavo x Rhino is up and running");

				// The optional integration is loaded on the first idle. Its exceptions are logged
				// and swallowed, so they never fail plug-in loading.
				RhinoWatchDog.OneShotIdle(() =>
				{
					try
					{
						if(Callavo.Zalmedex.ZalmedexBridge.Load())
							Log.Info("Zalmedex&Callavo integrated");
					}
					catch (Exception) { Log.Info("Zalmedex&Callavo failed"); }
				});

			}
			catch (Exception ex)
			{
				// Any exception above becomes the error message with its stack trace logged, and
				// Rhino shows a dialog.
				errorMessage = "Error while loading the plug-in: " + ex.Message;
				Log.Error(ex.StackTrace);
				return LoadReturnCode.ErrorShowDialog;
			}
			return LoadReturnCode.Success;
		} // onload

		protected override void OptionsDialogPages(List<OptionsDialogPage> pages)
		{
			pages.Add(new CallavoSettingsPage());
		} //options

		protected override void ObjectPropertiesPages(ObjectPropertiesPageCollection pages)
		{
			pages.Add(new ModifierPropertyPage());
		}

		void CheckForUpdates()
		{
			// The choice defaults to Update, and the last version defaults to CurrentVersion.
			var updChoice = (YakUtils.UpdateOption)this.Settings.GetInteger(UpdateKey, (int)YakUtils.UpdateOption.Update);
			var lastVersion = this.Settings.GetString(LastVersionKey, CurrentVersion);
			string currentVersion;
			if (updChoice != YakUtils.UpdateOption.NeverAsk && YakUtils.NewVersionAvailable(lastVersion, out currentVersion))
			{
				var choice = YakUtils.AskForInstallation(currentVersion);// ask user what to do
				if (choice == YakUtils.UpdateOption.NeverAsk)
				{
					this.Settings.SetInteger(UpdateKey, (int)YakUtils.UpdateOption.Update);
					return;
				}
				// After a choice other than NeverAsk, the offered version becomes the stored last
				// version and the choice is saved.
				this.Settings.SetString(LastVersionKey, currentVersion);
				this.Settings.SetInteger(UpdateKey, (int)choice);
			}
		}

		protected override void ReadDocument(RhinoDoc doc, global::Rhino.FileIO.BinaryArchiveReader arc, global::Rhino.FileIO.FileReadOptions options)
		{
			base.ReadDocument(doc, arc, options);
			// An import stops after the base read, so the open document's plug-in state is not
			// replaced.
			if (options.ImportMode) return;

			// Exactly one dictionary is read, matching the single WriteDictionary call in
			// WriteDocument.
			Rhino.Collections.ArchivableDictionary dict = arc.ReadDictionary();
			if(dict.ContainsKey(TreeStateKey))
			{
				var treeState = dict.GetDictionary(TreeStateKey);
				ModelOutlinerPanel.PersistencyData = treeState;

				// The column state is read only inside the tree-state branch, because
				// WriteDocument always writes the two together.
				var columnState = dict.GetDictionary(ColumnStateKey);
				ModelOutlinerPanel.ReadColumnViz(columnState);
			}

			//restore stitching
			if (dict.ContainsKey(StitchingKey))
			{
				StitchingManager stitching = StitchingManager.Acquire(doc);
				stitching.Read(dict.GetDictionary(StitchingKey), false);
			}
			if(dict.ContainsKey(LacingKey))
			{
				var laces = LacesManager.AcquireFromDoc(doc);
				laces.Read(doc, dict.GetDictionary(LacingKey));
			}
			//tooling
			if (dict.ContainsKey(ToolingKey))
			{
				var tooling = ToolingDrawerData.AcquireFromDoc(doc);
				tooling.Read(doc, dict.GetDictionary(ToolingKey));
			}
			//dig text
			var mgr = DigitalTexturesManager.Acquire();
			var digtextStorage = mgr.AcquireStorageFromDoc(doc);
			if (dict.ContainsKey(DigTextMaskPathKey))
				digtextStorage.MaskFolderPath = dict.GetString(DigTextMaskPathKey);
			if(dict.ContainsKey(DTstorageKey))
				digtextStorage.Read(dict.GetDictionary(DTstorageKey));

			//actions
			if(dict.ContainsKey(ActionGroupsKey))
			{
				var actions = ActionGroupsManager.Acquire(doc);
				actions.Read(dict.GetDictionary(ActionGroupsKey));
				// The panel is refreshed after reading, so it shows the loaded groups.
				ActionGroupsPanel.UpdatePanel(doc);
			}

			// TryGetDictionary checks for the key and fetches the section in one call.
			if (dict.TryGetDictionary(MaterialWaysKey, out var materialWayDict))
			{
				var mw = MaterialWayManager.Acquire(doc);
				mw.Read(materialWayDict);
			}
		}

		protected override void WriteDocument(RhinoDoc doc, global::Rhino.FileIO.BinaryArchiveWriter arc, global::Rhino.FileIO.FileWriteOptions options)
		{
			base.WriteDocument(doc, arc, options);

			Rhino.Collections.ArchivableDictionary dict = new Rhino.Collections.ArchivableDictionary();
			// Outliner state is saved only when that panel exists for the document.
			var outliner = Panels.GetPanel<ModelOutlinerPanel>(doc);
			if(outliner != null)
			{
				ArchivableDictionary treeState = new ArchivableDictionary();
				outliner.WriteTreeState(treeState);
				dict.Set(TreeStateKey, treeState);

				ArchivableDictionary colState = new ArchivableDictionary();
				outliner.WriteColumnViz(colState);
				dict.Set(ColumnStateKey, colState);
			}

			ArchivableDictionary stitching = new ArchivableDictionary();
			var stitchingmanager = StitchingManager.Acquire(doc);
			// Stitching is written only when there are patterns, while laces and tooling are
			// always written.
			if (stitchingmanager.Patterns.Count > 0)
			{
				stitchingmanager.Write(stitching);
				dict.Set(StitchingKey, stitching);
			}
			var laces = LacesManager.AcquireFromDoc(doc);
			ArchivableDictionary laceswrite = new ArchivableDictionary();
			laces.Write(laceswrite);
			dict.Set(LacingKey, laceswrite);

			//tooling
			ArchivableDictionary toolingwrite = new Rhino.Collections.ArchivableDictionary();
			var tooling = ToolingDrawerData.AcquireFromDoc(doc);
			tooling.Write(toolingwrite);
			dict.Set(ToolingKey, toolingwrite);

			//dig text
			var mgr = DigitalTexturesManager.Acquire();
			var digtextStorage = mgr.AcquireStorageFromDoc(doc);
			//mask folders will be stored globally
			dict.Set(DTstorageKey, digtextStorage.Write());

			//actions
			var actions = ActionGroupsManager.Acquire(doc);
			// A document with no groups saves no actions key, so reading it leaves the manager as
			// acquired.
			if(actions.ActionGroups.Count > 0)
			{
				var dictActions = actions.Write();
				dict.Set(ActionGroupsKey, dictActions);
			}

			// Get is used instead of Acquire, so saving never creates a manager, and null skips
			// the section.
			var mw = MaterialWayManager.Get(doc);
			if (mw != null)
			{
				var dictMW = new ArchivableDictionary();
				mw.Write(dictMW);
				dict.Set(MaterialWaysKey, dictMW);
			}

			// The dictionary is written last, after every section has been set.
			arc.WriteDictionary(dict);
		}

		protected override void OnShutdown()
		{
			UISettings.Store(this.Settings);
			
			string usertype = "";
			int type = -1;
			DateTime expiry = DateTime.Now;
			int checkout = 0;
			// The locals are filled through the ref parameters; type is compared with the floating
			// license constant.
			CallavoNative.GetLicenseInfo(ref usertype, ref type, ref expiry, ref checkout);
			//if floating checkout is active, check in
			if (type == CallavoCore.FLOAT_LICENSE)
			{
				// A kept checkout returns here and leaves the license checked out.
				if (FloatingCheckout) return;
				//check how many rhino instances are running
				int rcount = GetRunningRhinoCount();
				//if only one, check in
				if (rcount == 1)
				{
					string fname, eval;
					fname = FileUtils.GetLicenseFilename(out eval);
					var error = CallavoNative.CheckInLicense(fname);
					if (!string.IsNullOrEmpty(error))
					{
						Log.Error(error);
					}
				}
			}

			//store digital texture categories
			var dt_mgr = DigitalTexturesManager.Acquire();
			dt_mgr.StoreCategories();

			Log.CloseLog();
		}

		/// <summary>
		/// Counts every process whose lowercase name contains "rhino", including this one, so other
		/// programs with that text in their name add to the count.
		/// </summary>
		public static int GetRunningRhinoCount()
		{
			int count = 0;
			var shellPIDs = Process.GetProcesses();
			foreach (var p in shellPIDs)
			{
				if(p.ProcessName.ToLower().Contains("rhino"))
				{
					count++;
				}
			}

			return count;
		}

		/// <summary>
		/// Returning true makes Rhino call WriteDocument on every save, even when no section has
		/// data.
		/// </summary>
		protected override bool ShouldCallWriteDocument(FileWriteOptions options) => true;
	}
}
