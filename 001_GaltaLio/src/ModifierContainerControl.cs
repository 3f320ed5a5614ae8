/*
 * A collapsible panel for a single modifier: a title bar above the editing control that the
 * modifier itself supplies. The name, active and expanded state are written straight onto the
 * modifier. Reordering, applying, duplicating and removing are only announced through
 * ModifierChanged with a ModifierOps value, and the subscriber carries them out. If nothing
 * subscribes, those buttons and menu items do nothing.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI.Controls;

namespace GaltaLio
{

    public class ModifierContainerControl : GroupBox
    {
        // Modifier Control Specifics
        private static Bitmap DeleteIcon = Resources.BinIcon;
        private static Bitmap ActiveIcon = Resources.VisibleIcon;
        private const int ButtonWidth = 24;

        public delegate void ModifierChangedDelegate(Modifier mod, ModifierOps operation);
        public event ModifierChangedDelegate ModifierChanged;

        /// <summary>
        /// All the title bar state is read from this modifier. The constructor sets it before
        /// anything else.
        /// </summary>
        public Modifier CurrentModifier {get; set;}

        private Control m_modifierControl;

        // Expand and Visible are completely determined by the modifier.
        private bool IsExpanded
        {
            // The setter writes only on a real change. This spares the modifier a redundant
            // assignment when the same state is set again.
            get { return CurrentModifier.IsExpanded; }
            set 
            {
                if(CurrentModifier.IsExpanded != value)           
                    CurrentModifier.IsExpanded = value;
            }
        }

        private bool IsVisible
        {
            // Visibility in this control means the modifier's active flag. Changes go through
            // SetActive, not a property, and only when the value differs.
            get { return CurrentModifier.IsActive; }
            set 
            {
                if(CurrentModifier.IsActive != value)           
                    CurrentModifier.SetActive(value); 
            }
        }
        #region Lyout and UI Controls
        // UI Layout
        private Divider m_divider = new Divider();
        private ImageButton m_activeBtn = new ImageButton ();
        private ImageButton m_expandBtn = new ImageButton();
        private ImageButton m_deleteBtn = new ImageButton();
        private TextBox m_nameBox = new TextBox(){Width = -1};
        private ButtonMenuItem m_bakeBtn = new ButtonMenuItem();
        private ButtonMenuItem m_bakeCopyBtn = new ButtonMenuItem();
        private ButtonMenuItem m_duplicateBtn = new ButtonMenuItem();

        private ButtonMenuItem m_moveUpBtn = new ButtonMenuItem();
        private ButtonMenuItem m_moveDownBtn = new ButtonMenuItem();
        private ButtonMenuItem m_moveToTopBtn = new ButtonMenuItem();
        private ButtonMenuItem m_moveToBottomBtn = new ButtonMenuItem();

        #endregion

        /// <summary>
        /// The modifier's UI control must be obtained before InitializeComponents, because that
        /// method places it in the layout and sets its visibility.
        /// </summary>
        public ModifierContainerControl(RhinoDoc doc, Modifier mod)
        { 

            CurrentModifier = mod;
            IsExpanded = mod.IsExpanded;

            // Generic modifier controls
            m_expandBtn.Click += OnExpandClicked;
            // Every keystroke in the name box is written to the modifier at once.
            m_nameBox.TextChanged += OnNameChanged;
            m_deleteBtn.Click += OnDeleteClicked;
            m_activeBtn.Click += OnActiveCheckedChanged;
            m_bakeBtn.Click += OnBakeModifierClicked;
            m_bakeCopyBtn.Click += OnBakeCopyModifierClicked;
            m_duplicateBtn.Click += OnDuplicateModifierClicked;
            m_moveUpBtn.Click += OnMoveUpClicked;
            m_moveDownBtn.Click += OnMoveDownClicked;
            m_moveToTopBtn.Click += OnMoveToTopClicked;
            m_moveToBottomBtn.Click += OnMoveToBottomClicked;
            
            // Load Images for buttons
            m_activeBtn.Image = ActiveIcon;
            m_deleteBtn.Image = DeleteIcon;

            // Ask the modifier for UI layout
            m_modifierControl = mod.GetUiControl(doc);

            InitializeComponents();
        }

        private void OnMoveToBottomClicked(object sender, EventArgs e)
        {
            // Every move, duplicate, apply and delete handler only raises ModifierChanged. The
            // subscriber does the actual reordering or removal.
            ModifierChanged?.Invoke(CurrentModifier, ModifierOps.MoveToBottom);
        }

        private void OnMoveToTopClicked(object sender, EventArgs e)
        {
            ModifierChanged?.Invoke(CurrentModifier, ModifierOps.MoveToTop);
        }

        private void OnMoveDownClicked(object sender, EventArgs e)
        {
            ModifierChanged?.Invoke(CurrentModifier, ModifierOps.MoveDown);
        }

        private void OnMoveUpClicked(object sender, EventArgs e)
        {
            ModifierChanged?.Invoke(CurrentModifier, ModifierOps.MoveUp);
        }

        private void OnDuplicateModifierClicked(object sender, EventArgs e)
        {
            ModifierChanged?.Invoke(CurrentModifier, ModifierOps.Duplicate);
        }

        private void OnBakeModifierClicked(object sender, EventArgs e)
        {
            ModifierChanged?.Invoke(CurrentModifier, ModifierOps.Bake);
        }

        private void OnBakeCopyModifierClicked(object sender, EventArgs e)
        {
            ModifierChanged?.Invoke(CurrentModifier, ModifierOps.CopyAndBake);
        }

        private void OnActiveCheckedChanged(object sender, EventArgs e)
        {
            // Flips the modifier's active state, then picks the icon from the new value so the
            // icon and the modifier stay in step.
            IsVisible = !IsVisible;
            m_activeBtn.Image = IsVisible?Resources.Visibile:Resources.Hidden;
        }

        private void OnDeleteClicked(object sender, EventArgs e)
        {
            ModifierChanged?.Invoke(CurrentModifier, ModifierOps.Remove);
        }

        private void OnNameChanged(object sender, EventArgs e)
        {
            CurrentModifier.Name = m_nameBox.Text;
        }

        private void OnExpandClicked(object sender, EventArgs e)
        {
            // Collapsing hides the divider and the modifier's own control but leaves the title bar
            // shown. Invalidate makes the group box redraw at its new size.
            IsExpanded = !IsExpanded;
            m_expandBtn.Image = IsExpanded?Resources.DownArrow:Resources.RightArrow;
            m_divider.Visible = IsExpanded;
            m_modifierControl.Visible = IsExpanded;
            this.Invalidate();
        }

     
        /// <summary>
        /// The menu items are the fields whose Click handlers the constructor wired. The menu only
        /// hosts them and opens anchored to the button when it is clicked.
        /// </summary>
        private ImageButton BuildMoreMenu()
        {
            ContextMenu moreMenu = new ContextMenu()
            {
                Items = {m_bakeBtn, m_bakeCopyBtn, m_duplicateBtn}
            };
            ImageButton morebtn = new ImageButton();
            morebtn.Image = Resources.ModifierProp;
            morebtn.Click += (s, e) =>
            {
                moreMenu.Show(morebtn);
            };
            m_bakeBtn.Text = Callavo.I18n.Tr("Apply");
            m_bakeCopyBtn.Text = Callavo.I18n.Tr("Copy result");
            m_bakeCopyBtn.ToolTip = Callavo.I18n.Tr("Create a copy of the object and apply the modifier onto it");
            m_bakeBtn.ToolTip = Callavo.I18n.Tr("Apply the modifier onto the object and remove it from the stack");
            m_duplicateBtn.Text = Callavo.I18n.Tr("Duplicate");
            m_duplicateBtn.ToolTip = Callavo.I18n.Tr("Duplicate the modifier and adds it to the next position on the list");
            return morebtn;
        }

        /// <summary>
        /// The move commands are gathered into a second menu the same way, shown under their own
        /// button.
        /// </summary>
        private ImageButton BuildMoveMenu()
        {
            ContextMenu moreMenu = new ContextMenu()
            {
                Items = {m_moveToTopBtn, m_moveUpBtn, m_moveDownBtn, m_moveToBottomBtn}
            };
            ImageButton morebtn = new ImageButton();
            morebtn.Image = Resources.Dragger;
            morebtn.Click += (s, e) =>
            {
                moreMenu.Show(morebtn);
            };
            m_moveUpBtn.Text = Callavo.I18n.Tr("Move up");
            m_moveDownBtn.Text = Callavo.I18n.Tr("Move down");
            m_moveToTopBtn.Text = Callavo.I18n.Tr("Move to first");
            m_moveToBottomBtn.Text = Callavo.I18n.Tr("Move to last");
            return morebtn;
        }

        private void InitializeComponents()
        {
            // Icons and the name are set before the null check, so the title state is filled in
            // even if no layout is built.
            this.m_expandBtn.Image = IsExpanded?Resources.DownArrow:Resources.RightArrow;
            this.m_activeBtn.Image = IsVisible?Resources.Visibile:Resources.Hidden;
            this.m_nameBox.Text = CurrentModifier.Name;

            // Without a modifier control the error is logged and Content is never set, so the
            // group box shows no title bar or body.
            if(m_modifierControl==null)
            {
                 Callavo.Log.Error("Modifier control is null");
                 return;
            }

            var moreBtn = BuildMoreMenu();
            var moveBtn = BuildMoveMenu();

            var titleBar = new StackLayout
            {
                Items={m_expandBtn, new StackLayoutItem(m_nameBox, true), m_activeBtn, moreBtn, m_deleteBtn, moveBtn},
                Orientation = Eto.Forms.Orientation.Horizontal
            };

            var layout = new TableLayout()
            {
                Spacing = new Eto.Drawing.Size(2, 2),
                Rows = 
                {
                    titleBar,
                    m_divider,
                    m_modifierControl
                }
            };

            // The divider and body start in the modifier's stored expanded state, matching the
            // arrow icon chosen above.
            m_divider.Visible = IsExpanded;
            m_modifierControl.Visible = IsExpanded;
            this.Content = layout;
        }
    }
}
