/*
 * Accessibility preferences: a theme flag and a font size held as text.
 */
namespace GarreZo.Models.SQLite;

public class AccessibilitySettings
{
    public bool theme { get; set; }
    public string fontSize { get; set; }
}
