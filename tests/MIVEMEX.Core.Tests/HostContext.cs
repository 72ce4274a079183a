using System.Globalization;
using MIVEMEX.Core.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Tests;

/// <summary>Services registered as a host registers them (pt-BR texts); JS calls whose results matter are set up per test.</summary>
public abstract class HostContext : BunitContext
{
    protected HostContext()
    {
        Services.AddMIVEMEXCore(new ConfigurationBuilder().Build());
        // Registered after AddMIVEMEXCore so that, as the last registration, it is the one
        // resolved and the texts come out in pt-BR.
        Services.AddScoped<IFSLocalizer>(_ => new FSLocalizer { Culture = new CultureInfo("pt-BR") });
        // Loose mode lets JS calls without a setup return defaults instead of throwing, so only
        // calls whose results a test reads need a setup.
        JSInterop.Mode = JSRuntimeMode.Loose;
    }
}

internal static class WaitTimeout
{
    // A loaded machine may take longer than bUnit's one-second default to finish asynchronous renders.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() => BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
}
