/*
 * Builds a new XmlComplexTypeModelBinder for whatever parameter it is given, passing along the
 * shared logger factory; nothing is cached, so each call returns a fresh binder.
 */
using VelraTro.Security.ModelBinding;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace VelraTro.Security.Hardware.MIRIREN.ModelBinding
{
    /// <summary>
    /// 为硬件服务的参数创建 XML 模型绑定器
    /// </summary>
    public class XmlModelBinderFactory : Abstractions.IModelBinderFactory
    {
        private readonly ILoggerFactory _loggerFactory;

        public XmlModelBinderFactory(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        public ComplexTypeModelBinder CreateBinder(ParameterInfo parameter)
        {
            return new XmlComplexTypeModelBinder(parameter, _loggerFactory);
        }
    }
}
