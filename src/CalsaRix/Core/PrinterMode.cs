/*
 * Lists the three printer modes: None, Network and Windows.
 */
namespace CalsaRix.Core
{
    public enum PrinterMode { None, Network, Windows }
}
