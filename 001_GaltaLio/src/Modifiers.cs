/*
 * Three mesh modifiers, each turning an input Rhino mesh into a new one: repeated subdivision,
 * polygon reduction with UV transfer, and remapping between two picked objects. Each class follows
 * the same pattern. Apply computes the output from the class's settings. GetUiControl builds an
 * Eto panel whose handlers change a setting and then call Refresh. Duplicate copies the settings
 * onto the clone that the base class makes. Read and Write persist the settings under string keys
 * in an ArchivableDictionary. A static Descriptor per class supplies its display name, description
 * and Kind.
 */
using Callavo;

using Eto.Drawing;
using Eto.Forms;
using Mesh = Rhino.Geometry.Mesh;
using System;
using System.Collections.Generic;
using System.Linq;
namespace GaltaLio
{
	/// <summary>
	/// Strategy is a plain integer matched against the three constants below; a value outside 0..2
	/// matches no switch case, so every iteration leaves the mesh unchanged.
	/// </summary>
	internal class MultiResolutionMod : Modifier
	{
		private const Int32 SimpleSubdivisionStrategy = 0;
		private const Int32 StarSubdivisionStrategy = 1;
		private const Int32 BezierSubdivisionStrategy = 2;
		internal Int32 Subdivision { get; set; } = 1;
		internal Int32 Strategy { get; set; }
		/// <summary>
		/// Subdivision count used instead of Subdivision while Modifier.Exporting is set.
		/// </summary>
		internal Int32 ExportSubds { get; set; } = 4;
		public override Kind ModKind => Kind.MultiResolution;
		public static Modifier Create( Guid id ) => new MultiResolutionMod( id );

		private MultiResolutionMod( Guid id ) : base( I18n.Tr( "Multi resolution" ), id ) { }

		public MultiResolutionMod() : base( I18n.Tr( "Multi resolution" ), Guid.Empty )
		{
		}

		public override Mesh Apply( Rhino.RhinoDoc doc, Mesh input )
		{
			var mesh = input;
			// With the defaults, a preview runs 1 pass while an export runs 4. A count of zero
			// skips the loop, so mesh is still the input object itself.
			var iterations = Modifier.Exporting ? ExportSubds : Subdivision;

			// Each pass subdivides the previous pass's result, so the effect compounds with the
			// count.
			for( int i = 0; i < iterations; ++i )
			{
				switch( Strategy )
				{
					case SimpleSubdivisionStrategy: mesh = MeshMultiResolution.SimpleSubdivide( mesh ); break;
					case StarSubdivisionStrategy: mesh = MeshMultiResolution.StarSubdivide( mesh ); break;
					case BezierSubdivisionStrategy: mesh = MeshMultiResolution.BezierSubdivide( mesh ); break;
				}
			}

			// Normals are rebuilt once after all passes; when no pass ran, this acts on the
			// caller's input mesh.
			mesh.RebuildNormals();
			return mesh;
		}

