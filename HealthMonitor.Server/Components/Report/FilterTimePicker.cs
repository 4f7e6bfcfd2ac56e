/*
 * Lets the user choose a report time window, either a relative preset or an absolute date range
 * with optional times of day, and writes the choice into the cascaded ExploreTimeFilter it shares
 * with its parent. GetDisplayString turns the filter's current state into label text. ToggleOpen
 * flips the popup flag. OnDateRangeChanged copies the pending selection (selectedRelativeValue, or
 * _dateRange plus startTime/endTime) into the filter, closes the popup and re-renders.
 */
using HealthMonitor.Server.Components.Report.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using MudExtensions;
using MudExtensions.Services;
using System.Timers;
using Meltalix.Service;

namespace HealthMonitor.Server.Components.Report
{
    public partial class FilterTimePicker : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private ILogger<FilterTimePicker> _logger { get; set; }
        [CascadingParameter]
        public ExploreTimeFilter timeFilter { get; set; }
        public ReportTimeRelativeUnitType selectedRelativeValue { get; set; }
        public bool FirstRender { get; set; } = true;
        [Inject]
        private NavigationManager _navigationManager { get; set; }
        private MudBlazor.DateRange _dateRange { get; set; }
        /// <summary>
        /// Both bounds are computed once, when the component is created, so they do not move while
        /// the picker stays open.
        /// </summary>
        DateTime _minDate = DateTime.UtcNow.AddDays(-DataRetentionDay.DAY);
        DateTime _maxDate = DateTime.UtcNow;
        private TimeSpan? startTime;
        private TimeSpan? endTime;

        public bool _isOpen;
        private string HelperText => $"Range: {_minDate:M} to {_maxDate:M}";
        public string GetDisplayString()
        {
            string displayString = "";
            // Any type other than Relative goes to the default branch, which reads StartTime.Value
            // and EndTime.Value; if either is null, that read throws.
            switch (timeFilter.TimeFilterType)
            {
                case ReportTimeFilterType.Relative:
                    switch (timeFilter.RelativeValue)
                    {
                        // None yields an empty label, while an unlisted enum value yields "Unknown
                        // Time Range".
                        case ReportTimeRelativeUnitType.None:
                            break;
                        case ReportTimeRelativeUnitType.ThirtyMinute:
                            displayString = "Last 30 Minutes";
                            break;
                        case ReportTimeRelativeUnitType.OneHour:
                            displayString = "Last 1 Hour";
                            break;
                        case ReportTimeRelativeUnitType.ThreeHour:
                            displayString = "Last 3 Hours";
                            break;
                        case ReportTimeRelativeUnitType.SixHour:
                            displayString = "Last 6 Hours";
                            break;
                        case ReportTimeRelativeUnitType.TwelveHour:
                            displayString = "Last 12 Hours";
                            break;
                        case ReportTimeRelativeUnitType.OneDay:
                            displayString = "Last 1 Day";
                            break;
                        case ReportTimeRelativeUnitType.TwoDay:
                            displayString = "Last 2 Days";
                            break;
                        case ReportTimeRelativeUnitType.SevenDay:
                            displayString = "Last 7 Days";
                            break;
                        case ReportTimeRelativeUnitType.Month:
                            displayString = "Last 1 Month";
                            break;
                        default:
                            displayString = "Unknown Time Range";
                            break;
                    }
                    break;
                default:
                    displayString = $"{timeFilter.StartTime.Value:yyyy/MM/dd HH:mm}" + " - " + $"{timeFilter.EndTime.Value:yyyy/MM/dd HH:mm}";
                    break;
            }

            return displayString;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();


        }
        public void ToggleOpen()
        {
            if (_isOpen == false)
            {
                _isOpen = true;
            }
            else
            {
                _isOpen = false;
            }
        }
        /// <summary>
        /// Sets the filter type first and then fills only the fields that type uses; any other type
        /// changes only TimeFilterType and closes the popup.
        /// </summary>
        public async Task OnDateRangeChanged(ReportTimeFilterType reportTimeFilter)
        {
            timeFilter.TimeFilterType = reportTimeFilter;
            switch (reportTimeFilter)
            {
                case ReportTimeFilterType.Relative:
                    timeFilter.RelativeValue = selectedRelativeValue;
                    break;
                case ReportTimeFilterType.Absolute:
                    // _dateRange must be set before an Absolute change, because its Start and End
                    // are read directly.
                    timeFilter.StartTime = _dateRange.Start;
                    timeFilter.EndTime = _dateRange.End;
                    if (timeFilter.StartTime.HasValue && startTime.HasValue)
                    {
                        // Date drops the picked day's own time before adding the chosen time, so a
                        // day carrying 09:30 with startTime 14:00 becomes that day at 14:00. With
                        // no startTime, the day keeps the time from the range.
                        timeFilter.StartTime = timeFilter.StartTime.Value.Date.Add(startTime.Value);
                    }
                    if (timeFilter.EndTime.HasValue && endTime.HasValue)
                    {
                        timeFilter.EndTime = timeFilter.EndTime.Value.Date.Add(endTime.Value);
                    }
                    break;

            }
            
            _isOpen = false;

            // InvokeAsync runs StateHasChanged on the component's dispatcher, so this handler may
            // be called from outside the render context.
            await InvokeAsync(StateHasChanged);
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    // Clears the flag after the first render and requests one more render so
                    // markup that reads FirstRender updates. Failures are logged, not rethrown.
                    FirstRender = false;
                 
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "FilterTimePicker OnAfterRenderAsync Exception :" + e.Message);
            }
        }

        /// <summary>
        /// Holds no resources to release, so disposal completes at once.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask;
        }
    }
}
