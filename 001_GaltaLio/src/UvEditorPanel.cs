/*
 * Runs a per-document UV editor panel for Rhino. It loads the texture-coordinate meshes of the
 * selected objects into the interaction controller's UvStorage, draws them into an offscreen
 * bitmap over an optional background, and mirrors them into a viewport preview conduit. Toolbar
 * and menu actions either call the controller directly or stage data on a command singleton and
 * run that command with RhinoApp.RunScript. Static selection handlers find the document's panel
 * through s_instances. Outside a command they reload at once; inside one they set
 * m_refreshSelection, and OnEndCommand does the reload later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.UI;

namespace GaltaLio
{
	/// <summary>
	/// The same Guid is repeated in ThisId, which is what the Panels.IsPanelVisible checks use, so
	/// the two values must stay equal.
	/// </summary>
	[Guid("7E03C5D5-1476-46C4-BA37-5C50D5713BDB")]
	public class UvEditorPanel : Panel, IPanel
	{
		/// <summary>
		/// UpdateSelection stores one of these on the controller's RequireDelayLoad.
		/// ComplicatedMeshes and NoUvAvailable come with a message and button label. None means the
		/// meshes were loaded.
		/// </summary>
		internal enum DelayedActionOptions
		{
			None,
			ComplicatedMeshes,
			NoUvAvailable
		}

		public static readonly Guid ThisId = new Guid("7E03C5D5-1476-46C4-BA37-5C50D5713BDB");
		/// <summary>
		/// These three indices match the fixed entries FillBackgroundsCombo adds first. Custom
		/// image entries from UISettings start at index 3.
		/// </summary>
		public static readonly int NoBackgroundIdx = 0;
		public static readonly int MaterialBackgroundIdx = 1;
		public static readonly int UVGridBackgroundndIdx = 2;
		/// <summary>
		/// When false, UpdateSelection skips the complicated-mesh delay and goes straight to the
		/// texture-coordinate check.
		/// </summary>
		public static bool AskToLoad { get; set; } = true;

		UvPreviewConduit m_previewConduit;
		/// <summary>
		/// Set when a selection change arrives while a command is running. OnEndCommand clears it
		/// and does a forced reload.
		/// </summary>
		bool m_refreshSelection;
		UvInteractionController m_uvcontroller;
		/// <summary>
		/// Replaced by the file at UISettings.UvGridImage when that file exists, both in the
		/// constructor and in RefreshBackgrounds.
		/// </summary>
		Bitmap m_uvgridBmp = Resources.UVGridIcon;
		/// <summary>
		/// Copy of the combo index, read by OnPaint to pick the background bitmap.
		/// </summary>
		int m_selectedBgIdx = NoBackgroundIdx;
		/// <summary>
		/// Holds the material texture or a custom image file. It is set to null when "No
		/// background" is chosen.
		/// </summary>
		Bitmap m_selectedBgBmp;
		/// <summary>
		/// Offscreen buffer that OnPaint rebuilds whenever the drawable's size changes.
		/// </summary>
		Bitmap m_bitmap;
		RhinoDoc m_doc;
		/// <summary>
		/// Guards ClearDirty so button colours are only restored after MarkDirty has changed them.
		/// </summary>
		bool m_isDirty;

		Drawable m_interactionArea = new Drawable
		{
			Height = 200,
			Width = 450,
			MinimumSize = new Eto.Drawing.Size(200, 200),
			BackgroundColor = Eto.Drawing.Color.FromRgb(0xFFFFFF)
		};

		Rhino.UI.Controls.ImageButton m_unwrapBtn = new Rhino.UI.Controls.ImageButton();
		Rhino.UI.Controls.ImageButton m_layoutBtn = new Rhino.UI.Controls.ImageButton();
		Rhino.UI.Controls.ImageButton m_uvsButton = new Rhino.UI.Controls.ImageButton();
		Rhino.UI.Controls.ImageButton m_selectBtn = new Rhino.UI.Controls.ImageButton();
		Rhino.UI.Controls.ImageButton m_exportBtn = new Rhino.UI.Controls.ImageButton();
		DropDown m_bgCombo = new DropDown { Height = 23 };
		Button m_applyBtn = new Button { Text = "Apply" };

		ContextMenu m_uvContextMenu;
		CheckMenuItem m_liveUnwrapItem = new CheckMenuItem();
		ButtonMenuItem m_pinVerticesItem = new ButtonMenuItem();
		ButtonMenuItem m_unpinVerticesItem = new ButtonMenuItem();
		ButtonMenuItem m_mergeVerticesItem = new ButtonMenuItem();
		ButtonMenuItem m_stitchUvsItem = new ButtonMenuItem();
		ButtonMenuItem m_straightenX = new ButtonMenuItem();
		ButtonMenuItem m_straightenY = new ButtonMenuItem();
		ButtonMenuItem m_straightenFitLine = new ButtonMenuItem();
		ButtonMenuItem m_straightenVerticesItem = new ButtonMenuItem();
		ButtonMenuItem m_addToModelItem = new ButtonMenuItem();
		ButtonMenuItem m_scaleCanvasItem = new ButtonMenuItem();
		ButtonMenuItem m_setTexelDensityItem = new ButtonMenuItem();
		ButtonMenuItem m_resetViewItem = new ButtonMenuItem();
		ButtonMenuItem m_undoMenuItem = new ButtonMenuItem();
		ButtonMenuItem m_redoMenuItem = new ButtonMenuItem();
		ButtonMenuItem m_unweldMenuItem = new ButtonMenuItem();
		ButtonMenuItem m_selectMenuItem = new ButtonMenuItem();

		ContextMenu m_selectContextMenu;
		RadioMenuItem m_rectSelectionItem;
		RadioMenuItem m_brushSelectionItem;
		RadioMenuItem m_warpBrushItem;
		RadioMenuItem m_allVertexRadioItem;
		RadioMenuItem m_edgeVertRadioItem;
		RadioMenuItem m_innerVertRadioItem;
		RadioMenuItem m_islandRadioItem;
		ButtonMenuItem m_selectFromDocItem;
		NumericStepper m_brushSize;
		Label m_brushLabel;
		Rhino.UI.Controls.ImageButton m_warpBttn = new Rhino.UI.Controls.ImageButton();

		/// <summary>
		/// Keyed by RhinoDoc.RuntimeSerialNumber. A second panel for the same document overwrites
		/// the entry, and OnCloseDocument removes it.
		/// </summary>
		private static Dictionary<uint, UvEditorPanel> s_instances = new Dictionary<uint, UvEditorPanel>();

		internal UvInteractionController UvController => m_uvcontroller;

		public UvEditorPanel(RhinoDoc doc)
		{
			s_instances[doc.RuntimeSerialNumber] = this;
			m_doc = doc;
			// The conduit starts with no bitmap and disabled. PanelShown enables it once the panel
			// is actually visible.
			m_previewConduit = UvPreviewConduit.Acquire(doc);
			m_previewConduit.SetBitmap(null);
			m_previewConduit.Enabled = false;
			// The controller must exist before LocalizeForm, which sets its DoNotAskMsg.
			// InitializeComponent must run before LocalizeForm too, because it creates the radio
			// items, label and stepper that LocalizeForm and the handler wiring below dereference.
			m_uvcontroller = new UvInteractionController(m_interactionArea, this);
			InitializeComponent();
			LocalizeForm();
			FillBackgroundsCombo();

			if (!String.IsNullOrEmpty(UISettings.UvGridImage) && File.Exists(UISettings.UvGridImage))
			{
				m_uvgridBmp = new Bitmap(UISettings.UvGridImage);
			}

			m_unwrapBtn.Image = Resources.UnwrapIcon;
			m_layoutBtn.Image = Resources.LayoutIcon;
			m_uvsButton.Image = Resources.UVMenuIcon;
			m_selectBtn.Image = Resources.UVSelectIcon;
			m_exportBtn.Image = Resources.ExportIcon;
			m_warpBttn.Image = Resources.UVWarpingIcon;
			// This runs before SelectedIndexChanged is subscribed, so setting the initial index
			// does not call OnBackgroundComboChanged.
			m_bgCombo.SelectedIndex = 0;

			m_interactionArea.Paint += OnPaint;
			m_layoutBtn.Click += OnLayoutClicked;
			m_unwrapBtn.Click += OnUnwrapClicked;
			m_uvsButton.Click += OnUvClicked;
			m_selectBtn.Click += OnSelectionClick;
			m_exportBtn.Click += OnExportClick;
			m_applyBtn.Click += OnApplyClicked;
			// EndCommand is a static Rhino event, so the panel stays referenced by it for as long
			// as the subscription exists.
			Rhino.Commands.Command.EndCommand += OnEndCommand;

			// Every selection radio item shares one handler that rereads the whole state of both
			// radio groups, so it does not matter which item raised the event.
			m_rectSelectionItem.CheckedChanged += OnSelectionCheckedStatusChanged;
			m_brushSelectionItem.CheckedChanged += OnSelectionCheckedStatusChanged;
			m_allVertexRadioItem.CheckedChanged += OnSelectionCheckedStatusChanged;
			m_edgeVertRadioItem.CheckedChanged += OnSelectionCheckedStatusChanged;
			m_innerVertRadioItem.CheckedChanged += OnSelectionCheckedStatusChanged;
			m_selectFromDocItem.Click += OnSelectOnDocClicked;
			m_bgCombo.SelectedIndexChanged += OnBackgroundComboChanged;

			m_uvContextMenu = new ContextMenu(
				m_liveUnwrapItem,
				m_pinVerticesItem, m_unpinVerticesItem, m_mergeVerticesItem, m_stitchUvsItem,
				m_straightenVerticesItem,
				new SubMenuItem
				{
					Text = I18n.Tr("Selection"),
					Items =
					{
						m_selectMenuItem,
						m_unweldMenuItem
					}
				},
				new SeparatorMenuItem(),
				m_addToModelItem, m_scaleCanvasItem, m_setTexelDensityItem, m_resetViewItem,
				new SeparatorMenuItem(),
				m_undoMenuItem, m_redoMenuItem);

			m_selectContextMenu = new ContextMenu(m_rectSelectionItem,
				m_brushSelectionItem,
				m_warpBrushItem,
				new SeparatorMenuItem(),
				m_allVertexRadioItem,
				m_edgeVertRadioItem,
				m_innerVertRadioItem,
				m_islandRadioItem,
				new SeparatorMenuItem(),
				m_selectFromDocItem)
			{
			};
			// Most menu items forward straight to the controller. Items that must write UVs back
			// to the document go through named handlers that run a command.
			m_liveUnwrapItem.CheckedChanged += OnLiveUnwrapChecked;
			m_pinVerticesItem.Click += (o, e) => m_uvcontroller.PinSelectedVertices();
			m_unpinVerticesItem.Click += (o, e) => m_uvcontroller.UnpinSelectedVertices();
			m_mergeVerticesItem.Click += (o, e) => m_uvcontroller.MergeSelectedVertices();
			m_stitchUvsItem.Click += (o, e) => m_uvcontroller.StitchUvs();
			m_straightenFitLine.Click += (o, e) => m_uvcontroller.StraightenSelectedVertices(StraightenMode.FitLine);
			m_straightenX.Click += (o, e) => m_uvcontroller.StraightenSelectedVertices(StraightenMode.AlongX);
			m_straightenY.Click += (o, e) => m_uvcontroller.StraightenSelectedVertices(StraightenMode.AlongY);
			m_resetViewItem.Click += (o, e) => m_uvcontroller.ResetView();
			m_undoMenuItem.Click += (o, e) => m_uvcontroller.Undo();
			m_redoMenuItem.Click += (o, e) => m_uvcontroller.Redo();
			m_unweldMenuItem.Click += OnUnweldClicked;
			m_selectMenuItem.Click += (o, e) => m_uvcontroller.SelectEdgeAndVertices(m_doc);
			m_addToModelItem.Click += OnAddToModelClick;
			m_scaleCanvasItem.Click += OnScaleCanvasClick;
			m_setTexelDensityItem.Click += OnSetTexelDensityClick;
			// The stored radius is assigned before ValueChanged is subscribed, so loading it does
			// not write the same value back to UISettings.
			m_brushSize.Value = UISettings.UvBrushRadius;
			m_brushSize.ValueChanged += OnBrushValueChanged;
			m_warpBttn.Click += OnWarpButtonClick;

			// Initial brush and warp controls follow the controller's current SelStyle, matching
			// what OnSelectionCheckedStatusChanged would set.
			SetBrushUiVisibility(m_uvcontroller.SelStyle == SelectionStyle.Brush);
			m_warpBttn.Visible = m_uvcontroller.SelStyle == SelectionStyle.Warp;
		}

		public void LocalizeForm()
		{
			m_uvcontroller.DoNotAskMsg = I18n.Tr("Load and do not ask again");
			m_layoutBtn.ToolTip = I18n.Tr("Layout the current UV meshes");
			m_unwrapBtn.ToolTip = I18n.Tr("Unwrap the current meshes");
			m_exportBtn.ToolTip = I18n.Tr("Export the current UV layout");
			m_liveUnwrapItem.Text = I18n.Tr("Live unwrap");
			m_pinVerticesItem.Text = I18n.Tr("Pin");
			m_unpinVerticesItem.Text = I18n.Tr("Unpin");
			m_mergeVerticesItem.Text = I18n.Tr("Merge");
			m_stitchUvsItem.Text = I18n.Tr("Stitch");
			m_straightenVerticesItem.Text = I18n.Tr("Straighten vertices");
			m_straightenFitLine.Text = I18n.Tr("Straighten");
			m_straightenX.Text = I18n.Tr("Straighten along X");
			m_straightenY.Text = I18n.Tr("Straighten along Y");
			m_undoMenuItem.Text = I18n.Tr("Undo");
			m_redoMenuItem.Text = I18n.Tr("Redo");
			m_addToModelItem.Text = I18n.Tr("Add to document");
			m_scaleCanvasItem.Text = I18n.Tr("Set UV canvas size");
			m_setTexelDensityItem.Text = I18n.Tr("Set texel density");
			m_resetViewItem.Text = I18n.Tr("Reset view");
			m_rectSelectionItem.Text = I18n.Tr("Rectangle");
			m_brushSelectionItem.Text = I18n.Tr("Brush");
			m_warpBrushItem.Text = I18n.Tr("Warp");
			m_selectMenuItem.Text = I18n.Tr("Reverse select");
			m_unweldMenuItem.Text = I18n.Tr("Unweld");
			m_allVertexRadioItem.Text = I18n.Tr("All vertices");
			m_edgeVertRadioItem.Text = I18n.Tr("Edges vertices");
			m_innerVertRadioItem.Text = I18n.Tr("Inner vertices");
			m_islandRadioItem.Text = I18n.Tr("UV Island");
			m_selectFromDocItem.Text = I18n.Tr("Select from view");
			// The leading spaces separate the label from the background combo in the horizontal
			// toolbar.
			m_brushLabel.Text = "   " + I18n.Tr("Brush radius");
			m_applyBtn.Text = I18n.Tr("Apply");
		}

		/// <summary>
		/// Rebuilds the list while keeping the previous selection where possible. Custom entries
		/// use the UISettings.UvBackgroundImages key as their item key, and
		/// OnBackgroundComboChanged treats that key as a file path. If the old key no longer
		/// matches any item, the selection falls back to "No background".
		/// </summary>
		private void FillBackgroundsCombo()
		{
			var prevselection = m_bgCombo.SelectedKey;
			m_bgCombo.Items.Clear();
			m_bgCombo.Items.Add(I18n.Tr("No background"));
			m_bgCombo.Items.Add(I18n.Tr("Material"));
			m_bgCombo.Items.Add(I18n.Tr("UV grid"));
			foreach (var item in UISettings.UvBackgroundImages)
			{
				m_bgCombo.Items.Add(item.Value, item.Key);
			}

			m_bgCombo.SelectedKey = prevselection;
			if (m_bgCombo.SelectedKey == null)
			{
				m_bgCombo.SelectedIndex = NoBackgroundIdx;
			}
		}

		/// <summary>
		/// Also called with null arguments from UpdateSelection, so a Material background is
		/// refetched for the newly loaded storage. For example, index 1 fetches the material
		/// texture and enables the conduit with it, while index 0 clears the bitmap but leaves the
		/// conduit's enabled state unchanged.
		/// </summary>
		private void OnBackgroundComboChanged(object? sender, EventArgs e)
		{
			m_selectedBgIdx = m_bgCombo.SelectedIndex;
			if (m_selectedBgIdx == MaterialBackgroundIdx)
			{
				m_selectedBgBmp = MaterialUtils.GetUvStorageTexture(m_doc, m_uvcontroller.UvStorage);
			}

			if (m_selectedBgIdx == UVGridBackgroundndIdx)
			{
				m_previewConduit.SetBitmap(m_uvgridBmp);
				m_previewConduit.Enabled = true;
			}
			else if (m_selectedBgIdx == MaterialBackgroundIdx)
			{
				m_previewConduit.SetBitmap(m_selectedBgBmp);
				m_previewConduit.Enabled = true;
			}
			else if (m_selectedBgIdx == NoBackgroundIdx)
			{
				m_selectedBgBmp = null;
				m_previewConduit.SetBitmap(null);
			}
			else
			{
				// Index 3 and above: the selected key is used as an image path, and a path whose
				// file is missing leaves the previous bitmap in place.
				var path = m_bgCombo.SelectedKey;
				// This early return also skips the Invalidate at the end of the method.
				if (path == null) return;
				if (File.Exists(path))
				{
					m_selectedBgBmp = new Bitmap(path);
					m_previewConduit.SetBitmap(m_selectedBgBmp);
					m_previewConduit.Enabled = true;
				}
			}

			m_interactionArea.Invalidate();
		}

		private void OnAddToModelClick(object? sender, EventArgs e)
		{
			// The command singleton receives its meshes and materials before it runs. The "_"
			// prefix makes Rhino resolve the English command name whatever the UI language.
			var bakeCmd = AddUvsToModelCmd.Instance;
			bakeCmd.MeshesToBake = m_uvcontroller.GenerateUvMeshes(m_doc, out var materials);
			bakeCmd.MaterialsToBake = materials;
			RhinoApp.RunScript("_" + bakeCmd.EnglishName, false);
		}

		private void OnSetTexelDensityClick(object? sender, EventArgs e)
		{
			// Pending edits are written to the document first so the texel-density command works
			// on current UVs. ForceMeshLoad then reloads the storage from the changed objects.
			ApplyUvChangesCmd.Instance.ObjectsToBake = m_uvcontroller.WriteBackUvs();
			RhinoApp.RunScript("_" + ApplyUvChangesCmd.Instance.EnglishName, false);
			RhinoApp.RunScript("_" + SetTexelDensityCmd.Instance.EnglishName, false);
			ForceMeshLoad();
		}

		private void OnScaleCanvasClick(object? sender, EventArgs e)
		{
			// Same sequence as texel density: write back, run the canvas-size command, then reload
			// the meshes from the document.
			ApplyUvChangesCmd.Instance.ObjectsToBake = m_uvcontroller.WriteBackUvs();
			RhinoApp.RunScript("_" + ApplyUvChangesCmd.Instance.EnglishName, false);
			RhinoApp.RunScript("_" + ScaleUvCanvasCmd.Instance.EnglishName, false);
			ForceMeshLoad();
		}

		private void OnWarpButtonClick(object? sender, EventArgs e)
		{
			// The dialog opens at the mouse position and is disposed when ShowSemiModal returns.
			using (var warpDialog = new UvWarpDialog(new Eto.Drawing.Point(Mouse.Position), m_uvcontroller.WarpController))
			{
				warpDialog.ShowSemiModal(m_doc, this);
			}
		}

		private void OnBrushValueChanged(object? sender, EventArgs e)
		{
			// The stepper's value is converted to float for the stored brush radius setting.
			UISettings.UvBrushRadius = Convert.ToSingle(m_brushSize.Value);
		}

		private void OnLiveUnwrapChecked(object? sender, EventArgs e)
		{
			m_uvcontroller.EnableLiveUnwrapping(m_liveUnwrapItem.Checked);
		}

		private void OnUnwrapClicked(object? sender, EventArgs e)
		{
			UnrwapSelection();
		}

		/// <summary>
		/// Also callable from outside the panel. The Invalidate repaints the editor after the
		/// unwrap command has run.
		/// </summary>
		internal void UnrwapSelection()
		{
			RhinoApp.RunScript("_" + UnwrapMeshCmd.Instance.EnglishName, false);
			m_interactionArea.Invalidate();
		}

		private void OnLayoutClicked(object? sender, EventArgs e)
		{
			RhinoApp.RunScript("_" + LayoutUvsCmd.Instance.EnglishName, false);
			m_interactionArea.Invalidate();
		}

		private void OnUvClicked(object? sender, EventArgs e)
		{
			m_uvContextMenu.Show(m_uvsButton);
		}

		private void OnSelectionClick(object? sender, EventArgs e)
		{
			m_selectContextMenu.Show(m_selectBtn);
		}

		private void OnExportClick(object? sender, EventArgs e)
		{
			// Nothing is exported when no UVs are loaded. The chosen file name, with its pdf or
			// 3dm extension, is passed unchanged to the controller.
			if (m_uvcontroller.UvStorage.Count == 0)
				return;
			var dialog = new Rhino.UI.SaveFileDialog
			{
				Filter = "PDF files (*.pdf)|*.pdf|Rhino files (*.3dm)|*.3dm",
			};
			if (!dialog.ShowSaveDialog()) return;
			m_uvcontroller.ExportLayout(m_doc, dialog.FileName);
		}

		private void SetBrushUiVisibility(bool vs)
		{
			m_brushSize.Visible = vs;
			m_brushLabel.Visible = vs;
		}

		private void OnSelectionCheckedStatusChanged(object? sender, EventArgs e)
		{
			// If no style item is checked, SelStyle and the brush and warp controls stay as they
			// were. Only the warp style shows the warp button, while both brush and warp show the
			// radius controls.
			if (m_brushSelectionItem.Checked)
			{
				m_uvcontroller.SelStyle = SelectionStyle.Brush;
				SetBrushUiVisibility(true);
				m_warpBttn.Visible = false;
			}
			else if (m_rectSelectionItem.Checked)
			{
				m_uvcontroller.SelStyle = SelectionStyle.Rect;
				SetBrushUiVisibility(false);
				m_warpBttn.Visible = false;
			}
			else if (m_warpBrushItem.Checked)
			{
				m_uvcontroller.SelStyle = SelectionStyle.Warp;
				SetBrushUiVisibility(true);
				m_warpBttn.Visible = true;
			}


			if (m_allVertexRadioItem.Checked)
			{
				m_uvcontroller.SelVertices = SelectionVertices.All;
			}
			else if (m_edgeVertRadioItem.Checked)
			{
				m_uvcontroller.SelVertices = SelectionVertices.Edges;
			}
			else if (m_innerVertRadioItem.Checked)
			{
				m_uvcontroller.SelVertices = SelectionVertices.Inners;
			}
			else if (m_islandRadioItem.Checked)
			{
				m_uvcontroller.SelVertices = SelectionVertices.Island;
			}

			m_interactionArea.Invalidate();
		}

		/// <summary>
		/// Pushes the editor's vertex selection back to the document objects. Storage entries are
		/// grouped by RhinoId, so each object is looked up once with all of its meshes; for
		/// example, storage [A, B, A] gives A two entries and B one.
		/// </summary>
		private void OnSelectOnDocClicked(object? sender, EventArgs e)
		{
			if (m_uvcontroller.UvStorage.Count == 0)
				return;
			// Called without force, so at most this records a pending refresh and does not reload
			// the storage being iterated below.
			UpdateSelection();
			var meshGroups = new Dictionary<Guid, List<UvUtils.MeshStorage>>();
			foreach (var meshData in m_uvcontroller.UvStorage)
			{
				var id = meshData.RhinoId;
				if (meshGroups.TryGetValue(id, out var meshlist))
				{
					meshlist.Add(meshData);
				}
				else
				{
					meshGroups[id] = new List<UvUtils.MeshStorage> { meshData };
				}
			}


			foreach (var meshGrp in meshGroups)
			{
				var baked = m_doc.Objects.Find(meshGrp.Key);
				UvUtils.MarkSelectedVerts(baked, meshGrp.Value);
			}

			m_interactionArea.Invalidate();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// The B key has the same effect as pressing Apply.
			if (e.Key == Keys.B)
			{
				OnApplyClicked(null, null);
			}
		}

		private void OnApplyClicked(object? sender, EventArgs e)
		{
			// WriteBackUvs gives the objects to update, and ApplyUvChangesCmd commits them. The
			// dirty highlight is only cleared after the command has run.
			ApplyUvChangesCmd.Instance.ObjectsToBake = m_uvcontroller.WriteBackUvs();
			RhinoApp.RunScript("_" + ApplyUvChangesCmd.Instance.EnglishName, false);
			m_interactionArea.Invalidate();
			ClearDirty();
		}

		private void OnUnweldClicked(object? sender, EventArgs e)
		{
			// Unwelding works like Apply, except the objects to commit come from UnweldOnSelected
			// instead of WriteBackUvs.
			ApplyUvChangesCmd.Instance.ObjectsToBake = m_uvcontroller.UnweldOnSelected();
			RhinoApp.RunScript("_" + ApplyUvChangesCmd.Instance.EnglishName, false);
			m_interactionArea.Invalidate();
			ClearDirty();
		}

		private void OnEndCommand(object? sender, CommandEventArgs e)
		{
			// The pending flag is cleared even when the panel is hidden, so a later command end
			// does not reload stale changes.
			if (!m_refreshSelection)
				return;
			m_refreshSelection = false;
			if (!Panels.IsPanelVisible(ThisId))
				return;
			UpdateSelection(true);
		}

		/// <summary>
		/// Selection events force a reload only when no command is running. During a command the
		/// reload is deferred to OnEndCommand.
		/// </summary>
		public static void OnObjectDeselected(object? sender, RhinoObjectSelectionEventArgs e)
		{
			UpdateSelection(e.Document, !Rhino.Commands.Command.InCommand());
		}

		public static void OnDeselectAllObjects(object? sender, RhinoDeselectAllObjectsEventArgs e)
		{
			UpdateSelection(e.Document, !Rhino.Commands.Command.InCommand());
		}

		public static void OnObjectSelected(object? sender, RhinoObjectSelectionEventArgs e)
		{
			// The selected objects are passed along so sub-object selections, which leave
			// GetSelectedObjects empty, can still be resolved to their parent objects.
			UpdateSelection(e.Document, !Rhino.Commands.Command.InCommand(), e.RhinoObjects);
		}

		public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
		{
			// Loaded meshes are dropped and the conduit turned off. PanelShown rebuilds both with
			// a forced UpdateSelection.
			m_uvcontroller.UvStorage.Clear();
			m_previewConduit.Enabled = false;
		}

		public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
		{
			m_uvcontroller.UvStorage.Clear();
			m_previewConduit.Enabled = false;
		}

		public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
		{
			UpdateSelection(true);
			m_previewConduit.Enabled = true;
		}

		internal static void OnCloseDocument(RhinoDoc document)
		{
			// Afterwards, static selection handlers no longer reach a panel for this document.
			if (s_instances.TryGetValue(document.RuntimeSerialNumber, out var p))
			{
				s_instances.Remove(document.RuntimeSerialNumber);
			}
		}

		/// <summary>
		/// Does nothing when the document has no registered panel.
		/// </summary>
		public static void UpdateSelection(RhinoDoc doc, bool force = false, RhinoObject[]? selectedSubObjects = null)
		{
			if (s_instances.TryGetValue(doc.RuntimeSerialNumber, out var p))
			{
				p.UpdateSelection(force, selectedSubObjects);
			}
		}

		/// <summary>
		/// Compares by position, so order matters. UvStorage can hold several entries per object,
		/// so selection [A] against storage [A, A] counts 1 against 2 and is treated as different.
		/// An empty selection with empty storage counts as the same.
		/// </summary>
		private bool IsSameSelection(List<RhinoObject> toSelect)
		{
			if (m_uvcontroller.UvStorage.Count != toSelect.Count)
				return false;

			for (var i = 0; i < toSelect.Count; i++)
			{
				var rh = toSelect[i];
				var uv = m_uvcontroller.UvStorage[i];
				if (!rh.Id.Equals(uv.RhinoId))
					return false;
			}

			return true;
		}

		public void UpdateSelection(bool force = false, RhinoObject[]? selectedSubObjects = null)
		{
			List<RhinoObject> sel = new(m_doc.Objects.GetSelectedObjects(false, false));
			Dictionary<RhinoObject, HashSet<int>> selectedVertices = new();
			// Falls back to the parents of selected sub-objects only when no whole objects are
			// selected.
			if (sel.Count == 0 && selectedSubObjects != null)
			{
				sel = CollectSelectedSubObjectsParents(selectedSubObjects);
			}

			if ((IsSameSelection(sel)) && !force)
				return;

			// While the panel is hidden, only the conduit's meshes are cleared. The controller's
			// storage is left as it is.
			if (!Panels.IsPanelVisible(ThisId, true))
			{
				m_previewConduit.Meshes.Clear();
				return;
			}

			// Non-forced calls only mark the refresh, which OnEndCommand later completes with
			// force.
			if (!force)
			{
				m_refreshSelection = true;
				return;
			}

			m_refreshSelection = false;
			// Live unwrap is switched off before the controller is cleared, so it does not keep
			// running against meshes that are being replaced.
			m_liveUnwrapItem.Checked = false;
			m_uvcontroller.Clear();
			// The order is deliberate: the complicated-mesh prompt is checked first, then missing
			// texture coordinates, and only otherwise are the meshes loaded. In both delayed cases
			// the storage stays empty.
			if (UvUtils.IsComplicated(sel, false, out var messg, out var okBtnLabel) && AskToLoad)
			{
				m_uvcontroller.RequireDelayLoad = DelayedActionOptions.ComplicatedMeshes;
				m_uvcontroller.DelayedLoadMessage = messg;
				m_uvcontroller.DelayedLoadButtonMsg = okBtnLabel;
			}
			else if (!UvUtils.HasTextureCoords(sel, false, out messg, out okBtnLabel))
			{
				m_uvcontroller.RequireDelayLoad = DelayedActionOptions.NoUvAvailable;
				m_uvcontroller.DelayedLoadMessage = messg;
				m_uvcontroller.DelayedLoadButtonMsg = okBtnLabel;
			}
			else
			{
				foreach (var selObj in sel)
				{
					var retVal = UvUtils.GetUvMeshCoords(selObj, false, false);
					if (retVal != null && retVal.Count > 0)
					{
						m_uvcontroller.UvStorage.AddRange(retVal);
					}
				}

				m_uvcontroller.DelayedLoadMessage = "";
				m_uvcontroller.DelayedLoadButtonMsg = "";
				m_uvcontroller.RequireDelayLoad = DelayedActionOptions.None;
			}

			// The conduit is refreshed even when loading was delayed, so the viewport also drops
			// the old meshes.
			m_previewConduit.ProcessMeshes(m_uvcontroller.UvStorage);
			OnBackgroundComboChanged(null, null);
			m_interactionArea.Invalidate();
		}

		/// <summary>
		/// Removes duplicates by Id, keeping the first object seen for each; for example, [A, A, B]
		/// gives one A and one B.
		/// </summary>
		private List<RhinoObject> CollectSelectedSubObjectsParents(RhinoObject[] selectedSubObjects)
		{
			Dictionary<Guid, RhinoObject> selObj = new();
			foreach (var obj in selectedSubObjects)
			{
				if (!selObj.ContainsKey(obj.Id))
				{
					selObj[obj.Id] = obj;
				}
			}

			return new List<RhinoObject>(selObj.Values);
		}

		/// <summary>
		/// Loads the selected objects without the complicated-mesh or texture-coordinate checks and
		/// resets the delay state. This is used after commands that change UVs in the document.
		/// </summary>
		internal void ForceMeshLoad()
		{
			var sel = m_doc.Objects.GetSelectedObjects(false, false);
			m_liveUnwrapItem.Checked = false;
			m_uvcontroller.UvStorage.Clear();
			foreach (var selObj in sel)
			{
				var uvmesh = UvUtils.GetUvMeshCoords(selObj, false, false);
				if (uvmesh != null && uvmesh.Count > 0)
				{
					m_uvcontroller.UvStorage.AddRange(uvmesh);
				}
			}

			m_uvcontroller.DelayedLoadMessage = "";
			m_uvcontroller.RequireDelayLoad = DelayedActionOptions.None;
			m_interactionArea.Invalidate();
		}


		/// <summary>
		/// Live unwrapping is stopped while the storage is read and drawn, then restarted. The
		/// document views are redrawn so the conduit preview matches the editor.
		/// </summary>
		void OnPaint(object? sender, PaintEventArgs e)
		{
			try
			{
				m_uvcontroller.StopLiveUnwrapping();
				m_previewConduit.ProcessMeshes(m_uvcontroller.UvStorage);
				var bounds = m_interactionArea.Bounds;
				if (m_bitmap != null)
				{
					// A size mismatch disposes the buffer, and a new one matching the drawable's
					// bounds is created just below.
					if (m_bitmap.Width != bounds.Width || m_bitmap.Height != bounds.Height)
					{
						m_bitmap.Dispose();
						m_bitmap = null!;
					}
				}

				if (m_bitmap == null)
				{
					m_bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgba);
				}

				Bitmap bg = null;
				// The grid index draws m_uvgridBmp. Every other index uses m_selectedBgBmp, which
				// is null for "No background".
				if (m_selectedBgIdx == UVGridBackgroundndIdx)
				{
					bg = m_uvgridBmp;
				}
				else
				{
					bg = m_selectedBgBmp;
				}

				m_uvcontroller.DrawUvs(m_bitmap, bg);
				e.Graphics.DrawImage(m_bitmap, 0, 0);
				m_uvcontroller.DrawOverlay(e.Graphics, bounds);
				m_uvcontroller.StartLiveUnwrapping();
				m_doc.Views.Redraw();
			}
			catch (Exception ex)
			{
				Log.Error("Error while painting UV editor: " + ex.Message, "UvEditorPanel.cs", 648);
				Log.Error(ex.StackTrace, "UvEditorPanel.cs", 649);
			}
		}

		internal void ShowUvMenu(Eto.Drawing.PointF location)
		{
			m_uvContextMenu.Show(location);
		}

		internal void ShowSelectionMenu(Eto.Drawing.PointF location)
		{
			m_selectContextMenu.Show(location);
		}

		/// <summary>
		/// Highlights the Apply button to show there are edits not yet written back. ClearDirty
		/// restores the system colours.
		/// </summary>
		internal void MarkDirty()
		{
			m_applyBtn.TextColor = Eto.Drawing.Color.FromArgb(0, 0, 0, 255);
			m_applyBtn.BackgroundColor = Eto.Drawing.Color.FromArgb(255, 203, 0, 255);
			m_isDirty = true;
		}

		internal void ClearDirty()
		{
			if (m_isDirty)
			{
				m_applyBtn.BackgroundColor = Eto.Drawing.SystemColors.ControlBackground;
				m_applyBtn.TextColor = Eto.Drawing.SystemColors.ControlText;
				m_isDirty = false;
			}
		}

		/// <summary>
		/// Applies background settings to every open panel: it rebuilds each combo and reloads the
		/// grid image when the configured file exists.
		/// </summary>
		public static void RefreshBackgrounds()
		{
			foreach (var p in s_instances)
			{
				p.Value.FillBackgroundsCombo();
				if (!String.IsNullOrEmpty(UISettings.UvGridImage) && File.Exists(UISettings.UvGridImage))
				{
					p.Value.m_uvgridBmp = new Bitmap(UISettings.UvGridImage);
				}
			}
		}


		/// <summary>
		/// The first item passed into each RadioMenuItem constructor ties the later items into its
		/// group, and that first item starts checked. In the toolbar row, the null entry is a
		/// spacer that pushes Apply to the far end. The second row takes the remaining height for
		/// the drawing area.
		/// </summary>
		void InitializeComponent()
		{
			Padding = 4;

			m_rectSelectionItem = new RadioMenuItem { Checked = true };
			m_brushSelectionItem = new RadioMenuItem(m_rectSelectionItem);
			m_warpBrushItem = new RadioMenuItem(m_rectSelectionItem);

			m_allVertexRadioItem = new RadioMenuItem { Checked = true };
			m_edgeVertRadioItem = new RadioMenuItem(m_allVertexRadioItem);
			m_innerVertRadioItem = new RadioMenuItem(m_allVertexRadioItem);
			m_islandRadioItem = new RadioMenuItem(m_allVertexRadioItem);

			m_selectFromDocItem = new ButtonMenuItem { };
			m_straightenVerticesItem.Items.Add(m_straightenFitLine);
			m_straightenVerticesItem.Items.Add(m_straightenX);
			m_straightenVerticesItem.Items.Add(m_straightenY);

			m_brushLabel = new Label { Height = m_bgCombo.Height };
			m_brushSize = new NumericStepper { Height = m_bgCombo.Height };

			Content = new TableLayout
			{
				Spacing = new Eto.Drawing.Size(0, 0),
				Padding = 1,
				Rows =
				{
					new TableRow
					{
						Cells =
						{
							new StackLayout
							{
								Spacing = 2, Orientation = Orientation.Horizontal,
								Items =
								{
									m_unwrapBtn, m_layoutBtn, m_uvsButton, m_selectBtn, m_exportBtn, m_bgCombo,
									m_brushLabel,
									m_brushSize, m_warpBttn,
									null,
									m_applyBtn
								}
							}
						}
					},
					new TableRow
					{
						ScaleHeight = true,
						Cells =
						{
							new GroupBox
							{
								Padding = 0,
								Content = new DynamicLayout
								{
									Rows = { m_interactionArea },
								},
							}
						}
					}
				}
			};
		}
	}
}
