/*
 * Prompts for a list of numbers separated by commas or semicolons and for a name, then stores a
 * linear stitching pattern under that name in the document's stitching manager. A name already in
 * the manager is rejected. The new pattern becomes the stitch command's current pattern, and the
 * panel's pattern list is refreshed so it shows up.
 */
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;

using Callavo;
using GaltaLio.UX;


namespace GaltaLio
{
    public class CreateLinearPatternCmd : Command
    {
        public CreateLinearPatternCmd()
        {
            Instance = this;
        }
        public static CreateLinearPatternCmd Instance { get; private set; }

        public override string EnglishName => "B_StitchLinearPatternCreate";

        protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/utils/#b_stitchpatterncreate";

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            var sMgr = StitchingManager.Acquire(doc);

            var getString = new GetString();
            getString.SetCommandPrompt(Callavo.I18n.Tr("Pattern string (Ex: 4.0,-2.0,0.5,-2.0)"));
            var res = getString.Get();
            if (res == GetResult.Cancel)
            {
                return Result.Cancel;
            }
            var patternString = getString.StringResult();

            // Null means the string had fewer than two fields, and a shorter list means fewer than
            // two fields parsed as numbers; both end with the same failure message.
            var pattern = ValidatePatternString(patternString);
            if (pattern == null || pattern.Count < 2)
            {
                RhinoApp.WriteLine(Callavo.I18n.Tr("Invalid pattern: add two or more doubles in the string"));
                return Result.Failure;
            }
            
            var getName = new GetString();
            getName.SetCommandPrompt(Callavo.I18n.Tr("Pattern name"));
            var resName = getName.Get();
            if (resName == GetResult.Cancel)
            {
                return Result.Cancel;
            }
            var name = getName.StringResult();

            if (sMgr.Patterns.ContainsKey(name))
            {
                RhinoApp.WriteLine(Callavo.I18n.Tr("Pattern already exists"));
                return Result.Failure;
            }

            var stitchPattern = StitchingPattern.CreateLinear(pattern);
            stitchPattern.Name = name;
            // Assigning by key after the ContainsKey check adds a new entry instead of replacing
            // one.
            sMgr.Patterns[name] = stitchPattern;
            // The CurrentPattern setter sanitizes the name, so the stored current name can differ
            // from the dictionary key.
            CreateStitchingCmd.CurrentPattern = name;

            StitchingPanel.RefreshPatternList(doc);

            return Result.Success;
        }

        /// <summary>
        /// Splits on ',' and ';' and keeps each field that parses as a double, dropping the others
        /// without notice. Example: "4.0,-2.0,x" gives [4.0, -2.0], while "4.0" gives null.
        /// TryParse here uses the current culture's number format.
        /// </summary>
        List<double> ValidatePatternString(string patternString)
        {
            string[] stringSep = patternString.Split(new char[] { ',', ';' });
            if (stringSep.Length >= 2)
            {
                List<double> outPattern = new List<double>();
                foreach (string s in stringSep)
                {
                    if (double.TryParse(s, out double val))
                    {
                        outPattern.Add(val);
                    }
                }

                return outPattern;
            }
            else
            {
                return null;
            }
        }
        public static double DashLength { get; set; } = 1.0;


    }
}
