/*
 * Event data telling listeners whether the application was activated or deactivated.
 */
using System;

namespace BelroTra
{
    public class ActivateEventArgs : EventArgs
    {
        public ActivateEventArgs(ActivateAction action)
        {
            Action = action;
        }

        public ActivateAction Action { get; }
    }
}
