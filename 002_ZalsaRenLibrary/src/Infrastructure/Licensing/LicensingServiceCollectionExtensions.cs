/*
 * Registers the offline licensing and setup services in one call. The encryption, activation-key
 * and system-time services are singletons, so one shared instance serves the whole container. The
 * database initialisation service is a singleton too, while school initialisation, super-admin
 * authentication, user provisioning and school registration are transient and built fresh on each
 * resolution. The same collection is returned so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Services.Licensing;
using ZalsaRen.Library.Services.Provisioning;

namespace ZalsaRen.Library.Infrastructure.Licensing;

/// <summary>
/// Convenience extension for registering the offline licensing +
/// provisioning services. Call this once from the host's Program.cs.
/// </summary>
public static class LicensingServiceCollectionExtensions
{
    /// <summary>Registers all licensing / provisioning services with DI.</summary>
    public static IServiceCollection AddLicensingAndProvisioning(this IServiceCollection services)
    {
        services.AddSingleton<IEncryptionService, AesGcmEncryptionService>();
        services.AddSingleton<IActivationKeyService, ActivationKeyService>();
        services.AddSingleton<ISystemTimeValidationService, SystemTimeValidationService>();

        services.AddSingleton<IDatabaseInitializationService, DatabaseInitializationService>();
        services.AddTransient<ISchoolInitializationService, SchoolInitializationService>();
        services.AddTransient<ISuperAdminAuthenticationService, SuperAdminAuthenticationService>();
        services.AddTransient<IUserProvisioningService, UserProvisioningService>();
        services.AddTransient<ISchoolRegistrationService, SchoolRegistrationService>();

        return services;
    }
}
