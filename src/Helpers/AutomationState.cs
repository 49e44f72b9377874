/*
 * Lifecycle states that the automation classes report through AutomationStateChanged.
 */
namespace WhatsAppClientApp.Classes.Helpers
{
    public enum AutomationState
    {
        NotInitialized,
        Starting,
        AwaitingQrCode,
        Running,
        Stopped,
        Error
    }
}
