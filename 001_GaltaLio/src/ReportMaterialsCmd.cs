/*
 * Command that writes a report for the current document. It asks for a save path, builds a
 * BomReporter over the document, and chooses a writer by file extension. Only ".html" has a
 * writer, an HtmlWriter that gets an embedded stylesheet resource; for any other extension the
 * command returns Nothing and writes nothing.
 */
using System.IO;
using System.Reflection;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;

namespace GaltaLio
{
    public class ReportMaterialsCmd : ExceptionSafeCommand
    {
        public ReportMaterialsCmd()
        {
            Instance = this;
        }

        public static ReportMaterialsCmd Instance { get; private set; }

        public override string EnglishName => "B_ReportMaterials";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var dlg = new SaveFileDialog();
            dlg.Filter = "HTML report files (*.html)|*.html";
            var dr = dlg.ShowSaveDialog();
            if (!dr)
            {
                return Result.Nothing;
            }
            string destPath = dlg.FileName;

            // The using block disposes the reporter on the early return as well as after writing.
            using (var reporter = new BomReporter(doc))
            {
                string ext = Path.GetExtension(destPath);
                BomReporter.IWriter writer = null;
                // The comparison is case-sensitive, so a path ending in ".HTML" gets no writer.
                if (ext == ".html")
                {
                    var currAssembly = Assembly.GetExecutingAssembly();
                    string str = "Resources.pico.min.css";
                    // Embedded resource names are prefixed with the assembly name, so the full
                    // name is built from the executing assembly.
                    str = currAssembly.GetName().Name + "." + str;
                    writer = new HtmlWriter(destPath, currAssembly, str);
                }

                if (writer == null)
                {
                    return Result.Nothing;
                }
                reporter.Write(writer);
            }

            return Result.Success;
        }
    }

}
