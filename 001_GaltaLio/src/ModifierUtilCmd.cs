/*
 * Edits a per-object stack of modifiers kept in the object's attribute user data, in Rhino. An
 * interactive run asks for one object, an operation and any input that operation needs, then
 * queues it in Actions; a scripted run uses whatever was queued earlier through Instance and
 * AddAction. Either way, the main loop applies each queued action to its object's stack between
 * BeginEdit and EndEdit, then writes the resulting geometry back either in place or as a new
 * object, and reapplies a custom mesh texture mapping where one was built. The EndEdit records are
 * gathered into one undo entry that UndoRedo replays, and Actions is emptied when the command
 * finishes. The per-kind Set...Params helpers fill modifier fields from command-line options.
 */
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Callavo;
using static Callavo.TextureUtils;
using Mesh = Rhino.Geometry.Mesh;

namespace GaltaLio
{
    [CommandStyle( Style.ScriptRunner )]
    public class ModifierUtilCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed command; other
        /// code uses it to queue actions through AddAction before starting a scripted run.
        /// </summary>
        static public ModifierUtilCmd Instance { get; private set; }

        /// <summary>
        /// Pending actions keyed by target object id, so at most one action per object is kept;
        /// SafeRun walks them all and OnCommandFinish clears them.
        /// </summary>
        public Dictionary<Guid, ModifierCommand> Actions = new Dictionary<Guid, ModifierCommand>();

        public ModifierUtilCmd()
        {
            Instance = this;
        }

        public override string EnglishName
        {
            get { return "B_ModifierUtil"; }
        }

        /// <summary>
        /// A second action for the same object overwrites the first rather than being queued after
        /// it.
        /// </summary>
        public void AddAction(ModifierCommand action )
        {
            Actions[ action.ObjectId ] = action;
        }