		public override Control GetUiControl( Rhino.RhinoDoc doc )
		{
			// Both steppers allow 0 to 20 whole passes.
			var subdStepper = new NumericStepper()
			{
				DecimalPlaces = 0,
				MinValue = 0,
				MaxValue = 20,
				Value = Subdivision,
			};
			// The handler calls BeginEdit before assigning the new value and Refresh after it; the
			// other handlers in this class keep the same order.
			subdStepper.ValueChanged += ( s, e ) =>
			{
				BeginEdit( doc );
				Subdivision = Convert.ToInt32( subdStepper.Value );
				Refresh( ModifierOps.Refresh );
			};
			var exportStepper = new NumericStepper()
			{
				DecimalPlaces = 0,
				MinValue = 0,
				MaxValue = 20,
				Value = ExportSubds,
			};
			exportStepper.ValueChanged += ( s, e ) =>
			{
				BeginEdit( doc );
				ExportSubds = Convert.ToInt32( exportStepper.Value );
				Refresh( ModifierOps.Refresh );
			};

			// The three toggle buttons act as a choice of one strategy. Checking a button sets
			// Strategy and refreshes, while an attempt to uncheck it forces it back to checked.
			var simpleBtn = new ToggleButton { Text = I18n.Tr( "Simple" ), Checked = Strategy == SimpleSubdivisionStrategy };
			simpleBtn.CheckedChanged += ( s, e ) =>
			{
				if( simpleBtn.Checked == true )
				{
					BeginEdit( doc );
					Strategy = SimpleSubdivisionStrategy;
					Refresh( ModifierOps.Refresh );
				}
				else
				{
					simpleBtn.Checked = true;
				}
			};

			var starBtn = new ToggleButton { Text = I18n.Tr( "Star" ), Checked = Strategy == StarSubdivisionStrategy };
			starBtn.CheckedChanged += ( s, e ) =>
			{
				if( starBtn.Checked == true )
				{
					BeginEdit( doc );
					Strategy = StarSubdivisionStrategy;
					Refresh( ModifierOps.Refresh );
				}
				else
				{
					starBtn.Checked = true;
				}
			};

			var bezierBtn = new ToggleButton { Text = I18n.Tr( "Bezier" ), Checked = Strategy == BezierSubdivisionStrategy };
			bezierBtn.CheckedChanged += ( s, e ) =>
			{
				if( bezierBtn.Checked == true )
				{
					BeginEdit( doc );
					Strategy = BezierSubdivisionStrategy;
					Refresh( ModifierOps.Refresh );
				}
				else
				{
					bezierBtn.Checked = true;
				}
			};
			var layout = new ModifierLayout();
			layout.Rows.Add( ModifierLayout.CreateRow(
				I18n.Tr( "Strategy" ),
				new StackLayout()
				{
					Spacing = 5,
					Orientation = Orientation.Horizontal,
					Items =
						{
							new StackLayoutItem(simpleBtn, true), // true to scale width
							new StackLayoutItem(starBtn, true), // true to scale width
							new StackLayoutItem(bezierBtn, true) // true to scale width
						}
				} ) );
			layout.Rows.Add( ModifierLayout.CreateRow(
				I18n.Tr( "Subdivisions" ),
				TableLayout.Horizontal(
					5,
					new TableCell( subdStepper, false ) { ScaleWidth = true },
					I18n.Tr("Export"),
					new TableCell( exportStepper, false ) { ScaleWidth = true }
				) ) );
			return layout;
		}

		public override Modifier Duplicate()
		{
			// The cast relies on base.Duplicate producing an instance of this same class; the
			// settings are then copied across explicitly.
			var instance = base.Duplicate() as MultiResolutionMod;
			instance.Subdivision = this.Subdivision;
			instance.Strategy = this.Strategy;
			instance.ExportSubds = this.ExportSubds;
			return instance;
		}

		public override void Read( Rhino.Collections.ArchivableDictionary dict )
		{
			base.Read( dict );
			// Each current value serves as the fallback, so a dictionary missing a key leaves that
			// setting as it was.
			Subdivision = dict.GetInteger( "multires.subdivision", Subdivision );
			Strategy = dict.GetInteger( "multires.strategy", Strategy );
			ExportSubds = dict.GetInteger( "multires.exportsubds", ExportSubds );
		}
		public override void Write( Rhino.Collections.ArchivableDictionary dict )
		{
			base.Write( dict );
			dict.Set( "multires.subdivision", Subdivision );
			dict.Set( "multires.strategy", Strategy );
			dict.Set( "multires.exportsubds", ExportSubds );
		}

		public static Modifier.Descriptor ThisDesc = new Modifier.Descriptor
		{
			Name = I18n.Tr( "Multi resolution" ),
			Description = I18n.Tr( "Increment the number of triangles " ),
			ModKind = Modifier.Kind.MultiResolution,
		};
	}
	// Reduce the polygon count of the mesh
	public class ReduceMod : Modifier
	{
		/// <summary>
		/// The UI limits Accuracy to 1..10, PolygonCount to 100..1000000 and Percentage to whole
		/// percents from 1 to 100.
		/// </summary>
		public int Accuracy { get; set; } = 5;
		public int PolygonCount { get; set; } = 4000;
		public double Percentage { get; set; } = 0.8;

		public ReduceMod() : base( "Reduce mesh", Guid.Empty ) { }
		public ReduceMod( Guid id ) : base( "Reduce mesh", id ) { }

		public static Modifier Create( Guid id ) => new ReduceMod( id );
		public override Kind ModKind => Kind.Reduce;
		public enum ETargetMode
		{
			Polygons,
			Percentage
		}

		public bool AllowDistorsion { get; set; }
		public ETargetMode TargetMode { get; set; }

		public override void Read( Rhino.Collections.ArchivableDictionary dict )
		{
			base.Read( dict );
			AllowDistorsion = dict.GetBool( "reduce.allowdistorsion", AllowDistorsion );
			Accuracy = dict.GetInteger( "reduce.accuracy", Accuracy );

			// When the mode entry is absent or unreadable, TargetMode keeps its value; Write
			// stores the mode as its Int32 value.
			if( dict.TryGetEnumValue<ETargetMode>( "reduce.mode", out var eTargetMode ) )
			{
				TargetMode = eTargetMode;
			}

			PolygonCount = dict.GetInteger( "reduce.polygons", PolygonCount );
			Percentage = dict.GetDouble( "reduce.percentage", Percentage );
		}

