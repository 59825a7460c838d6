/*
 * Checks the first page by number of enrollments: the intro with none, the login for a single one
 * even if it was not current, and the organizations list with two.
 */
using GarreZo.View;
using GarreZo.ViewModels;

namespace GarreZo.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_opens_intro_without_enrollment_login_with_one_made_current_and_organizations_with_several()
    {
        await Host.Reset();
        Assert.IsType<IntroPage>(Host.Start().Top());

        Host.Enrollment("acme", current: false);
        var login = Assert.IsType<LoginPage>(Host.Start().Top());
        // The view model is bound only after the page appears, so the test waits before reading
        // it.
        await Host.Until(() => login.BindingContext is LoginViewModel, "the login page appeared");
        Assert.Equal("acme", ((LoginViewModel)login.BindingContext).CompanyName);

        Host.Enrollment("kc-indy", current: false, release: "v2");
        Assert.IsType<OrganizationsPage>(Host.Start().Top());
    }
}