        /// <summary>
        /// Bounds check for index-based operations, e.g. with 3 modifiers only 0, 1 and 2 pass; a
        /// failing index makes SafeRun skip that object silently.
        /// </summary>
        bool IsValidIndex( ModifierStack stack, int index )
        {
            return index >= 0 && index < stack.Modifiers.Count;
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // Only an interactive run adds a new action; in any other mode the loop below
            // processes only actions queued beforehand.
            if( mode == RunMode.Interactive )
            {
                var action = new ModifierCommand();

                using( var objSel = new GetObject() )
                {
                    // Cancelling here returns before anything is queued, so Actions is left as it
                    // was.
                    if( objSel.Get() != GetResult.Object )
                        return Result.Cancel;
                    action.ObjectId = objSel.Object( 0 ).ObjectId;
                }

                using( var getOp = new GetOption() )
                {
                    // The enum value passed in is the default shown; the user must actually pick
                    // an option, since any other result such as Enter cancels.
                    getOp.AddOptionEnumList( "Action", ModifierOps.Add );
                    if( getOp.Get() != GetResult.Option )
                        return Result.Cancel;
                    action.Operation = getOp.GetSelectedEnumValue<ModifierOps>();
                }

                // Gathers the extra input each operation needs; operations not listed, such as
                // RemoveAll or BakeAll, need none, and the digital-texture edit operations prompt
                // later inside the loop instead.
                switch( action.Operation )
                {
                    case ModifierOps.Add:
                        if( !SetKind( ref action ) )
                            return Result.Cancel;
                        break;
                    case ModifierOps.Remove:
                    case ModifierOps.Edit:
                    case ModifierOps.ToggleActive:
                    case ModifierOps.Bake:
                    case ModifierOps.CopyAndBake:
                    case ModifierOps.Duplicate:
                    case ModifierOps.MoveUp:
                    case ModifierOps.MoveDown:
                    case ModifierOps.MoveToTop:
                    case ModifierOps.MoveToBottom:
                        // SetIndex always stores an index, 0 by default, even if the prompt was
                        // dismissed, so the action is queued with that index.
                        SetIndex( ref action );
                        break;
                    case ModifierOps.AddDigitalTexture:
                        // If the name prompt is cancelled, TextureFilename is left unset but the
                        // action is still queued.
                        SetTextureFilename( ref action );
                        break;
                }

                AddAction( action );
            }

            // One undo record per processed object; all of them end up in a single undo entry.
            var tags = new List<UndoRedoManager.Record>();
            foreach( var pair in Actions )
            {
                var action = pair.Value;

                // Objects deleted since their action was queued are not found and are skipped.
                var obj = doc.Objects.FindId( action.ObjectId );

                if( obj == null )
                    continue;

                // An object without a stack gets an empty one attached to its attributes, so Add
                // and the other operations always have a stack to work on.
                var stack = ModifierStack.Get( obj );
                if( stack == null )
                {
                    stack = new ModifierStack();
                    obj.Attributes.UserData.Add( stack );
                }

                // Paired with EndEdit at the end of the loop body; any case that uses continue
                // moves to the next object without writing geometry or adding an undo record.
                stack.BeginEdit();

                // Starts as the object's current geometry; only the bake cases replace it, so for
                // every other operation the object is replaced with its existing geometry.
                var geom = obj.Geometry;
                Mesh mappingMesh = null;
                // For non-mesh objects a mapping mesh is built first; BuildRenderMesh can update
                // it through ref, and it is reapplied as a custom mapping after the geometry is
                // written.
                if( obj.ObjectType != ObjectType.Mesh )
                {
                    mappingMesh = UvUtils.GetMappingMesh( obj, false, false );
                }

                var prevState = stack.Duplicate();

                switch( action.Operation )
                {
                    case ModifierOps.Add:
                        // Appends a new modifier of the kind chosen in SetKind, created with the
                        // owner's id.
                        stack.Modifiers.Add( ModifierProvider.Create( obj.Id, action.Kind ) );
                        break;
                    case ModifierOps.AddDigitalTexture:
                        // The vectorized kind takes the vector path, which cannot fail here; any
                        // other kind takes the raster render-texture path, and a failure there
                        // skips this object.
                        if( action.Kind == Modifier.Kind.VectorizedDT )
                            AddVectorizedDigitalTexture( stack, obj, action.TextureFilename );
                        else
                        {
                            if( !AddRenderTexture( doc, stack, obj, action.TextureFilename ) )
                                continue;
                        }
                        break;
                    case ModifierOps.EditDigitalTexture:
                        // Only an interactive run prompts for parameters; a scripted run refreshes
                        // using the values already stored on the modifier.
                        if( mode == RunMode.Interactive )
                        {
                            SetDigitalTextureParams( stack );
                        }
                        // The last argument is false here and true in EditAndRegenerateMask, and
                        // that flag is the only difference between the two cases.
                        if( !DigitalTexturePreviewUtils.EditRenderTexture( doc, stack, obj, false ) )
                            RhinoApp.WriteLine( "Could not referesh digital texture".Tr() );
                        break;
                    case ModifierOps.EditAndRegenerateMask:
                        if( mode == RunMode.Interactive )
                        {
                            SetDigitalTextureParams( stack );
                        }
                        if( !DigitalTexturePreviewUtils.EditRenderTexture( doc, stack, obj, true ) )
                            RhinoApp.WriteLine( "Could not referesh digital texture".Tr() );
                        break;
                    case ModifierOps.RotateDigitalTexture:
                        if( mode == RunMode.Interactive )
                        {
                            SetDigitalTextureParams( stack );
                        }
                        // Same prompt as the edit cases, followed by a rotation refresh of the
                        // render texture instead of an edit.
                        if( !DigitalTexturePreviewUtils.RotateRenderTexture( doc, stack, obj ) )
                            RhinoApp.WriteLine( "Could not referesh digital texture".Tr() );
                        break;
                    case ModifierOps.RefreshDigitalTexture:
                        // Refreshes without prompting and without checking a result.
                        DigitalTexturesUtils.RefreshRenderTexture( doc, stack, obj );
                        break;
                    case ModifierOps.Remove:
                        if( !IsValidIndex( stack, action.Index ) )
                            continue;
                        stack.Modifiers.RemoveAt( action.Index );
                        break;
                    case ModifierOps.RemoveAll:
                        stack.Modifiers.Clear();
                        break;
                    case ModifierOps.Bake:
                        if( !IsValidIndex( stack, action.Index ) )
                            continue;
                        // Evaluates just this one modifier on the object's current geometry,
                        // honouring the stack's limit-surface flag, then removes it so its effect
                        // now lives in the geometry and is not applied a second time.
                        geom = stack.Modifiers[ action.Index ].ApplyMod( doc, obj.Geometry, stack.ApplyToLimitSrf );
                        stack.Modifiers.RemoveAt( action.Index );
                        break;
                    case ModifierOps.CopyAndBake:
                        if( !IsValidIndex( stack, action.Index ) )
                            continue;
                        // Same evaluation as Bake, but the modifier stays in the stack; the result
                        // goes to a new object further down.
                        geom = stack.Modifiers[ action.Index ].ApplyMod( doc, obj.Geometry, stack.ApplyToLimitSrf );
                        break;
                    case ModifierOps.BakeAll:
                        // Evaluates the whole stack into a render mesh, then clears it, since
                        // every modifier's effect is now baked into geom.
                        geom = stack.BuildRenderMesh( doc, obj.Geometry, ref mappingMesh, true );
                        stack.Modifiers.Clear();
                        break;
                    case ModifierOps.CopyAndBakeAll:
                        // Evaluates the whole stack like BakeAll but keeps it; the baked mesh
                        // becomes a separate object below.
                        geom = stack.BuildRenderMesh( doc, obj.Geometry, ref mappingMesh, true );
                        break;
                    case ModifierOps.Duplicate:
                        if( !IsValidIndex( stack, action.Index ) )
                            continue;
                        // The copy goes right after the original, e.g. [A,B,C] with index 1
                        // becomes [A,B,B',C].
                        var newMod = stack.Modifiers[ action.Index ].Duplicate();
                        stack.Modifiers.Insert( action.Index + 1, newMod );
                        break;
                    case ModifierOps.Edit:
                        if( !IsValidIndex( stack, action.Index ) )
                            continue;
                        // Editing prompts only interactively, so a scripted Edit leaves the
                        // modifier's parameters unchanged.
                        if( mode == RunMode.Interactive )
                        {
                            SetParameters( doc, stack.Modifiers[ action.Index ] );
                        }
                        break;
                    case ModifierOps.ToggleActive:
                        if( !IsValidIndex( stack, action.Index ) )
                            continue;
                        // The flip also happens only interactively, so a scripted ToggleActive
                        // changes nothing in the stack.
                        if( mode == RunMode.Interactive )
                            stack.Modifiers[ action.Index ].IsActive = !stack.Modifiers[ action.Index ].IsActive;
                        break;
                    case ModifierOps.MoveToTop:
                        if( !IsValidIndex( stack, action.Index ) )
                            continue;
                        // E.g. [A,B,C] with index 2 becomes [C,A,B].
                        var modToTop = stack.Modifiers[ action.Index ];
                        stack.Modifiers.RemoveAt( action.Index );
                        stack.Modifiers.Insert( 0, modToTop );
                        break;
                    case ModifierOps.MoveToBottom:
                        if( !IsValidIndex( stack, action.Index ) )
                            continue;
                        var modToBottom = stack.Modifiers[ action.Index ];
                        stack.Modifiers.RemoveAt( action.Index );
                        stack.Modifiers.Add( modToBottom );
                        break;
                    case ModifierOps.MoveUp:
                        if( !IsValidIndex( stack, action.Index ) )
                            continue;
                        // Removing first and reinserting one slot earlier swaps with the previous
                        // entry, e.g. [A,B,C] with index 2 becomes [A,C,B]; index 0 clamps to 0
                        // and stays in place.
                        var modUp = stack.Modifiers[ action.Index ];
                        stack.Modifiers.RemoveAt( action.Index );
                        stack.Modifiers.Insert( Math.Max( action.Index - 1, 0 ), modUp );
                        break;
                    case ModifierOps.MoveDown:
                        if( !IsValidIndex( stack, action.Index ) )
                            continue;
                        // After the removal the list is one shorter, so the insert position is
                        // clamped to the new count, e.g. [A,B,C] with index 0 becomes [B,A,C],
                        // while index 2 gives Min(3,2)=2 and stays last.
                        var modDown = stack.Modifiers[ action.Index ];
                        stack.Modifiers.RemoveAt( action.Index );
                        stack.Modifiers.Insert( Math.Min( action.Index + 1, stack.Modifiers.Count ), modDown );
                        break;
                    case ModifierOps.ApplyToControlNet:
                        // Flags on the stack itself; the bake cases pass ApplyToLimitSrf to each
                        // modifier's ApplyMod.
                        stack.ApplyToLimitSrf = false;
                        break;
                    case ModifierOps.ApplyToLimitSrf:
                        stack.ApplyToLimitSrf = true;
                        break;
                    default:
                        break;
                }

                Guid guid = Guid.Empty;

                // The copy operations keep the original untouched and add the baked result as a
                // new object on the current layer.
                if( action.Operation == ModifierOps.CopyAndBake || action.Operation == ModifierOps.CopyAndBakeAll )
                {
                    var attr = obj.Attributes.Duplicate();
                    // If the duplicated attributes carry a stack, its modifiers are cleared so the
                    // new object holds only the baked geometry, without reapplying them.
                    var modStack = attr.UserData.Find( ModifierStack.Type ) as ModifierStack;
                    if( modStack != null )
                        modStack.Modifiers.Clear();
                    attr.LayerIndex = doc.Layers.CurrentLayerIndex;
                    if( geom is Mesh meshGeom )
                    {
                        // Meshes are added with a history record that names this command; any
                        // other geometry type is added without history.
                        guid = doc.Objects.AddMesh( meshGeom, attr, new HistoryRecord( this, 20240307 ), false, false );
                    }
                    else
                    {
                        guid = doc.Objects.Add( geom, attr );
                    }
                }
                else
                {
                    guid = obj.Id;
                    // Every non-copy operation writes geom back onto the original object, which is
                    // how stack edits take effect in the document.
                    doc.Objects.Replace( obj.Id, geom, false );
                }

                if( mappingMesh != null )
                {
                    // The object is looked up again by guid, which is the copy's id for the copy
                    // operations and the original's id otherwise; only on this path is obj
                    // reassigned, so without a mapping mesh the CommitChanges below runs on the
                    // object found at the top of the loop.
                    obj = doc.Objects.FindId( guid );
                    var tMapping = TextureMapping.CreateCustomMeshMapping( mappingMesh );
                    // The mapping mesh becomes a custom mesh mapping on the bitmap channel with no
                    // extra transform.
                    obj.SetTextureMapping( (int) TextureType.Bitmap, tMapping, Transform.Identity );
                }

                obj.CommitChanges();

                // EndEdit's record is what UndoRedo later replays for this object.
                tags.Add( stack.EndEdit() );
            }

            // The record list is wrapped in a one-item Tuple, and UndoRedo casts the tag back to
            // exactly this shape.
            this.RegisterUndo( doc, "Undo modifier action", new Tuple<List<UndoRedoManager.Record>>( tags ) );

            return Result.Success;
        }

