using System.Windows.Forms;

namespace ZenriVik.Tray
{
    /// <summary>
    /// The wording and icons of the tray's balloons, by the notice kinds and levels the service
    /// sends.
    /// </summary>
    internal static class Brand
    {
        public static string StraplineFor(string kind)
        {
            switch (kind)
            {
                case "threat-quarantined": return "Amenințare blocată";
                case "protection-stopped": return "Protecție oprită";
                case "protection-started": return "Protecție activă";
                default: return "ZenriVik";
            }
        }

        public static ToolTipIcon IconFor(string level)
        {
            switch (level)
            {
                case "critical":
                case "error":
                    return ToolTipIcon.Error;
                case "warning":
                    return ToolTipIcon.Warning;
                default:
                    return ToolTipIcon.Info;
            }
        }
    }
}
