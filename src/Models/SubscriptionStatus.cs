namespace WhatsAppClientApp.Classes.Models
{
    /// <summary>
    /// Subscription status for users
    /// </summary>
    public enum SubscriptionStatus
    {
        /// <summary>
        /// No payment verified yet
        /// </summary>
        NotPaid,

        /// <summary>
        /// Payment verified, sending is enabled
        /// </summary>
        Active,

        /// <summary>
        /// Payment verified, sending is disabled
        /// </summary>
        Expired,

        /// <summary>
        /// Payment verified, subscription consumed cleanly on logout
        /// </summary>
        Consumed
    }
}
