using Eto.Forms;
using System;
using System.Collections.Generic;

namespace GaltaLio
{
    public static class ActionsProvider
    {
        public delegate AbstractAction ActionCreationDelegate();

        /// <summary>
        /// Debounce delay: edits scheduled within 1.5 s of each other are flushed together.
        /// </summary>
        const double FlushTimout = 1.5; // seconds

        /// <summary>
        /// Returns null for Invalid or any kind without a creation delegate.
        /// </summary>
        public static AbstractAction Create(AbstractAction.Kind actionKind)
        {
            if (CreationDelegates.ContainsKey(actionKind))
            {
                return CreationDelegates[actionKind]();
            }
            return null;
        }

        static Dictionary<AbstractAction.Kind, ActionCreationDelegate> CreationDelegates
            = new Dictionary<AbstractAction.Kind, ActionCreationDelegate>()
        {
            { AbstractAction.Kind.Remap, RemapAction.Create },
            { AbstractAction.Kind.QuadPlanarMesh, QuadMeshAction.Create },
            { AbstractAction.Kind.ArrayOnMesh, ArrayOnMeshAction.Create },
            { AbstractAction.Kind.Laces, LacesAction.Create },
            { AbstractAction.Kind.BrepMesh, BrepMeshAction.Create },
            { AbstractAction.Kind.ExtrudeCurve, ExtrudeCurveAction.Create },
            { AbstractAction.Kind.CleanupCurves, ProjectCurveAction.Create },
            { AbstractAction.Kind.GradeTexture, GradeTextureAction.Create },
            { AbstractAction.Kind.Grade, GradeAction.Create },
        };

        public static List<AbstractAction.Descriptor> ActionDescriptors = new List<AbstractAction.Descriptor>()
        {
            RemapAction.ThisDesc,
            QuadMeshAction.ThisDesc,
            ArrayOnMeshAction.ThisDesc,
            LacesAction.ThisDesc,
            BrepMeshAction.ThisDesc,
            ExtrudeCurveAction.ThisDesc,
            ProjectCurveAction.ThisDesc,
            GradeTextureAction.ThisDesc,
            GradeAction.ThisDesc,
        };

        static UITimer s_timer = null;

        /// <summary>
        /// this adds an action to the queue and prolongs the edit debounce
        /// </summary>
        internal static void PauseAndEdit(AbstractAction action, EditDelegate del)
        {
            // The edit is queued at once; only the flush is delayed.
            ActionEditCmd.Schedule(action, del);

            if (s_timer == null)
            {
                s_timer = new UITimer(OnTimerElapsed);
                s_timer.Interval = FlushTimout;
            }
            // Stop then Start restarts the interval, so each new edit pushes the flush back by the
            // full timeout.
            s_timer.Stop();
            s_timer.Start();
        }

        private static void OnTimerElapsed(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per burst of edits rather than repeating.
            s_timer.Stop();
            ActionEditCmd.Flush();
        }
    }
}
