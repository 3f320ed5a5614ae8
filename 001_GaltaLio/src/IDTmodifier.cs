/*
 * Defines a modifier that holds digital texture placement, tone levels and border fading. An
 * implementer must also copy itself, read and write itself through an ArchivableDictionary, and
 * compare itself with another instance. CreateControls returns a DTcontrols handle, and
 * AttachUIEvents and SetFields then take that same handle.
 */
using Eto.Forms;
using Rhino;

namespace GaltaLio
{
    public interface IDTmodifier
    {
        string DigitalTextureName { get; set; }
        bool PreviewMode { get; set; }
        double Width { get; set; }
        double Height { get; set; }
        double Rotation { get; set; }
        double Scale { get; set; }
        double Black { get; set; }
        double White { get; set; }
        bool FadeAtBorders { get; set; }
        double FadeAmount { get; set; }


        bool BeginEdit(RhinoDoc doc);

        // modifier methods
        Modifier Duplicate();
        void Read(Rhino.Collections.ArchivableDictionary dict);
        void Write(Rhino.Collections.ArchivableDictionary dict);

        bool IsEqualTo(IDTmodifier mod);


        // UX
        Control CreateControls(RhinoDoc doc, out DTcontrols controls);
        void AttachUIEvents(RhinoDoc doc, DTcontrols controls);
        void SetFields(DTcontrols controls);
    }



}
