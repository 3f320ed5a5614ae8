namespace JalriMex
{
    /// <summary>
    /// Where the licensing code's messages go (see LicensingLogger). Implemented by
    /// UnrollingGH.License.Logger, which writes them to the suite's log file.
    /// </summary>
    public interface ILogger
    {
        void IError(string msg);
        void IWarning(string msg);
        void IInfo(string msg);
    }
}
