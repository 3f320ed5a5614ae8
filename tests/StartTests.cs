/*
 * Checks how the plug-in starts and what it keeps with a document: that a load without a licence
 * brings up the licence dialog and is refused, that commands answer when no licence has been set
 * up, that stitching patterns, render materials and material ways come back after a save and open,
 * and that every panel it registers opens. Output captures what a call writes to the console so
 * tests can assert on it, and RegisteredPanels gives the panel types in the order the load would
 * register them. Tests that touch shared static state, such as
 * ExceptionSafeCommand.LicenseInitialized, put it back in a finally block so the next test in the
 * collection sees it unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Callavo;
using Eto.Forms;
using GaltaLio;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace Tests
{
    /// <summary>The start: GaltaLio's load and its licence check, its document data, and the panels it registers.</summary>
    [Collection("GaltaLio")]
    public class StartTests
    {
        // The test bodies name GaltaLio's types, so its .rhp must resolve before they are compiled.
        static StartTests() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(GaltaLioHost).TypeHandle);

        /// <summary>
        /// Points Console.Out at a StringWriter while run executes and returns everything it wrote;
        /// the old writer is put back even if run throws.
        /// </summary>
        internal static string Output(Action run)
        {
            var was = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try { run(); }
            finally { Console.SetOut(was); }
            return text.ToString();
        }

        /// <summary>The panels OnLoad registers, in its order (the load stops at the licence check before it gets there).</summary>
        static Type[] RegisteredPanels() => new[]
        {
            typeof(UvEditorPanel), typeof(ModelOutlinerPanel), typeof(SoftEditPanel), typeof(GaltaLio.UX.StitchingPanel),
            typeof(ColorsPanel), typeof(GaltaLio.UX.BindingsPanel), typeof(GaltaLio.UX.DigitalTexturesPanel), typeof(ModifiersPanel),
            typeof(ActionGroupsPanel), typeof(GaltaLio.UX.LacesSchemaPanel), typeof(GaltaLio.UX.MoldPanel),
        };

        [Fact]
        public void LoadShowsTheLicenceDialogAndDisableRefusesWithNoFurtherDialog()
        {
            var shown = new List<Window>();
            // Records every window shown and presses its Disable button, so the load goes on as it
            // would if the user had refused.
            Action<Window> disable = w => { shown.Add(w); w.Children.OfType<Button>().Single(b => b.Text == "Disable plug-in").PerformClick(); };
            HeadlessEto.WindowShown += disable;
            LoadReturnCode code = LoadReturnCode.Success;
            string error = null;
            // Output captures the message the load writes to the console about the licence files
            // it could not find.
            var output = Output(() => code = PlugIn.LoadPlugIn(typeof(GaltaLioPlugin).Assembly, out error));
            HeadlessEto.WindowShown -= disable;

            Assert.Equal(LoadReturnCode.ErrorNoDialog, code);          // the code CheckLicense gives for Disable
            Assert.StartsWith("Callavo is either unlicensed or expired.", error);
            Assert.Contains("No licence file: there is neither license.dat nor evaluation.dat", output);
            // Exactly one window appears, the licence view, so refusing brings up no second
            // dialog.
            Assert.IsType<LicenseCheckView>(Assert.Single(shown));
        }

        [Fact]
        public void CommandTypedWithoutALicenceAnswersNoCallavoLicense()
        {
            var doc = GaltaLioHost.NewDoc();
            GaltaLioHost.AddSelected(doc, Meshes.Grid(2));
            // Switches the licence flag off only for this command and restores it in finally,
            // because the other tests in the collection run with it on.
            ExceptionSafeCommand.LicenseInitialized = false;
            string output;
            try { output = Output(() => RhinoApp.RunScript("_B_RebuildMeshNormals", false)); }
            finally { ExceptionSafeCommand.LicenseInitialized = true; }

            // The command prints this and nothing else, so the mesh added above is left untouched.
            Assert.Equal("No callavo license", output.Trim());
        }

        [Fact]
        public void SavedAndOpenedDocumentKeepsTheStitchingPatternAdded()
        {
            var doc = GaltaLioHost.NewDoc();
            RhinoApp.RunScript("-_B_StitchLinearPatternCreate 4,-2,0.5,-2 Saddle", false);
            var opened = GaltaLioHost.Reopen(doc);

            Assert.NotSame(doc, opened);
            // Acquire on the reopened document returns the manager read back from the file, so the
            // four numbers of the typed pattern must come through unchanged.
            Assert.Equal(new[] { 4, -2, 0.5, -2 }, StitchingManager.Acquire(opened).Patterns["Saddle"].Data);
        }

        [Fact]
        public void SavedAndOpenedDocumentKeepsItsRenderMaterialsAndAMaterialWayRestoresThem()
        {
            var doc = GaltaLioHost.NewDoc();
            // Creates a render material from a named document material and adds it to the
            // document's render materials.
            Rhino.Render.RenderMaterial Add(string name)
            {
                var m = Rhino.Render.RenderMaterial.CreateBasicMaterial(new Rhino.DocObjects.Material { Name = name }, doc);
                doc.RenderMaterials.Add(m);
                return m;
            }
            var (oxblood, sand, navy) = (Add("Oxblood"), Add("Sand"), Add("Navy"));
            var upper = doc.Layers[doc.Layers.Add("Upper", System.Drawing.Color.Black)];
            // The default layer gets Oxblood and the new layer Upper gets Sand; Modify writes the
            // changed layer back to the table.
            foreach (var (layer, m) in new[] { (doc.Layers[0], oxblood), (upper, sand) }) { layer.RenderMaterial = m; doc.Layers.Modify(layer, layer.Index, true); }
            var objects = new[] { doc.Objects.Add(Meshes.Grid(2)), doc.Objects.Add(Meshes.Grid(2)) };
            doc.Objects.FindId(objects[0]).RenderMaterial = navy;
            doc.Objects.FindId(objects[1]).RenderMaterial = oxblood;
            // The way records the current assignment of every layer and object, to be applied
            // again after they change.
            MaterialWayManager.Acquire(doc).Ways.Add(MaterialWay.ReadCurrent(doc));

            var opened = GaltaLioHost.Reopen(doc);
            // Gives the layers' material names in table order and then the two objects', so the
            // expected value is Oxblood, Sand for the layers and Navy, Oxblood for the objects.
            string[] Assigned() => opened.Layers.Select(l => l.RenderMaterial?.Name).Concat(objects.Select(id => opened.Objects.FindId(id).RenderMaterial?.Name)).ToArray();
            Assert.Equal(new[] { (oxblood.Id, "Oxblood"), (sand.Id, "Sand"), (navy.Id, "Navy") }, opened.RenderMaterials.Select(m => (m.Id, m.Name)));
            Assert.Equal(new[] { "Oxblood", "Sand", "Navy", "Oxblood" }, Assigned());
            // Three render materials leave three document materials, one behind each.
            Assert.Equal(3, opened.Materials.Count);   // each still linked to its own document material

            // After a change, the way kept with the document puts every layer and object back.
            foreach (var id in objects) opened.Objects.FindId(id).RenderMaterial = opened.RenderMaterials[1];
            var first = opened.Layers[0];
            first.RenderMaterial = opened.RenderMaterials[2];
            opened.Layers.Modify(first, 0, true);
            // Get is used here because the way must already exist in the reopened document, kept
            // with the file.
            MaterialWayManager.Get(opened).Ways.Single().Apply(opened);
            Assert.Equal(new[] { "Oxblood", "Sand", "Navy", "Oxblood" }, Assigned());
        }

        [Fact]
        public void EveryRegisteredPanelOpensOnTheActiveDocument()
        {
            GaltaLioHost.NewDoc();
            foreach (var type in RegisteredPanels())
            {
                // Passing type.Name as the message makes a failure name the panel that did not
                // open.
                Panels.RegisterPanel(GaltaLioPlugin.Instance, type, type.Name, null, PanelType.PerDoc);
                Panels.OpenPanel(type.GUID);
                Assert.True(Panels.IsPanelVisible(type.GUID), type.Name);
            }
        }

        [Fact]
        public void ColorsPanelShowsTheDefaultSwatchColours()
        {
            var doc = GaltaLioHost.NewDoc();
            Panels.RegisterPanel(GaltaLioPlugin.Instance, typeof(ColorsPanel), "Callavo colors", null, PanelType.PerDoc);
            Panels.OpenPanel(ColorsPanel.ThisGuid);
            var panel = Panels.GetPanel<ColorsPanel>(doc);

            // Picking the palette by key fills the panel with one ColorItem per swatch colour.
            panel.Children.OfType<DropDown>().Single().SelectedKey = "CallavoDefaultSwatch.ase";   // the palette the plug-in installs
            var items = panel.Children.OfType<ColorsPanel.ColorItem>().ToList();
            Assert.Equal(new[] { "Black", "White", "Red", "Green", "Blue", "Grey" }, items.Select(i => i.ColorEntry.Name));
            // Index 2 is Red and index 5 is Grey, so each background must match the colour of its
            // swatch.
            Assert.Equal(Eto.Drawing.Color.FromArgb(255, 0, 0), ((Panel)items[2].Content).BackgroundColor);
            Assert.Equal(Eto.Drawing.Color.FromArgb(128, 128, 128), ((Panel)items[5].Content).BackgroundColor);
        }
    }
}
