/*
 * Drives a two-step dialog that signs a user in to a remote service and then registers this
 * machine under a chosen customer and site. Submit validates the login form, authenticates, and on
 * success loads the customer list and moves the stepper to the second step. DoAddToHMCService then
 * registers the machine with the selected site, stores the returned device identity, starts the
 * agent service and, once its hub connection is up, sends login and system information before
 * closing the dialog. The UI is built by hand with RenderTreeBuilder, and each handler changes
 * shared fields (busy flags, alert state, form models, step index) and then re-renders.
 */
using System.Linq.Expressions;
using System.Reflection;
using HealthMonitor.AWS.Service.Service;
using HealthMonitor.Core.Services;
using HealthMonitor.Core.SignalR;
using HealthMonitor.Server.Components.Dtos;
using HealthMonitor.Server.Services;
using HealthMonitor.Shared.Persistence;
using HealthMonitor.Shared.Persistence.Http;
using HealthMonitor.Shared.Persistence.Vortex;
using HealthMonitor.Shared.Service;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using MudBlazor;
using Meltalix.Shared.ServiceAPILib.Services;

namespace HealthMonitor.Server.Components.Setting;

/// <summary>
/// Dialog component whose markup is produced in BuildRenderTree instead of from a Razor template.
/// </summary>
public class AgentServiceLoginDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Partner sign-up form address, used both by the link in RenderPartnerLinkMessage and by
    /// OpenPartnerLink.
    /// </summary>
    private const string PartnerFormUrl = "https://www.partner-portal.example/partner/form";

    private readonly string[] errors = [];
    private bool success;
    /// <summary>
    /// Set by the reference capture in RenderLoginStep, so it stays null until the login form has
    /// rendered, which happens on the second render at the earliest because of FirstRender.
    /// </summary>
    private MudForm form;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }
    [Inject] private ILogger<AgentServiceLoginDialog> _logger { get; set; }
    [Inject] private IHMCService _hmCService { get; set; }
    [Inject] private IDialogService DialogService { get; set; }
    [Inject] private IPerformanceService performanceService { get; set; }
    [Inject] private IStoreService _storeService { get; set; }
    [Inject] private IHMAgentService _hmAgentService { get; set; }
    [Inject] private IAgentStatusService agentStatusService { get; set; }
    [Inject] private IVSSService vssService { get; set; }
    [Inject] private HealthMonitor.Server.Configuration.IConfigManager vssConfig {get; set;}
    [Inject] private NavigationManager _navigationManager { get; set; }
    [Inject] private ISnackbar Snackbar { set; get; }
    [Inject] private IJSRuntime JSRuntime { set; get; }

    /// <summary>
    /// Overwritten by Submit with the authentication result; its accessToken is used later by
    /// DoAddToHMCService to register the machine.
    /// </summary>
    [Parameter] public AuthenticateResponse authenticateResponse { get; set; }

    /// <summary>
    /// Two-way bound to the password field's PasswordMode, so the field's show or hide toggle
    /// persists across re-renders.
    /// </summary>
    public bool _passwordMode { set; get; } = true;
    /// <summary>
    /// Captured by RenderStepper; DoBackToLogin relies on it to step back.
    /// </summary>
    public MudStepper stepper { get; set; }
    /// <summary>
    /// Bound to the stepper's ActiveIndex; ShowLoginResult sets it to 1 to show the location step
    /// after a successful login.
    /// </summary>
    public int selectedStepIndex { get; set; } = 0;
    public AgentServiceLoginForm agentServiceLoginForm { get; set; }
    public ServiceOrganizationSiteForm serviceOrganizationSiteForm { get; set; }

    /// <summary>
    /// True until OnAfterRenderAsync runs for the first time; while true, RenderLoginStep draws
    /// placeholder skeletons instead of the form.
    /// </summary>
    public bool FirstRender { set; get; } = true;
    public bool isBusy { get; set; } = false;
    public bool isBackBusy { get; set; } = false;
    public bool isAddBusy { get; set; } = false;
    /// <summary>
    /// Alert state for the login step: Submit clears it, and ShowLoginResult or the exception path
    /// in Submit fills it in; RenderLoginActions reads it.
    /// </summary>
    public AlertSnackBar alertSnackBar { get; set; }
    /// <summary>
    /// Alert state for the location step, set by ProcessOrganizationAndSite and read by
    /// RenderLocationFields.
    /// </summary>
    public AlertSnackBar alertOrgSnackBar { get; set; }
    /// <summary>
    /// Guards the one-time creation of the form models and alert objects in OnInitializedAsync.
    /// </summary>
    public bool _eventHasSubscribers = false;

    /// <summary>
    /// Creates the form models and alert holders that the render methods read, so they exist before
    /// the first render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // On the first pass the flag is false, so the objects are created once and later calls
        // leave existing state in place.
        if (!this._eventHasSubscribers)
        {
            this._eventHasSubscribers = true;
            agentServiceLoginForm = new AgentServiceLoginForm();
            serviceOrganizationSiteForm = new ServiceOrganizationSiteForm();
            alertSnackBar = new AlertSnackBar();
            alertOrgSnackBar = new AlertSnackBar();
        }
    }

    /// <summary>
    /// Switches from skeleton placeholders to the real login form after the first render; any
    /// exception is logged and not rethrown.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // firstRender is true only once, so the flag flips and a re-render is requested a
            // single time.
            if (firstRender)
            {
                this.FirstRender = false;
                await this.InvokeAsync(() =>
                {
                    this.StateHasChanged();
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnAfterRenderAsync");
        }
    }

    /// <summary>
    /// Calls a page-level JavaScript function named openUrl with the partner address; JS interop
    /// throws if the page does not define that function.
    /// </summary>
    private async Task OpenPartnerLink()
    {
        await JSRuntime.InvokeVoidAsync("openUrl", PartnerFormUrl);
    }

    /// <summary>
    /// Nothing to release; returns a completed task.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Handles the Next button: validates the form, authenticates, and either shows an alert or
    /// moves on to the location step.
    /// </summary>
    private async Task Submit()
    {
        // Validation runs first, and authentication happens only when IsValid holds; an invalid
        // form just clears the busy flag at the end.
        await form.Validate();
        if (form.IsValid)
        {
            // Shows the button's loading state and hides any old alert before the network call, so
            // stale messages do not stay on screen.
            isBusy = true;
            alertSnackBar.show = false;
            alertSnackBar.hasLink = false;
            await this.InvokeAsync(() =>
            {
                this.StateHasChanged();
            });

            try
            {
                AuthenticateRequest authenticateRequest;

                // The switch has a single "VPP" case, so any other service type makes no request
                // and shows no alert.
                switch (agentServiceLoginForm.hmServerType)
                {
                    case "VPP":
                        authenticateRequest = GetVPPAuthenticateRequest();
                        // A response whose error is null counts as success; that result is passed
                        // to ShowLoginResult, which picks the message or the next step.
                        authenticateResponse = await _hmCService.GetResellerAuthenticateResponse(authenticateRequest).ConfigureAwait(false);
                        await ShowLoginResult(authenticateResponse.error == null, authenticateResponse);
                        break;
                }
            }
            catch (Exception ex)
            {
                alertSnackBar.show = true;
                alertSnackBar.message = "Unable to connect to this service. Check connection information, then retry.";
                alertSnackBar.severity = Severity.Warning;
                _logger.LogError(ex, "AgentServiceLoginDialog Submit Exception :" + ex.Message);
            }
        }
        // Reached on every path, valid or not, so the Next button never stays in its loading
        // state.
        isBusy = false;
        await this.InvokeAsync(() =>
        {
            this.StateHasChanged();
        });
    }

    /// <summary>
    /// Handles the Back button on the location step by moving the stepper back to the login step;
    /// errors are logged only.
    /// </summary>
    private async Task DoBackToLogin()
    {
        isBackBusy = true;
        try
        {
            await stepper.PreviousStepAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AgentServiceLoginDialog DoBackToLogin Exception :" + ex.Message);
        }
        isBackBusy = false;
        await this.InvokeAsync(() =>
        {
            this.StateHasChanged();
        });
    }

    /// <summary>
    /// Handles the Apply button: registers this machine for the selected customer site, saves the
    /// returned identity, starts the agent service and reports over its hub connection.
    /// </summary>
    private async Task DoAddToHMCService()
    {
        isAddBusy = true;
        try
        {
            AddOBMServiceRequest addOBMServiceRequest = new AddOBMServiceRequest();
            // The request carries this assembly's version, the machine UUID and the fixed service
            // type "VSS".
            addOBMServiceRequest.agentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            addOBMServiceRequest.machineUUID = await performanceService.GetMachineUUID();
            addOBMServiceRequest.serviceType = "VSS";

            // Null-conditional reads pass null through when no customer, site or token is set; the
            // Apply button is disabled while no site is selected.
            string? organizationId = serviceOrganizationSiteForm.selectedOrganization?.organizationID;
            string? siteUUID = serviceOrganizationSiteForm.selectedSite?.id;
            string? accessToken = authenticateResponse?.accessToken;
            AddOBMServiceResponse? addOBMServiceResponse = await _hmCService.AddOBMServiceToVPP(addOBMServiceRequest, organizationId, siteUUID, accessToken);

            // A null response is treated as failure and shows an error snackbar while the dialog
            // stays open.
            if (addOBMServiceResponse != null)
            {
                // The saved device id and machine UUID come from the response, then the agent
                // service is started so a hub connection can be obtained.
                await _storeService.SaveClientConnectionConfig(addOBMServiceResponse.deviceId, addOBMServiceResponse.machineUUID);
                await _hmAgentService.StartAgentService();
                HubConnection? hmAgentConnection = _hmAgentService.GetHubConnection();
                // Login and system information are sent only over a connection whose state is
                // Connected; a missing or not yet connected hub shows the failure snackbar
                // instead.
                if (hmAgentConnection != null && hmAgentConnection.State == HubConnectionState.Connected)
                {
                    await SendLoginAndSystemInfo(hmAgentConnection);
                    Snackbar.Add("Applied successfully", Severity.Success);
                    // Closing with Ok(true) tells the caller that the service was applied.
                    MudDialog.Close(DialogResult.Ok(true));
                }
                else
                {
                    Snackbar.Add("Failed to apply", Severity.Error);
                }
            }
            else
            {
                Snackbar.Add("Failed to apply", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DoAddToHMCService DoBackToLogin Exception :" + ex.Message);
        }
        isAddBusy = false;
        await this.InvokeAsync(() =>
        {
            this.StateHasChanged();
        });
    }

    /// <summary>
    /// Reads local device details from the configured server and sends them to the agent status
    /// service in a fixed order: update the login request, send login, process system info, send
    /// system info.
    /// </summary>
    private async Task SendLoginAndSystemInfo(HubConnection connection)
    {
        try
        {
            // Name, model, version and port all come from this one response, which fills both the
            // login request and the system info.
            Meltalix.Shared.Data.Data.HMdeviceTreeResp? currentLocalResponse = await vssService.GetLocalHMdeviceTree(vssConfig.server,true);

            string callerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            string serviceVersion = currentLocalResponse.version;
            int port = currentLocalResponse.port;

            // CallerVersion is this assembly's version, while ServiceVersion and Port describe the
            // local service.
            OnPremisesLoginRequest onPremisesLoginRequest = new OnPremisesLoginRequest
            {
                CallerVersion = callerVersion,
                ServiceVersion = serviceVersion,
                Port = port
            };
            // The request is stored before SendLogin so the login that is sent carries these
            // values.
            agentStatusService.UpdateOnPremisesLoginRequest(onPremisesLoginRequest);
            await agentStatusService.SendLogin();
            await agentStatusService.ProcessOnPremiseSystemInfoService(currentLocalResponse.name, currentLocalResponse.model);
            await agentStatusService.SendSystemInfo();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SendLoginAndSystemInfo Exception :" + ex.Message);
        }
    }

    /// <summary>
    /// Turns an authentication result into either a login-step alert or the move to the location
    /// step.
    /// </summary>
    private async Task ShowLoginResult(bool isSuccess, AuthenticateResponse authenticateResponse)
    {
        if (!isSuccess)
        {
            // Each known error code picks a warning text; for example, code 202 shows the
            // incorrect email or password message.
            switch (authenticateResponse.error.code)
            {
                case 202:
                    alertSnackBar.show = true;
                    alertSnackBar.message = "Incorrect email or password. Check account information via MELTALIX Premium Partner Portal.";
                    alertSnackBar.severity = Severity.Warning;
                    break;
                case 204:
                    alertSnackBar.show = true;
                    alertSnackBar.message = "Invalid password: Password expired.\u00A0 Check account information via MELTALIX Premium Partner Portal.";
                    alertSnackBar.severity = Severity.Warning;
                    break;
                case 203:
                    alertSnackBar.show = true;
                    alertSnackBar.message = "Invalid password: Password reset required.\u00A0 Check account information via MELTALIX Premium Partner Portal.";
                    alertSnackBar.severity = Severity.Warning;
                    break;
                // Code 201 sets only hasLink and no message, so RenderLoginActions shows the
                // partner sign-up link text instead of message.
                case 201:
                    alertSnackBar.show = true;
                    alertSnackBar.hasLink = true;
                    alertSnackBar.severity = Severity.Warning;
                    break;
                // Unknown codes show the generic connection warning and log the code and detail.
                default:
                    alertSnackBar.show = true;
                    alertSnackBar.message = "Unable to connect to this service. Check connection information, then retry.";
                    alertSnackBar.severity = Severity.Warning;
                    _logger.LogError("Login Failed : " + authenticateResponse.error.code.ToString() + " : " + authenticateResponse.error.detail);
                    break;
            }
            // Re-renders at once so the alert appears; Submit re-renders again when it finishes.
            await this.InvokeAsync(() =>
            {
                this.StateHasChanged();
            });
        }
        else
        {
            // A null hasOrganization is treated like true; only an explicit false stops with the
            // no-customer warning and keeps the login step showing.
            if (authenticateResponse.hasOrganization.HasValue)
            {
                if (authenticateResponse.hasOrganization.Value == false)
                {
                    alertSnackBar.show = true;
                    alertSnackBar.message = "No customer exist. Create a customer first.";
                    alertSnackBar.severity = Severity.Warning;
                    return;
                }
            }

            // Moves the stepper to the second step, then loads its customer list.
            selectedStepIndex = 1;
            await ProcessOrganizationAndSite(authenticateResponse);
        }
    }

    /// <summary>
    /// Builds the authentication request from the email and password typed into the login form.
    /// </summary>
    private AuthenticateRequest GetVPPAuthenticateRequest()
    {
        AuthenticateRequest request = new AuthenticateRequest
        {
            Email = agentServiceLoginForm.email,
            Password = agentServiceLoginForm.password
        };
        return request;
    }

    /// <summary>
    /// Loads the customer list for the location step and resets any earlier customer or site
    /// choice.
    /// </summary>
    private async Task ProcessOrganizationAndSite(AuthenticateResponse authenticateResponse)
    {
        try
        {
            // A new form object drops selections from a previous login, such as after going back
            // and signing in again.
            serviceOrganizationSiteForm = new ServiceOrganizationSiteForm();
            _logger.LogInformation("ProcessOrganizationAndSite");

            switch (agentServiceLoginForm.hmServerType)
            {
                case "VPP":
                    // Uses the access token from the successful login to list customers for the
                    // "VPP" service.
                    List<Organization> organizationsVpp = await _hmCService.GetResellerOrganizations(authenticateResponse.accessToken, true);
                    // For example, with three customers of which one has enableRemoteAccess false,
                    // the warning is shown and that customer is rendered disabled in the list.
                    if (organizationsVpp.Any(x => !x.enableRemoteAccess))
                    {
                        alertOrgSnackBar.show = true;
                        alertOrgSnackBar.message = "One or more customers do not have permission.";
                        alertOrgSnackBar.severity = Severity.Warning;
                    }
                    else
                    {
                        alertOrgSnackBar.show = false;
                    }
                    serviceOrganizationSiteForm.organizations = organizationsVpp;
                    serviceOrganizationSiteForm.selectedOrganization = null;
                    serviceOrganizationSiteForm.selectedSite = null;
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AgentServiceLoginDialog ProcessOrganizationAndSite Exception :" + ex.Message);
        }
    }

    /// <summary>
    /// Wraps the stepper in a dialog with a fixed title and an empty actions area.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "ActionsClass", "justify-center");
        builder.AddComponentParameter(2, "TitleContent", (RenderFragment)(title =>
        {
            AddText(title, 0, Typo.subtitle1, "MELTALIX Service Management");
        }));
        builder.AddComponentParameter(3, "DialogContent", (RenderFragment)RenderStepper);
        // An empty actions fragment leaves the dialog footer blank; the buttons live inside the
        // step content.
        builder.AddComponentParameter(4, "DialogActions", (RenderFragment)(actions => { }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a vertical two-step stepper: step 0 is login and step 1 is customer and site
    /// selection.
    /// </summary>
    private void RenderStepper(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStepper>(0);
        builder.AddComponentParameter(1, "Vertical", true);
        // ActiveIndex and ActiveIndexChanged form a two-way binding, so code setting
        // selectedStepIndex and user navigation stay in sync.
        builder.AddComponentParameter(2, "ActiveIndex", selectedStepIndex);
        builder.AddComponentParameter(3, "ActiveIndexChanged", EventCallback.Factory.Create<int>(this, value => selectedStepIndex = value));
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(steps =>
        {
            steps.OpenComponent<MudStep>(0);
            steps.AddComponentParameter(1, "Title", "Choose a MELTALIX service to connect to");
            steps.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderLoginStep);
            steps.CloseComponent();

            steps.OpenComponent<MudStep>(3);
            steps.AddComponentParameter(4, "Title", "Choose a location to synchronize devices");
            steps.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderLocationStep);
            steps.CloseComponent();
        }));
        // An empty action fragment leaves the stepper's action area blank, so steps change through
        // Submit, DoBackToLogin and the index binding.
        builder.AddComponentParameter(5, "ActionContent", (RenderFragment<MudStepper>)(context => actions => { }));
        // Stores the rendered stepper so DoBackToLogin can call PreviousStepAsync on it.
        builder.AddComponentReferenceCapture(6, value => stepper = (MudStepper)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows four skeleton placeholders until the first render is over, then the login form.
    /// </summary>
    private void RenderLoginStep(RenderTreeBuilder builder)
    {
        if (FirstRender)
        {
            // The loop reuses sequence 0 for each skeleton, and the early return skips the form on
            // this pass.
            for (int i = 0; i < 4; i++)
            {
                builder.OpenComponent<MudSkeleton>(0);
                builder.AddComponentParameter(1, "Animation", Animation.Wave);
                builder.CloseComponent();
            }
            return;
        }

        // The form's Model is the shared login model; a ValidationDelay of 0 validates without
        // waiting.
        builder.OpenComponent<MudForm>(2);
        builder.AddComponentParameter(3, "Model", agentServiceLoginForm);
        builder.AddComponentParameter(4, "ValidationDelay", 0);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(0);
            content.AddComponentParameter(1, "Spacing", 2);
            content.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderLoginFields);
            content.CloseComponent();
        }));
        // This capture fills the form field that Submit validates.
        builder.AddComponentReferenceCapture(6, value => form = (MudForm)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the service select, the email field, the password field and the action row, each bound
    /// two-way to the login model.
    /// </summary>
    private void RenderLoginFields(RenderTreeBuilder builder)
    {
        AddText(builder, 0, Typo.subtitle2, "Service");
        // The select offers one item, the "VPP" service; Submit's switch handles that value.
        AddSelect(builder, 1, "Select MELTALIX service", agentServiceLoginForm.hmServerType,
            value => agentServiceLoginForm.hmServerType = value,
            items => AddSelectItem(items, 0, "VPP", "MELTALIX Premium Partner Portal", null));

        AddText(builder, 2, Typo.subtitle2, "Email");
        builder.OpenComponent<MudTextField<string>>(3);
        builder.AddComponentParameter(4, "Label", "");
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(6, "Placeholder", "Enter your email");
        builder.AddComponentParameter(7, "RequiredError", "Email is required!");
        builder.AddComponentParameter(8, "Value", agentServiceLoginForm.email);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, value => agentServiceLoginForm.email = value));
        builder.CloseComponent();

        AddText(builder, 10, Typo.subtitle2, "Password");
        builder.OpenComponent<MudExtensions.MudPasswordField<string>>(11);
        // For points the password field at the model property it edits, which the form uses for
        // that field's validation.
        builder.AddComponentParameter(12, "For", (Expression<Func<string>>)(() => agentServiceLoginForm.password));
        builder.AddComponentParameter(13, "Label", "");
        builder.AddComponentParameter(14, "Placeholder", "Enter your password");
        builder.AddComponentParameter(15, "Variant", Variant.Outlined);
        builder.AddComponentParameter(16, "Value", agentServiceLoginForm.password);
        builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => agentServiceLoginForm.password = value));
        // PasswordMode and its change callback keep _passwordMode in sync with the field's
        // visibility toggle.
        builder.AddComponentParameter(18, "PasswordMode", _passwordMode);
        builder.AddComponentParameter(19, "PasswordModeChanged", EventCallback.Factory.Create<bool>(this, value => _passwordMode = value));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(20);
        builder.AddComponentParameter(21, "AlignItems", (AlignItems?)AlignItems.End);
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)RenderLoginActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows the current login alert, if any, above the Next button, which runs Submit.
    /// </summary>
    private void RenderLoginActions(RenderTreeBuilder builder)
    {
        // With hasLink set, the partner sign-up text is shown instead of message.
        if (alertSnackBar.show)
        {
            if (alertSnackBar.hasLink)
            {
                builder.OpenComponent<MudAlert>(0);
                builder.AddComponentParameter(1, "Severity", alertSnackBar.severity);
                builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderPartnerLinkMessage);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudAlert>(3);
                builder.AddComponentParameter(4, "Severity", alertSnackBar.severity);
                builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(message => message.AddContent(0, alertSnackBar.message)));
                builder.CloseComponent();
            }
        }

        // Loading and LoadingChanged bind the button spinner to isBusy, which Submit sets and
        // clears.
        AddLoadingButton(builder, 6, Color.Info, "ml-auto", null, Submit, isBusy, value => isBusy = value, "Next");
    }

    /// <summary>
    /// Alert text with an inline link to the partner form, used for error code 201.
    /// </summary>
    private void RenderPartnerLinkMessage(RenderTreeBuilder builder)
    {
        builder.AddContent(0, "User does not exist. ");
        builder.OpenComponent<MudLink>(1);
        builder.AddComponentParameter(2, "Href", PartnerFormUrl);
        // A target of _parent opens the link in the parent browsing context.
        builder.AddComponentParameter(3, "Target", "_parent");
        builder.AddComponentParameter(4, "Underline", Underline.Always);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(link => link.AddContent(0, "Become a Partner")));
        builder.CloseComponent();
        builder.AddContent(6, " via MELTALIX Premium Partner Portal.");
    }

    /// <summary>
    /// Wraps the customer and site fields in a stack with spacing 2.
    /// </summary>
    private void RenderLocationStep(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderLocationFields);
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the customer select, the permission warning, the site select and the Back and Apply
    /// buttons.
    /// </summary>
    private void RenderLocationFields(RenderTreeBuilder builder)
    {
        AddText(builder, 0, Typo.subtitle2, "Customer");
        AddSelect(builder, 1, "Select a customer", serviceOrganizationSiteForm.selectedOrganization,
            value =>
            {
                // Choosing a different customer clears the site, because sites belong to a
                // customer; choosing the same customer again keeps it.
                if (!Equals(serviceOrganizationSiteForm.selectedOrganization, value))
                {
                    serviceOrganizationSiteForm.selectedSite = null;
                }
                serviceOrganizationSiteForm.selectedOrganization = value;
            },
            items =>
            {
                // The list stays empty until ProcessOrganizationAndSite has filled organizations;
                // customers without remote access are added as disabled items.
                if (serviceOrganizationSiteForm.organizations != null)
                {
                    foreach (Organization org in serviceOrganizationSiteForm.organizations)
                    {
                        AddSelectItem(items, 0, org, org.organizationName, !org.enableRemoteAccess);
                    }
                }
            });

        // Shown when at least one loaded customer lacks remote access.
        if (alertOrgSnackBar.show)
        {
            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, "Severity", alertOrgSnackBar.severity);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(message => message.AddContent(0, alertOrgSnackBar.message)));
            builder.CloseComponent();
        }

        AddText(builder, 5, Typo.subtitle2, "Site");
        // The site select appears only after a customer is chosen, and its items come from that
        // customer's sites.
        if (serviceOrganizationSiteForm.selectedOrganization != null)
        {
            AddSelect(builder, 6, "Select a site", serviceOrganizationSiteForm.selectedSite,
                value => serviceOrganizationSiteForm.selectedSite = value,
                items =>
                {
                    foreach (Site site in serviceOrganizationSiteForm.selectedOrganization.sites)
                    {
                        AddSelectItem(items, 0, site, site.name, null);
                    }
                });
        }

        builder.OpenComponent<MudStack>(7);
        builder.AddComponentParameter(8, "Row", true);
        builder.AddComponentParameter(9, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(buttons =>
        {
            AddLoadingButton(buttons, 0, Color.Surface, null, null, DoBackToLogin, isBackBusy, value => isBackBusy = value, "Back");
            // Apply stays disabled until a site is chosen, so DoAddToHMCService always gets a site
            // from this button.
            AddLoadingButton(buttons, 1, Color.Info, null, serviceOrganizationSiteForm.selectedSite == null, DoAddToHMCService, isAddBusy, value => isAddBusy = value, "Apply");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds a MudText with the given typography and text inside its own region.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string text)
    {
        // Wrapping in a region gives each helper call its own sequence numbers, so helpers can
        // start at 0 without clashing with the caller's numbers.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds a MudSelect of type T whose value is bound through valueChanged and whose items come
    /// from the given fragment.
    /// </summary>
    private void AddSelect<T>(RenderTreeBuilder builder, int sequence, string placeholder, T value, Action<T> valueChanged, RenderFragment items)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelect<T>>(0);
        builder.AddComponentParameter(1, "Label", "");
        builder.AddComponentParameter(2, "Placeholder", placeholder);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        builder.AddComponentParameter(4, "Color", Color.Primary);
        builder.AddComponentParameter(5, "Value", value);
        // The callback is created against this component, so a change re-renders the dialog after
        // valueChanged has updated the model.
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<T>(this, valueChanged));
        builder.AddComponentParameter(7, "ChildContent", items);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds one select option of type T with the given display text.
    /// </summary>
    private static void AddSelectItem<T>(RenderTreeBuilder builder, int sequence, T value, string text, bool? disabled)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<T>>(0);
        builder.AddComponentParameter(1, "Value", value);
        // Disabled is passed only when given, so a null leaves the component default; the customer
        // list passes true for customers without remote access.
        if (disabled.HasValue)
        {
            builder.AddComponentParameter(2, "Disabled", disabled.Value);
        }
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds a loading button that runs onClick and binds its spinner to a busy flag through loading
    /// and loadingChanged.
    /// </summary>
    private void AddLoadingButton(RenderTreeBuilder builder, int sequence, Color color, string? cssClass, bool? disabled, Func<Task> onClick, bool loading, Action<bool> loadingChanged, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudExtensions.MudLoadingButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Filled);
        builder.AddComponentParameter(2, "Color", color);
        // The optional class and disabled values are passed only when set, leaving the component
        // defaults otherwise.
        if (cssClass != null)
        {
            builder.AddComponentParameter(3, "Class", cssClass);
        }
        if (disabled.HasValue)
        {
            builder.AddComponentParameter(4, "Disabled", disabled.Value);
        }
        // Wraps the async handler as a click callback; after the handler finishes, this component
        // re-renders.
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(6, "Loading", loading);
        // Writes spinner state changes back to the caller's busy flag, such as isBusy or
        // isAddBusy.
        builder.AddComponentParameter(7, "LoadingChanged", EventCallback.Factory.Create<bool>(this, loadingChanged));
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content => AddText(content, 0, Typo.subtitle1, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
