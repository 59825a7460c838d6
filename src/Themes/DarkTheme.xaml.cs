/*
 * Builds a resource dictionary whose entries come from its paired XAML markup.
 */
using Microsoft.Maui.Controls;

#nullable disable
namespace GarreZo.Themes
{
	public partial class DarkTheme : ResourceDictionary
	{
		public DarkTheme()
		{
			// Loads the markup's entries; without this call the dictionary stays empty.
			InitializeComponent();
		}
	}
}
