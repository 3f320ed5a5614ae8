// Stand-in for the Rhino application (the host can't be had here): it does Rhino's part and no more.
// It creates a document, loads GaltaLio.Rhino7.rhp and LorneVia.gha from its folder, prints what they
// answer, then runs each line of standard input as a command macro through RhinoApp.RunScript.
using System;
using System.IO;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino;
using Rhino.PlugIns;

namespace RhinoHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            RhinoDoc.ActiveDoc = RhinoDoc.Create(null);
            // A window a plug-in shows is named; no one answers it here, so it returns with no choice made.
            Rhino.UI.HeadlessEto.WindowShown += w => Console.WriteLine("[" + w.GetType().Name + "] " + w.Title + " shown; no choice made");

            var code = PlugIn.LoadPlugIn(Assembly.LoadFrom(Path.Combine(folder, "GaltaLio.Rhino7.rhp")), out string error);
            Console.WriteLine($"GaltaLio.Rhino7.rhp: {code}{(string.IsNullOrEmpty(error) ? "" : ": " + error)}");

            var gh = GH_ComponentServer.LoadAssembly(Assembly.LoadFrom(Path.Combine(folder, "LorneVia.gha")));
            Console.WriteLine($"LorneVia.gha: {gh}, {GH_ComponentServer.Components.Count} components");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    RhinoApp.RunScript(line, true);
            }
            PlugIn.ShutdownAll();
            return 0;
        }
    }
}