        protected override void OnCommandFinish( RhinoDoc doc )
        {
            // Clearing here means each queued action is applied once, and the next interactive run
            // starts from an empty queue.
            Actions.Clear();
        }

        /// <summary>
        /// Both redo and undo walk the records in the order they were recorded; undo does not
        /// reverse the list.
        /// </summary>
        protected override void UndoRedo( bool isRedo, RhinoDoc doc, object tag )
        {
            base.UndoRedo( isRedo, doc, tag );

            var wrapper = tag as Tuple<List<UndoRedoManager.Record>>;
            var list = wrapper.Item1;
            if( isRedo )
            {
                foreach( var record in list )
                    record.Redo();
            }
            else
            {
                foreach( var record in list )
                    record.Undo();
            }
        }

        /// <summary>
        /// Routes to the parameter prompt for the modifier's kind; kinds not listed, including the
        /// digital-texture modifiers, get no prompt here.
        /// </summary>
        void SetParameters( RhinoDoc doc, Modifier modifier )
        {
            switch( modifier.ModKind )
            {
                case Modifier.Kind.MultiResolution:
                    SetMultiResModParams( modifier );
                    break;
                case Modifier.Kind.SubdivisionSurf:
                    SetSubDModParams( modifier );
                    break;
                case Modifier.Kind.MirrorMesh:
                    SetMirrorModParams( modifier );
                    break;
                case Modifier.Kind.BevelEdge:
                    SetBevelEdgeModParams( modifier );
                    break;
                case Modifier.Kind.WeldEdge:
                    SetWeldEdgeModParams( modifier );
                    break;
                case Modifier.Kind.UnweldEdge:
                    SetUnweldEdgeModParams( modifier );
                    break;
                case Modifier.Kind.Array:
                    SetArrayModParams( modifier );
                    break;
                case Modifier.Kind.Remesh:
                    SetRemeshModParams( modifier );
                    break;
                case Modifier.Kind.Reduce:
                    SetReduceModParams( modifier );
                    break;
                case Modifier.Kind.Thicken:
                    SetThickenModParams( modifier );
                    break;
                case Modifier.Kind.MeshProject:
                    SetProjectModParams( modifier );
                    break;
                case Modifier.Kind.UVTransfer:
                    SetUvTransferParams( modifier );
                    break;
                case Modifier.Kind.Remap:
                    SetRemapParams( modifier );
                    break;
                case Modifier.Kind.Displacement:
                    SetDisplaceParams( doc, modifier );
                    break;
                case Modifier.Kind.Smooth:
                    SetSmoothParams( modifier );
                    break;
                case Modifier.Kind.SnapToMesh:
                    SetSnapToParams( modifier );
                    break;
                case Modifier.Kind.DodgeCurve:
                    SetDodgeCurveParams( modifier );
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Typical editor pattern: options start from the modifier's current values, each option
        /// click loops back to Get, and once a non-option result ends the loop the option values
        /// are written back, whatever that result was.
        /// </summary>
        void SetMultiResModParams(Modifier modifier)
        {
            MultiResolutionMod mod = modifier as MultiResolutionMod;
            using( var getOption = new GetOption() )
            {
                var strategyOpt = new OptionInteger( mod.Strategy );
                getOption.AddOptionInteger( "Strategy", ref strategyOpt );

                var subOpt = new OptionInteger( mod.Subdivision );
                getOption.AddOptionInteger( "Subdivision", ref subOpt );

                var res = getOption.Get();
                // The loop ends on any non-option result, and since the values are copied
                // afterwards unconditionally, Escape still commits any options changed before it.
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                mod.Strategy = strategyOpt.CurrentValue;
                mod.Subdivision = subOpt.CurrentValue;
            }
        }

        void SetSubDModParams(Modifier modifier)
        {
            var mod = modifier as SubdivisionSurfaceMod;
            using( var getOption = new GetOption() )
            {
                var smooth = new OptionToggle( mod.EdgeSmoothing, "No", "Yes" );
                getOption.AddOptionToggle( "SmoothEdges", ref smooth );

                var subOpt = new OptionInteger( mod.Subdivision );
                getOption.AddOptionInteger( "Subdivision", ref subOpt );
                // Enum list options are not bound by ref, so the returned option index is kept and
                // the chosen value is written onto the modifier as soon as it is picked inside the
                // loop.
                int surfaceStrategyOpt = getOption.AddOptionEnumList( "SurfaceKind", SubdivisionSurfaceMod.Strategy.CatMullClark );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    if( getOption.OptionIndex() == surfaceStrategyOpt )
                    {
                        mod.SurfaceStrategy = getOption.GetSelectedEnumValue<SubdivisionSurfaceMod.Strategy>();
                    }
                    res = getOption.Get();
                }

                mod.EdgeSmoothing = smooth.CurrentValue;
                mod.Subdivision = subOpt.CurrentValue;
            }
        }

        void SetMirrorModParams(Modifier modifier)
        {
            var mod = modifier as MirrorMeshMod;
            using( var getOption = new GetOption() )
            {
                // Unlike the other toggles in this class, the mirror and cut toggles start from
                // fixed defaults rather than from the modifier, X on and Y and Z off, so every
                // edit sets all six flags; a modifier mirrored on Y is set back to X only unless Y
                // is switched on again.
                var mirrorAxisX = new OptionToggle( true, "Off", "On" );
                getOption.AddOptionToggle( "MirrorXAxis", ref mirrorAxisX );

                var mirrorAxisY = new OptionToggle( false, "Off", "On" );
                getOption.AddOptionToggle( "MirrorYAxis", ref mirrorAxisY );

                var mirrorAxisZ = new OptionToggle( false, "Off", "On" );
                getOption.AddOptionToggle( "MirrorZAxis", ref mirrorAxisZ );

                var cutAxisX = new OptionToggle( true, "Off", "On" );
                getOption.AddOptionToggle( "CutXAxis", ref cutAxisX );

                var cutAxisY = new OptionToggle( false, "Off", "On" );
                getOption.AddOptionToggle( "CutYAxis", ref cutAxisY );

                var cutAxisZ = new OptionToggle( false, "Off", "On" );
                getOption.AddOptionToggle( "CutZAxis", ref cutAxisZ );

                var weld = new OptionToggle( true, "Off", "On" );
                getOption.AddOptionToggle( "Weld", ref weld );

                var weldTol = new OptionDouble( mod.WeldTol );
                getOption.AddOptionDouble( "WeldTolerance", ref weldTol );

                // Starts at 0 rather than from the modifier, so it is overwritten with 0 unless
                // changed.
                var mergeTolerance = new OptionDouble( 0 );
                getOption.AddOptionDouble( "MergeTolerance", ref mergeTolerance );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                mod.SetMirror( mirrorAxisX.CurrentValue, MirrorMeshMod.DirectionX );
                mod.SetMirror( mirrorAxisY.CurrentValue, MirrorMeshMod.DirectionY );
                mod.SetMirror( mirrorAxisZ.CurrentValue, MirrorMeshMod.DirectionZ );
                mod.SetCutDirection( cutAxisX.CurrentValue, MirrorMeshMod.DirectionX );
                mod.SetCutDirection( cutAxisY.CurrentValue, MirrorMeshMod.DirectionY );
                mod.SetCutDirection( cutAxisZ.CurrentValue, MirrorMeshMod.DirectionZ );
                mod.Weld = weld.CurrentValue;
                mod.WeldTol = weldTol.CurrentValue;
                mod.MergeTolerance = mergeTolerance.CurrentValue;
            }
        }

        void SetBevelEdgeModParams(Modifier modifier)
        {
            var mod = modifier as BevelEdgeMod;
            using( var getOption = new GetOption() )
            {
                var angle = new OptionDouble( mod.Angle );
                getOption.AddOptionDouble( "Angle", ref angle );

                var amount = new OptionDouble( mod.BevelAmount );
                getOption.AddOptionDouble( "BevelAmount", ref amount );

                // Chamfer, Smooth and Weld start Off regardless of the modifier's state, while the
                // angle, amount and threshold start from their current values.
                var chamfer = new OptionToggle( false, "Off", "On" );
                getOption.AddOptionToggle( "Chamfer", ref chamfer );

                var smooth = new OptionToggle( false, "Off", "On" );
                getOption.AddOptionToggle( "Smooth", ref smooth );

                var weld = new OptionToggle( false, "Off", "On" );
                getOption.AddOptionToggle( "Weld", ref weld );

                var threshold = new OptionDouble( mod.WeldThresold );
                getOption.AddOptionDouble( "WeldThresold", ref threshold );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                mod.Angle = angle.CurrentValue;
                mod.BevelAmount = amount.CurrentValue;
                mod.Chamfer = chamfer.CurrentValue;
                mod.Smooth = smooth.CurrentValue;
                mod.Weld = weld.CurrentValue;
                mod.WeldThresold = threshold.CurrentValue;
            }
        }

        void SetWeldEdgeModParams(Modifier modifier)
        {
            var mod = modifier as WeldEdgeMod;
            using( var getOption = new GetOption() )
            {
                // Only the angle is editable.
                var angle = new OptionDouble( mod.Angle );
                getOption.AddOptionDouble( "Angle", ref angle );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                mod.Angle = angle.CurrentValue;
            }
        }

        void SetUnweldEdgeModParams(Modifier modifier)
        {
            var mod = modifier as UnweldEdgeMod;
            using( var getOption = new GetOption() )
            {
                // Only the angle is editable.
                var angle = new OptionDouble( mod.Angle );
                getOption.AddOptionDouble( "Angle", ref angle );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                mod.Angle = angle.CurrentValue;
            }
        }

        void SetArrayModParams(Modifier modifier)
        {
            var mod = modifier as ArrayMod;
            using( var getOption = new GetOption() )
            {
                // Copy counts and spacing per axis, each prefilled from the modifier.
                var copyX = new OptionInteger( mod.XCopies );
                getOption.AddOptionInteger( "CopiesXAxis", ref copyX );

                var copyY = new OptionInteger( mod.YCopies );
                getOption.AddOptionInteger( "CopiesYAxis", ref copyY );

                var copyZ = new OptionInteger( mod.ZCopies );
                getOption.AddOptionInteger( "CopiesZAxis", ref copyZ );

                var distanceX = new OptionDouble( mod.XDistance );
                getOption.AddOptionDouble( "XDistance", ref distanceX );

                var distanceY = new OptionDouble( mod.YDistance );
                getOption.AddOptionDouble( "YDistance", ref distanceY );

                var distanceZ = new OptionDouble( mod.ZDistance );
                getOption.AddOptionDouble( "ZDistance", ref distanceZ );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                mod.XCopies = copyX.CurrentValue;
                mod.YCopies = copyY.CurrentValue;
                mod.ZCopies = copyZ.CurrentValue;

                mod.XDistance = distanceX.CurrentValue;
                mod.YDistance = distanceY.CurrentValue;
                mod.ZDistance = distanceZ.CurrentValue;
            }
        }

        void SetRemeshModParams(Modifier modifier)
        {
            var mod = modifier as RemeshMod;
            using( var getOption = new GetOption() )
            {
                // The list opens on the modifier's current target mode; a pick is written
                // immediately inside the loop.
                int modeOptionIndex = getOption.AddOptionEnumList( "TargetMode", mod.TargetMode );
                var edgeLength = new OptionDouble( mod.TargetEdgeLength );
                getOption.AddOptionDouble( "TargetEdgesLength", ref edgeLength );

                var quadCount = new OptionInteger( mod.TargetQuadCount );
                getOption.AddOptionInteger( "TargetQuadCount", ref quadCount );

                var adaptiveSize = new OptionInteger( mod.AdaptiveSize );
                getOption.AddOptionInteger( "AdaptiveSize", ref adaptiveSize );

                var detectHardEdges = new OptionToggle( mod.DetectHardEdges, "Off", "On" );
                getOption.AddOptionToggle( "DetechHardEdges", ref detectHardEdges );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    if( getOption.OptionIndex() == modeOptionIndex )
                    {
                        mod.TargetMode = getOption.GetSelectedEnumValue<RemeshMod.ETargetMode>();
                    }
                    res = getOption.Get();
                }

                mod.TargetEdgeLength = edgeLength.CurrentValue;
                mod.TargetQuadCount = quadCount.CurrentValue;
                mod.AdaptiveSize = adaptiveSize.CurrentValue;
                mod.DetectHardEdges = detectHardEdges.CurrentValue;
            }
        }

