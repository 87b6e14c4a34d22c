/*
 * Registers the adapter with the host's dependency injection: the two CAP subscriber services as
 * transient, the power, environment and wastewater services as singletons, the XML model binder
 * factory, a named HTTP client and the adapter's controllers.
 */
using VelraTro.Security.Hardware.MIRIREN.Controllers;
using VelraTro.Security.Hardware.MIRIREN.ModelBinding;
using VelraTro.Security.Model;
using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.Security.Hardware.MIRIREN
{
    /// <summary>
    /// 适配器的注册：平台加载适配器时调用
    /// </summary>
    public static class MIRIRENStartup
    {
        public static IServiceCollection AddMIRIREN(this IServiceCollection services)
        {
            services.AddTransient<IPowerSubscriberService, PowerSubscriberService>();
            services.AddTransient<IPullSubscriberService, PullSubscriberService>();
            // The three services share one registered type, so resolving HardwareServiceBase gives
            // all of them and a caller must pick one, such as by device type and producer.
            services.AddSingleton<HardwareServiceBase, PowerService>();
            services.AddSingleton<HardwareServiceBase, EnvironmentService>();
            services.AddSingleton<HardwareServiceBase, WastewaterService>();
            services.AddSingleton<Abstractions.IModelBinderFactory, XmlModelBinderFactory>();
            services.AddHttpClient(PullSubscriberService.ProviderName);
            services.AddControllers().AddApplicationPart(typeof(MIRIRENController).Assembly);
            return services;
        }
    }
}
