/*
 * Resolves a label for the member picked by the For lambda: the Name of its Display attribute,
 * else the member's own name.
 */
using Microsoft.AspNetCore.Components;
using System.Linq.Expressions;
using System.Reflection;
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Server.Components.Display;

#pragma warning disable CS8618, CS0649
public partial class DisplayName<T>
{
    [Parameter]
    public Expression<Func<T>> For { get; set; }
    [Parameter]
    public RenderFragment ChildContent { get; set; }

    private string label => GetDisplayName();

    private string GetDisplayName()
    {

        // The cast throws unless the lambda body is a plain member access such as () => model.Age.
        var expression = (MemberExpression)For.Body;

        var attribute =
            expression.Member.GetCustomAttribute(typeof(DisplayAttribute))
            as DisplayAttribute;

        return attribute?.Name ?? (expression.Member.Name ?? "");
    }
}
