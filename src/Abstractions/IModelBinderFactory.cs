namespace VelraTro.Security.Hardware.MIRIREN.Abstractions
{
    /// <summary>
    /// 适配器的模型绑定器工厂，由 WastewaterService 交给平台
    /// </summary>
    public interface IModelBinderFactory : VelraTro.Security.ModelBinding.IModelBinderFactory
    {
    }
}
