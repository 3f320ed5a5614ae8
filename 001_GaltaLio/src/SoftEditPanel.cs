/*
 * Builds a docked Eto panel, registered once per Rhino document in s_instances by
 * RuntimeSerialNumber. Its mode, color, radius and distance controls write straight into static
 * SoftEditGripContainer settings, and the mode, color and radius choices are also stored in the
 * plugin settings, which PanelShown reads back. The static selection handlers find the panel for
 * the event's document and call FillPanel with the current selection. FillPanel rebuilds the whole
 * layout and adds a vertex group row for each mesh or SubD. Each object's group choice lives in
 * m_softEditObjects across rebuilds, and the Edit button turns those choices into weight maps
 * before running the grip command.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace GaltaLio
{
	/// <summary>
	/// Panel to define soft edit gizmo parameters
	/// </summary>
	[System.Runtime.InteropServices.Guid("4D6843B3-2E3F-497E-A65C-CACD21BF3C95")]
	public class SoftEditPanel : Eto.Forms.Panel, IPanel
	{
		/// <summary>
		/// required ID of this panel
		/// </summary>
		public static readonly System.Guid ThisId = new System.Guid("4D6843B3-2E3F-497E-A65C-CACD21BF3C95");

		/// <summary>
		/// Holds one object's vertex group choice; GetWeightDictionary reads GroupsIds[0] and
		/// Invert from it.
		/// </summary>
		class SoftEditObject : IVertexGroupController
		{
			/// <summary>
			/// Starts as a one-element array holding Guid.Empty, so GroupsIds[0] can be read for an
			/// object before any group is chosen.
			/// </summary>
			public System.Guid[] GroupsIds { get; set; } = new System.Guid[] { System.Guid.Empty };

			public bool Invert { get; set; }

			/// <summary>
			/// Appends one row, built by VertexGroupUtils with this object as its controller, to
			/// the caller's table; FillPanel calls this on every rebuild, so the object is reused
			/// while its row is created anew each time.
			/// </summary>
			public void AppendVertexGroupUI(Guid objId, Eto.Forms.TableLayout control, Rhino.RhinoDoc doc)
			{
				// Group
				VertexGroupsUI relaxLayout = VertexGroupUtils.CreateVertexGroupUI(this, doc, objId);

				var groupControl = control;
				groupControl.Rows.Add(relaxLayout);
			}
		}
		#region members
		/// <summary>
		/// Lets the static selection handlers reach the panel of a given document; the constructor
		/// overwrites any earlier entry for the same document and OnCloseDocument drops it.
		/// </summary>
		static Dictionary<uint, SoftEditPanel> s_instances = new Dictionary<uint, SoftEditPanel>();

		/// <summary>
		/// Keyed by object Id; an entry is added when an object first appears in FillPanel and is
		/// never removed here, so GetWeightDictionary also covers objects that are no longer
		/// selected.
		/// </summary>
		Dictionary<Guid, SoftEditObject> m_softEditObjects = new Dictionary<Guid, SoftEditObject>();
		#endregion
		public SoftEditPanel(Rhino.RhinoDoc doc)
		{
			s_instances[doc.RuntimeSerialNumber] = this;

			m_doc = doc;

			// Builds the base layout around the field-initialized controls; the items and handlers
			// added below go on the same control instances that the layout already holds.
			FillPanel();


			// Create UI components
			this.m_mergeBtn.Height = 23;
			this.m_mergeBtn.Width = 23;
			this.m_mergeBtn.Image = Resources.CollapseIcon;

			m_kindDropDown.Items.Add(Callavo.I18n.Tr("Smooth"));
			m_kindDropDown.Items.Add(Callavo.I18n.Tr("Linear"));
			m_kindDropDown.Items.Add(Callavo.I18n.Tr("Sphere"));
			m_kindDropDown.Items.Add(Callavo.I18n.Tr("Constant"));
			m_kindDropDown.Items.Add(Callavo.I18n.Tr("Noise"));
			// Index 0 is selected before the handler is attached, so no mode is written to the
			// settings here; PanelShown sets the stored mode later.
			m_kindDropDown.SelectedIndex = 0;
			m_kindDropDown.SelectedIndexChanged += this.OnModeChange;

			m_showColor.Items.Add(Callavo.I18n.Tr("None"));
			m_showColor.Items.Add(Callavo.I18n.Tr("Selected"));
			m_showColor.Items.Add(Callavo.I18n.Tr("Heat map"));
			// The cast selects the item whose position equals the numeric SoftEditColors value, so
			// the item order must match the index mapping in OnShowColorCheckedChanged and
			// PanelShown.
			m_showColor.SelectedIndex = (int)SoftEditGripContainer.ShowColors;
			m_showColor.SelectedIndexChanged += OnShowColorCheckedChanged;

			// Set before ValueChanged is attached, so this starting value is not written back to
			// the settings.
			m_radiusStepper.Value = SoftEditGripContainer.Radius;
			m_radiusStepper.ValueChanged += OnRadiusChanged;

			m_editButton.Text = Callavo.I18n.Tr("Edit");
			m_editButton.Click += this.OnEditClicked;

			this.m_mergeBtn.Click += this.OnMergeClicked;


		}

		/// <summary>
		/// Returns one weight map per tracked object, keyed by object Id. Objects that are gone
		/// from the document, or are neither a mesh nor a SubD, are left out, and a null document
		/// yields an empty dictionary.
		/// </summary>
		private Dictionary<Guid, Dictionary<int, float>> GetWeightDictionary(Rhino.RhinoDoc doc)
		{
			Dictionary<Guid, Dictionary<int, float>> result = new Dictionary<Guid, Dictionary<int, float>>();

			if (doc == null)
			{
				return result;
			}

			foreach (var item in m_softEditObjects)
			{
				var editable = item.Value;


				if (editable.GroupsIds == null)
					continue;

				var obj = doc.Objects.Find(item.Key);
				if (obj == null)
					continue;

				Mesh mesh = obj.Geometry as Mesh;

				if (mesh == null)
				{
					var subD = obj.Geometry as SubD;
					if (subD != null)
					{
						// A SubD is handed to GetWeightMap as a mesh made from its control net.
						mesh = Mesh.CreateFromSubDControlNet(subD);
					}
				}


				if (mesh == null)
				{
					// Not a mesh
					continue;
				}

				// Only the first group id is used; Invert is passed along for GetWeightMap to
				// apply.
				var weightMap = VertexGroupUtils.GetWeightMap(doc, item.Key, mesh, editable.GroupsIds[0], editable.Invert);

				result[item.Key] = weightMap;
			}
			return result;
		}

		private void OnShowColorCheckedChanged(object sender, EventArgs e)
		{
			// Indices follow the item order set in the constructor; any other index, such as -1
			// with nothing selected, leaves ShowColors unchanged but still stores it and redraws.
			switch (m_showColor.SelectedIndex)
			{
				case 0:
					SoftEditGripContainer.ShowColors = SoftEditColors.None;
					break;
				case 1:
					SoftEditGripContainer.ShowColors = SoftEditColors.Selection;
					break;
				case 2:
					SoftEditGripContainer.ShowColors = SoftEditColors.Heatmap;
					break;
			}

			GaltaLioPlugin.Instance.Settings.SetEnumValue("show-colors", SoftEditGripContainer.ShowColors);
			// Redraws the document's views so the new color setting shows at once.
			this.m_doc.Views.Redraw();
		}
		#region privates
		void OnMergeClicked(Object sender, EventArgs e)
		{
			// The leading underscore runs the command by its English name whatever the interface
			// language.
			string cmd = "_" + MergeGripsCmd.Instance.EnglishName;
			RhinoApp.RunScript(cmd, false);
		}

		void OnEditClicked(Object sender, EventArgs e)
		{
			// The weight maps are computed at click time and stored on the static container before
			// the command runs, so the command sees the group choices as they stand now.
			SoftEditGripContainer.WeightMap = GetWeightDictionary(this.m_doc);

			string cmd = "_" + ShowSoftEditGripsCmd.Instance.EnglishName;
			RhinoApp.RunScript(cmd, false);
		}

		void OnRadiusChanged(Object sender, EventArgs e)
		{
			SoftEditGripContainer.Radius = m_radiusStepper.Value;

			// Stored under "radius", the key PanelShown reads back with a default of 50.
			GaltaLioPlugin.Instance.Settings.SetDouble("radius", SoftEditGripContainer.Radius);

			this.m_doc.Views.Redraw();
		}

		void OnModeChange(Object sender, EventArgs e)
		{
			// Uses the same index-to-mode order as the constructor's items and the switch in
			// PanelShown; an unmatched index leaves Mode unchanged but still saves it.
			switch (m_kindDropDown.SelectedIndex)
			{
				case 0:
					SoftEditGripContainer.Mode = SoftEditMode.Smooth;
					break;
				case 1:
					SoftEditGripContainer.Mode = SoftEditMode.Linear;
					break;
				case 2:
					SoftEditGripContainer.Mode = SoftEditMode.Sphere;
					break;
				case 3:
					SoftEditGripContainer.Mode = SoftEditMode.Constant;
					break;
				case 4:
					SoftEditGripContainer.Mode = SoftEditMode.Noise;
					break;
			}
			GaltaLioPlugin.Instance.Settings.SetEnumValue("edit-mode", SoftEditGripContainer.Mode);
		}

		void IPanel.PanelShown(uint documentSerialNumber, ShowPanelReason reason)
		{
			// Restores the stored choices each time the panel is shown, defaulting to Selection
			// colors, radius 50 and Smooth mode. Each container value is set before its control,
			// so any change handler the control fires reads and re-saves that same value.
			SoftEditColors showColors = GaltaLioPlugin.Instance.Settings.GetEnumValue<SoftEditColors>("show-colors", SoftEditColors.Selection);
			SoftEditGripContainer.ShowColors = showColors;
			switch (showColors)
			{
				case SoftEditColors.None:
					m_showColor.SelectedIndex = 0;
					break;
				case SoftEditColors.Selection:
					m_showColor.SelectedIndex = 1;
					break;
				case SoftEditColors.Heatmap:
					m_showColor.SelectedIndex = 2;
					break;
			}

			var radius = GaltaLioPlugin.Instance.Settings.GetDouble("radius", 50.0);
			SoftEditGripContainer.Radius = radius;
			m_radiusStepper.Value = radius;

			var editMode = GaltaLioPlugin.Instance.Settings.GetEnumValue<SoftEditMode>("edit-mode", SoftEditMode.Smooth);
			SoftEditGripContainer.Mode = editMode;
			switch (editMode)
			{
				case SoftEditMode.Smooth:
					m_kindDropDown.SelectedIndex = 0;
					break;
				case SoftEditMode.Linear:
					m_kindDropDown.SelectedIndex = 1;
					break;
				case SoftEditMode.Sphere:
					m_kindDropDown.SelectedIndex = 2;
					break;
				case SoftEditMode.Constant:
					m_kindDropDown.SelectedIndex = 3;
					break;
				case SoftEditMode.Noise:
					m_kindDropDown.SelectedIndex = 4;
					break;
			}
		}

		void IPanel.PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
		{ }

		void IPanel.PanelClosing(uint documentSerialNumber, bool onCloseDocument)
		{ }

		/// <summary>
		/// GetSelectedObjects, with lights and grips excluded, returns the whole current selection
		/// and not just the objects in the event, so the panel is rebuilt for everything selected.
		/// </summary>
		public static void OnObjectSelected(object sender, RhinoObjectSelectionEventArgs e)
		{
			SoftEditPanel panel;
			if (s_instances.TryGetValue(e.Document.RuntimeSerialNumber, out panel))
			{
				var result = e.Document.Objects.GetSelectedObjects(false, false);
				panel.FillPanel(result);
			}
		}

		/// <summary>
		/// Rebuilds from whatever stays selected after the deselection.
		/// </summary>
		public static void OnDeselectObjects(object sender, RhinoObjectSelectionEventArgs e)
		{
			SoftEditPanel panel;
			if (s_instances.TryGetValue(e.Document.RuntimeSerialNumber, out panel))
			{
				var result = e.Document.Objects.GetSelectedObjects(false, false);
				panel.FillPanel(result);
			}
		}

		/// <summary>
		/// After a deselect-all the query returns an empty selection, so FillPanel shows only the
		/// base layout.
		/// </summary>
		public static void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
		{
			SoftEditPanel panel;
			if (s_instances.TryGetValue(e.Document.RuntimeSerialNumber, out panel))
			{
				var result = e.Document.Objects.GetSelectedObjects(false, false);
				panel.FillPanel(result);
			}
		}

		/// <summary>
		/// Removes the closing document's panel from the registry so the static handlers no longer
		/// reach it.
		/// </summary>
		internal static void OnCloseDocument(RhinoDoc document)
		{
			SoftEditPanel panel;
			if (s_instances.TryGetValue(document.RuntimeSerialNumber, out panel))
			{
				s_instances.Remove(document.RuntimeSerialNumber);
			}
		}

		/// <summary>
		/// Rebuilds Content from scratch on every call, reusing the field controls but creating a
		/// new radius-mode drop-down. With null or an empty list it shows only the settings block
		/// and buttons; a selection holding a mesh or SubD adds the vertex group section below
		/// them.
		/// </summary>
		private void FillPanel(IEnumerable<RhinoObject> objs = null)
		{
			m_radiusCombo = new Eto.Forms.DropDown();
			m_radiusCombo.Width = 70;
			m_radiusCombo.Items.Add(Callavo.I18n.Tr("Radius"));
			m_radiusCombo.Items.Add(Callavo.I18n.Tr("Edge"));

			// Item positions 0 and 1 are cast to and from SoftEditDistance, so the item order must
			// match that enum's numeric values; unlike the other settings, this one is not saved
			// to the plugin settings.
			m_radiusCombo.SelectedIndex = (int)SoftEditGripContainer.DistanceMode;
			m_radiusCombo.SelectedKeyChanged += (s, e) =>
			{
				SoftEditGripContainer.DistanceMode = (SoftEditDistance)m_radiusCombo.SelectedIndex;
			};

			m_containerGroup = new Eto.Forms.GroupBox()
			{
				Text = Callavo.I18n.Tr("Soft edit"),

				Content = new Eto.Forms.TableLayout()
				{

					Padding = new Padding(ThisSpacing),
					Spacing = new Eto.Drawing.Size(ThisSpacing, ThisSpacing),
					Rows = { new Eto.Forms.TableRow()
							{
								Cells = {m_modeLbl,
										m_kindDropDown
								}
							},
							new Eto.Forms.TableRow()
							{
								Cells = {
									 m_radiusCombo,
									 m_radiusStepper
								}
							},
							new Eto.Forms.TableRow()
							{
								Cells = { m_colorLbl, m_showColor }
							}
					}
				}
			};

			// Puts the settings group on top, then a horizontal row whose leading null item takes
			// the spare width, pushing Merge and Edit to the right.
			var panelLayout = new Eto.Forms.DynamicLayout()
			{
				Padding = new Eto.Drawing.Padding(ThisSpacing),
				Rows = {
					m_containerGroup,
					new StackLayout
					{
						Orientation = Orientation.Horizontal,
						Padding = new Padding(ThisSpacing),
						Spacing = ThisSpacing,
						Items = { null, m_mergeBtn, m_editButton}
					},
				}
			};
			// Assigned even when a selection follows, so a selection without meshes or SubDs ends
			// with this simpler layout.
			this.Content =
				new Eto.Forms.TableLayout()
				{

					Padding = new Padding(ThisSpacing),
					Spacing = new Eto.Drawing.Size(ThisSpacing, ThisSpacing),
					Rows = {
						panelLayout
					}
				};


			if (objs == null)
			{
				return;
			}

			List<RhinoObject> relaxableObjects = new List<RhinoObject>();
			// Keeps only meshes and SubDs; other geometry gets no vertex group row.
			foreach (var obj in objs)
			{
				// Add supported geometires / system to the UI.
				if (obj.Geometry.ObjectType == ObjectType.Mesh || obj.Geometry.ObjectType == ObjectType.SubD)
				{
					relaxableObjects.Add(obj);
				}
				else
				{
					// Unsupported geometry.
				}
			}

			// No meshes to relax, we dont create a UI
			if (relaxableObjects.Count == 0)
			{
				return;
			}

			var vertexGroupGbox = new Eto.Forms.GroupBox()
			{
				Text = Callavo.I18n.Tr("Vertex groups")
			};


			var vertexGroupControl = new Eto.Forms.TableLayout()
			{
				Padding = new Padding(ThisSpacing),
				Spacing = new Eto.Drawing.Size(ThisSpacing, ThisSpacing)
			};
			foreach (var obj in relaxableObjects)
			{
				if (obj.Geometry.ObjectType == ObjectType.Mesh || obj.Geometry.ObjectType == ObjectType.SubD)
				{
					SoftEditObject relaxObject = null;
					// Reusing the stored object keeps its group choice when the same object is
					// selected again; a new object starts with the Guid.Empty group.
					if (m_softEditObjects.TryGetValue(obj.Id, out var innerVal))
					{
						relaxObject = innerVal;
						relaxObject.AppendVertexGroupUI(obj.Id, vertexGroupControl, this.m_doc);
					}
					else
					{
						relaxObject = new SoftEditObject();
						relaxObject.AppendVertexGroupUI(obj.Id, vertexGroupControl, this.m_doc);
						this.m_softEditObjects[obj.Id] = relaxObject;
					}




				}
			}

			vertexGroupGbox.Content = vertexGroupControl;
			// The box starts enabled or disabled from the container flag, the same flag the
			// checkbox was initialized from.
			vertexGroupGbox.Enabled = SoftEditGripContainer.EnableVertexGroups;

			// The handler from the previous rebuild is removed so only one stays subscribed.
			if (m_vGroupHandler != null)
				m_vGroupCheck.CheckedChanged -= m_vGroupHandler;
			// Toggling the checkbox sets the container flag, enables or disables the group box
			// built in this call, and redraws.
			m_vGroupHandler = (s, e) =>
			{
				SoftEditGripContainer.EnableVertexGroups = m_vGroupCheck.Checked.GetValueOrDefault();
				vertexGroupGbox.Enabled = m_vGroupCheck.Checked.GetValueOrDefault();
				m_doc.Views.Redraw();
			};
			m_vGroupCheck.CheckedChanged += m_vGroupHandler;

			var layoutVG = new Eto.Forms.TableLayout()
			{
				Padding = new Padding(ThisSpacing),
				Spacing = new Eto.Drawing.Size(ThisSpacing, ThisSpacing),
			};
			// panelLayout is placed in this new layout and Content is replaced, so the settings
			// stay above the checkbox and the group section.
			layoutVG.Rows.Add(panelLayout);
			layoutVG.Rows.Add(TableLayout.Horizontal(m_vGroupCheck));
			layoutVG.Rows.Add(vertexGroupGbox);
			// The null row takes the spare height, keeping the rows above it at the top.
			layoutVG.Rows.Add(null);

			this.Content = layoutVG;

		}
		#endregion
		#region member controls

		Eto.Forms.GroupBox m_containerGroup;
		Eto.Forms.DropDown m_kindDropDown = new Eto.Forms.DropDown();
		Eto.Forms.DropDown m_showColor = new Eto.Forms.DropDown();
		Eto.Forms.DropDown m_radiusCombo;
		Eto.Forms.Label m_modeLbl = new Eto.Forms.Label { Text = Callavo.I18n.Tr("Mode") };
		Eto.Forms.Label m_colorLbl = new Eto.Forms.Label { Text = Callavo.I18n.Tr("Colors") };
		Eto.Forms.NumericStepper m_radiusStepper = new Eto.Forms.NumericStepper();


		Eto.Forms.Button m_mergeBtn = new Eto.Forms.Button { Width = 24 };
		Eto.Forms.Button m_editButton = new Eto.Forms.Button { Text = Callavo.I18n.Tr("Edit") };

		/// <summary>
		/// Created once, so later rebuilds reuse this checkbox and its state carries across
		/// selections.
		/// </summary>
		Eto.Forms.CheckBox m_vGroupCheck = new Eto.Forms.CheckBox { Text = Callavo.I18n.Tr("Enable"), Checked = SoftEditGripContainer.EnableVertexGroups };
		EventHandler<EventArgs> m_vGroupHandler;
		private Rhino.RhinoDoc m_doc;
		const int ThisSpacing = 5;
		#endregion
	}
}
