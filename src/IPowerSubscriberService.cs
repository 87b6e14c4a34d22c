using DotNetCore.CAP;
using VelraTro.Services;
using VelraTro.Security.Model;
using System.Threading.Tasks;

namespace VelraTro.Security.Hardware.MIRIREN
{
    /// <summary>
    /// 电箱订阅者服务
    /// </summary>
    public interface IPowerSubscriberService : IBaseSubscriberService, ICapSubscribe
    {
        /// <summary>
        /// 接收并解析电箱实时数据
        /// </summary>
        Task ReceivePowerRealtimeAsync(PowerLogRequest request);

        /// <summary>
        /// 保存电箱实时数据
        /// </summary>
        Task WritePowerRealtimeAsync(PowerItem item);

        /// <summary>
        /// 保存电箱报警数据
        /// </summary>
        Task WritePowerAlarmLogAsync(PowerAlarmLog item);

        /// <summary>
        /// 保存电箱报警状态变更日志
        /// </summary>
        Task WritePowerAlarmStatusChangeLogAsync(PowerAlarmStatusChangeLog item);
    }
}
