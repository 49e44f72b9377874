using System;
using System.Drawing;
using System.Windows.Forms;

namespace WhatsAppClientApp.Classes.Helpers
{
    /// <summary>
    /// Event arguments for QR code request events.
    /// </summary>
    public class QrCodeRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the QR code image that was captured from the WhatsApp Web page.
        /// </summary>
        public Bitmap QrImage { get; }

        /// <summary>
        /// Gets or sets the result of the QR code scan process.
        /// </summary>
        public DialogResult Result { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QrCodeRequestEventArgs"/> class.
        /// </summary>
        /// <param name="qrImage">The QR code image that was captured.</param>
        public QrCodeRequestEventArgs(Bitmap qrImage)
        {
            // The bitmap is stored as passed in, with no null check. Result is left for the
            // handler to set so the caller can read the user's choice after the event is raised.
            QrImage = qrImage;
        }
    }
}
