using System.Security.Claims;
using MIVEMEX.Core.Authentication;
using MIVEMEX.Core.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Tests;

public class AuthenticationComponentTests : HostContext
{
    [Fact]
    public void LoginSocial_links_each_enabled_provider_to_the_login_endpoint_with_local_return_urls()
    {
        Services.Configure<FSAuthenticationOptions>(options =>
        {
            options.Providers["Google"] = "Google";
            options.Providers["Facebook"] = "Facebook";
            options.Providers["GitHub"] = "GitHub";
        });
        // Facebook is configured but disabled here, so only two links should appear. The absolute
        // error URL is refused, and the expected href shows errorUrl falling back to "/painel".
        var cut = Render<FSLoginSocial>(p => p.Add(x => x.ID_Componente, 3).Add(x => x.HabilitarFacebook, false)
            .Add(x => x.RedirecionarAposLogin, "/painel").Add(x => x.RedirecionarAposErro, "https://evil.example/"));

        var links = cut.FindAll("a[data-fs-login-provider]");
        // The provider attribute is lowercase, while the link text keeps the configured name.
        Assert.Equal(["google", "github"], links.Select(link => link.GetAttribute("data-fs-login-provider")));
        Assert.Equal("/_mivemex/auth/login/Google?returnUrl=%2Fpainel&errorUrl=%2Fpainel&callbackUrl=%2F&componentId=FSLoginSocial_3",
            links[0].GetAttribute("href"));
        Assert.Equal("GitHub", links[1].TextContent);
    }

    [Fact]
    public void LoginSocial_consumes_the_result_delivered_to_the_page_and_goes_on()
    {
        var store = Services.GetRequiredService<FSLoginResultStore>();
        // This walks the store through start, completion and delivery, so the ticket the script
        // hands back is one the store has issued for this id and key.
        var start = store.Start("Google", "login", "/painel", "/erro", "/entrar")!;
        store.Complete(start.Id, "Google", start.Secret, new FSLoginSocialResult(true, "Google", Email: "ana@example.com"));
        var ticket = store.IssueDelivery(start.Id, "login", start.Secret);
        JSInterop.Setup<string?>("MIVEMEX_Core.loginConsume", "/_mivemex/auth/result", "login").SetResult(ticket);
        var navigation = Services.GetRequiredService<NavigationManager>();
        // The page URL carries the login id, as it does after the external provider redirects
        // back.
        navigation.NavigateTo("/entrar?mivemexLogin=" + start.Id);
        FSLoginSocialResult? result = null;

        Render<FSLoginSocial>(p => p.Add(x => x.ChaveResultado, "login").Add(x => x.LoginConcluido, (FSLoginSocialResult r) => result = r));

        Assert.Equal("ana@example.com", result?.Email);
        // Consuming the result moves on to the return URL given to Start.
        Assert.Equal("http://localhost/painel", navigation.Uri);
    }

    [Fact]
    public void UsuarioLogado_shows_the_signed_in_user_and_a_local_logout()
    {
        ComponentFactories.AddStub<AntiforgeryToken>();
        var auth = AddAuthorization();
        auth.SetAuthorized("Ana Souza");
        auth.SetClaims(new Claim(ClaimTypes.Email, "ana@example.com"), new Claim("provider", "google"), new Claim("picture", "/fotos/ana.png"));
        // "//evil.example" is protocol-relative, so the logout form must fall back to "/".
        var cut = Render<FSUsuarioLogado>(p => p.Add(x => x.RedirecionarAposLogout, "//evil.example"));

        // The lowercase provider claim "google" is shown as "Google".
        Assert.Equal(["ana@example.com", "Google"], cut.FindAll("small").Select(item => item.TextContent));
        Assert.Equal("/fotos/ana.png", cut.Find("img").GetAttribute("src"));
        Assert.Equal("/_mivemex/auth/logout", cut.Find("form").GetAttribute("action"));
        Assert.Equal("/", cut.Find("input[name=returnUrl]").GetAttribute("value"));
    }

    /// <summary>
    /// The signed-in user has role "vendas", policy "gerente" and permission "pedido.ler". With
    /// "admin;vendas", any one role is enough unless all roles are required. Requiring both
    /// permissions fails because "pedido.excluir" is not granted.
    /// </summary>
    [Theory]
    [InlineData(true, null, "admin;vendas", null, false, false, true)]
    [InlineData(true, null, "admin", null, false, false, false)]
    [InlineData(true, null, "admin;vendas", null, true, false, false)]
    [InlineData(true, null, null, "pedido.ler", false, false, true)]
    [InlineData(true, null, null, "pedido.ler;pedido.excluir", false, true, false)]
    [InlineData(true, "gerente", null, null, false, false, true)]
    [InlineData(true, "diretor", null, null, false, false, false)]
    [InlineData(false, null, null, null, false, false, false)]
    public void Permissao_shows_its_content_only_to_an_authorized_user(bool signedIn, string? policy, string? roles, string? permissions,
        bool allRoles, bool allPermissions, bool allowed)
    {
        var auth = AddAuthorization();
        if (signedIn)
        {
            auth.SetAuthorized("ana");
            auth.SetRoles("vendas");
            auth.SetPolicies("gerente");
            auth.SetClaims(new Claim("permission", "pedido.ler"));
        }
        var cut = Render<FSPermissao>(p => p.Add(x => x.Policy, policy).Add(x => x.PerfisPermitidos, roles).Add(x => x.PermissoesPermitidas, permissions)
            .Add(x => x.ExigirTodosPerfis, allRoles).Add(x => x.ExigirTodasPermissoes, allPermissions).Add(x => x.MostrarMensagemNegado, true)
            .AddChildContent("<p>secreto</p>"));

        Assert.Equal(allowed, cut.FindAll("p").Count == 1);
        Assert.Equal(!allowed, cut.FindAll("[role=alert]").Count == 1);
    }
}
