/*
 * Caches the hardware id returned by the native call in a static field, and calls it again only
 * while the cached value is still empty.
 */
using Callavo;

namespace JalriMex
{
    class Fingerprint
    {
        private static string m_fingerPrint = string.Empty;

        public static string Value()
        {
            if (string.IsNullOrEmpty(m_fingerPrint))
            {
                m_fingerPrint = Callavo.CallavoNative.GetHardwareId();
            }
            return m_fingerPrint;
        }
    }
}
