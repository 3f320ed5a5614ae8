// Stand-in for RhinoCommon's Rhino.UI (Rhino can't be had here): message boxes, prompts and the progress meter, written from what the project calls.
using System;
using System.Linq;
using System.Collections;

namespace Rhino.UI
{
    public enum ShowMessageButton { OK, OKCancel, YesNo, YesNoCancel }

    public enum ShowMessageIcon { None, Error, Question, Warning, Information }

    public enum ShowMessageResult { None, OK, Cancel, Yes, No }

    /// <summary>Rhino's prompts, headless: each prints its text to standard output and answers with the queued answer (HeadlessEto.Answers) or its default.</summary>
    public static class Dialogs
    {
        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons = ShowMessageButton.OK, ShowMessageIcon icon = ShowMessageIcon.None)
        {
            var result = buttons == ShowMessageButton.YesNo || buttons == ShowMessageButton.YesNoCancel ? ShowMessageResult.Yes : ShowMessageResult.OK;
            if (HeadlessEto.TryTakeAnswer(out var answer)) result = answer is ShowMessageResult r ? r : ShowMessageResult.Cancel;
            HeadlessEto.Print("ShowMessage", title, message, result);
            return result;
        }

        public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text)
        {
            text = defaultText ?? "";
            if (HeadlessEto.TryTakeAnswer(out var answer)) text = answer?.ToString();
            HeadlessEto.Print("ShowEditBox", title, message, text);
            return text != null;
        }

        /// <summary>Answers with the id of the document's first linetype, as the list opened on its first entry and confirmed.</summary>
        public static object ShowLineTypes(string title, string message, RhinoDoc doc)
        {
            object result = doc?.Linetypes.FirstOrDefault()?.Id;
            if (HeadlessEto.TryTakeAnswer(out var answer)) result = answer;
            HeadlessEto.Print("ShowLineTypes", title, message, result);
            return result;
        }

        /// <summary>Answers with the first item, as a list opened on its first entry and confirmed.</summary>
        public static object ShowComboListBox(string title, string message, IList items)
        {
            object result = items != null && items.Count > 0 ? items[0] : null;
            if (HeadlessEto.TryTakeAnswer(out var answer)) result = answer;
            HeadlessEto.Print("ShowComboListBox", title, message, result);
            return result;
        }

        /// <summary>Confirms the colour it was opened with, or takes a queued System.Drawing.Color (null cancels).</summary>
        public static bool ShowColorDialog(ref System.Drawing.Color color)
        {
            if (HeadlessEto.TryTakeAnswer(out var answer))
            {
                if (answer == null) { HeadlessEto.Print("ShowColorDialog", null, "", null); return false; }
                color = (System.Drawing.Color)answer;
            }
            HeadlessEto.Print("ShowColorDialog", null, "", color);
            return true;
        }
    }

    /// <summary>The status bar's progress meter: its label goes to standard output, its position is only counted.</summary>
    public static class StatusBar
    {
        static int s_lower, s_upper, s_position;

        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
        {
            s_lower = lowerLimit;
            s_upper = upperLimit;
            s_position = lowerLimit;
            Console.WriteLine("[progress] " + label);
            return 1;
        }

        public static int UpdateProgressMeter(int position, bool absolute)
        {
            s_position = Math.Max(s_lower, Math.Min(s_upper, absolute ? position : s_position + position));
            return s_position;
        }

        public static void HideProgressMeter() => s_position = s_lower;
    }
}
