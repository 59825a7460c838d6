using GarreZo.Models.SQLite;
using GarreZo.View.Custom_Elements.Forms;
using GarreZo.ViewModel;

namespace GarreZo.View;

public partial class OrganizationsPage : ContentPage
{
	UserViewModel _userVM;
	public OrganizationsPage(UserViewModel userVM)
	{
		_userVM = userVM;
        InitializeComponent();
        // Only the profile grid gets the view model as its context; the two lists are fed directly
        // below, so their bindings resolve against each item, not the page.
        ProfileGrid.BindingContext = _userVM;
		userLogins.ItemTemplate = CreateUserLoginTemplate();
		userLogins.ItemsSource = _userVM.AssociatedOrgs;
		ChildrenNames.ItemsSource = _userVM.Children;
    }

	/// <summary>
	/// Each created row binds to one UserLogin item: icon on the left at its natural width, name,
	/// program and web address stacked in the remaining space.
	/// </summary>
	static DataTemplate CreateUserLoginTemplate()
	{
		return new DataTemplate(() =>
		{
			var icon = new Image();
			icon.SetBinding(Image.SourceProperty, nameof(UserLogin.Icon));

			var companyName = new Entry();
			// TwoWay means edits typed here are written back to the bound item.
			companyName.SetBinding(Entry.TextProperty, nameof(UserLogin.CompanyName), BindingMode.TwoWay);

			var companyProgram = new Entry();
			companyProgram.SetBinding(Entry.TextProperty, nameof(UserLogin.CompanyProgram), BindingMode.TwoWay);

			var url = new Label();
			url.SetBinding(Label.TextProperty, nameof(UserLogin.URL));

			var details = new VerticalStackLayout
			{
				Children = { companyName, companyProgram, url }
			};

			var grid = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = GridLength.Star }
				}
			};
			grid.Add(icon, 0, 0);
			grid.Add(details, 1, 0);
			return grid;
		});
	}
}
