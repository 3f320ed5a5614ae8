namespace JalriMex
{
    /// <summary>
    /// The licensing code's log: forwards each message to the ILogger it holds. Until one is set,
    /// that is UnrollingGH.License.Logger.Instance (the suite's log file).
    /// </summary>
    public static class LicensingLogger
    {
        static ILogger s_instance;

        public static ILogger Instance
        {
            get
            {
                if (s_instance == null)
                    s_instance = UnrollingGH.License.Logger.Instance;
                return s_instance;
            }
            set { s_instance = value; }
        }

        public static void Error(string msg)
        {
            Instance?.IError(msg);
        }

        public static void Warning(string msg)
        {
            Instance?.IWarning(msg);
        }

        public static void Info(string msg)
        {
            Instance?.IInfo(msg);
        }
    }
}