		public override void Write( Rhino.Collections.ArchivableDictionary dict )
		{
			base.Write( dict );
			dict.Set( "reduce.allowdistorsion", AllowDistorsion );
			dict.Set( "reduce.accuracy", Accuracy );
			dict.Set( "reduce.mode", (Int32)TargetMode );
			dict.Set( "reduce.polygons", PolygonCount );
			dict.Set( "reduce.percentage", Percentage );
		}

		public override Mesh Apply( Rhino.RhinoDoc doc, Mesh input )
		{
			var initialPolygonCount = input.Faces.Count;
			// The clamp is written back to the property, so the stored setting itself shrinks. For
			// example, 4000 on a 2500-face input becomes 2500 and stays 2500 for later, larger
			// inputs.
			PolygonCount = Math.Min( initialPolygonCount, PolygonCount );

			// In percentage mode the target is derived from the input each time, e.g. 10000 faces
			// at 0.8 gives floor(8000) = 8000.
			var targetPolygonCount = TargetMode == ETargetMode.Polygons ? PolygonCount : (int)Math.Floor( initialPolygonCount * Percentage );

			// Reduction works on a copy, so the input mesh is left as it was.
			var m = input.DuplicateMesh();

			// Normals are rebuilt only when Reduce reports success; otherwise the copy still goes
			// on to the UV step and is returned.
			if( m.Reduce( targetPolygonCount, AllowDistorsion, Accuracy, false, true ) )
			{
				m.RebuildNormals();
			}

			// try update UV channel if needed

			var data = new TextureUtils.TransferUvsData( TextureUtils.TransferMethod.Distance, input, m, 50.0 );
			// The UV transfer runs whether or not the reduction succeeded. It copies coordinates
			// from the input onto the reduced copy by distance; on failure the copy keeps whatever
			// coordinates it already had.
			if( TextureUtils.TransferUvs( data, false, out var outUvs, out var error ) )
			{
				m.TextureCoordinates.Clear();
				m.TextureCoordinates.AddRange( outUvs );
			}
			return m;
		}

		public override Modifier Duplicate()
		{
			var instance = base.Duplicate() as ReduceMod;
			instance.TargetMode = this.TargetMode;
			instance.PolygonCount = this.PolygonCount;
			instance.Percentage = this.Percentage;
			instance.AllowDistorsion = this.AllowDistorsion;
			instance.Accuracy = this.Accuracy;
			return instance;
		}

		public override Control GetUiControl( Rhino.RhinoDoc doc )
		{
			// The two mode buttons react to Click and only set TargetMode. Which stepper is
			// enabled is decided from TargetMode once, when the panel is built.
			var polyCountCheckBox = new ToggleButton { Text = I18n.Tr( "Target polygon count" ), Checked = TargetMode == ETargetMode.Polygons };
			polyCountCheckBox.Click += ( s, e ) =>
			{
				BeginEdit( doc );
				TargetMode = ETargetMode.Polygons;
				Refresh( ModifierOps.Refresh );
			};

			var polygonCountStepper = new NumericStepper()
			{
				DecimalPlaces = 0,
				MinValue = 100,
				MaxValue = 1000000,
				Increment = 1.0,
				Value = PolygonCount,
				Enabled = TargetMode == ETargetMode.Polygons
			};

			polygonCountStepper.ValueChanged += ( s, e ) =>
			{
				BeginEdit( doc );
				PolygonCount = Convert.ToInt32( polygonCountStepper.Value );
				Refresh( ModifierOps.Refresh );
			};


			var targetPercentageRadio = new ToggleButton { Text = I18n.Tr( "Target percentage" ), Checked = TargetMode == ETargetMode.Percentage };
			targetPercentageRadio.Click += ( s, e ) =>
			{
				BeginEdit( doc );
				TargetMode = ETargetMode.Percentage;
				Refresh( ModifierOps.Refresh );
			};

			var percentageStepper = new NumericStepper()
			{
				DecimalPlaces = 0,
				MinValue = 1,
				MaxValue = 100,
				Increment = 1.0,
				Value = (Int32)Math.Floor( Percentage * 100.0 ),
				Enabled = TargetMode == ETargetMode.Percentage
			};

			percentageStepper.ValueChanged += ( s, e ) =>
			{
				BeginEdit( doc );
				// The stepper's whole percent is turned back into a fraction, e.g. 80 becomes 0.8.
				Percentage = Convert.ToInt32( percentageStepper.Value ) / 100.0;
				Refresh( ModifierOps.Refresh );
			};

			var accuracyStepper = new NumericStepper()
			{
				DecimalPlaces = 0,
				MinValue = 1,
				MaxValue = 10,
				Increment = 1.0,
				Value = Accuracy
			};

			accuracyStepper.ValueChanged += ( s, e ) =>
			{
				BeginEdit( doc );
				Accuracy = Convert.ToInt32( accuracyStepper.Value );
				Refresh( ModifierOps.Refresh );
			};

			var allowDistortionCheckBox = new CheckBox { Checked = AllowDistorsion };
			allowDistortionCheckBox.CheckedChanged += ( s, e ) =>
			{
				BeginEdit( doc );
				// Checked is a nullable bool; an indeterminate state is stored as false.
				AllowDistorsion = allowDistortionCheckBox.Checked ?? false;
				Refresh( ModifierOps.Refresh );
			};

			var layout = new ModifierLayout();
			layout.Rows.Add( ModifierLayout.CreateRow( polyCountCheckBox, polygonCountStepper ) );
			layout.Rows.Add( ModifierLayout.CreateRow( targetPercentageRadio, percentageStepper ) );
			layout.Rows.Add( ModifierLayout.CreateRow( I18n.Tr( "Accuracy" ), accuracyStepper ) );
			layout.Rows.Add( ModifierLayout.CreateRow( I18n.Tr( "Allow distorsion" ), allowDistortionCheckBox ) );
			return layout;
		}

