/*
 * Serves the MIRIREN environment monitors: a pull request becomes a CAP message named
 * PullEnvironmentRealtimeByMIRIREN that carries only the request's channel. Realtime readings,
 * alarm logs and alarm status change logs are each passed unchanged to the injected environment
 * handle, and the handle's bool is returned. The constructor sets this service as the handle's
 * downstream service, so the handle and the service refer to each other.
 */
using VelraTro.CAP;
using VelraTro.Security.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace VelraTro.Security.Hardware.MIRIREN
{
    /// <inheritdoc cref="EnvironmentServiceBase" />
    [HardwareProducer(PullSubscriberService.ProviderName)]
    [HardwareVersion("1.0.0")]
    public class EnvironmentService : EnvironmentServiceBase
    {
        private readonly IEnvironmentHandle _handle;
        private readonly IServiceProvider _provider;

        public EnvironmentService(IEnvironmentHandle handle, ILoggerFactory loggerFactory, IServiceProvider provider) : base(loggerFactory)
        {
            _provider = provider;
            _handle = handle;
            // Set in the constructor, so the handle points back to this service before any write
            // can reach it.
            _handle.DownstreamService = this;
        }

        /// <inheritdoc cref="HardwareServiceBase.PullDataAsync(PullDataRequest)" />
        public override async Task<bool> PullDataAsync(PullDataRequest request)
        {
            var publisher = _provider.GetService<ICapPublisher>();
            await publisher.PublishAsync("PullEnvironmentRealtimeByMIRIREN", request.Channel);

            // True only says the message was handed to the publisher, not that any reading was
            // fetched; a failure to publish throws instead of giving false.
            return true;
        }

        /// <inheritdoc cref="EnvironmentServiceBase.RealtimeAsync(EnvironmentItem)" />
        public override Task<bool> RealtimeAsync(EnvironmentItem item)
        {
            return _handle.WriteAsync(item);
        }

        /// <inheritdoc cref="EnvironmentServiceBase.AlarmLogAsync(EnvironmentAlarmLog)" />
        public override Task<bool> AlarmLogAsync(EnvironmentAlarmLog item)
        {
            return _handle.WriteAsync(item);
        }

        /// <inheritdoc cref="EnvironmentServiceBase.AlarmStatusChangeLogAsync(EnvironmentAlarmStatusChangeLog)" />
        public override Task<bool> AlarmStatusChangeLogAsync(EnvironmentAlarmStatusChangeLog item)
        {
            return _handle.WriteAsync(item);
        }
    }
}
