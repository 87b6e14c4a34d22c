using DotNetCore.CAP;
using VelraTro.Services;
using VelraTro.Security.Model;
using System.Threading.Tasks;

namespace VelraTro.Security.Hardware.MIRIREN
{
    /// <summary>
    /// 适配器订阅者服务
    /// </summary>
    public interface IPullSubscriberService : IBaseSubscriberService, ICapSubscribe
    {
        /// <summary>
        /// 拉取并解析环境检测设备数据
        /// </summary>
        /// <param name="sn"></param>
        /// <returns></returns>
        Task PullEnvironmentRealtimeDataAsync(string sn);

        /// <summary>
        /// 保存环境检测实时数据
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        Task WriteEnvironmentRealtimeAsync(EnvironmentItem item);

        /// <summary>
        /// 保存环境检测报警数据
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        Task WriteEnvironmentAlarmLogAsync(EnvironmentAlarmLog item);

        /// <summary>
        /// 保存环境检测报警状态变更日志
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        Task WriteEnvironmentAlarmStatusChangeLogAsync(EnvironmentAlarmStatusChangeLog item);
    }
}
