/*
 * Blazor page at /Setting for editing notification settings and status thresholds kept in a
 * setting repository. The settings are loaded after a render rather than during initialization:
 * OnAfterRenderAsync fills model and statusConfiguration, then forces a re-render. Submit checks
 * the form and the semicolon-separated recipient list before saving model, while
 * SaveStatusThreshold saves a single threshold. The shared FirstRender flag controls reloading,
 * and InvokeRender sets it again so the next render fetches fresh values.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.ComponentModel.DataAnnotations;
using HealthMonitor.LocalStorage.Models;
using MudBlazor;

namespace HealthMonitor.Server.Components.Setting;

[Route("/Setting")]
public partial class SettingLayout : IAsyncDisposable
{
    [Inject]
    private ILogger<SettingLayout> _logger { get; set; }

    [Inject]
    private Configuration.IConfigManager configManager { get; set; }
    [Inject]
    private LocalStorage.Repository.ISettingRepository settingRepository { get; set; }
    [Inject]
    private Microsoft.AspNetCore.Components.NavigationManager _navigationManager { get; set; }
    /// <summary>
    /// True until the settings have been fetched; setting it back to true makes the next render
    /// reload them.
    /// </summary>
    public bool FirstRender { get; set; } = true;
    [Inject]
    private MudBlazor.ISnackbar Snackbar { get; set; }
    /// <summary>
    /// The entry for the current page is disabled, so only the Overview crumb navigates.
    /// </summary>
    List<BreadcrumbItem> _items = new List<BreadcrumbItem>
       {
            new BreadcrumbItem("Overview", "/", disabled: false),
            new BreadcrumbItem("Notification", "/Setting", disabled: true)
       };
    /// <summary>
    /// Must be assigned before Submit runs, since Submit calls Validate on it.
    /// </summary>
    private MudForm form;
    public NotifySetting model { get; set; } = new();
    public StatusConfiguration statusConfiguration { get; set; } = new StatusConfiguration();
    public string _value;    

    public IEnumerable<string> _selectedValues;

    public bool _selectAll;

    public bool _bordered;
    public bool _showCheckbox = true;
    public bool _editable;
    public bool _clearable;
    /// <summary>
    /// Email addresses accepted by AddItem; only values that pass EmailAddressAttribute are
    /// appended.
    /// </summary>
    public List<string> characters = new List<string>();
    public string _toBeAddedValue;
    protected override void OnInitialized()
    {
        base.OnInitialized();
    }

    private async Task AddItem()
    {
        // Empty input is ignored without a message. Invalid input shows an error and stays in the
        // field so it can be corrected. Valid input is appended and the field is cleared.
        if (!string.IsNullOrEmpty(_toBeAddedValue))
        {
            var emailAttribute = new EmailAddressAttribute();
            if (emailAttribute.IsValid(_toBeAddedValue))
            {
                characters.Add(_toBeAddedValue);
                _toBeAddedValue = null;
            }
            else
            {
                Snackbar.Add("Please enter a valid email address", MudBlazor.Severity.Error);
                return;
            }
        }
    }

    /// <summary>
    /// Settings are loaded after a render while FirstRender is true, so the page shows the skeleton
    /// and spinner while FirstRender is true.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // The framework's firstRender is true only once, so the property is what allows later
            // reloads.
            if (firstRender || FirstRender)
            {
                // Cleared before the awaits so that renders happening while loading don't start a
                // second load.
                FirstRender = false;
                model = await settingRepository.GetNotifySetting();
                statusConfiguration = await settingRepository.GetStatusConfiguration();

                // After-render work doesn't re-render by itself, so the loaded values only appear
                // after this call.
                await InvokeAsync(() =>
               {
                   StateHasChanged();
               });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnAfterRenderAsync");
        }
    }
    public async ValueTask DisposeAsync()
    {
        await Task.CompletedTask;
    }

    private bool checkEmailList()
    {
        try
        {
            // An empty recipient list fails the check without showing a message.
            if (string.IsNullOrEmpty(model.Recipient))
            {
                return false;
            }
            // Entries aren't trimmed, and an empty entry produced by a stray separator is checked
            // too.
            foreach (var email in model.Recipient.Split(";", StringSplitOptions.None))
            {
                var emailAttribute = new EmailAddressAttribute();
                if (!emailAttribute.IsValid(email))
                {
                    Snackbar.Add("Please enter a valid email address", MudBlazor.Severity.Error);
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in checkEmailList");
        }
        return true;
    }
    private async Task Submit()
    {
        // Validate runs first so that IsValid reflects the current input. Because of &&, the email
        // check and its error message only run once the form is valid.
        await form.Validate();
        if (form.IsValid && checkEmailList())
        {
            try
            {
                await settingRepository.UpdateNotifySetting(model);
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
                Snackbar.Add("Update Success", MudBlazor.Severity.Success);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Submit");
                Snackbar.Add("Update Fail", MudBlazor.Severity.Error);
            }
        }
       
    }

    private async Task SaveStatusThreshold()
    {
        try
        {
            // Only NetworkSessionDefaultMin is written; other values in statusConfiguration aren't
            // saved here.
            await settingRepository.UpdateNetworkSessionDefaultMin(statusConfiguration.NetworkSessionDefaultMin);
            await InvokeAsync(() =>
            {
                StateHasChanged();
            });
            Snackbar.Add("Update Success", MudBlazor.Severity.Success);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in SaveStatusThreshold");
            Snackbar.Add("Update Fail", MudBlazor.Severity.Error);
        }
    }

    private void InvokeRender()
    {
        // The next OnAfterRenderAsync reloads both settings from the repository, replacing any
        // unsaved edits.
        FirstRender = true;
        StateHasChanged();
    }

    
}
