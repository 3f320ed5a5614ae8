/*
 * Shows and edits the modifier stack of the selected mesh or SubD objects in an Eto panel.
 * FillPanel drops other geometry from the selection and picks one of three layouts: the stack of a
 * single object (UpdatePanel), a shared group for several objects (DisplayMultipleObjsPanel), or a
 * centred placeholder. Single-object actions build a ModifierCommand aimed at m_currId and execute
 * it, while multi-object actions run ModifierMultiEditCmd through a Rhino script with an option
 * name. m_currId and m_currentStack record which object and stack are on screen, and
 * m_inhibitEvents mutes toggle and scroll handlers while the panel changes those controls itself.
 * The constructor must call InitializeComponents before it sets texts and events, because most
 * controls are created there.
 */
#region Header

using System.Collections.Generic;
using System;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Callavo;

#endregion

namespace GaltaLio
{
    /// <summary>
    /// Rebuilds its Content whenever the selection or the current stack changes, reusing the same
    /// button instances in each new layout.
    /// </summary>
    public class ModifiersStackPanel : Eto.Forms.Panel
    {
        // Data
        System.Guid m_currId = Guid.Empty;
        /// <summary>
        /// Set by UpdatePanel from ModifierStack.Get and null when the object has no stack.
        /// HandleModifierChange looks modifier indexes up in it, and the scroll handler stores the
        /// scroll position in it.
        /// </summary>
        ModifierStack m_currentStack;
        /// <summary>
        /// Raised around changes the panel makes itself, so the show/hide toggles and the scroll
        /// handler ignore the events those changes raise.
        /// </summary>
        bool m_inhibitEvents; // don't process events

        // Inner controls
        Scrollable m_scrollable;
        /// <summary>
        /// May be null after construction; UpdatePanel or DisplayMultipleObjsPanel then takes it
        /// from the first object they show. OnSolveClicked does nothing while it is null.
        /// </summary>
        RhinoDoc m_doc;
        /// <summary>
        /// Opened under m_menuBtn and holds the copy, apply-all and copy-result items in that
        /// order.
        /// </summary>
        ContextMenu m_bakeMenu;
        Button m_menuBtn;
        Button m_solveBtn;
        ButtonMenuItem m_bakeAllBtn;
        ButtonMenuItem m_bakeAllCopyBtn;
        ButtonMenuItem m_copyStackBtn;
        ContextMenu m_modifierContextMenu;

        /// <summary>
        /// Side of the square icon buttons, also used as the width of the menu arrow button.
        /// </summary>
        const int k_buttonWidth = 24;
        /// <summary>
        /// Height of every button in the multi-object group.
        /// </summary>
        const int k_buttonHeight = 22;

        /// <summary>
        /// Gap between the rows of the multi-object layout.
        /// </summary>
        const int k_defaultSpacing = 3;
        Button m_multiBakeAll;
        ToggleButton m_multiShowBttn;
        ToggleButton m_multiHideBttn;
        Button m_multiRemoveAll;
        Button m_multiCopyBakeAll;
        /// <summary>
        /// Ids of the objects in the multi-object view, cleared and refilled on each
        /// DisplayMultipleObjsPanel call; used to reselect them when preview is switched on from
        /// m_solveMultiBtn.
        /// </summary>
        List<Guid> m_multiCurrIds = new List<Guid>();
        /// <summary>
        /// Built once in InitializeComponents and placed as the first row each time the
        /// multi-object view is shown.
        /// </summary>
        GroupBox m_multiGbx;
        /// <summary>
        /// Created at field initialization so InitializeComponents can size it; UpdatePanel syncs
        /// its checked state with the stack's ApplyToLimitSrf.
        /// </summary>
        ToggleButton m_applyToLimitSrfBttn = new ToggleButton();
        Button m_solveMultiBtn;

        /// <summary>
        /// Width -1 leaves the width to the layout, where its cell is set to scale.
        /// </summary>
        Button m_addModifierBtn = new Button { Width = -1 };
        
