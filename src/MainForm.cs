using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using WhatsAppClientApp.Classes.Core;
using WhatsAppClientApp.Classes.Data;
using WhatsAppClientApp.Classes.Helpers;
using WhatsAppClientApp.Classes.Services;

namespace WhatsAppClientApp
{
    /// <summary>
    /// The main window: starts and stops the automation and sends the outbox on a timer. Control
    /// texts come from the translation keys in their Tags.
    /// </summary>
    public class MainForm : Form
    {
        private readonly CheckBox _runHeadless = new CheckBox { Tag = "RunHeadless", AutoSize = true };
        private readonly Button _startButton = new Button { Tag = "StartTimer", AutoSize = true };
        private readonly Button _stopButton = new Button { Tag = "StopTimer", AutoSize = true };
        private readonly Button _logoutButton = new Button { Tag = "Logout", AutoSize = true };
        private readonly Label _statusLabel = new Label { Tag = "WhatsAppStatus", AutoSize = true };
        private readonly Label _statusValue = new Label { AutoSize = true };
        private readonly Timer _timer = new Timer();
        private IWhatsAppAutomation _automation;
        private SqlDbConnector _dbConnector;
        private bool _sending;

        public MainForm()
        {
            Tag = "WhatsAppClientApp";
            Icon = NotificationHelper.AppIcon;
            ClientSize = new Size(460, 130);
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            panel.Controls.AddRange(new Control[] { _runHeadless, _startButton, _stopButton, _logoutButton, _statusLabel, _statusValue });
            panel.SetFlowBreak(_runHeadless, true);
            panel.SetFlowBreak(_logoutButton, true);
            Controls.Add(panel);

            Text = LocalizationHelper.GetLocalizedText("WhatsAppClientApp");
            LocalizationHelper.ApplyRTL(this);
            LocalizationHelper.UpdateControlTexts(Controls);
            ShowState(AutomationState.NotInitialized);
            _ = NotificationHelper.NotifyIcon;

            _startButton.Click += async (s, e) => await StartAutomation();
            _stopButton.Click += (s, e) => StopAutomation(false);
            _logoutButton.Click += (s, e) => StopAutomation(true);
            _timer.Tick += async (s, e) => await SendPendingMessages();
        }

        private async Task StartAutomation()
        {
            try
            {
                if (_automation == null)
                {
                    _automation = SettingsManager.AutomationType == "WhatsAppDesktopAppium"
                        ? new WhatsAppDesktopAutomation(SettingsManager.AppiumServerUrl, _runHeadless.Checked)
                        : new WhatsAppAutomation();
                    _automation.AutomationStateChanged += (s, e) => BeginInvoke(new Action(() => ShowState(e.NewState)));
                    _automation.QrCodeRequest += (s, e) => e.Result = (DialogResult)Invoke(new Func<DialogResult>(() => ShowQrCode(e.QrImage)));
                }
                await _automation.StartAutomation(Path.Combine(Application.StartupPath, "WhatsAppProfile"), _runHeadless.Checked);
                if (_automation.CurrentState == AutomationState.Running)
                {
                    _dbConnector = new SqlDbConnector(SettingsManager.SqlDbConnectionString);
                    _timer.Interval = Math.Max(1, SettingsManager.TimerIntervalMinutes) * 60000;
                    _timer.Start();
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Error starting WhatsApp automation.");
                NotificationHelper.ShowBalloonTip(LocalizationHelper.GetLocalizedText("ErrorStartingWhatsAppAutomation"), ex.Message, ToolTipIcon.Error);
            }
        }

        private void StopAutomation(bool logout)
        {
            if (logout && MessageBox.Show(LocalizationHelper.GetLocalizedText("LogoutConfirmationMessage"), LocalizationHelper.GetLocalizedText("LogoutConfirmationTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            _timer.Stop();
            try
            {
                if (logout) _automation?.Logout(); else _automation?.StopAutomation();
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Error stopping WhatsApp automation.");
                NotificationHelper.ShowBalloonTip(LocalizationHelper.GetLocalizedText("LogoutErrorTitle"), ex.Message, ToolTipIcon.Error);
            }
        }

        private async Task SendPendingMessages()
        {
            if (_sending) return;
            _sending = true;
            try
            {
                await SendOutbox(_dbConnector, _automation);
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Error in the outbox timer.");
                NotificationHelper.ShowBalloonTip(LocalizationHelper.GetLocalizedText("TimerError"), ex.Message, ToolTipIcon.Error);
            }
            finally
            {
                _sending = false;
            }
        }

        /// <summary>
        /// One pass of the outbox: each pending message is sent, then marked sent or its try counted.
        /// </summary>
        internal static async Task SendOutbox(SqlDbConnector dbConnector, IWhatsAppAutomation automation)
        {
            foreach (var message in await dbConnector.GetPendingMessages())
            {
                string id = message.ID.ToString();
                var info = await dbConnector.GetMessageInfoById(id);
                if (info != null && await automation.SendWhatsAppMessage(info["PhoneNumber"].ToString(), info["MessageText"].ToString()))
                    await dbConnector.SetMessageAsSent(id);
                else
                    await dbConnector.IncrementMessageTryCount(id);
                await Task.Delay(SettingsManager.SendMessagePostSendTime * 1000);
            }
        }

        private void ShowState(AutomationState state)
        {
            string key = state switch
            {
                AutomationState.Starting => "WhatsAppSessionConnecting",
                AutomationState.AwaitingQrCode => "WhatsAppWaitingForQr",
                _ => state.ToString()
            };
            _statusValue.Text = LocalizationHelper.GetLocalizedText(key);
        }

        private DialogResult ShowQrCode(Bitmap qrImage)
        {
            using (var dialog = new Form { Text = LocalizationHelper.GetLocalizedText("WhatsAppWaitingForQr"), Icon = Icon, ClientSize = new Size(300, 340), FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                dialog.AcceptButton = ok;
                buttons.Controls.Add(ok);
                buttons.Controls.Add(new Button { Tag = "Refresh", DialogResult = DialogResult.Retry });
                buttons.Controls.Add(new Button { Tag = "Cancel", DialogResult = DialogResult.Cancel });
                dialog.Controls.Add(new PictureBox { Image = qrImage, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom });
                dialog.Controls.Add(buttons);
                LocalizationHelper.ApplyRTL(dialog);
                LocalizationHelper.UpdateControlTexts(dialog.Controls);
                return dialog.ShowDialog(this);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _timer.Stop();
            try { _automation?.StopAutomation(); } catch (Exception ex) { AppLogger.LogException(ex, "Error stopping automation on close."); }
            NotificationHelper.DisposeNotifyIcon();
            base.OnFormClosing(e);
        }
    }
}
