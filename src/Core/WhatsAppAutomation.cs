using OpenQA.Selenium;
using OpenQA.Selenium.Appium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Appium.Windows;
using OpenQA.Selenium.Appium.Enums;
using OpenQA.Selenium.Appium.Service;
using OpenQA.Selenium.Support.UI;
using SeleniumExtras.WaitHelpers;
using System;
using System.Threading;
using System.Threading.Tasks;
using WhatsAppClientApp.Classes.Helpers;
using WhatsAppClientApp.Classes.Services;

using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WebDriverManager;
using WebDriverManager.DriverConfigs;
using WebDriverManager.DriverConfigs.Impl;
using WebDriverManager.Helpers;

namespace WhatsAppClientApp.Classes.Core
{
    /// <summary>
    /// WhatsAppAutomation class using OpenQA.Selenium.
    /// </summary>
    public class WhatsAppAutomation : IWhatsAppAutomation, IDisposable
    {
        // Automation state
        private IWebDriver? _driver;
        /// <summary>
        /// Created in StartWhatsAppWeb from one of the three driver locations; its ProcessId is
        /// read at stop time so only this chromedriver is killed.
        /// </summary>
        private ChromeDriverService? _service;
        private string _profilePath;
        private bool _headless;
        /// <summary>
        /// Changed only through SetState, so AutomationStateChanged fires once for each real
        /// transition.
        /// </summary>
        private AutomationState _currentState = AutomationState.NotInitialized;
        public AutomationState CurrentState => _currentState;

        /// <summary>
        /// Raised from the Task.Run worker thread, not the UI thread; handlers that touch controls
        /// must marshal themselves.
        /// </summary>
        public event EventHandler<AutomationStateChangedEventArgs> AutomationStateChanged;
        /// <summary>
        /// Raised synchronously on the worker thread; the handler must set Result before returning,
        /// because the login loop reads it straight after Invoke.
        /// </summary>
        public event EventHandler<QrCodeRequestEventArgs> QrCodeRequest;


        public WhatsAppAutomation()
        {

        }

        /// <summary>
        /// Stores the profile path and headless flag before starting, since StartWhatsAppWeb and
        /// Logout read them from fields rather than parameters.
        /// </summary>
        public async Task StartAutomation(string profilePath, bool headless, CancellationToken cancellationToken = default)
        {
            _profilePath = profilePath;
            _headless = headless;
            await StartWhatsAppWeb(cancellationToken);
        }

        public void StopAutomation()
        {
            StopWhatsAppWeb();
        }

        /// <summary>
        /// Setting the same state twice is a no-op, so repeated Stopped calls during shutdown raise
        /// no duplicate events.
        /// </summary>
        private void SetState(AutomationState newState)
        {
            if (_currentState == newState) return;
            _currentState = newState;
            AutomationStateChanged?.Invoke(this, new AutomationStateChangedEventArgs(newState));
        }

