/*
 * Shared contract for the browser and desktop automation classes. Callers start, send, stop or log
 * out, and follow progress through the state-change and QR-request events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WhatsAppClientApp.Classes.Helpers;

namespace WhatsAppClientApp.Classes.Services
{
    public interface IWhatsAppAutomation
    {
        AutomationState CurrentState { get; }
        event EventHandler<AutomationStateChangedEventArgs> AutomationStateChanged;
        Task StartAutomation(string profilePath, bool headless, CancellationToken cancellationToken = default);
        void StopAutomation();
        Task<bool> SendWhatsAppMessage(string phoneNumber, string message, CancellationToken cancellationToken = default);
        void Logout();
        event EventHandler<QrCodeRequestEventArgs> QrCodeRequest;
    }
}
