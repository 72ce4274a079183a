/*
 * Shows a Bootstrap-style alert box with an optional icon, a title and/or message, and an optional
 * close button. Tipo is mapped to a Bootstrap contextual name, and that name picks both the
 * alert-* class and the icon. Nothing is rendered when the base Hidden flag is set, when the alert
 * has been closed, or when both texts are blank. Closing first marks the alert not visible and
 * then raises OnDismiss.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MIVEMEX.Core.Components
{
    public class FSAlert : FSComponentBase
    {
        /// <summary>
        /// Starts true, and only CloseAsync sets it false. Nothing here sets it back, so a
        /// dismissed alert stays gone for the life of this instance even if its parameters change.
        /// </summary>
        private bool Visible { get; set; } = true;

        [Parameter]
        public int ID_Componente { get; set; }

        [Parameter]
        public string? Titulo { get; set; }

        [Parameter]
        public string? Mensagem { get; set; }

        [Parameter]
        public string Tipo { get; set; } = "info";

        [Parameter]
        public bool Dismissivel { get; set; }

        [Parameter]
        public bool MostrarIcone { get; set; } = true;

        [Parameter]
        public string? AlertCssClass { get; set; }

        [Parameter]
        public string IconeSucesso { get; set; } = "bi bi-check-circle-fill";

        [Parameter]
        public string IconeErro { get; set; } = "bi bi-x-circle-fill";

        [Parameter]
        public string IconeAlerta { get; set; } = "bi bi-exclamation-triangle-fill";

        [Parameter]
        public string IconeInfo { get; set; } = "bi bi-info-circle-fill";

        [Parameter]
        public EventCallback OnDismiss { get; set; }

        /// <summary>
        /// An explicit Id wins. Otherwise ID_Componente 7 gives "FSAlert_7", and zero or a negative
        /// value falls back to EffectiveId.
        /// </summary>
        private string RootId => string.IsNullOrWhiteSpace(Id)
            ? ID_Componente > 0 ? $"FSAlert_{ID_Componente}" : EffectiveId
            : Id;

        /// <summary>
        /// With no AlertCssClass, Tipo "erro" gives "alert alert-danger fs-alert d-flex
        /// align-items-start gap-2". A custom class replaces all of that, so it must carry its own
        /// alert-* and layout classes. The dismissible suffix is added to a custom class only when
        /// the string lacks "alert-dismissible", and that check is ordinal and case-sensitive.
        /// </summary>
        private string CssClasses => string.IsNullOrWhiteSpace(AlertCssClass)
            ? $"alert alert-{BootstrapType} fs-alert d-flex align-items-start gap-2" + (Dismissivel ? " alert-dismissible fade show" : string.Empty)
            : AlertCssClass + (Dismissivel && !AlertCssClass.Contains("alert-dismissible", StringComparison.Ordinal) ? " alert-dismissible fade show" : string.Empty);

        /// <summary>
        /// Matching is case-insensitive and accepts both English and Portuguese words. Any other
        /// value, such as "light", falls back to "info".
        /// </summary>
        private string BootstrapType => Tipo.ToLowerInvariant() switch
        {
            "success" or "sucesso" => "success",
            "danger" or "error" or "erro" => "danger",
            "warning" or "aviso" or "alerta" => "warning",
            "primary" or "primario" => "primary",
            "secondary" or "secundario" => "secondary",
            _ => "info"
        };

        /// <summary>
        /// Primary and secondary have no icon of their own, so they share IconeInfo with info.
        /// </summary>
        private string IconClass => BootstrapType switch
        {
            "success" => IconeSucesso,
            "danger" => IconeErro,
            "warning" => IconeAlerta,
            _ => IconeInfo
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Hidden || !Visible)
            {
                return;
            }

            var hasTitle = !string.IsNullOrWhiteSpace(Titulo);
            var hasMessage = !string.IsNullOrWhiteSpace(Mensagem);
            // With no text at all, even the root div is left out, so its id and extra attributes
            // never reach the page.
            if (!hasTitle && !hasMessage)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", RootId);
            builder.AddAttribute(2, "class", CssClasses);
            builder.AddAttribute(3, "role", "alert");
            // These attributes are added after id, class and role, so a caller's attribute of the
            // same name takes precedence in Blazor's attribute splatting.
            builder.AddMultipleAttributes(4, AdditionalAttributes);

            if (MostrarIcone)
            {
                builder.OpenElement(5, "i");
                builder.AddAttribute(6, "class", IconClass + " fs-alert__icon");
                builder.AddAttribute(7, "aria-hidden", "true");
                builder.CloseElement();
            }

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "fs-alert__content");
            if (hasTitle)
            {
                builder.OpenElement(10, "strong");
                builder.AddContent(11, Titulo);
                builder.CloseElement();
            }

            if (hasMessage)
            {
                // With a title, the message goes in a div so it sits below the strong text.
                // Without one, a span is used.
                if (hasTitle)
                {
                    builder.OpenElement(12, "div");
                    builder.AddContent(13, Mensagem);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(14, "span");
                    builder.AddContent(15, Mensagem);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            if (Dismissivel)
            {
                builder.OpenElement(16, "button");
                builder.AddAttribute(17, "type", "button");
                builder.AddAttribute(18, "class", "btn-close");
                // This is Bootstrap's own dismiss hook. The onclick handler below separately marks
                // the component not visible, so the next Blazor render emits nothing.
                builder.AddAttribute(19, "data-bs-dismiss", "alert");
                builder.AddAttribute(20, "aria-label", UI("Fechar"));
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The callback is created with this component as receiver, so Blazor re-renders it after
        /// the handler finishes. Because Visible is already false by then, that render emits no
        /// markup.
        /// </summary>
        private async Task CloseAsync()
        {
            Visible = false;
            await OnDismiss.InvokeAsync();
        }
    }
}