        /// <summary>
        /// Detects the installed Chrome browser major version from the Windows Registry.
        /// Returns the major version string (e.g. "147"), or null if not found.
        /// </summary>
        private string? GetChromeMajorVersion()
        {
            try
            {
                // Reads the current user's hive only, so a Chrome install that writes its version
                // elsewhere yields null and startup fails.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Google\Chrome\BLBeacon");
                if (key != null)
                {
                    string? version = key.GetValue("version") as string;
                    if (!string.IsNullOrEmpty(version))
                    {
                        // Only the major part is kept because it names the versioned driver
                        // folder, e.g. "147.0.7727.135" gives "Drivers\147".
                        return version.Split('.')[0]; // e.g. "147.0.7727.135" → "147"
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as null, which the caller turns into a startup
                // error.
                AppLogger.LogException(ex, "Error getting Chrome version from registry.");
            }
            return null;
        }

        /// <summary>
        /// Runs on a pool thread so driver startup and the QR waits do not block the UI. Returning
        /// early leaves the state at NotInitialized or Stopped rather than throwing.
        /// </summary>
        private async Task StartWhatsAppWeb(CancellationToken cancellationToken)
        {
            await Task.Run(async () =>
            {
                // Checked before any process is killed or any state event fires, so a cancelled
                // start has no side effects.
                cancellationToken.ThrowIfCancellationRequested();

                // Kill any leftover chromedriver processes from a previous run
                KillSeleniumProcesses();

                // Raised only after old chromedriver processes are gone, so listeners never see
                // Starting while a stale driver is still alive.
                SetState(AutomationState.Starting);

                // --- Step 1: Detect Chrome version and locate/download the correct ChromeDriver ---
                string? chromeVersion = GetChromeMajorVersion();
                // Without a version no versioned folder or matching download can be picked, so
                // startup stops here.
                if (string.IsNullOrEmpty(chromeVersion))
                {
                    NotificationHelper.ShowBalloonTip("Error", "Could not determine Chrome browser version. Please ensure Chrome is installed.", ToolTipIcon.Error, 3000);
                    throw new InvalidOperationException("Chrome browser version could not be determined.");
                }

                string driversDir = Path.Combine(Application.StartupPath, "Drivers");
                string chromedriverPath = Path.Combine(driversDir, "chromedriver.exe");

                // 1. First check if the-right chromedriver.exe is already in the 'Drivers' folder
                string versionedDriversDir = Path.Combine(driversDir, chromeVersion);
                string versionedDriverPath = Path.Combine(versionedDriversDir, "chromedriver.exe");

                // The unversioned driver is one placed there by hand and wins; a downloaded one
                // goes to the versioned folder, so after a Chrome update a matching driver is
                // downloaded.
                if (File.Exists(chromedriverPath))
                {
                    AppLogger.Info("Using ChromeDriver from: " + chromedriverPath);
                    // CreateDefaultService takes the folder, not the exe path, and looks for
                    // chromedriver.exe inside it.
                    _service = ChromeDriverService.CreateDefaultService(driversDir);
                }
                // 2. Fallback to checking versioned directory (e.g. Drivers/127/chromedriver.exe)
                else if (File.Exists(versionedDriverPath))
                {
                    AppLogger.Info("Using versioned ChromeDriver from: " + versionedDriverPath);
                    _service = ChromeDriverService.CreateDefaultService(Path.GetDirectoryName(versionedDriverPath)!);
                }
                // 3. Fallback to auto-downloading if missing
                else
                {
                    AppLogger.Info("No local ChromeDriver found at " + chromedriverPath + " or " + versionedDriverPath + ". Downloading...");
                    NotificationHelper.ShowBalloonTip("ChromeDriver", "Downloading ChromeDriver for Chrome " + chromeVersion + "...", ToolTipIcon.Info, 3000);
                    try
                    {
                        // Download to a unique, brand-new temp directory.
                        string tempDownloadDir = Path.Combine(
                            Path.GetTempPath(),
                            "WhatsAppAutomation_Drivers_" + Guid.NewGuid().ToString("N"));

                        // MatchingBrowser asks WebDriverManager for the driver that matches the
                        // installed Chrome.
                        string downloadedPath = new DriverManager(tempDownloadDir)
                            .SetUpDriver(new ChromeConfig(), VersionResolveStrategy.MatchingBrowser);

                        // Ensure the versioned Drivers folder exists and copy the driver there permanently
                        Directory.CreateDirectory(versionedDriversDir);
                        // Copied to the versioned path, so later runs on this Chrome version take
                        // the second branch and skip the download.
                        File.Copy(downloadedPath, versionedDriverPath, overwrite: true);

                        AppLogger.Info("ChromeDriver downloaded and moved to: " + versionedDriverPath);
                        _service = ChromeDriverService.CreateDefaultService(versionedDriversDir);

                        // Clean up temp directory silently
                        try { Directory.Delete(tempDownloadDir, recursive: true); } catch { }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.LogException(ex, "WebDriverManager failed to download ChromeDriver.");
                        NotificationHelper.ShowBalloonTip("Error", "Failed to download ChromeDriver. Please place chromedriver.exe in the Drivers folder manually.", ToolTipIcon.Error, 3000);
                        // Rethrown so the StartAutomation task faults; state stays at Starting
                        // because nothing resets it here.
                        throw;
                    }
                }

                // 4. Delete the 'Chrome' folder if it exists in 'Drivers'
                try
                {
                    string chromeFolderPath = Path.Combine(driversDir, "Chrome");
                    if (Directory.Exists(chromeFolderPath))
                    {
                        // Errors are swallowed so a locked folder cannot stop startup.
                        Directory.Delete(chromeFolderPath, recursive: true);
                    }
                }
                catch { }

                // 5. Configure ChromeOptions and start the driver
                var chromeOptions = new ChromeOptions();
                // The profile folder keeps the login session between runs; Logout deletes this
                // same folder to force a new QR login.
                chromeOptions.AddArgument($"--user-data-dir={_profilePath}");
                chromeOptions.AddArgument("--window-size=1024,768");
                chromeOptions.AddArgument("--log-level=3");
                chromeOptions.AddArgument("--start-maximized");

                chromeOptions.AddArgument("--disable-features=AsyncDns");
                chromeOptions.AddArgument("--dns-prefetch-disable");
                // Together with the bypass list, this makes Chrome connect directly instead of
                // through a system proxy.
                chromeOptions.AddArgument("--proxy-server=\"direct://\"");
                chromeOptions.AddArgument("--proxy-bypass-list=*");

                // Must be set before the ChromeDriver constructor starts the service process.
                _service.HideCommandPromptWindow = true;

                if (_headless)
                {
                    chromeOptions.AddArgument("--headless");
                    chromeOptions.AddArgument("--disable-gpu");
                }

                _driver = new ChromeDriver(_service, chromeOptions);
                _driver.Navigate().GoToUrl(SettingsManager.WhatsAppWebUrl);

                // --- Step 2: Bounded QR Code Polling ---
                WebDriverWait wait = new WebDriverWait(_driver, TimeSpan.FromSeconds(SettingsManager.WhatsAppWebLoadTimeSeconds));
                bool loggedIn = false;

                // 2a. Check if already logged in (Chat list visible immediately)
                try
                {
                    // The side pane with the chat list only shows once logged in, so finding it
                    // within the load timeout means no QR step is needed.
                    wait.Until(ExpectedConditions.ElementIsVisible(By.XPath("//div[@id='pane-side']")));
                    loggedIn = true;
                    AppLogger.Info("User already logged in. Proceeding...");
                    SetState(AutomationState.Running);
                }
                catch (WebDriverTimeoutException)
                {
                    AppLogger.Warn("WhatsApp Web did not load within the expected time. Checking for QR code.");
                }

                // 2b. If not logged in, start capturing the QR code with bounded retries
                if (!loggedIn)
                {
                    // Tells the UI to expect QrCodeRequest events; this loop only ends on login,
                    // cancel, stop, or QrMaxRetries rounds.
                    SetState(AutomationState.AwaitingQrCode);
                    
                    bool qrConfirmed = false;
                    
                    // Bounded retry loop to prevent infinite loops if WhatsApp Web structure changes
                    int qrAttempts = 0;

                    // Every round counts toward QrMaxRetries, including Refresh rounds and rounds
                    // after an error dialog.
                    while (!qrConfirmed && qrAttempts < QrMaxRetries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        qrAttempts++;
                        try
                        {
                            IJavaScriptExecutor js = (IJavaScriptExecutor)_driver;

                            // The pause before each read gives the canvas time to render after
                            // load or refresh.
                            await Task.Delay(1000, cancellationToken);

                            // Extract the QR image via JS (canvas.toDataURL — only call once)
                            string? qrCodeBase64 = (string?)js.ExecuteScript(@"
                                var canvas = document.querySelector('canvas[aria-label]');
                                return canvas ? canvas.toDataURL('image/png') : '';
                            ");

                            // Any non-data-URL result, including the empty string the script
                            // returns when there is no canvas, goes to the login check below.
                            if (!string.IsNullOrEmpty(qrCodeBase64) && qrCodeBase64.StartsWith("data:image"))
                            {
                                // Convert base64 QR code to Image
                                string base64Data = qrCodeBase64.Substring(qrCodeBase64.IndexOf(",") + 1);
                                byte[] qrCodeBytes = Convert.FromBase64String(base64Data);

                                using (MemoryStream ms = new MemoryStream(qrCodeBytes))
                                using (Bitmap qrBitmap = new Bitmap(ms))
                                {
                                    // Ask UI to show QR code and wait for user OK/Refresh/Cancel
                                    Bitmap qrBmpInDialog = new Bitmap(qrBitmap);
                                    QrCodeRequestEventArgs qrArgs = new QrCodeRequestEventArgs(qrBmpInDialog);
                                    QrCodeRequest?.Invoke(this, qrArgs);
                                    DialogResult dialogResult = qrArgs.Result;

                                    // OK only means the user says they scanned; login is confirmed
                                    // later by waiting for the chat pane.
                                    if (dialogResult == DialogResult.OK)
                                    {
                                        // User confirmed login from dialog!
                                        qrConfirmed = true;
                                        // continue ends the loop because qrConfirmed is now true.
                                        continue;
                                    }
                                    else if (dialogResult == DialogResult.Retry)
                                    {
                                        // User wants to refresh QR code: reload the page
                                        AppLogger.Info("User requested QR refresh. Re-scanning...");
                                        _driver.Navigate().Refresh();
                                        
                                        try
                                        {
                                            // After a reload this waits for a new canvas; a
                                            // timeout is ignored and the next round tries again.
                                            wait.Until(ExpectedConditions.ElementIsVisible(By.CssSelector("canvas[aria-label]")));
                                        }
                                        catch { }
                                        continue;
                                    }
                                    else
                                    {
                                        // User canceled login: quit browser window and return to app
                                        SetState(AutomationState.NotInitialized);
                                        // StopAutomation sets the state to Stopped, so the
                                        // NotInitialized set just before is overwritten.
                                        StopAutomation();
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                // QR element not found (or still rendering). 
                                // Instead of erroring, check if the session is already authenticated
                                await Task.Delay(2000, cancellationToken);
                                
                                try
                                {
                                    var chatListElements = _driver.FindElements(By.XPath("//div[@id='pane-side']"));
                                    if (chatListElements.Count > 0)
                                    {
                                        loggedIn = true;
                                        qrConfirmed = true;
                                        // break skips the Stopped check below and goes straight to
                                        // the chat-pane wait.
                                        break;
                                    }
                                }
                                catch { }

                                // Keep retrying silently — no MessageBox blocking on retry
                                AppLogger.Warn($"No QR code canvas found (attempt {qrAttempts}/{QrMaxRetries}). Retrying...");

                                // Respect stop request between retries
                                if (_currentState == AutomationState.Stopped)
                                    return;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrown so cancellation ends the task instead of opening the retry
                            // dialog below.
                            throw;
                        }
                        catch (Exception qrEx)
                        {
                            // A stop from the UI thread cleared the driver under this loop: that
                            // ends the login and is no error.
                            if (_currentState == AutomationState.Stopped)
                                return;
                            AppLogger.LogException(qrEx, "Error getting QR code.");
                            // Only ask user on unexpected exceptions (these are genuine errors)
                            if (MessageBox.Show("Failed to capture QR code. Retry?", "Error", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
                            {
                                SetState(AutomationState.NotInitialized);
                                StopAutomation();
                                return;
                            }
                            // Reload browser and retry
                            _driver.Navigate().Refresh();
                        }
                    }

                    // Bounded retry exhausted
                    if (!qrConfirmed && qrAttempts >= QrMaxRetries)
                    {
                        AppLogger.Warn($"QR code polling exhausted after {QrMaxRetries} attempts. Stopping automation.");
                        NotificationHelper.ShowBalloonTip("WhatsApp Automation", "Could not capture QR code after multiple attempts. Please try again.", ToolTipIcon.Warning, 3000);
                        SetState(AutomationState.NotInitialized);
                        StopAutomation();
                        return;
                    }

                    // 2c. Wait for user to scan and connect if not already connected
                    if (qrConfirmed)
                    {
                        AppLogger.Info("QR scanned (or implicit login). Waiting for main chat area...");
                        // Throws WebDriverTimeoutException if the scan never finishes within the
                        // load timeout, which faults the start task.
                        wait.Until(ExpectedConditions.ElementIsVisible(By.XPath("//div[@id='pane-side']")));
                        loggedIn = true;
                        AppLogger.Info("Successfully logged in.");
                        SetState(AutomationState.Running);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Returns true only after the token is seen in the open chat; false means it was not
        /// confirmed, not that it was surely not sent.
        /// </summary>
        public async Task<bool> SendWhatsAppMessage(string phoneNumber, string message, CancellationToken cancellationToken = default)
        {
            // Checked before Task.Run, so calling before start throws straight away.
            if (_driver == null) throw new InvalidOperationException("WhatsApp Web is not started. Call StartWhatsAppWeb first.");

            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Stamp a unique timestamp token at the end of the message body so the
                // sent message can be found in the chat panel afterwards.
                string uniqueIdentifier = "##" + DateTime.Now.ToString("yyyyMMddHHmmss") + "##";
                string messageWithIdentifier = message + " \n" + uniqueIdentifier;
                // The phone number goes into the URL as given; the message and token are escaped.
                string url = $"{SettingsManager.WhatsAppWebUrl}/send?phone={phoneNumber}&text=" + Uri.EscapeDataString(messageWithIdentifier);

                _driver.Navigate().GoToUrl(url);

                WebDriverWait sendWait = new WebDriverWait(_driver, TimeSpan.FromSeconds(SettingsManager.SendMessageChatLoadTimeSeconds));
                IWebElement? sendButton = null;
                try
                {
                    // Wait for the chat panel footer (text input box) to be visible
                    sendWait.Until(ExpectedConditions.ElementIsVisible(By.XPath("//div[@contenteditable='true'][contains(@class, 'p357zi0d')]")));

                    // Try the primary Send button
                    sendButton = sendWait.Until(ExpectedConditions.ElementToBeClickable(By.XPath(SettingsManager.SendButtonXPathPrimary)));
                }
                catch (WebDriverTimeoutException)
                {
                    // Fallback: Try alternative send button selectors
                    AppLogger.Warn("Primary send button not found within timeout. Trying fallback selector.");
                    try
                    {
                        // Uses a new full timeout, so one failed send can wait up to three times
                        // SendMessageChatLoadTimeSeconds.
                        sendButton = sendWait.Until(ExpectedConditions.ElementToBeClickable(By.XPath(SettingsManager.SendButtonXPathFallback)));
                    }
                    catch (WebDriverTimeoutException)
                    {
                        AppLogger.Warn("Fallback send button selector also timed out.");
                    }
                }

                bool isSent = false;
                if (sendButton != null)
                {
                    sendButton.Click();
                    isSent = true;
                }
                else
                {
                    // Fallback: Press Enter to send message if button cannot be found
                    new OpenQA.Selenium.Interactions.Actions(_driver).SendKeys("\n").Perform();
                    isSent = true;
                }

                if (isSent)
                {
                    try
                    {
                        // Confirm delivery by finding the unique token in the chat panel
                        WebDriverWait verifyWait = new WebDriverWait(_driver, TimeSpan.FromSeconds(10));
                        bool success = verifyWait.Until(d =>
                        {
                            try
                            {
                                // Search #main panel for the matching message bubble anchoring to our unique message,
                                // outside the footer's compose box, which the send URL fills with the same token
                                return d.FindElement(By.XPath($"//div[@id='main']//*[not(ancestor-or-self::footer)][text()[contains(., '{uniqueIdentifier}')]]")).Text.Contains(uniqueIdentifier);
                            }
                            catch (StaleElementReferenceException)
                            {
                                // The chat re-renders while the message posts; a stale or missing
                                // panel just means try again.
                                return false;
                            }
                            catch (NoSuchElementException)
                            {
                                return false;
                            }
                        });

                        if (success)
                        {
                            AppLogger.Info($"Message sent successfully to {phoneNumber}");
                            return true;
                        }
                        else
                        {
                            AppLogger.Warn($"Message verification failed for {phoneNumber}. Unique ID '{uniqueIdentifier}' not found.");
                            return false;
                        }
                    }
                    catch (WebDriverTimeoutException)
                    {
                        AppLogger.Warn($"Message verification timeout for {phoneNumber}. Unique ID '{uniqueIdentifier}' not found in chat history.");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.LogException(ex, $"Error verifying message delivery for {phoneNumber}.");
                        NotificationHelper.ShowBalloonTip("WhatsApp Sender Error", $"Message sent, but an error occurred during verification for {phoneNumber}: {ex.Message}", ToolTipIcon.Error, 3000);
                        return false;
                    }
                }
                else
                {
                    AppLogger.Warn($"Send button not found and fallback Enter key failed for {phoneNumber}");
                    return false;
                }
            }, cancellationToken);
        } // end SendWhatsAppMessage

        /// <summary>
        /// Runs from Stop, Logout and Dispose, and may run more than once; every step handles an
        /// already-null driver or service.
        /// </summary>
        private void StopWhatsAppWeb()
        {
            // Capture the chromedriver PID before disposing the service, so that only
            // our own chromedriver process is killed in KillSeleniumProcesses below.
            int? ownPid = null;
            try
            {
                // Read before Dispose because the process id may not be readable once the service
                // is gone.
                ownPid = _service?.ProcessId;
            }
            catch { /* If we can't capture it, fallback to killing all chromedriver processes */ }

            try
            {
                if (_driver != null)
                {
                    // Offload the close+quit to a background task with a 5-second timeout.
                    // This prevents a hang if Chrome's internal UI thread is frozen/unresponsive.
                    var driverRef = _driver;
                    var closeTask = Task.Run(() =>
                    {
                        try { driverRef.Close(); driverRef.Quit(); } catch (Exception ex) { AppLogger.LogException(ex, "Error while closing/quitting WebDriver."); }
                        return;
                    });

                    // After 5 seconds the driver is given up on and the process kill in finally
                    // deals with a hung chromedriver.
                    bool completed = closeTask.Wait(TimeSpan.FromSeconds(5));
                    if (!completed)
                    {
                        AppLogger.Warn("WebDriver shutdown timed out after 5 seconds - proceeding with process cleanup.");
                    }
                    // Cleared even on timeout, so later sends throw instead of using a dead
                    // session.
                    _driver = null;
                }

                _service?.Dispose();
                _service = null;
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Error while stopping WhatsApp Web automation.");
                NotificationHelper.ShowBalloonTip("WhatsApp Automation Error", ex.Message, ToolTipIcon.Error, 3000);
            }
            finally
            {
                // Always runs, so the state ends as Stopped even if shutdown throws.
                SetState(AutomationState.Stopped);
                // Pass ownPid so only our own chromedriver process is killed.
                KillSeleniumProcesses(ownPid);
            }
        }

        /// <summary>
        /// Deleting the profile removes the saved session, so the next start needs a QR scan.
        /// </summary>
        public void Logout()
        {
            StopWhatsAppWeb();
            try
            {
                if (!string.IsNullOrEmpty(_profilePath) && Directory.Exists(_profilePath))
                {
                    // Brief pause to let Windows release file locks after Quit()
                    Thread.Sleep(1000);
                    Directory.Delete(_profilePath, true);
                    AppLogger.Info($"WhatsApp profile deleted for logout: {_profilePath}");
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Error deleting WhatsApp profile during logout.");
                // Rethrown so the caller knows the session data may still be on disk.
                throw;
            }
        }

        /// <summary>
        /// Kills leftover chromedriver.exe processes.
        /// If ownPid is provided, ONLY that specific process is killed.
        /// If ownPid is null, all chromedriver processes are killed.
        /// Regular chrome.exe processes are never touched.
        /// </summary>
        private void KillSeleniumProcesses(int? ownPid = null)
        {
            try
            {
                // Only target chromedriver processes — we never kill regular chrome.exe ourselves,
                // leaving the user's real Chrome browser completely untouched.
                foreach (var proc in Process.GetProcessesByName("chromedriver"))
                {
                    try
                    {
                        if (ownPid != null && proc.Id != ownPid)
                            continue; // Not ours — leave it alone
                        
                        // A process can exit between listing and Kill; that exception is swallowed
                        // for each process.
                        if (!proc.HasExited)
                            proc.Kill();
                    }
                    catch (Exception) { /* Process may have already exited */ }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Error while attempting to kill leftover chromedriver processes.");
            }
        }

        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only a Dispose call stops the browser; there is no finalizer, so an object never
        /// disposed leaves chromedriver running.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    StopAutomation();
                }
                _disposed = true;
            }
        }
        /// <summary>
        /// Upper bound on QR polling rounds; each round waits at least 1 second, and 3 seconds when
        /// no canvas is found.
        /// </summary>
        private const int QrMaxRetries = 30;
    }
}
