/*
 * Two language choices; English is the zero value and so the default.
 */
namespace WhatsAppClientApp.Classes.Helpers
{
    public enum Language
    {
        English,
        Arabic
    }
}
