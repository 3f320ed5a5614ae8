/*
 * Declares P/Invoke bindings to a native cage library, with create, init, set-vertices, deform and
 * delete calls keyed by an integer cage id, plus named integer codes.
 */
using System.Runtime.InteropServices;
namespace LorneVia
{
    static class CallavoCages
    {
        /// <summary>
        /// Integer code constants, with SUCCESS as 0 and UNSPECIFIED as the only negative value.
        /// </summary>
        public const int UNSPECIFIED = -1;
        public const int SUCCESS = 0;
        public const int ERROR = 1;
        public const int WRONG_ARGUMENT = 2;
        public const int NOTHING = 3;
        public const int INCOMPLETE_OBJECT = 4;
        public const int UNLICENSED = 5;
        public const int INVALID_ID = 6;
        public const int BK_WRONG_SIZE = 7;

        /// <summary>
        /// The int[] is marshalled as a pointer to its first element, unlike the plain int cageId
        /// taken by every other call.
        /// </summary>
        [DllImport("libCallavoNative.dylib")]
        public static extern int bkCageCreate(int[] cageId);

        [DllImport("libCallavoNative.dylib")]
        public static extern int bkCageInit(int cageId, int xSlice, int ySlice, int zSlice);

        [DllImport("libCallavoNative.dylib")]
        public static extern int bkCageSetVertices(int cageId, float[] bbCage, float[] outCtrlPoints, int maxCntrlPoints);

        /// <summary>
        /// Float arrays reach native code as bare pointers without a length, so buffers are
        /// accompanied by separate int count arguments.
        /// </summary>
        [DllImport("libCallavoNative.dylib")]
        public static extern int bkCageDeform(int cageId, float[] ctrlPointPos, int ctrlPointCount, float[] newCagePts, int cagePts, float[] outDeformedPoints, int maxDeformedPoint);

        [DllImport("libCallavoNative.dylib")]
        public static extern int bkCageDelete(int cageId);
    }
}
