/*
 * Shows the local machine's network interface statuses, taken from the performance service. On the
 * first render it loads the statuses once. It then subscribes RefreshNetworkStatuses to the
 * service's system-refresh event, so later refreshes push new data in, and DisposeAsync removes
 * that handler. A refresh replaces the list and re-renders only when the fetched sequence differs.
 * Static helpers turn interface types into group labels and usage percentages into MudBlazor
 * colours.
 */
using HealthMonitor.Server.Configuration;
using HealthMonitor.Shared.Dto.System;
using HealthMonitor.Shared.Service;
using HealthMonitor.Shared.Utils;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

using MudBlazor;

namespace HealthMonitor.Server.Components.LocalSystem;

public partial class NetworkInfoComponent : ComponentBase, IAsyncDisposable
{
    [Inject] private NavigationManager _navigationManager { get; set; } = null!;
    [Inject] private ILogger<NetworkInfoComponent> _logger { get; set; } = null!;
    [Inject] private IPerformanceService performanceService { get; set; } = null!;
    [Inject] private IConfigManager configManager { get; set; } = null!;

    public List<NetworkStatus> networkStatuses { get; set; } = new();
    public bool FirstRender { get; set; } = true;
    /// <summary>
    /// Prevents a second subscription and tells DisposeAsync whether there is a handler to remove.
    /// </summary>
    private bool _eventHasSubscribers = false;

    private CancellationTokenSource _cts = new CancellationTokenSource();
    /// <summary>
    /// Only usage strictly above 90 percent counts as unhealthy, so exactly 90 still gets the
    /// healthy class.
    /// </summary>
    public Func<NetworkStatus, string> _cellClassFunc = ns => ns.NetworkUsagePercent > 90 ? "status-cell-value unhealth-status" : "status-cell-value health-status";

    /// <summary>
    /// The grouping key joins the type label and the interface name, so a Wireless80211 interface
    /// named "wlan0" groups as "Wi-Fi_wlan0".
    /// </summary>
    public Func<NetworkStatus, object> _groupBy = x =>
    {
        var interfaceType = GetInterfaceTypeName(x.InterfaceType);
        return $"{interfaceType}_{x.Name}";
    };

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (firstRender)
            {
                if (!_eventHasSubscribers)
                {
                    // Statuses are loaded before subscribing, so data shows without waiting for
                    // the first refresh event.
                    await RefreshNetworkStatuses();
                    performanceService.AsyncSystemRefreshRequested += RefreshNetworkStatuses;
                    _eventHasSubscribers = true;
                }
                FirstRender = false;

                // Re-renders so that markup depending on FirstRender and the loaded statuses
                // updates.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the render lifecycle goes on.
            _logger.LogError(ex, "NetworkInfoComponent OnAfterRenderAsync Exception: {Message}", ex.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            _logger.LogDebug("NetworkInfoComponent disposing");
            if (_eventHasSubscribers)
            {
                performanceService.AsyncSystemRefreshRequested -= RefreshNetworkStatuses;
                _eventHasSubscribers = false;
            }
            _cts?.Cancel();
            _cts?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "NetworkInfoComponent DisposeAsync Exception: {Message}", ex.Message);
        }
    }

    private async Task RefreshNetworkStatuses()
    {
        try
        {
            var latestStatuses = await performanceService.GetLocalNetworkStatuses();
            // Compares element by element with NetworkStatus equality. An unchanged list skips
            // both the assignment and the re-render.
            if (!networkStatuses.SequenceEqual(latestStatuses))
            {
                networkStatuses = latestStatuses;
                // InvokeAsync is needed because the event may fire outside the component's render
                // context.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh network statuses: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Any interface type not listed, such as wireless or broadband variants, maps to "Other".
    /// </summary>
    private static string GetInterfaceTypeName(System.Net.NetworkInformation.NetworkInterfaceType interfaceType)
    {
        return interfaceType switch
        {
            System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 => "Wi-Fi",
            System.Net.NetworkInformation.NetworkInterfaceType.Ethernet => "Ethernet",
            System.Net.NetworkInformation.NetworkInterfaceType.Loopback => "Loopback",
            System.Net.NetworkInformation.NetworkInterfaceType.Tunnel => "Tunnel",
            System.Net.NetworkInformation.NetworkInterfaceType.Ppp => "PPP",
            _ => "Other"
        };
    }

    /// <summary>
    /// Thresholds are inclusive and checked from highest down: 90 gives Error, 80 gives Warning, 50
    /// gives Info and 49.9 gives Success.
    /// </summary>
    public MudBlazor.Color getColor(double value)
    {
        if (value >= 90)
        {
            return MudBlazor.Color.Error;
        }
        else if (value >= 75)
        {
            return MudBlazor.Color.Warning;
        }
        else if (value >= 50)
        {
            return MudBlazor.Color.Info;
        }
        else
        {
            return MudBlazor.Color.Success;
        }
    }
}
