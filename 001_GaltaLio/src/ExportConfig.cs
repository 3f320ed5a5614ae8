/*
 * Holds export options with their defaults and round-trips them through Rhino PersistentSettings
 * under fixed "exportcfg." keys. ReadFromSettings passes each property's current value as the
 * default, so a missing key keeps whatever value the object already had. Filename is not read or
 * written by either method.
 */
using Rhino;

namespace GaltaLio
{
    public class ExportConfig
    {
        public string Filename { get; set; }

        public bool DigitalTexAsImg { get; set; }
        public bool ExportSelected { get; set; } = true;

        public bool ReduceMesh { get; set; }
        public bool ReduceTgtPolycount { get; set; }
        public int ReducePolyCountValue { get; set; } = 4000;
        /// <summary>
        /// Stored on a 0–100 scale; GetReducePercentage turns it into a fraction, so 30 becomes
        /// 0.3.
        /// </summary>
        public double ReducePercentValue { get; set; } = 30;
        public bool ReduceAllowDistortion { get; set; }
        public int ReduceAccuracy { get; set; } = 5;

        internal double GetReducePercentage()
        {
            return ReducePercentValue * .01;
        }

        /// <summary>
        /// The keys here must match WriteToSettings character for character, including their
        /// spelling; otherwise saved values are never read back.
        /// </summary>
        internal void ReadFromSettings(PersistentSettings settings)
        {
            DigitalTexAsImg = settings.GetBool("exportcfg.dtasimg", DigitalTexAsImg);
            ExportSelected = settings.GetBool("exportcfg.exportsel", ExportSelected);
            ReduceMesh = settings.GetBool("exportcfg.reducemsh", ReduceMesh);
            ReduceTgtPolycount = settings.GetBool("exportcfg.tgtpolycount", ReduceTgtPolycount);
            ReducePolyCountValue = settings.GetInteger("exportcfg.polycountval", ReducePolyCountValue);
            ReducePercentValue = settings.GetDouble("exportcfg.percentageval", ReducePercentValue);
            ReduceAllowDistortion = settings.GetBool("exportcfg.allowdistorition", ReduceAllowDistortion);
            ReduceAccuracy = settings.GetInteger("exportcfg.accuracy", ReduceAccuracy);
        }

        internal void WriteToSettings(PersistentSettings settings)
        {
            settings.SetBool("exportcfg.dtasimg", DigitalTexAsImg);
            settings.SetBool("exportcfg.exportsel", ExportSelected);
            settings.SetBool("exportcfg.reducemsh", ReduceMesh);
            settings.SetBool("exportcfg.tgtpolycount", ReduceTgtPolycount);
            settings.SetInteger("exportcfg.polycountval", ReducePolyCountValue);
            settings.SetDouble("exportcfg.percentageval", ReducePercentValue);
            settings.SetBool("exportcfg.allowdistorition", ReduceAllowDistortion);
            settings.SetInteger("exportcfg.accuracy", ReduceAccuracy);
        }
    }
}