		public static Modifier.Descriptor ThisDesc = new Modifier.Descriptor
		{
			Name = I18n.Tr( "Reduce mesh" ),
			Description = I18n.Tr( "Reduce the current object's mesh" ),
			ModKind = Modifier.Kind.Reduce
		};

	}

	/// <summary>
	/// Apply leaves the input unchanged until both a source and a target have been picked. It also
	/// leaves it unchanged when RemapperCache returns no remapper for that pair.
	/// </summary>
	internal class RemapMod : Modifier
	{
		public override Kind ModKind => Kind.Remap;

		/// <summary>
		/// Tolerance starts at k_defaultTolerance and is passed to Remap as a Single.
		/// </summary>
		private Single m_tolerance = k_defaultTolerance;
		public Single Tolerance { get { return m_tolerance; } set { m_tolerance = value; } }

		private Guid m_targetId = Guid.Empty;
		public Guid Target { get { return m_targetId; } set { m_targetId = value; } }

		private Guid m_sourceId = Guid.Empty;
		public Guid Source { get { return m_sourceId; } set { m_sourceId = value; } }

		public static Modifier Create( Guid id ) => new RemapMod( id );

		private RemapMod( Guid id ) : base( "Remap", id ) { }

		public RemapMod() : base( "Remap", Guid.Empty ) { }

		public override Mesh Apply( Rhino.RhinoDoc doc, Mesh input )
		{
			if( m_sourceId == Guid.Empty ||
				 m_targetId == Guid.Empty )
				return input;

			var remapper = RemapperCache.AcquireRemapper( doc, m_sourceId, m_targetId );
			if( remapper == null ) 
				return input;

			// The remapped mesh comes from the remapper; the tolerance set in the panel is handed
			// through as it stands.
			return remapper.Remap( input, m_tolerance );
		}

		public override Modifier Duplicate()
		{
			var instance = base.Duplicate() as RemapMod;
			instance.m_sourceId = this.m_sourceId;
			instance.m_targetId = this.m_targetId;
			instance.m_tolerance = this.m_tolerance;
			return instance;
		}

		/// <summary>
		/// The buttons are kept as fields so that OnPickMeshClicked can tell by reference which one
		/// raised the click. Each GetUiControl call replaces them with new buttons.
		/// </summary>
		Button m_sourceBtn;
		Button m_targetBtn;