        /// <summary>
        /// Initializer for ModifierPanel
        /// </summary>
        /// <param name="doc">document</param>
        public ModifiersStackPanel(RhinoDoc doc = null)
        {
            m_doc = doc;

            // Must come first: the fields configured below have no initializer and are only
            // created inside InitializeComponents.
            InitializeComponents();

            // Setup additition menu
            List<MenuItem> menuItems = new List<MenuItem>();
            // One menu entry per registered descriptor; clicking an entry adds that kind of
            // modifier to the current object.
            foreach (Modifier.Descriptor desc in ModifierProvider.Descriptors)
            {
                var mItem = new ButtonMenuItem { Text = desc.Name, Tag = desc };
                mItem.ToolTip = desc.Description;
                mItem.Click += (s, e) => AddModifier(desc.ModKind);
                menuItems.Add(mItem);
            }

            // Setup modifier menu
            m_modifierContextMenu = new ContextMenu(menuItems);

            // Update UI language
            m_addModifierBtn.Text = I18n.Tr("Add Modifier");
            // The add button only opens the menu of modifier kinds; the menu items do the adding.
            m_addModifierBtn.Click += OnAddModifierClicked;
            m_bakeAllBtn.Text = I18n.Tr("Apply all");
            m_bakeAllBtn.ToolTip = I18n.Tr("Apply all the modifiers and remove them from the stack");
            m_bakeAllBtn.Click += OnBakeAllClicked;
            m_bakeAllCopyBtn.Text = I18n.Tr("Copy result");
            m_bakeAllCopyBtn.ToolTip = I18n.Tr("Apply all the modifiers on a copy of the object");
            m_bakeAllCopyBtn.Click += OnBakeAllOnCopyClicked;
            m_copyStackBtn.Text = I18n.Tr("Copy modifier");
            m_copyStackBtn.ToolTip = I18n.Tr("Copy all the modifiers to another object");
            m_copyStackBtn.Click += OnCopyStackClicked;

            // Multi-object buttons go through a scripted command instead of ModifierCommand, so
            // the same action also exists as a command-line option.
            m_multiBakeAll.Click += OnMultiBakeAllClicked;
            m_multiBakeAll.Text = I18n.Tr("Apply all");
            m_multiBakeAll.ToolTip = I18n.Tr("Apply all modifiers on the relative objects and remove them from the stack");
            m_multiCopyBakeAll.Text = I18n.Tr("Copy result");
            m_multiCopyBakeAll.Click += OnMultiCopyAndBakeAllClicked;
            m_multiCopyBakeAll.ToolTip = I18n.Tr("Apply all modifiers on the relative objects on a copy of them");
            m_multiRemoveAll.Text = I18n.Tr("Remove all");
            m_multiRemoveAll.Click += OnMultiRemoveAllClicked;
            m_multiRemoveAll.ToolTip = I18n.Tr("Remove all the modifiers from all the selected objects");
            // Both toggles share one handler, which keeps exactly one of them checked.
            m_multiShowBttn.CheckedChanged += OnActivateToggleClicked;
            m_multiHideBttn.CheckedChanged += OnActivateToggleClicked;
            m_multiShowBttn.Text = I18n.Tr("Show");
            m_multiHideBttn.Text = I18n.Tr("Hide");
            m_multiGbx.Text = I18n.Tr("Multiple objects");
            m_applyToLimitSrfBttn.ToolTip = I18n.Tr("Apply modifiers to subD limit surface");
            m_applyToLimitSrfBttn.CheckedChanged += OnApplyToLimitSrfClicked;
            // Both preview buttons share one handler; the sender decides which selection is
            // restored.
            m_solveBtn.Click += OnSolveClicked;
            m_solveMultiBtn.Click += OnSolveClicked;

            // Display control for selected objects
            if (doc != null)
                FillPanel(doc.Objects.GetSelectedObjects(false, false));
        }

