using MIVEMEX.Core.Components;
using MIVEMEX.Core.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Tests;

public class FeedbackTests : HostContext
{
    [Fact]
    public void Modal_opens_from_its_button_and_closes_on_confirm()
    {
        var events = new List<string>();
        // ID_Componente 5 yields the element id "FSModal_5" used below.
        var cut = Render<FSModal>(p => p.Add(x => x.ID_Componente, 5).Add(x => x.Corpo, "Excluir o pedido?")
            .Add(x => x.OnOpen, () => events.Add("open")).Add(x => x.OnConfirm, () => events.Add("confirm")));

        cut.Find("[data-fs-modal-open]").Click();
        Assert.Contains("show", cut.Find("#FSModal_5").ClassName);
        cut.Find(".modal-footer .btn-primary").Click();

        Assert.Equal(["open", "confirm"], events);
        Assert.DoesNotContain("show", cut.Find("#FSModal_5").ClassName);
        // Closing must also remove the backdrop, not only the "show" class.
        Assert.Empty(cut.FindAll(".modal-backdrop"));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void Modal_dismissed_by_the_script_closes_unless_static(bool estatico, bool stillOpen)
    {
        // MostrarAoCarregar opens the modal on render. DismissFromClientAsync stands for the
        // script's dismissal, which a static modal ignores.
        var cut = Render<FSModal>(p => p.Add(x => x.ID_Componente, 5).Add(x => x.MostrarAoCarregar, true).Add(x => x.Estatico, estatico));

        cut.InvokeAsync(cut.Instance.DismissFromClientAsync);

        Assert.Equal(stillOpen, cut.Find("#FSModal_5").ClassList.Contains("show"));
    }

    [Fact]
    public void Alert_maps_its_type_and_disappears_when_dismissed()
    {
        var dismissed = false;
        // The Portuguese type "aviso" maps to Bootstrap's "alert-warning".
        var cut = Render<FSAlert>(p => p.Add(x => x.Tipo, "aviso").Add(x => x.Mensagem, "Estoque baixo")
            .Add(x => x.Dismissivel, true).Add(x => x.OnDismiss, () => dismissed = true));

        Assert.Contains("alert-warning", cut.Find("[role=alert]").ClassName);
        cut.Find(".btn-close").Click();

        Assert.True(dismissed);
        // Once dismissed, the alert renders no markup at all.
        Assert.Empty(cut.Markup);
    }

    [Fact]
    public void ToastHost_shows_what_the_service_sends_until_it_is_closed()
    {
        var cut = Render<FSToastHost>();
        var service = Services.GetRequiredService<IFSToastService>();

        // The type "aviso" maps to the "fs-toast--warning" class and the header "Aviso".
        cut.InvokeAsync(() => service.Show("Pedido salvo", type: "aviso"));
        Assert.Equal("Pedido salvo", cut.Find(".fs-toast--warning .toast-body").TextContent);
        Assert.Equal("Aviso", cut.Find(".fs-toast strong").TextContent);

        cut.Find(".fs-toast .btn-close").Click();
        Assert.Empty(cut.FindAll(".fs-toast"));
    }

    [Fact]
    public void ToastHost_drops_a_toast_when_its_duration_ends()
    {
        var cut = Render<FSToastHost>();

        // The 30 ms duration ends on a timer, so the check below retries until the host drops the
        // toast.
        cut.InvokeAsync(() => Services.GetRequiredService<IFSToastService>().Show("Salvo", duration: TimeSpan.FromMilliseconds(30)));

        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".fs-toast")));
    }

    [Fact]
    public void LoadingOverlay_shows_and_hides_through_the_script()
    {
        var reported = new List<bool>();
        var cut = Render<FSLoadingOverlay>(p => p.Add(x => x.ID_Componente, 3).Add(x => x.VisivelChanged, (bool visible) => reported.Add(visible)));
        Assert.True(cut.Find("#FSLoadingOverlay_3").HasAttribute("hidden"));
        // The script receives the element id, a true flag, and the "form" and "[data-fs-loading]"
        // selectors, in this order.
        Assert.Equal(new object?[] { "FSLoadingOverlay_3", true, "form", "[data-fs-loading]" }, JSInterop.VerifyInvoke("MIVEMEX_Core.loadingInitialize").Arguments);

        cut.InvokeAsync(cut.Instance.ShowAsync);
        cut.InvokeAsync(cut.Instance.HideAsync);

        // VisivelChanged reports each change in order, one per call.
        Assert.Equal([true, false], reported);
        Assert.Equal("FSLoadingOverlay_3", JSInterop.VerifyInvoke("MIVEMEX_Core.loadingShow").Arguments[0]);
        Assert.Equal("FSLoadingOverlay_3", JSInterop.VerifyInvoke("MIVEMEX_Core.loadingHide").Arguments[0]);
    }

    [Theory]
    [InlineData(new[] { "Tempus Dominus" }, "alert-warning", "Tempus Dominus")]
    [InlineData(new string[0], "alert-success", "Dependências carregadas.")]
    public void DependencyValidator_lists_what_the_script_finds_missing(string[] missing, string css, string text)
    {
        IReadOnlyList<string>? reported = null;
        // The setup matches only a call with three true arguments. With an empty result, the
        // validator shows the success text.
        JSInterop.Setup<string[]>("MIVEMEX_Core.dependencies", true, true, true).SetResult(missing);
        var cut = Render<FSDependencyValidator>(p => p.Add(x => x.VerificarTempusDominus, true).Add(x => x.MostrarQuandoOk, true)
            .Add(x => x.OnValidated, (IReadOnlyList<string> names) => reported = names));

        Assert.Equal(missing, reported);
        Assert.Contains(css, cut.Find(".alert").ClassName);
        Assert.Contains(text, cut.Find(".alert").TextContent);
    }
}
