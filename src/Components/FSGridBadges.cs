using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MIVEMEX.Core.Components;

/// <summary>Badge of a grid cell: an enum "Modo" value, or a code with its own class.</summary>
public class FSModeBadge : ComponentBase
{
    /// <summary>
    /// Code wins over Mode; when both are null the badge renders with no text.
    /// </summary>
    [Parameter] public Enum? Mode { get; set; }
    [Parameter] public string? Code { get; set; }
    [Parameter] public string BadgeClass { get; set; } = "text-bg-secondary";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge fs-mode-badge " + BadgeClass);
        builder.AddContent(2, Code ?? Mode?.ToString());
        builder.CloseElement();
    }
}

/// <summary>Badge of an enum "Status" cell.</summary>
public class FSStatusBadge : ComponentBase
{
    [Parameter] public Enum? Status { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge text-bg-light border fs-status-badge");
        // A null Status leaves out data-status entirely, since Blazor drops attributes whose value
        // is null.
        builder.AddAttribute(2, "data-status", Status?.ToString());
        builder.AddContent(3, Status?.ToString());
        builder.CloseElement();
    }
}
