/*
 * Command that asks the user for a save path and writes a BomReporter report of the document there
 * as HTML. An HtmlWriter does the writing, given the executing assembly and the resource name of
 * an embedded stylesheet.
 */
using Callavo;

namespace GaltaLio
{
    public class ReportMaterialsCmd : ExceptionSafeCommand
    {
        static public ReportMaterialsCmd Instance { get; private set; }
        public ReportMaterialsCmd()
        {
            Instance = this;
        }

        public override string EnglishName
        {
            get { return "B_ReportMaterials"; }
        }

        protected override Rhino.Commands.Result SafeRun(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            var fileDialog = new Rhino.UI.SaveFileDialog();
            fileDialog.Filter = "HTML report files (*.html)|*.html";
            bool ok = fileDialog.ShowSaveDialog();
            if (!ok)
                return Rhino.Commands.Result.Nothing;

            string path = fileDialog.FileName;
            using (BomReporter reporter = new BomReporter(doc))
            {
                string ext = System.IO.Path.GetExtension(path);
                BomReporter.IWriter writer = null;
                // Only an exact lowercase ".html" extension selects a writer. Any other extension,
                // such as "report.HTML", leaves writer null, and the command returns Nothing
                // without writing.
                if (ext == ".html")
                {
                    System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                    string picoCssPath = "Resources.pico.min.css";
                    // Prefixes the resource name with the assembly name, the usual form of
                    // embedded resource names.
                    picoCssPath = executingAssembly.GetName().Name + "." + picoCssPath;
                    writer = new HtmlWriter(path, executingAssembly, picoCssPath);
                }
                if (writer == null)
                    return Rhino.Commands.Result.Nothing;

                reporter.Write(writer);
            }
            return Rhino.Commands.Result.Success;
        }
    }
}
