namespace GarreZo.View;

using System.Linq;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GarreZo.Models;
using GarreZo.Services;

public partial class OrganizationsPage : ContentPage
{
    public OrganizationsPage() => SafeExecute(() =>
    {
        InitializeComponent();
        // The handler stays subscribed to the shared relay for the life of the singleton, which
        // keeps this page reachable.
        GlobalStatusRelay.Instance.StatusChanged += OnStatusChanged;
        OnStatusChanged();
        LoadOrganizations();
    }, 157);

    /// <summary>
    /// The relay may raise the event off the UI thread, so the label is set on the main thread.
    /// </summary>
    private void OnStatusChanged() => MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = GlobalStatusRelay.Instance.CurrentStatus);

    private void LoadOrganizations() => SafeExecute(() =>
    {
        // Deduplicate by program + org so each tile appears exactly once
        var distinctEntries = AppCache.CachedOrganizations
            .SelectMany(a => a.programs ?? new(), (a, p) => (Parent: a, Program: p))
            .Where(x => x.Program?.programName is not null)
            .GroupBy(x => (Program: x.Program!.programName, Org: x.Parent))
            .Select(g => g.First())
            .ToList();

        ProgramsGrid.ItemsSource = distinctEntries
            .Select(x =>
            {
                var programName = x.Program!.programName!;
                // A missing organization name falls back to the program name, so the tile's second
                // line is never blank.
                var orgName = x.Parent.name ?? programName;
                var state = x.Parent.state;
                // Only "IN" (any case) is kept; every other or missing state is shown as "??", so
                // "in" becomes "IN" and "OH" becomes "??".
                if (state is null || !state.Equals("IN", StringComparison.InvariantCultureIgnoreCase))
                {
                    state = "??";
                }
                return new ProgramTile
                {
                    DisplayText = $"{programName}\n{state.ToUpperInvariant()}: {orgName}",
                    ProgramName = programName,
                    OrgName = orgName,
                    State = state,
                    TapCommand = new Command(() => OnOrgClicked(programName)),
                };
            })
            .ToList();
    }, 51);

    private void OnOrgClicked(string programName)
    {
        // Empty names are ignored rather than navigating with an empty parameter.
        if (programName is null or "")
        {
            return;
        }
        try
        {
            // The task is not awaited, so the catch only sees errors thrown before the first
            // await.
            Shell.Current.GoToAsync("OrganizationInfoPage", parameters: new Dictionary<string, object?> { { "programName", programName } });
        }
        catch
        {
            GlobalStatusRelay.Instance.CurrentStatus = $"Navigation error, line 37";
        }
    }

    private static class ProgramBindings
    {
        public static BindingBase Self() => new Binding(".");

        public static BindingBase State() => Binding.Create(static (ProgramModel program) => program.state);

        public static BindingBase Programs() => Binding.Create(static (ProgramModel program) => program.programs);
    }

    private class ProgramTile
    {
        public string DisplayText = "";
        public string ProgramName = "";
        public string OrgName = "";
        public string State = "??";
        public ICommand? TapCommand { get; set; }
    }
}
