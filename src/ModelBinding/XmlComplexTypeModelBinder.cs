/*
 * Turns raw XML, given either as a string or as a stream, into an instance of a parameter's
 * declared type by overriding both BindModelAsync overloads of ComplexTypeModelBinder. One
 * XmlSerializer is built per binder from the parameter type and shared by both overloads. Each
 * overload reads through an XmlReader with DTD processing prohibited and no resolver, so a
 * document carrying a DTD throws instead of being expanded. Any exception during reading becomes
 * ModelBindingResult.Failed rather than propagating.
 */
using VelraTro.Security.ModelBinding;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using VelraTro.Security.Hardware.MIRIREN.Realtime;

namespace VelraTro.Security.Hardware.MIRIREN.ModelBinding
{
    public class XmlComplexTypeModelBinder : ComplexTypeModelBinder
    {
        private readonly ParameterInfo _parameterInfo;
        private readonly XmlSerializer _serializer;
        private readonly ILogger _logger;

        public XmlComplexTypeModelBinder(ParameterInfo parameterInfo, ILoggerFactory loggerFactory) : base(parameterInfo, null)
        {
            _parameterInfo = parameterInfo;
            _serializer = new XmlSerializer(_parameterInfo.ParameterType);
            _logger = loggerFactory.CreateLogger<XmlComplexTypeModelBinder>();
        }

        public override Task<ModelBindingResult> BindModelAsync(string content)
        {
            try
            {
                object obj = null;
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(content)))
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    obj = _serializer.Deserialize(reader);
                }
                return Task.FromResult(ModelBindingResult.Success(obj));
            }
            catch (Exception)
            {
                // A null content string also lands here, because Encoding.GetBytes throws on null.
                return Task.FromResult(ModelBindingResult.Failed());
            }
        }

        public override Task<ModelBindingResult> BindModelAsync(Stream stream, Encoding encoding)
        {
            try
            {
                // CloseInput keeps its default of false, so disposing the reader leaves the
                // caller's stream open; the caller's encoding reaches the parser through the
                // XmlParserContext.
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }, new XmlParserContext(null, null, null, XmlSpace.None, encoding)))
                {
                    return Task.FromResult(ModelBindingResult.Success(_serializer.Deserialize(reader)));
                }
            }
            catch (Exception)
            {
                return Task.FromResult(ModelBindingResult.Failed());
            }
        }
    }
}
