/*
 * Holds icon glyphs as string constants, so views can show an icon by binding text drawn in the
 * icon font. Each value is a single Unicode escape except Plus. KitchenCard uses Motorcycle or
 * BagShopping depending on the delivery method, and NotifItem uses Receipt or CalendarCheck for
 * orders versus reservations. The values are const, so C# copies them into calling code at compile
 * time, and changing a codepoint needs every dependent assembly rebuilt. Adding an icon means
 * adding one constant here.
 */
namespace CalsaRix.Core
{
    /// <summary>Font-Awesome-6-Pro-Codepunkte (Solid und Regular).</summary>
    public static class Icons
    {
        /// <summary>
        /// Receipt and CalendarCheck are the notification icons that NotifItem.Icon picks for
        /// orders and reservations.
        /// </summary>
        public const string Bell          = "\uF0F3";
        public const string Receipt       = "\uF543";
        public const string CalendarCheck = "\uF274";
        public const string KitchenSet    = "\uE51A";
        public const string Gear          = "\uF013";
        public const string Logout        = "\uF2F5";

        public const string Check         = "\uF00C";
        public const string Xmark         = "\uF00D";
        /// <summary>
        /// Motorcycle marks delivery and BagShopping marks pickup on kitchen cards, through
        /// KitchenCard.MethodIcon.
        /// </summary>
        public const string Motorcycle    = "\uF21C";
        public const string BagShopping   = "\uF290";
        public const string FireBurner    = "\uE4F1";
        public const string Clock         = "\uF017";
        public const string Phone         = "\uF095";
        public const string Envelope      = "\uF0E0";
        public const string Print         = "\uF02F";
        public const string ArrowLeft     = "\uF060";
        public const string ChevronLeft   = "\uF053";
        public const string ChevronRight  = "\uF054";
        /// <summary>
        /// Unlike the other constants this is a literal plus sign, so it renders as whatever the
        /// bound font draws for that ASCII character.
        /// </summary>
        public const string Plus          = "+";
        public const string Search        = "\uF002";
        public const string Users         = "\uF0C0";
        public const string User          = "\uF007";
        public const string Bank          = "\uF19C";
        public const string Hand          = "\uF256";
        public const string Note          = "\uF249";
        public const string Undo          = "\uF2EA";
        public const string Trash         = "\uF2ED";
        public const string Eye           = "\uF06E";
        public const string Broom         = "\uF51A";
        public const string VolumeHigh    = "\uF028";
        public const string VolumeOff     = "\uF6A9";
        public const string Expand        = "\uF065";
        public const string Compress      = "\uF066";
        public const string Wifi          = "\uF1EB";
        public const string CircleCheck   = "\uF058";
        public const string Warning       = "\uF071";
        public const string Euro          = "\uF153";
        public const string CashRegister  = "\uF788";
        public const string Lock          = "\uF023";
        public const string HourglassHalf = "\uF252";
        public const string Location      = "\uF3C5";
        public const string MugHot        = "\uF7B6";
        public const string Refresh       = "\uF021";
        public const string Calendar      = "\uF133";
        public const string Wrench        = "\uF7D9";
        public const string Info          = "\uF05A";
        public const string Save          = "\uF0C7";
        public const string Download      = "\uF019";
    }
}
