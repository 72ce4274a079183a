/*
 * Registers the core services from in-memory settings, then checks the social login link they
 * produce.
 */
using MIVEMEX.Core.Components;
using Microsoft.Extensions.Configuration;

namespace MIVEMEX.Core.Tests;

public class ServiceRegistrationTests : BunitContext
{
    [Fact]
    public void AddMIVEMEXCore_gives_the_social_login_its_services_and_configured_providers()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MIVEMEX:Authentication:Providers:Demo"] = "Entrar com Demo",
            ["MIVEMEX:Authentication:LoginPath"] = "/entrar",
        }).Build();
        Services.AddMIVEMEXCore(configuration);

        var link = Render<FSLoginSocial>(p => p.Add(x => x.ID_Componente, 7)).Find("a[data-fs-login-provider=demo]");

        // The path is LoginPath plus the provider key as configured, and each return URL defaults
        // to an encoded slash. The data attribute holds the key lower-cased.
        Assert.StartsWith("/entrar/Demo?returnUrl=%2F&errorUrl=%2F&callbackUrl=%2F&componentId=FSLoginSocial_7", link.GetAttribute("href"));
        Assert.Equal("Entrar com Demo", link.TextContent);
    }
}
