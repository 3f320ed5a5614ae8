// Stand-in for RhinoCommon's Rhino.UI (Rhino can't be had here): Rhino's file dialogs, written from what the project calls.
using System;
using System.IO;

namespace Rhino.UI
{
    /// <summary>
    /// Rhino's open-file dialog, headless: it prints its title and answers with a queued answer (HeadlessEto.Answers:
    /// a file name, or null to cancel) or else with the FileName that the caller set; no name means Cancel.
    /// </summary>
    public class OpenFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string DefaultExt { get; set; }
        public string FileName { get; set; }

        public bool ShowOpenDialog() => FileDialogs.Show("OpenFileDialog", Title, Filter, null, FileName, name => FileName = name);
    }

    /// <summary>Rhino's save-file dialog, headless, answering as OpenFileDialog does; DefaultExt is added to a name without one.</summary>
    public class SaveFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string DefaultExt { get; set; }
        public string FileName { get; set; }

        public bool ShowSaveDialog() => FileDialogs.Show("SaveFileDialog", Title, Filter, DefaultExt, FileName, name => FileName = name);
    }

    static class FileDialogs
    {
        public static bool Show(string kind, string title, string filter, string defaultExt, string fileName, Action<string> setFileName)
        {
            if (HeadlessEto.TryTakeAnswer(out var answer)) fileName = answer?.ToString();
            if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(defaultExt) && !Path.HasExtension(fileName))
                fileName += "." + defaultExt.TrimStart('.');
            HeadlessEto.Print(kind, title, filter ?? "", string.IsNullOrEmpty(fileName) ? null : fileName);
            if (string.IsNullOrEmpty(fileName)) return false;
            setFileName(fileName);
            return true;
        }
    }
}
