/*
 * Marked as the MIRIREN wastewater hardware service, version 1.0.0. A pull is not fetched here:
 * the channel is published to PullWastewaterRealtimeByMIRIREN, where PullSubscriberService fetches
 * the data and republishes it for writing. Realtime rows are handed to the injected wastewater
 * handle.
 */
using VelraTro.CAP;
using VelraTro.Security.Hardware.MIRIREN.Abstractions;
using VelraTro.Security.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace VelraTro.Security.Hardware.MIRIREN
{
    /// <inheritdoc cref="IWastewaterService" />
    [HardwareProducer(PullSubscriberService.ProviderName)]
    [HardwareVersion("1.0.0")]
    public class WastewaterService : WastewaterServiceBase
    {
        private readonly IWastewaterHandle _handle;
        private readonly IServiceProvider _provider;
        private readonly ILogger _logger;

        public WastewaterService(IWastewaterHandle handle, ILoggerFactory loggerFactory, IServiceProvider provider) : base(loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<WastewaterService>();
            _provider = provider;
            _handle = handle;
            // Assigning DownstreamService ties the injected handle back to this instance.
            _handle.DownstreamService = this;
        }

        /// <inheritdoc cref="WastewaterServiceBase.PullDataAsync(PullDataRequest)" />
        public override async Task<bool> PullDataAsync(PullDataRequest request)
        {
            var publisher = _provider.GetService<ICapPublisher>();
            // Returns true once the message is published, before any data is fetched, so success
            // here says nothing about the pull itself.
            await publisher.PublishAsync("PullWastewaterRealtimeByMIRIREN", request.Channel);

            return true;
        }

        /// <inheritdoc cref="WastewaterServiceBase.RealtimeAsync(WastewaterLog)" />
        public override Task<bool> RealtimeAsync(WastewaterLog item)
        {
            return _handle.WriteAsync(item);
        }

        /// <inheritdoc cref="WastewaterServiceBase.GetModelBinderFactory"/>
        protected override IModelBinderFactory GetModelBinderFactory()
        {
            // The binder factory comes from the container, so this returns null when no
            // IModelBinderFactory is registered.
            return _provider.GetService<Abstractions.IModelBinderFactory>();
        }
    }
}
