namespace GaltaLio
{
    /// <summary>
    /// Constants shared with the native licence code.
    /// </summary>
    public static class CallavoCore
    {
        /// <summary>
        /// Licence type of a floating licence (1 is evaluation, 0 commercial; see SettingsControl).
        /// </summary>
        public const int FLOAT_LICENSE = 2;
    }
}
