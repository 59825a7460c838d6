/*
 * A selectable language: its code, display name and a flag that raises no change notification.
 */
namespace GarreZo.Models;

public class Language
{
    public string Code { get; set; }
    public string Name { get; set; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
        }
    }
}