        /// <summary>
        /// Flips the Modifier.SolveImmediately flag and updates the icons on both preview buttons
        /// so the single and multi views agree; only the multi button also shows a text.
        /// </summary>
        void OnSolveClicked(object sender, EventArgs e)
        {
            if (m_doc == null)
                return;
            Modifier.SolveImmediately = !Modifier.SolveImmediately;

            // Update UI
            if (Modifier.SolveImmediately) // Preview On
            {
                m_solveBtn.Image = Resources.StopIcon;
                m_solveMultiBtn.Image = Resources.StopIcon;
                m_solveMultiBtn.Text = I18n.Tr("Pause");
                // Cached render meshes are cleared as the preview is switched back on.
                ModifierRenderMeshProvider.ClearCache();

                // seems like plug-ins get unselected in certain draw modes, so we re-select here
                m_doc.Objects.UnselectAll();
                // Redraws once with nothing selected before restoring the selection, then redraws
                // again.
                m_doc.Views.Redraw();
                // From the multi button every stored id is reselected; otherwise only the single
                // displayed object is.
                if (sender == m_solveMultiBtn)
                    m_doc.Objects.Select(m_multiCurrIds);
                else
                    m_doc.Objects.Select(m_currId);
                m_doc.Views.Redraw();
            }
            else
            {
                m_solveBtn.Image = Resources.PlayIcon;
                m_solveMultiBtn.Image = Resources.PlayIcon;
                m_solveMultiBtn.Text = I18n.Tr("Play");
            }
        }

        void OnCopyStackClicked(object sender, EventArgs e)
        {
            // The leading underscore runs the command by its English name in any Rhino language;
            // false keeps the script from being echoed.
            RhinoApp.RunScript("_" + ModifierCopyCmd.Instance.EnglishName, false);
        }

        void OnAddModifierClicked(object sender, EventArgs e)
        {
            m_modifierContextMenu.Show(m_addModifierBtn);
        }

        void OnBakeAllClicked(object sender, EventArgs e)
        {
            // Acts on the object currently shown, m_currId, and not on the live selection.
            ModifierCommand cmd = new ModifierCommand
            {
                Operation = ModifierOps.BakeAll,
                ObjectId = m_currId
            };
            cmd.Execute();
        }

        void OnBakeAllOnCopyClicked(object sender, EventArgs e)
        {
            ModifierCommand cmd = new ModifierCommand
            {
                Operation = ModifierOps.CopyAndBakeAll,
                ObjectId = m_currId
            };
            cmd.Execute();
        }

        void OnMultiBakeAllClicked(object sender, EventArgs e)
        {
            // The trailing space submits the option in the script; true echoes the command on the
            // command line.
            Rhino.RhinoApp.RunScript("_" + ModifierMultiEditCmd.Instance.EnglishName + " _BakeAll ", true);
        }

        void OnMultiCopyAndBakeAllClicked(object sender, EventArgs e)
        {
            RhinoApp.RunScript("_" + ModifierMultiEditCmd.Instance.EnglishName + " _CopyResult ", true);
        }

        void OnMultiRemoveAllClicked(object sender, EventArgs e)
        {
            Rhino.RhinoApp.RunScript("_" + ModifierMultiEditCmd.Instance.EnglishName + " _RemoveAll ", true);
        }

        /// <summary>
        /// Makes the two toggles behave as a radio pair. For example, with Show checked a click on
        /// Hide checks Hide, this handler unchecks Show (that nested event is ignored by the flag)
        /// and runs the command with _Hide. A click on the already checked button unchecks it, so
        /// it is checked again and nothing runs.
        /// </summary>
        void OnActivateToggleClicked(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;
            m_inhibitEvents = true;
            var button = sender as ToggleButton;
            if (button.Checked)
            {
                if (button == m_multiShowBttn)
                    m_multiHideBttn.Checked = false;
                else
                    m_multiShowBttn.Checked = false;
            }
            else // there always need to be at least one mode for the control to be relevant
            {
                // Re-checking raises CheckedChanged again, which the raised flag makes this
                // handler ignore.
                button.Checked = !button.Checked;
                m_inhibitEvents = false;
                return;
            }
            m_inhibitEvents = false;

            // After the guard exactly one toggle is checked, so this names its mode.
            string showOrHide = m_multiShowBttn.Checked ? "_Show" : "_Hide";

            RhinoApp.RunScript("_" + ModifierMultiEditCmd.Instance.EnglishName + " " + showOrHide + " ", true);
        }

