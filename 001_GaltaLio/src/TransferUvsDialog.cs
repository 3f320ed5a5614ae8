/*
 * Modal dialog that returns true with Method and Distance updated when OK is pressed, and false on
 * Cancel. The caller passes starting values to the constructor and reads the public fields
 * afterwards. Drop-down indices map to TransferMethod as 0 Distance, 1 RayCast and 2 Topology, and
 * the distance controls are disabled while Topology is chosen.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;

namespace GaltaLio
{
	/// <summary>
	/// Dialog for defining transfer parameters.
	/// </summary>
	public class TransferUvsDialog : Dialog<bool>
	{
		#region Variables
		/// <summary>
		/// the method to use for calculating transfer
		/// </summary>
		public Callavo.TextureUtils.TransferMethod Method;
		/// <summary>
		/// the max distance for calculating transfer
		/// </summary>
		public double Distance = 1.0;
		#region controls
		private Label m_methLbl;
		private Label m_distLbl;

		private DropDown m_methDropDown;
		private NumericStepper m_distUpDown;
		private Button m_cancBtn;
		private Button m_okBtn;
		#endregion
		#region styles
		private const int InternalSpacing = 4;
		private const int DialogPadding = 5;
		#endregion
		#endregion
		#region Constructors
		/// <summary>
		/// creates a new dialog
		/// </summary>
		/// <param name="method"></param>
		/// <param name="distance"></param>
		public TransferUvsDialog(Callavo.TextureUtils.TransferMethod method, double distance)
		{
			Method = method;
			Distance = distance;
			this.InitializeComponent();
			// Lets Enter confirm the dialog through the OK button's handler.
			this.DefaultButton = m_okBtn;

			// LocalizeForm adds the items before FillForm selects one, and MapEvents hooks the
			// change handler last.
			this.LocalizeForm();
			this.FillForm();
			MapEvents();
		}
		#endregion
		#region Methods
		/// <summary>
		/// fill the dialog controls values with current properties.
		/// </summary>
		public void FillForm()
		{
			// Only the Topology case disables the distance controls; for the other methods they
			// keep their default enabled state.
			switch (this.Method)
			{
				case Callavo.TextureUtils.TransferMethod.Distance:
					m_methDropDown.SelectedIndex = 0;
					break;
				case Callavo.TextureUtils.TransferMethod.RayCast:
					m_methDropDown.SelectedIndex = 1;
					break;
				case Callavo.TextureUtils.TransferMethod.Topology:
					m_methDropDown.SelectedIndex = 2;
					m_distLbl.Enabled = false;
					m_distUpDown.Enabled = false;

					break;
			}

			// The distance is shown even for Topology, where it is greyed out but still returned
			// on OK.
			m_distUpDown.Value = Distance;

		}
		/// <summary>
		/// localize dialog
		/// </summary>
		public void LocalizeForm()
		{
			// Replaces the label texts set in InitializeComponent; the item order added here is
			// the index order that FillForm, OnOkClicked and MapEvents rely on.
			m_methLbl.Text = Callavo.I18n.Tr("Method:");
			m_distLbl.Text = Callavo.I18n.Tr("Max distance:");

			m_methDropDown.Items.Add(Callavo.I18n.Tr("Distance based"));
			m_methDropDown.Items.Add(Callavo.I18n.Tr("Ray casting"));
			m_methDropDown.Items.Add(Callavo.I18n.Tr("Topology based"));
		}
		/// <summary>
		/// Map the controls events
		/// </summary>
		void MapEvents()
		{
			m_okBtn.Click += OnOkClicked;
			m_cancBtn.Click += (s, e) => { this.Result = false; this.Close(); };

			m_methDropDown.SelectedIndexChanged += (s, e) =>
			{
				// Index 2 is the topology item, which uses no distance.
				m_distUpDown.Enabled = (m_methDropDown.SelectedIndex != 2);
				m_distLbl.Enabled = (m_methDropDown.SelectedIndex != 2);
			};
		}
		#endregion
		#region Events
		private void OnOkClicked(object s, EventArgs e)
		{
			// An index outside 0 to 2 keeps the Method passed to the constructor.
			switch (m_methDropDown.SelectedIndex)
			{
				case 0:
					Method = Callavo.TextureUtils.TransferMethod.Distance;
					break;
				case 1:
					Method = Callavo.TextureUtils.TransferMethod.RayCast;
					break;
				case 2:
					Method = Callavo.TextureUtils.TransferMethod.Topology;
					break;
			}
			// Read for every method, including Topology.
			Distance = m_distUpDown.Value;

			this.Result = true;
			this.Close();
		}
		#endregion

		#region UI

		/// <summary>
		/// Creates the controls with English texts and lays them out; the stepper shows two
		/// decimals, steps by 0.1 and has a minimum of 0.
		/// </summary>
		private void InitializeComponent()
		{
			this.Title = "TransferUvs";
			this.MinimumSize = new Size(200, 100);
			this.Padding = new Padding(DialogPadding);

			this.m_methLbl = new Label();
			this.m_methLbl.Text = "Method:";
			this.m_methLbl.VerticalAlignment = VerticalAlignment.Center;
			this.m_methDropDown = new DropDown { Width = 130 };

			this.m_distLbl = new Label();
			this.m_distLbl.Text = "Max distance:";


			this.m_distUpDown = new NumericStepper { Width = 130, DecimalPlaces = 2, Increment = 0.1, MinValue = 0 };

			this.m_cancBtn = new Button() { Text = "Cancel" };
			this.m_okBtn = new Button() { Text = "OK" };

			var layout = new TableLayout
			{
				Spacing = new Size(InternalSpacing, InternalSpacing),
				Rows =
				{
					new GroupBox
					{
						Padding = new Padding(InternalSpacing, InternalSpacing),
						Content = new TableLayout
						{
							Rows = { new TableRow (
									m_methLbl,
									m_methDropDown),
									new TableRow(
									m_distLbl ,
									m_distUpDown)
							} ,
							Spacing = new Size(InternalSpacing, InternalSpacing),
						}
					},
					new StackLayout
					{
						Items = { null, this.m_cancBtn, this.m_okBtn },
						Spacing = InternalSpacing,
						Orientation = Orientation.Horizontal,
						HorizontalContentAlignment = HorizontalAlignment.Right
					}
				}
			};

			this.Content = layout;
		}

		#endregion

	}
}
