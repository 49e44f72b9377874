using System;

namespace WhatsAppClientApp.Classes.Helpers
{
    /// <summary>
    /// Event arguments for automation state changes.
    /// </summary>
    public class AutomationStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the state that the automation has just entered.
        /// </summary>
        public AutomationState NewState { get; }

        public AutomationStateChangedEventArgs(AutomationState newState)
        {
            NewState = newState;
        }
    }
}
