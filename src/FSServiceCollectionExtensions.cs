using MIVEMEX.Core.Authentication;
using MIVEMEX.Core.Files;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Notifications;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace MIVEMEX.Core;

public static class FSServiceCollectionExtensions
{
    /// <summary>Registers the services the MIVEMEX.Core components inject and binds their option sections.</summary>
    public static IServiceCollection AddMIVEMEXCore(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<FSAuthenticationOptions>(configuration.GetSection(FSAuthenticationOptions.SectionName));
        services.Configure<FSUploadPolicy>(configuration.GetSection(FSUploadPolicy.SectionName));
        services.AddScoped<IFSLocalizer, FSLocalizer>();
        services.AddScoped<IFSToastService, FSToastService>();
        services.AddScoped<IFSAuthorizationEvaluator, FSAuthorizationEvaluator>();
        // TryAdd keeps a TimeProvider that the host registered before this call, and falls back to
        // the system clock only when none exists.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<FSLoginResultStore>();
        // TryAddEnumerable skips this post-configure step if the same implementation is already
        // registered, so calling this method twice does not add it twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IPostConfigureOptions<OAuthOptions>, FSOAuthResultPostConfigure>());
        services.AddSingleton<IFSHtmlSanitizer, FSHtmlSanitizer>();
        services.AddSingleton<FSLocalFileStorage>();
        // Both storage interfaces resolve to the same FSLocalFileStorage singleton, so they share
        // one root and one index rather than each getting its own instance.
        services.AddSingleton<IFSFileStorage>(provider => provider.GetRequiredService<FSLocalFileStorage>());
        services.AddSingleton<IFSFileManagerStorage>(provider => provider.GetRequiredService<FSLocalFileStorage>());
        // A host that needs a different authorizer must register it after this call, because
        // single-service resolution uses the last registration.
        services.AddSingleton<IFSFileManagerAuthorizer, FSAllowFileManagerAuthorizer>();
        return services;
    }
}
