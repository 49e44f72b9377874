/*
 * Holds an in-memory table of English and Arabic UI strings keyed by name, filled by the static
 * constructor and extendable through AddTranslation. The current language is read by every lookup.
 * SetLanguage switches that language and the calling thread's culture. Callers then apply
 * right-to-left layout to a form with ApplyRTL and refresh its text with UpdateControlTexts, which
 * walks the control tree and replaces the Text of each control whose Tag names a known key.
 * Lookups fall back to the key itself, so an untranslated key shows its raw name instead of
 * failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace WhatsAppClientApp.Classes.Helpers
{
    /// <summary>
    /// Provides localization capabilities to the application. Manages application culture and UI updates.
    /// </summary>
    public static class LocalizationHelper
    {
        /// <summary>
        /// Gets or sets the current language of the application.
        /// </summary>
        public static Language CurrentLanguage { get; set; } = Language.English;

        /// <summary>
        /// Dictionary mapping control tags to localized text for different languages.
        /// Key is the control's Tag property, value is a dictionary of language to text.
        /// </summary>
        private static Dictionary<string, Dictionary<Language, string>> _translations;

        /// <summary>
        /// Static constructor to initialize the translations dictionary.
        /// </summary>
        static LocalizationHelper()
        {
            // Each entry is a (key, English, Arabic) tuple. AddTranslation assigns by indexer, so
            // a key listed twice keeps its last pair instead of throwing, and later AddTranslation
            // calls overwrite these defaults. Entries such as MessageSentTo or
            // FailedToUpdateMessageCount hold {0} or {1} placeholders, which the lookup returns
            // unformatted, so filling them with string.Format is left to the caller. Some texts
            // hold \n breaks for multi-line dialogs.
            _translations = new Dictionary<string, Dictionary<Language, string>>();
            
            // Initialize with default translations
            var defaultTranslations = new[]
            {
                // Menu items
                ("InitializeWhatsAppWeb", "Launch WhatsApp Web", "تشغيل واتساب ويب"),
                ("OpenSendMessageForm", "Open Message Form", "فتح نموذج الرسائل"),
    
                // Subscription details
                ("SubscriptionDetails", "Subscription Details:", "تفاصيل الاشتراك:"),
                ("PackageName", "Package Name:", "اسم الباقة:"),
                ("InitialMessages", "Initial Message Balance:", "رصيد الرسائل الأولي:"),
                ("CurrentMessages", "Current Message Balance:", "رصيد الرسائل الحالي:"),
                ("StartDate", "Start Date:", "تاريخ البدء:"),
                ("EndDate", "Expiry Date:", "تاريخ الانتهاء:"),
                ("Status", "Status:", "الحالة:"),
                ("GetSubscriptionDetails", "Refresh Subscription", "تحديث الاشتراك"),
                
                // Main panel controls
                ("RunHeadless", "Run in Background (Hidden)", "تشغيل في الخلفية (مخفي)"),
                ("Settings", "Settings", "الإعدادات"),
                
                // Settings Panel Status Indicators
                ("WhatsAppStatus", "WhatsApp Status:", "حالة واتساب:"),
                ("Timer", "Automation Timer:", "مؤقت الأتمتة:"),
                ("RunAtStartup", "Launch on Windows Startup", "التشغيل عند بدء ويندوز"),
    
                // Status values
                ("Running", "Running", "قيد التشغيل"),
                ("Stopped", "Stopped", "متوقف"),
                ("StartTimer", "Start Automation", "بدء الأتمتة"),
                ("StopTimer", "Stop Automation", "إيقاف الأتمتة"),
                
                // Tray menu
                ("MinimizeToTray", "Minimize to Tray", "تصغير إلى شريط المهام"),
                ("CloseApplication", "Exit Application", "إغلاق التطبيق"),
                
                // Dialog messages
                ("MinimizeQuestion", "Do you want to minimize the application to the system tray or close it fully?\n\nYes = Minimize\nNo = Exit", "هل تريد تصغير التطبيق إلى شريط المهام أم إغلاقه نهائياً؟\n\nنعم = تصغير\nلا = خروج"),
                

                // Add Login form translations
                ("Login", "Login", "تسجيل الدخول"),
                ("ApiBaseUrl", "API Base URL:", "رابط الواجهة البرمجية (API):"),
                ("AccessToken", "Access Token:", "رمز الوصول (Token):"),
                ("Password", "Password:", "كلمة المرور:"),
                ("BillTypeCodes", "Bill Type Codes:", "رموز أنواع الفواتير:"),
                ("PosTypeCodes", "POS Type Codes:", "رموز نقاط البيع:"),
                ("EntryTypeCodes", "Entry Type Codes:", "رموز أنواع القيود:"),
                ("RegisterNewUser", "Register New Account", "تسجيل حساب جديد"),
                ("ConnectionSuccess", "Connected Successfully", "تم الاتصال بنجاح"),
                ("ConnectionError", "Connection Failed", "فشل الاتصال"),
                ("ErrorOpeningLink", "Error opening link:", "حدث خطأ أثناء فتح الرابط:"),
                
                // WhatsApp automation messages
                ("WhatsAppAutomation", "WhatsApp Automation", "أتمتة واتساب"),
                ("WhatsAppWebStarted", "WhatsApp Web started.", "تم تشغيل واتساب ويب."),
                ("WhatsAppDesktopStarted", "WhatsApp Desktop started.", "تم تشغيل واتساب سطح المكتب."),
                ("WhatsAppWaitingForQr", "Waiting for QR Scan...", "بانتظار مسح رمز الاستجابة السريعة (QR)..."),
                ("WhatsAppAutomationError", "Automation Error", "خطأ في الأتمتة"),
                ("Failed", "Failed:", "فشل:"),
                ("TimerError", "Timer Error", "خطأ في المؤقت"),
                ("AutomationNotInitialized", "Automation not active.", "الأتمتة غير مفعلة."),
                ("DatabaseNotInitialized", "Database connection not set.", "اتصال قاعدة البيانات غير محدد."),
                
                // Subscription-related messages
                ("SubscriptionDetailsSuccess", "Subscription updated.", "تم تحديث بيانات الاشتراك."),
                ("SubscriptionDetailsError", "Failed to update subscription.", "تعذر تحديث بيانات الاشتراك."),
                ("PleaseInitializeAutomation", "Please start automation first.", "يرجى بدء الأتمتة أولاً."),
                
                // WhatsApp Sender
                ("WhatsAppSender", "Message Sender", "مرسل الرسائل"),
                ("MessageSent", "Message sent.", "تم إرسال الرسالة."),
                ("MessageSentTo", "Sent to {0}.", "تم الإرسال إلى {0}."),
                ("MessageSentVerificationFailed", "Sent but verification failed.", "تم الإرسال ولكن فشل التحقق."),
                ("MessageSentVerificationError", "Verification error.", "خطأ في التحقق."),
                ("WhatsAppSenderError", "Sender Error", "خطأ في الإرسال"),
                ("CouldNotDetermineChromeVersion", "Unknown Chrome version.", "إصدار كروم غير معروف."),
                ("ChromedriverNotFound", "ChromeDriver not found.", "ChromeDriver غير موجود."),
                
                // Common UI elements
                ("WhatsAppClientApp", "WhatsApp Client", "تطبيق واتساب"),
                ("Main", "Dashboard", "لوحة التحكم"),
                ("Dashboard", "Dashboard", "لوحة التحكم"),
                ("Messages", "Messages", "الرسائل"),
                ("Restore", "Restore", "استعادة"),
                ("RestoreDefault", "Restore Defaults", "استعادة الافتراضي"),
                ("Exit", "Exit", "خروج"),
                ("Save", "Save Settings", "حفظ الإعدادات"),
                ("Cancel", "Cancel", "إلغاء"),
                
                // Settings form specific translations
                ("GeneralSettings", "General Configuration", "الإعدادات العامة"),
                ("AutomationType", "Automation Mode", "نمط الأتمتة"),
                ("WhatsAppWebBrowser", "WhatsApp Web (Browser)", "واتساب ويب (متصفح)"),
                ("WhatsAppDesktopAppium", "WhatsApp Desktop (Appium)", "واتساب سطح المكتب (Appium)"),
                ("AppiumServerUrl", "Appium Server URL:", "رابط خادم Appium:"),
                ("TimerIntervalMinutes", "Automation Interval (min):", "الفاصل الزمني (دقائق):"),
                ("SqlDbConnectionString", "DB Connection String:", "نص اتصال قاعدة البيانات:"),
                ("WhatsAppWebLoadTimeSeconds", "WhatsApp Loading Timeout (s):", "مهلة تحميل واتساب (ث):"),
                ("SendMessageChatLoadTimeSeconds", "Chat Loading Timeout (s):", "مهلة تحميل الدردشة (ث):"),
                ("SendMessagePostSendTime", "Post-Send Delay (s):", "تأخير ما بعد الإرسال (ث):"),
                ("SendButtonXPathPrimary", "Primary Send Button XPath:", "مسار زر الإرسال (أساسي):"),
                ("SendButtonXPathFallback", "Fallback Send Button XPath:", "مسار زر الإرسال (احتياطي):"),
                ("SettingsSaved", "Settings saved.", "تم حفظ الإعدادات."),
                ("ErrorSavingSettings", "Save failed.", "فشل الحفظ."),
                ("Language", "Language", "اللغة"),
                ("PhoneNumber", "Phone Number", "رقم الهاتف"),
                ("MessageContent", "Message Text", "نص الرسالة"),
                ("Send", "Send", "إرسال"),
                ("SendMessage", "Send Message", "إرسال رسالة"),
                ("MessageSentSuccessfully", "Sent successfully.", "تم الإرسال بنجاح."),
                ("FailedToSendMessage", "Send failed.", "فشل الإرسال."),
                ("ErrorSendingMessage", "Error sending.", "خطأ في الإرسال."),
                ("MessageTemplateRestored", "Template restored.", "تم استعادة القالب."),
                ("GetBraviviaDBCon", "Fetch DB Connection", "جلب نص الاتصال"),
                ("UnknownError", "Unknown error.", "خطأ غير معروف."),
                ("SubscriptionExpired", "Subscription expired.", "الاشتراك منتهي."),
                ("MessageLimitExceeded", "Message limit reached.", "تم استنفاد رصيد الرسائل."),
                
                // Message sender form translations
                ("SubscriptionNotActive", "Subscription inactive.", "الاشتراك غير نشط."),
                ("SubscriptionError", "Subscription error.", "خطأ في الاشتراك."),
                ("MessageNotFoundOrSent", "Message not found or sent.", "الرسالة غير موجودة أو مرسلة."),
                ("MessageSentSuccessfullyTo", "Sent to {0}.", "تم الإرسال إلى {0}."),
                ("FailedToSendMessageTo", "Failed to send to {0}.", "فشل الإرسال إلى {0}."),
                ("ErrorSendingMessageDetailed", "Error: {0}", "خطأ: {0}"),
                ("WebServiceUpdate", "Syncing...", "جاري المزامنة..."),
                ("MessageCountUpdated", "Balance updated.", "تم تحديث الرصيد."),
                ("WebServiceError", "Sync Error.", "خطأ في المزامنة."),
                ("FailedToUpdateMessageCount", "Sync Failed: {0} - {1}", "فشل المزامنة: {0} - {1}"),
                ("ErrorUpdatingMessageCountWebService", "Error updating balance.", "خطأ في تحديث الرصيد."),
                ("NotInitialized", "Not Ready", "غير جاهز"),
                ("WhatsAppSessionActive", "Active", "متصل"),
                ("WhatsAppSessionConnecting", "Connecting...", "جاري الاتصال..."),
                ("WhatsAppDesktopSessionActive", "Active (Desktop)", "متصل (سطح المكتب)"),
                ("ErrorStartingWhatsAppAutomation", "Startup Error", "خطأ في البدء"),
                ("ErrorInTimerTick", "Timer Error", "خطأ مؤقت"),
                ("Error", "Error", "خطأ"),
                ("ErrorConnecting", "Connection Error", "خطأ في الاتصال"),
                ("Info", "Info", "معلومة"),
                ("Warning", "Warning", "تحذير"),
                ("DeveloperEmail", "Support Email", "بريد الدعم"),
                ("DeveloperPhoneNumber", "Support Phone", "هاتف الدعم"),
                ("AboutUs", "About", "حول"),
                ("Refresh", "Refresh", "تحديث"),
                ("OpenWhatsappProfileFolder", "Open Profile Folder", "فتح مجلد الملف الشخصي"),
                ("ExitConfirmationTitle", "Confirm Exit", "تأكيد الخروج"),
                ("ExitMessage", "Choose exit mode:", "اختر طريقة الخروج:"),
                ("MinimizeToTrayOption", "Minimize to Tray", "تصغير للشريط"),
                ("ExitAppOption", "Full Exit", "خروج كامل"),
                ("Logout", "Logout", "تسجيل خروج"),
                ("LogoutConfirmationTitle", "Confirm Logout", "تأكيد الخروج"),
                ("LogoutConfirmationMessage", "Logout will clear your session and require a new QR scan. Continue?", "سيؤدي الخروج إلى مسح الجلسة وطلب مسح رمز QR جديد. هل تريد المتابعة؟"),
                ("LogoutSuccessTitle", "Logged Out", "تم الخروج"),
                ("LogoutSuccessMessage", "Logged out. Restart automation to scan QR.", "تم الخروج. أعد تشغيل الأتمتة لمسح الرمز."),
                ("LogoutErrorTitle", "Logout Error", "خطأ في الخروج"),
                ("LogoutErrorMessage", "Error: {0}", "خطأ: {0}"),
                ("ViewLogs", "View Logs", "عرض السجلات"),
    
                // Main page message count
                ("MessageCounts", "Sent / Total:", "المرسل / الكلي:"),
                ("About", "About", "حول التطبيق"),
                ("Version", "Version", "الإصدار"),
                ("Copyright", "Copyright", "حقوق النشر"),
                ("Company", "Company", "الشركة"),
                ("Website", "Website", "الموقع الإلكتروني"),
                ("ContactUs", "Contact Us", "اتصل بنا"),
                ("Email", "Email", "البريد الإلكتروني"),
                ("Phone", "Phone", "الهاتف")
            };

            // Add all default translations to the dictionary
            foreach (var (key, englishText, arabicText) in defaultTranslations)
            {
                // The tuple's member order (key, English, Arabic) must match the AddTranslation
                // parameters. All three are strings, so the compiler would not catch a swap.
                AddTranslation(key, englishText, arabicText);
            }
        }

        /// <summary>
        /// Adds a translation to the dictionary.
        /// </summary>
        /// <param name="key">The control tag to translate.</param>
        /// <param name="englishText">The English translation.</param>
        /// <param name="arabicText">The Arabic translation.</param>
        public static void AddTranslation(string key, string englishText, string arabicText)
        {
            // Each key gets a fresh two-entry map that replaces any earlier one as a whole, so
            // every stored key carries both languages. A null text is stored as is, and the lookup
            // then returns null for that language. A null key throws from the dictionary.
            _translations[key] = new Dictionary<Language, string>
            {
                { Language.English, englishText },
                { Language.Arabic, arabicText }
            };
        }

        /// <summary>
        /// Gets a translated text for a specific control tag.
        /// </summary>
        /// <param name="key">The control tag.</param>
        /// <returns>The translated text, or the original tag if no translation is found.</returns>
        public static string GetLocalizedText(string key)
        {
            // The key must exist and the current language must be one of its entries. The second
            // check matters only for a Language value other than the two stored. Keys match
            // case-sensitively, so "save" does not find "Save". With English active, "Save" yields
            // "Save Settings", while an unknown key comes back unchanged. A null key throws from
            // ContainsKey.
            if (_translations.ContainsKey(key) && _translations[key].ContainsKey(CurrentLanguage))
            {
                return _translations[key][CurrentLanguage];
            }
            // Callers cannot tell a missing translation from a text that equals its key.
            return key; // Return the tag itself if translation not found
        }

        /// <summary>
        /// Sets the application language and updates culture settings.
        /// </summary>
        /// <param name="language">The language to set.</param>
        public static void SetLanguage(Language language)
        {
            // CurrentLanguage is static and read by every later lookup, while the culture change
            // below affects only the calling thread, and other threads keep their own culture.
            // Forms already shown keep their old text and direction until ApplyRTL and
            // UpdateControlTexts run on them.
            CurrentLanguage = language;

            // Update culture for proper RTL support in .NET
            var culture = language == Language.Arabic
                ? new CultureInfo("ar-SY")
                : new CultureInfo("en-US");

            // CurrentCulture drives number, date and currency formatting on this thread, for
            // instance in ToString and string.Format. CurrentUICulture chooses which satellite
            // resources a resource manager loads.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        /// <summary>
        /// Applies RTL settings to the given form based on the current language.
        /// </summary>
        /// <param name="form">The form to apply RTL settings to.</param>
        public static void ApplyRTL(Form form)
        {
            // Only Arabic switches to right-to-left. Any other value, English included, resets the
            // form to left-to-right, so calling this after each language change keeps a form
            // correct in both directions.
            if (CurrentLanguage == Language.Arabic)
            {
                form.RightToLeft = RightToLeft.Yes;
                // RightToLeftLayout mirrors the whole form, moving title bar buttons and child
                // placement to the opposite side, and it takes effect only together with
                // RightToLeft.Yes.
                form.RightToLeftLayout = true;
            }
            else
            {
                form.RightToLeft = RightToLeft.No;
                form.RightToLeftLayout = false;
            }
        }

        /// <summary>
        /// Updates all text in a form based on its controls' Tag properties.
        /// </summary>
        /// <param name="controls">The form's control collection.</param>
        public static void UpdateControlTexts(Control.ControlCollection controls)
        {
            // Walks the tree depth-first, translating each control before its children. Only
            // controls whose Tag text is a known key change. Others keep their designer text, so
            // an unknown tag leaves the text alone rather than showing the raw tag, as
            // GetLocalizedText would. Tags are matched through ToString, so a non-string Tag works
            // if its text equals a key.
            foreach (Control control in controls)
            {
                // Update text if the Tag is in our translations
                if (control.Tag != null && _translations.ContainsKey(control.Tag.ToString()))
                {
                    // Setting a different Text raises that control's TextChanged event, so any
                    // handlers attached to it run during the refresh.
                    control.Text = GetLocalizedText(control.Tag.ToString());
                }
                
                // Recursively update child controls
                if (control.HasChildren)
                {
                    // Recursion reaches panels, group boxes and other containers only through
                    // Controls. Items of menus, tool strips and status strips are not in that
                    // collection, so their text is not updated here.
                    UpdateControlTexts(control.Controls);
                }
            }
        }
    }
}
