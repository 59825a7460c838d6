using GarreZo.View;

namespace GarreZo.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_opens_intro_without_enrollment_login_with_one_and_organizations_with_several()
    {
        await Host.Reset();
        Assert.IsType<IntroPage>(Host.Start().Top());

        Host.Enrollment("acme", current: true);
        Assert.IsType<LoginPage>(Host.Start().Top());

        Host.Enrollment("kc-indy", current: false, release: "v2");
        Assert.IsType<OrganizationsPage>(Host.Start().Top());
    }
}
