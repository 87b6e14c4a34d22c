/*
 * Serves the MIRIREN power boxes: realtime readings, alarm logs and alarm status change logs are
 * each passed unchanged to the injected power handle, and the handle's bool is returned. The
 * constructor sets this service as the handle's downstream service. Unlike the environment
 * service, it does not override PullDataAsync, so a pull for power data runs whatever the base
 * class does.
 */
using VelraTro.Security.Model;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace VelraTro.Security.Hardware.MIRIREN
{
    /// <inheritdoc cref="PowerServiceBase" />
    [HardwareProducer(PullSubscriberService.ProviderName)]
    [HardwareVersion("1.0.0")]
    public class PowerService : PowerServiceBase
    {
        private readonly IPowerHandle _handle;

        public PowerService(IPowerHandle handle, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            _handle = handle;
            _handle.DownstreamService = this;
        }

        /// <inheritdoc cref="PowerServiceBase.RealtimeAsync(PowerItem)" />
        public override Task<bool> RealtimeAsync(PowerItem item)
        {
            return _handle.WriteAsync(item);
        }

        /// <inheritdoc cref="PowerServiceBase.AlarmLogAsync(PowerAlarmLog)" />
        public override Task<bool> AlarmLogAsync(PowerAlarmLog item)
        {
            return _handle.WriteAsync(item);
        }

        /// <inheritdoc cref="PowerServiceBase.AlarmStatusChangeLogAsync(PowerAlarmStatusChangeLog)" />
        public override Task<bool> AlarmStatusChangeLogAsync(PowerAlarmStatusChangeLog item)
        {
            return _handle.WriteAsync(item);
        }
    }
}
