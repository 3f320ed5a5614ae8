using Rhino.UI;

namespace GaltaLio
{
    /// <summary>
    /// The plug-in's page in Rhino's options dialog; it hosts the SettingsControl and writes its
    /// values back to the settings on Apply.
    /// </summary>
    public class CallavoSettingsPage : OptionsDialogPage
    {
        SettingsControl m_control;

        public CallavoSettingsPage() : base("Callavo") { }

        public override string LocalPageTitle => Callavo.I18n.Tr("Callavo");

        public override object PageControl => m_control ?? (m_control = new SettingsControl());

        public override bool OnApply()
        {
            m_control?.WriteBackUvColors();
            return true;
        }
    }
}
