/*
 * Carries one guide step's texts, two key-cap labels, the name of an element to highlight, and the
 * highlight's and card's placement as WPF margins and sizes; each property is a plain settable
 * auto-property.
 */
using System.Windows;

namespace RALNERA
{
    /// <summary>One step of the first-run shortcut guide.</summary>
    public class ShortcutGuideStep
    {
        public string Lead { get; set; }
        public string Title { get; set; }
        public string ActionLabel { get; set; }
        public string Description { get; set; }
        public string Benefit { get; set; }
        public string KeyCap1 { get; set; }
        public string KeyCap2 { get; set; }
        public string TargetElementName { get; set; }
        public Thickness HighlightMargin { get; set; }
        public double HighlightWidth { get; set; }
        public double HighlightHeight { get; set; }
        public Thickness CardMargin { get; set; }
    }
}
