/*
 * Asks for one of seven panels and toggles it, closing it if visible and opening it otherwise.
 * Each option index is mapped to that panel's id, and the UV editor panel is used when no other
 * option matches.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GaltaLio
{
  public class TogglePanelCmd : ExceptionSafeCommand
  {
    static TogglePanelCmd _instance;
    public TogglePanelCmd()
    {
      _instance = this;
    }

    public static TogglePanelCmd Instance => _instance;

    public override string EnglishName => "B_TogglePanel";

    protected override string CommandContextHelpUrl => "https://docs.example/utils/#b_togglepanel";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      using (var go = new GetOption())
      {
        go.SetCommandPrompt(I18n.Tr("Select which panel to show/hide"));
        // The UvEditor option's index is not kept, because its panel is the fallback assigned
        // before the comparisons.
        go.AddOption("UvEditor");
        var softEditOpt = go.AddOption("SoftEdit");
        var outlinerOpt = go.AddOption("ModelOutliner");
        var stitchingOpt = go.AddOption("Stitching");
        var bindingOpt = go.AddOption("Binding");
        var colorOpt = go.AddOption("Colors");
        var normalOpt = go.AddOption("Normals");
        var res = go.Get();
        // Escape or any other non-option result leaves all panels as they are.
        if (res != GetResult.Option)
          return Result.Cancel;
        var optionIndex = go.OptionIndex();
        var panelId = UvEditorPanel.ThisId;
        if (optionIndex == softEditOpt)
          panelId = SoftEditPanel.ThisId;
        else if (optionIndex == outlinerOpt)
          panelId = ModelOutlinerPanel.ThisId;
        else if (optionIndex == stitchingOpt)
          panelId = UX.StitchingPanel.ThisGuid;
        else if (optionIndex == colorOpt)
          panelId = ColorsPanel.ThisGuid;
        else if (optionIndex == bindingOpt)
          panelId = UX.BindingsPanel.ThisGuid;
        else if (optionIndex == normalOpt)
          panelId = UX.MoldPanel.ThisGuid;


        // A visible panel is closed and the command returns, so it is never closed and reopened in
        // the same run.
        if (Rhino.UI.Panels.IsPanelVisible(panelId, false))
        {
          Rhino.UI.Panels.ClosePanel(panelId);
          return Result.Success;
        }
        Rhino.UI.Panels.OpenPanel(panelId);
        return Result.Success;
      }
    }
  }
}
