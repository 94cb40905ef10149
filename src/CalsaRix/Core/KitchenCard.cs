/*
 * Wraps a KitchenOrder for display and turns its raw fields into German labels, icons and hex
 * colour strings that bindings can use directly. Nothing is cached: each property reads the
 * wrapped order, and the time-based ones read the clock, on every access, so re-reading a binding
 * updates the urgency. IsNew is fixed when the card is built and only affects the border colour.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CalsaRix.Core
{
    /// <summary>Anzeige-Wrapper für eine Küchenkarte.</summary>
    public sealed class KitchenCard
    {
        public KitchenOrder K { get; }
        public bool IsNew { get; }
        public KitchenCard(KitchenOrder k, bool isNew)
        {
            K = k;
            IsNew = isNew;
        }

        public string Id => K.Id;
        public string Nr => K.Nr;
        public string Name => string.IsNullOrWhiteSpace(K.Name) ? "–" : K.Name;
        public string Time => K.Time;

        public bool IsReady => K.Status == "ready";
        public bool NotReady => !IsReady;
        /// <summary>
        /// Today yields an empty tag, so only other days show one. Any tag also switches off the
        /// minute countdown and the urgency colours below.
        /// </summary>
        public string DayTag { get { var d = Fmt.DayShort(K.Date); return d == "Heute" ? "" : d; } }   // "Morgen"/Wochentag, sonst ""
        public bool HasDayTag => DayTag.Length > 0;

        public string Method => K.Method == "delivery" ? "Lieferung" : "Abholung";
        public string MethodIcon => K.Method == "delivery" ? Icons.Motorcycle : Icons.BagShopping;
        public string MethodBg => K.Method == "delivery" ? "#13283A" : "#2A1E15";
        public string MethodFg => K.Method == "delivery" ? "#8CC8FF" : "#F6D98B";

        public List<KitchenItem> Items => K.Items;

        public string CustomerNote => K.CustomerNote;
        public bool HasCustomerNote => !string.IsNullOrWhiteSpace(K.CustomerNote);

        public string Note => K.Note;                       // Küchen-Memo (editierbar)
        public bool HasNote => NotReady && !string.IsNullOrWhiteSpace(K.Note);
        public bool ShowUnpaid => NotReady && K.Unpaid;     // Unbezahlt-Banner: nur wenn noch nicht fertig

        /// <summary>
        /// Recomputed on every read. A negative value is treated as overdue.
        /// </summary>
        private int Minutes => Fmt.MinutesUntil(K.Date, K.Time);

        /// <summary>
        /// Example: with ten minutes to go the text is "in 10 Min." and the border is orange. At
        /// five minutes past it is "5 Min. überfällig" with a red border. A card for another day
        /// shows no text and falls through to yellow if new, otherwise muted brown.
        /// </summary>
        public string Relative =>
            IsReady ? "fertig" :
            HasDayTag ? "" :                                   // Tag steht schon im Kopf-Tag
            (Minutes >= 0 ? (Minutes == 0 ? "jetzt" : $"in {Minutes} Min.") : $"{-Minutes} Min. überfällig");

        // Farben: überfällig = rot, bald fällig = orange, neu = gelb, noch weit weg = dezent gedämpft, fertig = grün.
        public string BorderColor =>
            IsReady ? "#2C6B42" :
            (!HasDayTag && Minutes < 0 ? "#E2574C" : (!HasDayTag && Minutes <= 15 ? "#D6A34D" : (IsNew ? "#F0C572" : "#5A3A28")));

        /// <summary>
        /// Uses the same thresholds as BorderColor, but has no separate colour for new cards.
        /// </summary>
        public string RelativeColor =>
            IsReady ? "#8FE0A8" :
            (!HasDayTag && Minutes < 0 ? "#FF9E9E" : (!HasDayTag && Minutes <= 15 ? "#FFD27A" : "#BFA98E"));
    }
}
