using System.Globalization;
using MIVEMEX.Core.Authentication;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Tests;

/// <summary>Services registered as a host registers them; JS calls whose results matter are set up per test.</summary>
public abstract class HostContext : BunitContext
{
    protected HostContext()
    {
        Services.AddScoped<IFSLocalizer>(_ => new FSLocalizer { Culture = new CultureInfo("pt-BR") });
        Services.AddScoped<IFSToastService, FSToastService>();
        Services.AddScoped<IFSAuthorizationEvaluator, FSAuthorizationEvaluator>();
        Services.AddOptions<FSAuthenticationOptions>();
        JSInterop.Mode = JSRuntimeMode.Loose;
    }
}