		public override Control GetUiControl(Rhino.RhinoDoc doc)
		{
			m_sourceBtn = new Button();
			m_targetBtn = new Button();

			var toleranceUpdDown = new NumericStepper { Increment = 0.1, DecimalPlaces = 2, Value = m_tolerance };
			toleranceUpdDown.ValueChanged += ( s, e ) =>
			{
				// The stepper's value is narrowed to Single before it is stored.
				m_tolerance = (Single)toleranceUpdDown.Value;
				Refresh( ModifierOps.Refresh );
			};

			// Each button's caption comes from CommonUtils.GetPickButtonText, given the currently
			// stored id and a fallback label.
			m_sourceBtn.Text = CommonUtils.GetPickButtonText( doc, m_sourceId, I18n.Tr("Source") );
			m_sourceBtn.Image = Resources.PickIcon;
			m_sourceBtn.ImagePosition = ButtonImagePosition.Left;
			m_targetBtn.Text = CommonUtils.GetPickButtonText( doc, m_targetId, I18n.Tr( "Target" ) );
			m_targetBtn.Image = Resources.PickIcon;
			m_targetBtn.ImagePosition = ButtonImagePosition.Left;

			// Both buttons share one handler, which works out from the sender which id to set.
			m_sourceBtn.Click += OnPickMeshClicked;
			m_targetBtn.Click += OnPickMeshClicked;

			var controlsPanel = new ModifierLayout();
			controlsPanel.Rows.Add( new TableRow( new TableCell( m_sourceBtn, false ) { ScaleWidth = true }, new TableCell( m_targetBtn, false ) { ScaleWidth = true } ) );

			var sourceAndTargetLayout = new ModifierLayout();
			sourceAndTargetLayout.Rows.Add( ModifierLayout.CreateRow( I18n.Tr( "Tolerance" ), toleranceUpdDown ) );
			sourceAndTargetLayout.Rows.Add( ModifierLayout.CreateRow( I18n.Tr( "Pick" ), controlsPanel ) );

			return sourceAndTargetLayout;
		}

		private void OnPickMeshClicked(Object sender,
			EventArgs e)
		{
			// A sender that is not a Button is ignored, and no Refresh follows.
			if (sender is Button btn == false)
				return;

			using (var getter = new Rhino.Input.Custom.GetObject())
			{
				if (btn == m_sourceBtn)
				{
					getter.SetCommandPrompt( I18n.Tr( "Select the source mesh" ) );
				}
				else if (btn == m_targetBtn)
				{
					getter.SetCommandPrompt( I18n.Tr( "Select the target mesh" ) );
				}
				// Breps, meshes and SubDs may be picked. Preselection is disabled, so the user
				// must pick after the prompt appears.
				getter.GeometryFilter = Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.SubD;
				getter.DisablePreSelect();

				var result = getter.Get();

				// A cancel or any result other than an object returns before Refresh, leaving both
				// ids unchanged.
				if (result != Rhino.Input.GetResult.Object)
					return;

				var objRef = getter.Object( 0 );
				// The document is taken from the picked object, and the reselect below acts on
				// that document.
				var geoRhinoDoc = objRef.Object().Document;

				// Only the id matching the clicked button is replaced; the other keeps its earlier
				// value.
				if (btn == m_sourceBtn)
					m_sourceId = objRef.ObjectId;

				if (btn == m_targetBtn)
					m_targetId = objRef.ObjectId;

				// After the pick, the object identified by OwnerId is selected again in that
				// document.
				geoRhinoDoc.Objects.Select( OwnerId );
			}

			// Refresh runs only after a successful pick has stored a new id.
			Refresh( ModifierOps.Refresh );
		}

		/// <summary>
		/// These keys name the dictionary entries that Read and Write use for this modifier's
		/// settings.
		/// </summary>
		private const string TargetMeshKey = "target.key";
		private const string SourceMeshKey = "source.key";
		private const string ToleranceKey = "tolerance.key";
		private const Single k_defaultTolerance = 0.1f;

		public override void Read( Rhino.Collections.ArchivableDictionary dict )
		{
			base.Read( dict );
			// The current ids and tolerance are the fallbacks, so a missing entry leaves each one
			// unchanged.
			m_sourceId = dict.GetGuid( SourceMeshKey, m_sourceId );
			m_targetId = dict.GetGuid( TargetMeshKey, m_targetId );
			m_tolerance = dict.GetFloat( ToleranceKey, m_tolerance );
		}

		public override void Write( Rhino.Collections.ArchivableDictionary dict )
		{
			base.Write( dict );
			dict.Set( SourceMeshKey, m_sourceId );
			dict.Set( TargetMeshKey, m_targetId );
			// The tolerance is written as a float, matching the GetFloat call in Read.
			dict.Set( ToleranceKey, m_tolerance );
		}

		/// <summary>
		/// Descriptor for the remap modifier, pairing its translated name and description with
		/// Kind.Remap.
		/// </summary>
		public static Modifier.Descriptor ThisDesc = new Modifier.Descriptor
		{
			Name = I18n.Tr( "Remap" ),
			Description = I18n.Tr( "Remap object from a source to a target mesh" ),
			ModKind = Modifier.Kind.Remap
		};
	}
}