        /// <summary>
        /// Adds a modifier to the active object
        /// </summary>
        /// <param name="modkind"></param>
        void AddModifier(Modifier.Kind modkind)
        {
            ModifierCommand cmd = new ModifierCommand
            {
                Operation = ModifierOps.Add,
                Kind = modkind,
                ObjectId = m_currId
            };
            cmd.Execute();
            // UpdatePanel re-reads the stack through m_currId, so the new modifier gets its own
            // row.
            UpdatePanel(); // update the panel display
            // Moves the view to the bottom of the rebuilt list. For example, with a content height
            // of 500 and a visible height of 200 the position becomes 299; this also overrides the
            // position UpdatePanel just restored.
            m_scrollable.ScrollPosition = new Point(0, m_scrollable.ScrollSize.Height - m_scrollable.VisibleRect.Height - 1);
        }

        /// <summary>
        /// Multuiple objects panel
        /// </summary>
        /// <param name="objectsList">selected objects</param>
        public void DisplayMultipleObjsPanel(List<Rhino.DocObjects.RhinoObject> objectsList)
        {
            // Relies on a non-empty list; FillPanel only calls this with two or more objects.
            if (m_doc == null)
                m_doc = objectsList[0].Document;
            m_multiCurrIds.Clear();
            GroupBox dtGbx = null;
            List<IDTmodifier> dtMods;
            // update multi-objects stored ids
            foreach (RhinoObject rhObj in objectsList)
            {
                m_multiCurrIds.Add(rhObj.Id);
            }
            // Only when shared digital-texture modifiers are found is a texture group built.
            // Otherwise dtGbx stays null and that row is left empty.
            if (DigitalTexturesUtils.FindDigitalTexturesMods(objectsList, out dtMods))
            {
                // rebuild UI
                DTcontrols dtControls;
                // The controls are built from the first shared modifier only; AttachUIEvents then
                // makes them drive every modifier in dtMods.
                Control ctrl = dtMods[0].CreateControls(m_doc, out dtControls);

                // attach event to new controls
                AttachUIEvents<IDTmodifier>(dtMods, dtControls);

                // The padding matches that of m_multiGbx so both groups line up.
                dtGbx = new GroupBox {
                    Padding = new Padding(1, 4, 1, 1),
                    Text = I18n.Tr("Digital textures"), 
                    Content = ctrl
                };
            }

            // Display controls without any items
            Content = new TableLayout
            {
                Spacing = new Size(k_defaultSpacing, k_defaultSpacing),
                Rows =
                {
                    m_multiGbx,
                    dtGbx,
                    null
                }
            };
        }

        /// <summary>
        /// Picks raster or vector wiring from the runtime type of the first modifier and applies it
        /// to the whole list; an empty list gets no handlers.
        /// </summary>
        void AttachUIEvents<T>(List<T> mods, DTcontrols controls) where T : IDTmodifier
        {
            if (mods.Count == 0)
                return;

            T mod = mods[0];
            if (mod is DigitalTextureMod) // Raster
            {
                AttachUIEventsRaster<T>(mods, controls);
            }
            else // Vector
            {
                AttachUIEventsVector<T>(mods, controls);
            }
        }

