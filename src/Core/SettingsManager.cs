using System.Configuration;
using WhatsAppClientApp.Classes.Helpers;

namespace WhatsAppClientApp.Classes.Core
{
    /// <summary>
    /// Read-only settings from the appSettings of App.config; a missing or unreadable value gives
    /// its default.
    /// </summary>
    public static class SettingsManager
    {
        public static string AutomationType => Get("AutomationType", "WhatsAppWebBrowser");
        public static string WhatsAppWebUrl => Get("WhatsAppWebUrl", "https://web.whatsapp.com");
        public static string AppiumServerUrl => Get("AppiumServerUrl", "http://127.0.0.1:4723/");
        public static string SqlDbConnectionString => Get("SqlDbConnectionString", "");
        public static string BillTypeCodes => Get("BillTypeCodes", "0");
        public static string PosTypeCodes => Get("PosTypeCodes", "0");
        public static string EntryTypeCodes => Get("EntryTypeCodes", "0");
        public static int TimerIntervalMinutes => GetInt("TimerIntervalMinutes", 1);
        public static int WhatsAppWebLoadTimeSeconds => GetInt("WhatsAppWebLoadTimeSeconds", 30);
        public static int SendMessageChatLoadTimeSeconds => GetInt("SendMessageChatLoadTimeSeconds", 30);
        public static int SendMessagePostSendTime => GetInt("SendMessagePostSendTime", 3);
        public static string SendButtonXPathPrimary => Get("SendButtonXPathPrimary", "//button[@aria-label='Send']");
        public static string SendButtonXPathFallback => Get("SendButtonXPathFallback", "//span[@data-icon='send']/ancestor::button");
        public static Language Language => System.Enum.TryParse(Get("Language", "English"), true, out Language language) ? language : Language.English;

        private static string Get(string key, string defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        private static int GetInt(string key, int defaultValue)
        {
            return int.TryParse(Get(key, null), out var value) ? value : defaultValue;
        }
    }
}
