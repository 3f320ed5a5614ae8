/*
 * Applies a chosen swatch color to whatever objects the user picks and tags each object with the
 * swatch and palette names. Callers reach the command through Instance and set ColorEntryToApply,
 * PaletteName and CopyMaterial before it runs; SafeRun reads them only at execution time.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Drawing;

namespace GaltaLio
{
    public class ApplyColorCmd : ExceptionSafeCommand
    {
        public ApplyColorCmd()
        {
            // Instance points at the most recently constructed command, so outside code can fill
            // in the color entry and palette before invoking it.
            Instance = this;
        }

        public static ApplyColorCmd Instance { get; private set; }

        Callavo.ColorEntry m_colorEntry;
        public Callavo.ColorEntry ColorEntryToApply
        { 
            get => m_colorEntry; 
            set => m_colorEntry = value; 
        }

        string m_paletteName;
        public string PaletteName
        {
            get => m_paletteName;
            set => m_paletteName = value;
        }

        public override string EnglishName => "B_ApplyColor";
        public bool CopyMaterial = true;

        protected override string CommandContextHelpUrl => "https://help.example/bxrdocs/swatches/";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // With no entry set, or an entry whose ToColor yields Color.Empty, the command fails
            // before any prompt, so nothing is selected or changed.
            if (m_colorEntry == null)
            {
                return Result.Failure;
            }

            System.Drawing.Color color = m_colorEntry.ToColor();

            if (color == System.Drawing.Color.Empty)
            {
                return Result.Failure;
            }

            ObjRef[] objRefs;

            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Please select some objects"));
                // A minimum and maximum of 0 let the user pick any number of objects; any result
                // but objects, such as Escape, cancels with nothing modified.
                GetResult res = go.GetMultiple(0, 0);

                if (res != GetResult.Object)
                {
                    return Result.Cancel;
                }

                objRefs = go.Objects();
            }

            foreach (var objRef in objRefs)
            {
                Rhino.DocObjects.RhinoObject rhObj = objRef.Object();
                MaterialUtils.SetColor(rhObj, color, CopyMaterial);

                string colorName = m_colorEntry.Name;
                // User strings are written only for non-empty values, so a blank name or palette
                // leaves any earlier tag on the object unchanged.
                if (!string.IsNullOrEmpty(colorName))
                {
                    rhObj.Attributes.SetUserString("callavo-color", colorName);
                }

                if (!string.IsNullOrEmpty(m_paletteName))
                {
                    rhObj.Attributes.SetUserString("callavo-palette", m_paletteName);
                }
            }

            return Result.Success;
        }
    }
}
