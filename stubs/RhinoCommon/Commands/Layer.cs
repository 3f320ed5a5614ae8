// Stand-in for Rhino (Rhino can't be had here): Rhino's own -Layer command, written from what the project calls.
using System.Linq;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Rhino.Commands
{
    /// <summary>
    /// Rhino's -Layer with the subcommands the project types, each on layers named by full path, until Enter:
    /// Current path; New path; Rename path name; Color path r,g,b; Material path Browse (the browser takes a queued
    /// answer, a render material's name; with none, no choice is made).
    /// </summary>
    sealed class LayerCommand : Command
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterBuiltIn() => Register(new LayerCommand());

        public override string EnglishName => "Layer";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var gs = new GetString();
            gs.AcceptNothing(true);
            string Word() => gs.Get() == GetResult.String ? gs.StringResult() : null;
            Layer Find(string path) => doc.Layers.FindIndex(doc.Layers.FindByFullPath(path, -1))?.Copy();
            string word;
            while ((word = Word()) != null)
            {
                var subcommand = Macro.StripPrefix(word).ToLowerInvariant();
                if (subcommand == "new")
                {
                    var path = Word() ?? "";
                    int cut = path.LastIndexOf(Layer.PathSeparator);
                    var parent = cut < 0 ? null : Find(path.Substring(0, cut));
                    if (cut >= 0 && parent == null) return Result.Failure;
                    if (doc.Layers.Add(new Layer { Name = path.Substring(cut < 0 ? 0 : cut + Layer.PathSeparator.Length), ParentLayerId = parent?.Id ?? System.Guid.Empty }) < 0) return Result.Failure;
                    continue;
                }
                var layer = Find(Word());
                if (layer == null) return Result.Failure;
                switch (subcommand)
                {
                    case "current":
                        if (!doc.Layers.SetCurrentLayerIndex(layer.Index, true)) return Result.Failure;
                        continue;
                    case "rename":
                        layer.Name = Word();
                        break;
                    case "color":
                        var rgb = (Word() ?? "").Split(',').Select(v => int.TryParse(v, out int n) ? n : -1).ToArray();
                        if (rgb.Length != 3 || rgb.Any(n => n < 0 || n > 255)) return Result.Failure;
                        layer.Color = System.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                        break;
                    case "material":
                        if (!string.Equals(Macro.StripPrefix(Word() ?? ""), "Browse", System.StringComparison.OrdinalIgnoreCase)) return Result.Failure;
                        Rhino.UI.HeadlessEto.TryTakeAnswer(out var answer);
                        var material = doc.RenderMaterials.FirstOrDefault(m => m.Name == answer as string);
                        Rhino.UI.HeadlessEto.Print("Material browser", null, "", material?.Name);
                        if (material == null) continue;
                        layer.RenderMaterial = material;
                        break;
                    default:
                        return Result.Cancel;
                }
                if (!doc.Layers.Modify(layer, layer.Index, true)) return Result.Failure;
            }
            return gs.Result() == GetResult.Nothing ? Result.Success : Result.Cancel;
        }
    }
}
