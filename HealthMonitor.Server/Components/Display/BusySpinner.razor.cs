/*
 * Backs a two-way bindable flag whose setter reports each real change to the parent through the
 * change callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HealthMonitor.Server.Components.Display;

public partial class BusySpinner
{
    private bool _value;

    [Parameter]
    public bool BindingValue
    {
        get { return _value; }
        set
        {
            // Assigning the value already held returns here, so no callback is raised.
            if (_value == value)
            {
                return;
            }
            _value = value;
            BindingValueChanged.InvokeAsync(value);
        }
    }

    [Parameter]
    public EventCallback<bool> BindingValueChanged { get; set; }
}
