using System;

namespace WhatsAppClientApp.Classes.Models
{
    /// <summary>
    /// A row of the MAPostOutBox table: one message queued for an ERP document.
    /// </summary>
    public class MAPostOutBox
    {
        public Guid ID { get; set; }
        public Guid Object_ID { get; set; }
        public int ObjectType { get; set; }
        public bool IsSent { get; set; }
        public bool Skipped { get; set; }
        public int TryNo { get; set; }
        public string Remarks { get; set; }
        public int Seq { get; set; }
    }
}
