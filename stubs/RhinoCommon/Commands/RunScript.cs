// Stand-in for RhinoCommon (Rhino can't be had here): scripted command runs, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Text;
using Rhino.Commands;

namespace Rhino
{
    public static partial class RhinoApp
    {
        /// <summary>
        /// Runs a macro: each command word ("_Name", "-_Name", "Name") names a registered command, run on the active document
        /// with the words after it queued as input, as Rhino runs it: Scripted when a '-' comes before the name ("-_Name",
        /// "_-Name"), else Interactive; words a command leaves over start the next command.
        /// Returns true when every command named was found and run. As in Rhino, a running command may run a script only when
        /// its style is ScriptRunner.
        /// </summary>
        public static bool RunScript(string script, bool echo) => RunScript(script, null, echo);
        public static bool RunScript(string script, string mruDisplayString, bool echo)
        {
            var running = Command.Running;
            if (running != null && (running.Styles & Style.ScriptRunner) == 0)
            {
                Console.WriteLine("Command " + running.EnglishName + " is not a script runner; the script \"" + script + "\" does not run.");
                return false;
            }
            var doc = RhinoDoc.ActiveDoc;
            var words = Macro.Tokenize(script);
            bool ran = false;
            Macro.Push(words);
            try
            {
                while (words.Count > 0)
                {
                    var word = words.Dequeue();
                    if (!word.Quoted && (word.Text == "!" || Macro.IsEnter(word))) continue;
                    var name = Macro.StripPrefix(word.Text);
                    var command = word.Quoted ? null : Command.Find(name);
                    if (command == null) { Console.WriteLine("Unknown command: " + word.Text); return false; }
                    command.Run(doc, word.Text.Substring(0, word.Text.Length - name.Length).Contains("-") ? RunMode.Scripted : RunMode.Interactive);
                    ran = true;
                }
            }
            finally { Macro.Pop(); }
            if (running == null) RaiseIdle();
            return ran;
        }
    }
}

namespace Rhino.Commands
{
    /// <summary>One word of a macro; quoted words keep their spaces and are never read as options or keywords.</summary>
    internal sealed class MacroWord
    {
        public MacroWord(string text, bool quoted) { Text = text; Quoted = quoted; }
        public string Text { get; }
        public bool Quoted { get; }
        public override string ToString() => Text;
    }

    /// <summary>The words of the running macros (a command may run a nested script); prompts read the innermost one.</summary>
    internal static class Macro
    {
        static readonly Stack<Queue<MacroWord>> s_stack = new Stack<Queue<MacroWord>>();
        internal static void Push(Queue<MacroWord> words) { s_stack.Push(words); s_empty = 0; }
        internal static void Pop() => s_stack.Pop();
        internal static MacroWord Peek() => s_stack.Count > 0 && s_stack.Peek().Count > 0 ? s_stack.Peek().Peek() : null;
        internal static MacroWord Next()
        {
            if (s_stack.Count == 0 || s_stack.Peek().Count == 0) return null;
            s_empty = 0; return s_stack.Peek().Dequeue();
        }
        static int s_empty;
        /// <summary>How many prompts in a row found the macro empty (counts this one).</summary>
        internal static int EmptyReads() => Peek() == null ? ++s_empty : 0;

        internal static string StripPrefix(string word)
        {
            int i = 0; while (i < word.Length && (word[i] == '_' || word[i] == '-')) i++;
            return word.Substring(i);
        }
        internal static bool IsEnter(MacroWord w) => w.Quoted ? w.Text.Length == 0 : string.Equals(StripPrefix(w.Text), "Enter", StringComparison.OrdinalIgnoreCase);

        internal static Queue<MacroWord> Tokenize(string script)
        {
            var words = new Queue<MacroWord>();
            if (string.IsNullOrEmpty(script)) return words;
            var sb = new StringBuilder(); bool inQuote = false, quoted = false;
            void Flush() { if (sb.Length > 0 || quoted) words.Enqueue(new MacroWord(sb.ToString(), quoted)); sb.Clear(); quoted = false; }
            foreach (char c in script)
            {
                if (c == '"') { if (inQuote) { inQuote = false; } else { inQuote = true; quoted = true; } }
                else if (!inQuote && char.IsWhiteSpace(c)) Flush();
                else sb.Append(c);
            }
            Flush();
            return words;
        }
    }
}