        void SetReduceModParams(Modifier modifier)
        {
            var mod = modifier as ReduceMod;
            using( var getOption = new GetOption() )
            {
                int modeOptionIndex = getOption.AddOptionEnumList( "TargetMode", mod.TargetMode );
                var polygonCount = new OptionInteger( mod.PolygonCount );
                getOption.AddOptionInteger( "TargetPolygonCount", ref polygonCount );

                var percentage = new OptionDouble( mod.Percentage );
                // Scripts set the Percentage value under the option name TargetQuadCount.
                getOption.AddOptionDouble( "TargetQuadCount", ref percentage );

                var accuracy = new OptionInteger( mod.Accuracy );
                getOption.AddOptionInteger( "Accuracy", ref accuracy );

                var allowDistorsion = new OptionToggle( mod.AllowDistorsion, "Off", "On" );
                getOption.AddOptionToggle( "AllowDistorsion", ref allowDistorsion );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    if( getOption.OptionIndex() == modeOptionIndex )
                    {
                        // Mode picks go straight onto the modifier; the other values are copied
                        // after the loop.
                        mod.TargetMode = getOption.GetSelectedEnumValue<ReduceMod.ETargetMode>();
                    }
                    res = getOption.Get();
                }

                mod.PolygonCount = polygonCount.CurrentValue;
                mod.Percentage = percentage.CurrentValue;
                mod.Accuracy = accuracy.CurrentValue;
                mod.AllowDistorsion = allowDistorsion.CurrentValue;
            }
        }

        void SetThickenModParams(Modifier modifier)
        {
            var mod = modifier as ThickenMod;
            using( var getOption = new GetOption() )
            {
                var amount = new OptionDouble( mod.Amount );
                getOption.AddOptionDouble( "Amount", ref amount );

                // Capped is shown as a No/Yes toggle starting from the modifier's value.
                var capped = new OptionToggle( mod.Capped, "No", "Yes" );
                getOption.AddOptionToggle( "Capped", ref capped );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                mod.Amount = amount.CurrentValue;
                mod.Capped = capped.CurrentValue;
            }
        }

        void SetProjectModParams(Modifier modifier)
        {
            var mod = modifier as MeshProjectMod;
            using( var getOption = new GetOption() )
            {
                var dir = new OptionInteger( mod.Direction );
                getOption.AddOptionInteger( "Direction", ref dir );
                // Accepting strings lets a script end the option loop with a keyword and then send
                // object ids.
                getOption.AcceptString( true );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }
                // After the keyword, each following string is parsed as a guid, and the first one
                // that does not parse ends the list; the collider list is rebuilt from scratch,
                // and the owner's own id is never added.
                if( getOption.StringResult() == "Colliders" )
                {
                    getOption.Get();
                    mod.Colliders = new List<Guid>();
                    while( Guid.TryParse( getOption.StringResult(), out Guid colliderId ) )
                    {
                        if( colliderId != mod.OwnerId )
                        {
                            mod.Colliders.Add( colliderId );
                        }
                        getOption.Get();
                    }
                }

                mod.Direction = dir.CurrentValue;
            }
        }

        void SetUvTransferParams(Modifier modifier)
        {
            var mod = modifier as UvMeshMappingMod;
            using( var getOption = new GetOption() )
            {
                var distance = new OptionDouble( mod.Distance );
                getOption.AddOptionDouble( "Distance", ref distance );

                // The toggle starts at DistanceMode regardless of the modifier's current Method,
                // so Method is reset to Distance unless RaycastMode is chosen.
                var mode = new OptionToggle( false, "DistanceMode", "RaycastMode" );
                getOption.AddOptionToggle( "Mode", ref mode );
                getOption.AcceptString( true );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }
                // After the Locator keyword the next string is parsed as a guid; if it does not
                // parse, Locator keeps its previous value.
                if( getOption.StringResult() == "Locator" )
                {
                    getOption.Get();
                    if( Guid.TryParse( getOption.StringResult(), out Guid id ) )
                        mod.Locator = id;
                }

                mod.Distance = distance.CurrentValue;
                mod.Method = mode.CurrentValue ? TransferMethod.RayCast : TransferMethod.Distance;
            }
        }

        void SetRemapParams(Modifier modifier)
        {
            var mod = modifier as RemapMod;
            using( var getOption = new GetOption() )
            {
                getOption.AcceptString( true );

                var tolerance = new OptionDouble( mod.Tolerance );
                getOption.AddOptionDouble( "Tolerance", ref tolerance );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }
                // The tolerance is written before the string loop, so it is kept whatever strings
                // follow.
                mod.Tolerance = (float)tolerance.CurrentValue;
                // Consumes keyword and guid pairs such as Source then id, or Target then id, in
                // any order; res is not reassigned inside the loop, so it ends only when the
                // string result comes back null or empty.
                while( res == GetResult.String && !string.IsNullOrEmpty( getOption.StringResult() ) )
                {
                    if( getOption.StringResult() == "Source" )
                    {
                        getOption.Get();
                        if( Guid.TryParse( getOption.StringResult(), out Guid id ) )
                        {
                            mod.Source = id;
                        }
                    }
                    if( getOption.StringResult() == "Target" )
                    {
                        getOption.Get();
                        if( Guid.TryParse( getOption.StringResult(), out Guid id ) )
                        {
                            mod.Target = id;
                        }
                    }

                    // Allowing an empty answer gives the sender a way to finish the sequence.
                    getOption.AcceptNothing( true );
                    getOption.Get();
                }
            }
        }

        void SetDisplaceParams(RhinoDoc doc, Modifier modifier)
        {
            var mod = modifier as DisplacementMod;
            using( var getOption = new GetOption() )
            {
                getOption.AcceptString( true );

                var amount = new OptionDouble( mod.Amount );
                getOption.AddOptionDouble( "Amount", ref amount );

                var baseline = new OptionDouble( mod.Baseline );
                getOption.AddOptionDouble( "Baseline", ref baseline );

                var direction = new OptionToggle( mod.Emboss, "Displace", "Emboss" );
                getOption.AddOptionToggle( "Direction", ref direction );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                mod.Amount = amount.CurrentValue;
                mod.Baseline = baseline.CurrentValue;
                mod.Emboss = direction.CurrentValue;

                // After the Texture keyword the next string is a render texture name; if no
                // texture with that name is found the method returns, but amount, baseline and
                // direction were already written.
                if( getOption.StringResult() == "Texture" && !string.IsNullOrEmpty( getOption.StringResult() ) )
                {
                    getOption.Get();
                    var filename = getOption.StringResult();
                    var tex = TextureUtils.FindRenderTexture( doc, filename );
                    if( tex == null )
                        return;
                    mod.SetTexture( doc, tex.Id );
                }
            }
        }

        void SetSmoothParams(Modifier modifier)
        {
            var mod = modifier as SmoothMod;
            using( var getOption = new GetOption() )
            {
                getOption.AcceptString( true );

                var factor = new OptionDouble( mod.Factor );
                getOption.AddOptionDouble( "Factor", ref factor );

                var smoothX = new OptionToggle( mod.XSmooth, "Off", "On" );
                getOption.AddOptionToggle( "SmoothX", ref smoothX );

                var smoothY = new OptionToggle( mod.YSmooth, "Off", "On" );
                getOption.AddOptionToggle( "SmoothY", ref smoothY );

                var smoothZ = new OptionToggle( mod.ZSmooth, "Off", "On" );
                getOption.AddOptionToggle( "SmoothZ", ref smoothZ );

                var fixBoundaries = new OptionToggle( mod.FixBoundaries, "No", "Yes" );
                getOption.AddOptionToggle( "FixBoundaries", ref fixBoundaries );

                var steps = new OptionInteger( mod.Steps );
                getOption.AddOptionInteger( "Steps", ref steps );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                mod.Factor = factor.CurrentValue;
                mod.XSmooth = smoothX.CurrentValue;
                mod.YSmooth = smoothY.CurrentValue;
                mod.ZSmooth = smoothZ.CurrentValue;
                mod.FixBoundaries = fixBoundaries.CurrentValue;
                mod.Steps = steps.CurrentValue;
            }
        }

        void SetSnapToParams(Modifier modifier)
        {
            var mod = modifier as SnapToMod;
            using( var getOption = new GetOption() )
            {
                getOption.AcceptString( true );

                // This option only takes values from 0 to 1000, and Weight below only takes values
                // from 0 to 1.
                var distance = new OptionDouble( mod.MaxDistance, 0, 1000 );
                getOption.AddOptionDouble( "MaxDistance", ref distance );

                var mode = new OptionToggle( mod.Raycast, "Closest", "Raycast" );
                getOption.AddOptionToggle( "Mode", ref mode );

                var weight = new OptionDouble( mod.Weight, 0, 1 );
                getOption.AddOptionDouble( "Weight", ref weight );

                var smooth = new OptionToggle( mod.Smooth, "Linear", "Smooth" );
                getOption.AddOptionToggle( "Smooth", ref smooth );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                mod.MaxDistance = distance.CurrentValue;
                mod.Raycast = mode.CurrentValue;
                mod.Weight = weight.CurrentValue;
                mod.Smooth = smooth.CurrentValue;

                // After the Target keyword the next string is parsed as a guid; a value that does
                // not parse leaves Target unchanged.
                if( getOption.StringResult() == "Target" && !string.IsNullOrEmpty( getOption.StringResult() ) )
                {
                    getOption.Get();
                    if( Guid.TryParse( getOption.StringResult(), out Guid id ) )
                    {
                        mod.Target = id;
                    }
                }
            }
        }

        void SetDodgeCurveParams(Modifier modifier)
        {
            var mod = modifier as DodgeCurveMod;
            using( var getOption = new GetOption() )
            {
                getOption.AcceptString( true );

                // The radius option only takes values from 0 to 1000.
                var radius = new OptionDouble( mod.Radius, 0, 1000 );
                getOption.AddOptionDouble( "Radius", ref radius );

                var pushAmount = new OptionDouble( mod.PushAmount );
                getOption.AddOptionDouble( "PushAmount", ref pushAmount );

                var res = getOption.Get();
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                mod.Radius = radius.CurrentValue;
                mod.PushAmount = pushAmount.CurrentValue;

                // After the Curves keyword the curve list is rebuilt from the strings that follow;
                // strings that do not parse as guids are skipped rather than ending the list, and
                // an empty string ends it.
                if( getOption.StringResult() == "Curves" )
                {
                    mod.Curves = new List<Guid>();
                    getOption.Get();
                    while( res == GetResult.String && !string.IsNullOrEmpty( getOption.StringResult() ) )
                    {
                        if( Guid.TryParse( getOption.StringResult(), out Guid curveId ) )
                            mod.Curves.Add( curveId );
                        getOption.Get();
                    }
                }
            }
        }

        /// <summary>
        /// Returns false unless a kind is actually picked, which makes SafeRun cancel an Add before
        /// anything is queued.
        /// </summary>
        bool SetKind(ref ModifierCommand op)
        {
            using (var getOption = new GetOption()) {
                getOption.AddOptionEnumList( "Kind", Modifier.Kind.MultiResolution );
                if( getOption.Get() != GetResult.Option )
                            return false;
                op.Kind = getOption.GetSelectedEnumValue<Modifier.Kind>();
                return true;
            }
        }

        /// <summary>
        /// The prompt result is ignored, so the stored index is whatever the option held when the
        /// prompt ended, e.g. 0 if the user simply pressed Enter.
        /// </summary>
        void SetIndex( ref ModifierCommand op )
        {
            using( var getOption = new GetOption() )
            {
                OptionInteger indexOption = new OptionInteger( 0 );
                getOption.AddOptionInteger( "Index", ref indexOption );

                var res = getOption.Get();
                op.Index = indexOption.CurrentValue;
            }
        }

        /// <summary>
        /// Needs UV info user data on the object, since the mask is generated from its UVs; without
        /// it a message box explains why and false makes SafeRun skip the object.
        /// </summary>
        bool AddRenderTexture( RhinoDoc doc, ModifierStack stack, RhinoObject owner, string textureName )
        {
            var uvInfoUserData = UvInfoUserData.GetUserData( owner );
            if( uvInfoUserData == null )
            {
                MessageBox.Show( "Add some UVs mapping to the object to apply digital texture".Tr(), "Digital texture application failed".Tr(), MessageBoxType.Information );
                    return false;
            }

            var digitalTexturesMan = DigitalTexturesManager.Acquire();
            // The texture is looked up by name in the digital textures manager; an unknown name,
            // or one that is not a raster DigitalTexture, fails.
            var dt = digitalTexturesMan.GetTextureFromName( textureName ) as DigitalTexture;
            if( dt == null )
                return false;

            // A raster and a vector digital-texture modifier are not kept together: an existing
            // vector one is removed and handled as if none existed, so a new raster modifier is
            // created below.
            var existingDtMod = DigitalTexturesUtils.FindDigitalTextureMod<IDTmodifier>( stack, out var prevDt );
            var previewDT = prevDt as DigitalTextureMod;
            if( existingDtMod )
            {
                if( prevDt is VectorDigitalTextureMod vectorTex )
                {
                    stack.Modifiers.Remove( vectorTex );
                    existingDtMod = false;
                }
            }
            Bitmap maskBitmap;
            // Reuses the saved mask when the modifier already exists and its file is still on
            // disk; copying into a new Bitmap releases the file once the loaded one is disposed.
            if(existingDtMod && File.Exists( previewDT.MaskFilepath ))
            {
                using( var loaded = new Bitmap( previewDT.MaskFilepath ) )
                {
                    maskBitmap = new Bitmap( loaded );
                }
            }
            else
            {
                // Otherwise a new modifier is created, or the existing one is kept when only its
                // mask file is missing, and a fresh mask is generated, saved to the document's
                // mask path and recorded on the modifier.
                previewDT = existingDtMod ? previewDT : DigitalTextureMod.Create( owner.Id ) as DigitalTextureMod;

                // Fading is applied only when FadeAtBorders is on; otherwise the mask is generated
                // with a fade amount of 0.
                var fadeAmount = previewDT.FadeAtBorders ? previewDT.FadeAmount : 0;
                maskBitmap = UvUtils.GenerateUvMaskTexture( owner, fadeAmount, DigitalTexturesManager.FadePixelSize );
                var filepath = digitalTexturesMan.GetMaskFilepath( doc, owner.Id );
                maskBitmap.Save( filepath );
                previewDT.SetMaskBitmapPath( filepath );
            }

            // The new blend texture and its bitmap child are created and added within one
            // BeginChange and EndChange pair.
            doc.RenderTextures.BeginChange( Rhino.Render.RenderContent.ChangeContexts.Program );
            var blendBitmapTexture = RenderTexture.NewBitmapTexture( maskBitmap, doc );
            var rhinoDt = Rhino.Render.RenderContent.Create( doc, Rhino.Render.ContentUuids.BlendTextureType ) as RenderTexture;
            rhinoDt.Name = dt.Name;

            // White and black levels come from the library texture, rotation and scale from the
            // modifier.
            var channelParams = new DigitalTexturePreviewUtils.Data()
            {
                White = dt.White,
                Black = dt.Black,
                Rotation = previewDT.Rotation,
                Scale = previewDT.Scale,
            };
            rhinoDt = DigitalTexturePreviewUtils.SetBlendTextureParams( rhinoDt, doc, dt, uvInfoUserData, channelParams, blendBitmapTexture );
            doc.RenderTextures.Add( rhinoDt );
            doc.RenderTextures.EndChange();
            // Links the modifier to the newly added render texture's id.
            previewDT.SetFields( dt, doc, rhinoDt.Id );

            // An existing modifier is updated in place; only a new one is appended.
            if( !existingDtMod )
                stack.Modifiers.Add( previewDT );
            return true;
        }

        void AddVectorizedDigitalTexture(ModifierStack stack, RhinoObject owner, string name)
        {
            // Mirror of AddRenderTexture: an existing raster digital-texture modifier is removed
            // so a new vector modifier replaces it.
            var existingDtMod = DigitalTexturesUtils.FindDigitalTextureMod<IDTmodifier>( stack, out var prevDt );
            var previewDT = prevDt as VectorDigitalTextureMod;
            if( existingDtMod )
            {
                if( prevDt is DigitalTextureMod rasterTex )
                {
                    stack.Modifiers.Remove( rasterTex );
                    existingDtMod = false;
                }
            }
            previewDT = existingDtMod ? previewDT : VectorDigitalTextureMod.Create( owner.Id ) as VectorDigitalTextureMod;

            var digitalTexturesMan = DigitalTexturesManager.Acquire();
            var dt = digitalTexturesMan.GetTextureFromName( name ) as VectorizedDigitalTexture;
            // An unknown name returns here, after any raster modifier has already been removed, so
            // the stack is then left without a digital-texture modifier.
            if( dt == null )
                return;
            previewDT.SetFields( dt );

            if( !existingDtMod )
                stack.Modifiers.Add( previewDT );
        }

        void SetTextureFilename( ref ModifierCommand op )
        {
            var str = string.Empty;
            // Empty input is not accepted; on any failure the command's TextureFilename is left
            // untouched.
            if( RhinoGet.GetString( "Name of the texture to apply".Tr(), false, ref str ) != Result.Success )
                return;
            op.TextureFilename = str;
        }

        void SetDigitalTextureParams( ModifierStack stack )
        {
            // Works only on a raster DigitalTextureMod; a stack without one returns without
            // prompting.
            if( !DigitalTexturesUtils.FindDigitalTextureMod<DigitalTextureMod>( stack, out var modifierDt ) )
                return;

            var rotationOption = new OptionDouble( modifierDt.Rotation );
            var blackOption = new OptionDouble( modifierDt.Black );
            var whiteOption = new OptionDouble( modifierDt.White );
            var subdivisionOption = new OptionInteger( modifierDt.Subdivions );
            var exportSubdsOption = new OptionInteger( modifierDt.ExportSubds );
            var fadeOption = new OptionToggle( modifierDt.FadeAtBorders, "No", "Yes" );
            var fadeAmountOption = new OptionDouble( modifierDt.FadeAmount );
            var previewOption = new OptionToggle( modifierDt.PreviewMode, "No", "Yes" );

            using( var getOption = new GetOption() )
            {
                getOption.AddOptionDouble( "Rotation", ref rotationOption );
                getOption.AddOptionDouble( "Black", ref blackOption );
                getOption.AddOptionDouble( "White", ref whiteOption );
                getOption.AddOptionInteger( "Subdivisions", ref subdivisionOption );
                getOption.AddOptionInteger( "ExportSubds", ref exportSubdsOption );
                getOption.AddOptionToggle( "Fade", ref fadeOption );
                getOption.AddOptionDouble( "FadeAmount", ref fadeAmountOption );
                getOption.AddOptionToggle( "Preview", ref previewOption );

                var res = getOption.Get();
                // Same pattern as the modifier editors: options are prefilled from the modifier,
                // the loop runs until a non-option result, and then every value is copied back.
                while( res == GetResult.Option )
                {
                    res = getOption.Get();
                }

                modifierDt.Rotation = rotationOption.CurrentValue;
                modifierDt.Black = blackOption.CurrentValue;
                modifierDt.White = whiteOption.CurrentValue;
                modifierDt.Subdivions = subdivisionOption.CurrentValue;
                modifierDt.ExportSubds = exportSubdsOption.CurrentValue;
                modifierDt.FadeAtBorders = fadeOption.CurrentValue;
                modifierDt.FadeAmount = fadeAmountOption.CurrentValue;
                modifierDt.PreviewMode = previewOption.CurrentValue;
            }
        }
    }
}