        /// <summary>
        /// Every control copies its values into all modifiers before refreshing. The refresh button
        /// and fade controls regenerate the mask; preview, rotation, scale, white and black use
        /// EditDigitalTexture; the two subdivision counts only refresh.
        /// </summary>
        void AttachUIEventsRaster<T>(List<T> mods, DTcontrols controls) where T : IDTmodifier
        {
            // DigitalTexture events
            controls.RefreshBttn.Click += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.EditAndRegenerateMask);
            controls.PreviewBttn.CheckedChanged += (s, e) =>
            {
                // The preview icon is switched before the modifiers are edited.
                controls.PreviewBttn.Image = controls.PreviewBttn.Checked ? DTmodifierUtils.s_previewOnIcon : DTmodifierUtils.s_previewOffIcon;
                EditModifiersAndRefresh<T>(mods, controls, ModifierOps.EditDigitalTexture);
            };
            controls.RotationUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.EditDigitalTexture);
            controls.ScaleUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.EditDigitalTexture);
            controls.SubDUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.Refresh);
            controls.ExportSubdUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.Refresh);
            controls.FadeUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.EditAndRegenerateMask);
            controls.FadeToggleBttn.CheckedChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.EditAndRegenerateMask);
            controls.WhiteUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.EditDigitalTexture);
            controls.BlackUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.EditDigitalTexture);
        }

        /// <summary>
        /// Every control here uses a plain Refresh. Unlike the raster wiring, this adds the edge
        /// length field and wires no refresh button or subdivision fields.
        /// </summary>
        void AttachUIEventsVector<T>(List<T> mods, DTcontrols controls) where T : IDTmodifier
        {
            // DigitalTexture events
            controls.PreviewBttn.CheckedChanged += (s, e) =>
            {
                controls.PreviewBttn.Image = controls.PreviewBttn.Checked ? DTmodifierUtils.s_previewOnIcon : DTmodifierUtils.s_previewOffIcon;
                EditModifiersAndRefresh<T>(mods, controls, ModifierOps.Refresh);
            };
            controls.RotationUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.Refresh);
            controls.ScaleUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.Refresh);
            controls.FadeUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.Refresh);
            controls.FadeToggleBttn.CheckedChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.Refresh);
            controls.WhiteUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.Refresh);
            controls.BlackUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.Refresh);
            controls.EdgeLenUpDown.ValueChanged += (s, e) => EditModifiersAndRefresh<T>(mods, controls, ModifierOps.Refresh);
        }

        /// <summary>
        /// Each modifier gets BeginEdit on the panel's document and then reads its fields from the
        /// shared controls; afterwards a single provider call refreshes all of them with the given
        /// operation.
        /// </summary>
        void EditModifiersAndRefresh<T>(List<T> mods, DTcontrols controls, ModifierOps operation = ModifierOps.Refresh) where T : IDTmodifier
        {
            foreach (T mod in mods)
            {
                mod.BeginEdit(m_doc);
                mod.SetFields(controls);
            }
            ModifierProvider.RefreshDigitalTexturesOnMultiples(mods, operation);
        }

        /// <summary>
        /// No object panel
        /// </summary>
        public void DisplayNoObjectPanel()
        {
            // The empty rows above and below, and the empty cells on each side, centre the label
            // in the panel.
            TableLayout layout = new TableLayout();
            layout.Rows.Add(null);

            // Display controls without any items
            layout.Rows.Add(new TableRow(
                null,
                (Label)(I18n.Tr("No mesh or subD selected")),
                null));

            layout.Rows.Add(null);
            Content = layout;
        }

        /// <summary>
        /// Finds the modifier's position in the current stack by comparing with == and stops at the
        /// first match, then sends the operation for that index.
        /// </summary>
        void HandleModifierChange(Modifier mod, ModifierOps op)
        {
            // Issue command
            ModifierCommand cmd = new ModifierCommand { ObjectId = m_currId, Operation = op };
            for (int i = 0; i < m_currentStack.Modifiers.Count; i++)
            {
                if (m_currentStack.Modifiers[i] == mod)
                {
                    cmd.Index = i;
                    break;
                }
            }
            cmd.Execute();
        }

        void OnApplyToLimitSrfClicked(object sender, EventArgs e)
        {
            // Checked applies the modifiers to the SubD limit surface; unchecked applies them to
            // the control net.
            ModifierOps op = m_applyToLimitSrfBttn.Checked ? ModifierOps.ApplyToLimitSrf : ModifierOps.ApplyToControlNet;
            ModifierCommand cmd = new ModifierCommand { ObjectId = m_currId, Operation = op };
            cmd.Execute();
        }

        /// <summary>
        /// Filling panel
        /// </summary>
        /// <param name="objEnum"></param>
        public void FillPanel(IEnumerable<RhinoObject> objEnum)
        {
            // Filter for Meshes and SubD's only
            List<RhinoObject> objlist = new List<RhinoObject>(objEnum);
            // Filters in place; stepping i back after RemoveAt keeps the element shifted into slot
            // i from being skipped. For example, [mesh, curve, curve, subd] loses the curve at
            // index 1, i returns to 1, and the next curve is removed too, leaving [mesh, subd].
            for (int i = 0; i < objlist.Count; i++)
            {
                if (!(objlist[i].Geometry is Rhino.Geometry.SubD || objlist[i].Geometry is Rhino.Geometry.Mesh))
                {
                    objlist.RemoveAt(i);
                    i--;
                }
            }

            // The count of remaining objects picks the layout: one shows its stack, more show the
            // multi-object group, and none shows the placeholder.
            RhinoObject[] objects = objlist.ToArray();
            // Single object
            if (objects.Length == 1)
            {
                UpdatePanel(objects[0]);
                return;
            }
            // Multiple objects
            if (objects.Length > 1)
            {
                DisplayMultipleObjsPanel(objlist);
                return;
            }
            
            // Objects null
            DisplayNoObjectPanel();
        }

        /// <summary>
        /// Update UI with display of specified object
        /// </summary>
        public void UpdatePanel(RhinoObject obj=null)
        {
            // Create panel
            TableLayout modContainer = new TableLayout { Spacing = new Size(4, 4) };
            // A new Scrollable replaces the old one on every call; AddModifier and the scroll
            // handler below use this latest instance.
            m_scrollable = new Scrollable { Padding = 4, Content = modContainer };

            TableLayout panel = new TableLayout() {Padding = 4, Spacing = new Size(4, 4) };
            
            // The same button instances are moved into each rebuilt layout, so their handlers from
            // the constructor stay attached.
            TableLayout addLayout = TableLayout.Horizontal(2,
                new TableCell(m_addModifierBtn) { ScaleWidth = true },
                new TableCell(m_solveBtn) {ScaleWidth=false },
                new TableCell(m_menuBtn) { ScaleWidth = false }
                );

            // get Id from object or from doc
            if (obj == null)
            {
                // With no object passed in, the currently stored id is looked up again in the
                // panel's document or, failing that, the active document.
                RhinoDoc doc = (m_doc == null) ? RhinoDoc.ActiveDoc : m_doc;
                obj = doc.Objects.FindId(m_currId);
            }
            if (m_doc == null)
                m_doc = obj.Document;

            // The limit-surface toggle is only offered for SubD objects.
            if (obj != null && obj.Geometry is Rhino.Geometry.SubD)
                panel.Rows.Add(TableLayout.Horizontal(2,
                    new TableCell(m_applyToLimitSrfBttn) { ScaleWidth = false },
                    (TableCell)addLayout
                    ));
            else
                panel.Rows.Add(TableLayout.Horizontal(2,
                    (TableCell)addLayout));
            
            panel.Rows.Add(m_scrollable);


            // keep the scroll position only when the same object is displayed again
            Point scrollPos = new Point(0, 0);
            // The old position is kept only when the same object is shown again and it had a
            // stack; switching from one object to another starts at (0, 0) and writes that into
            // the new stack.
            if (m_currId == obj.Id && m_currentStack != null)
                scrollPos = m_currentStack.ScrollPosition;
            m_currId = obj.Id;
            // A null result leaves the list with only the glue row.
            m_currentStack = ModifierStack.Get(obj);

            // rebuild UI
            if (m_currentStack != null)
            {
                m_applyToLimitSrfBttn.Checked = m_currentStack.ApplyToLimitSrf;
                m_currentStack.ScrollPosition = scrollPos;
                foreach (Modifier mod in m_currentStack.Modifiers)
                {
                    // Each modifier gets its own control, and edits made in it come back through
                    // HandleModifierChange.
                    ModifierContainerControl modif = new ModifierContainerControl(obj.Document, mod);
                    modif.ModifierChanged += HandleModifierChange;
                    modContainer.Rows.Add(modif);
                }
            }

            // Add glue
            modContainer.Rows.Add(null);
            

            // Shuffle around
            Content = panel;
            // Applied after Content is set so the scrollable is already part of the panel.
            m_scrollable.ScrollPosition = scrollPos;
            // Attached to the new Scrollable on each rebuild; only non-zero positions are stored,
            // so the stack keeps the last non-zero position.
            m_scrollable.Scroll += (s, e) => {
                if (m_inhibitEvents)
                    return;
                if (m_currentStack != null)
                {
                    if (!e.ScrollPosition.IsZero)
                    {
                        m_currentStack.ScrollPosition = e.ScrollPosition;
                    }
                }
            };
            // Refesh
            m_inhibitEvents = true;
            // Invalidated with the flag raised so scroll events raised during the refresh are not
            // stored.
            Invalidate();
            m_inhibitEvents = false;
        }

        /// <summary>
        /// Creates the controls that do not depend on any object and shows a bare button bar until
        /// the first real layout is built.
        /// </summary>
        void InitializeComponents()
        {
            // Apply to limit subD surface
            m_applyToLimitSrfBttn.Width = m_applyToLimitSrfBttn.Height = k_buttonWidth;
            m_applyToLimitSrfBttn.Image = Resources.LimitSurfaceIcon;

            // Preview button
            m_solveBtn = new Button();
            // Square, like the limit-surface toggle.
            m_solveBtn.Width = m_solveBtn.Height = k_buttonWidth;
            m_solveBtn.Image = Resources.StopIcon;

            // Menu button
            m_menuBtn = new Button { Width = k_buttonWidth };
            m_menuBtn.Image = Resources.DownArrow;

            // Create menu
            m_bakeAllBtn = new ButtonMenuItem();
            m_bakeAllCopyBtn = new ButtonMenuItem();
            m_copyStackBtn = new ButtonMenuItem();
            
            // Items appear in the order copy modifier, apply all, copy result.
            m_bakeMenu = new ContextMenu { Items = { m_copyStackBtn, m_bakeAllBtn, m_bakeAllCopyBtn } };


            // Assign menu events
            m_menuBtn.Click += (s, e) => m_bakeMenu.Show(m_menuBtn);

            // Layout buttons
            TableLayout bbar = new TableLayout();
            // Same buttons as the later single-object bar, but with the preview button first.
            bbar.Rows.Add(TableLayout.Horizontal(2,
                new TableCell(m_solveBtn) {ScaleWidth = false},
                new TableCell(m_addModifierBtn) { ScaleWidth = true },
                new TableCell(m_menuBtn) { ScaleWidth = false }
                ));
            bbar.Rows.Add(null);
			// Shown only until FillPanel or UpdatePanel replaces Content.
			Content = bbar;

            m_multiBakeAll = new Button { Height = k_buttonHeight };
            m_multiRemoveAll = new Button { Height = k_buttonHeight };
            m_multiRemoveAll.Image = Resources.BinIcon;
            m_multiRemoveAll.ImagePosition = ButtonImagePosition.Left;
            m_multiCopyBakeAll = new Button { Height = k_buttonHeight, ImagePosition = ButtonImagePosition.Left };
            m_multiShowBttn = new ToggleButton { Height = k_buttonHeight, ImagePosition = ButtonImagePosition.Left, Image = Resources.Visibile };
            m_multiHideBttn = new ToggleButton {Height = k_buttonHeight, Image = Resources.Hidden, ImagePosition = ButtonImagePosition.Left };
            m_solveMultiBtn = new Button() {Text = I18n.Tr("Pause"), Height = k_buttonHeight, ImagePosition = ButtonImagePosition.Left, Image = Resources.StopIcon };
            // The first row holds preview, apply-all and copy-result, the second holds remove-all,
            // and the third holds the show/hide pair; the last row does not stretch vertically.
            m_multiGbx = new GroupBox { Padding = new Padding(1, 4, 1, 1), Content =
                new TableLayout { Spacing = new Size(3, 7), Rows={
                    TableLayout.Horizontal(3,
                new TableCell(m_solveMultiBtn) { ScaleWidth = true },
                new TableCell(m_multiBakeAll) { ScaleWidth = true },
                new TableCell(m_multiCopyBakeAll) { ScaleWidth = true },
                        null),
            m_multiRemoveAll,
             new TableRow(
             TableLayout.Horizontal(3, 
                     new TableCell(m_multiShowBttn) { ScaleWidth = true }, 
                     new TableCell(m_multiHideBttn) { ScaleWidth = true }, 
                     null))
            { ScaleHeight = false
        }
            }
            } };
        }
    }
}
