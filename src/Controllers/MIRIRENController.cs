/*
 * Accepts anonymous POSTs at MIRIREN/Power and forwards the bound PowerLogRequest unchanged onto
 * the event bus under the ReceivePowerRealtimeByMIRIREN topic, replying 200 once the publish call
 * completes.
 */
using VelraTro.CAP;
using VelraTro.Security.Hardware.MIRIREN.Realtime;
using VelraTro.Swagger;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace VelraTro.Security.Hardware.MIRIREN.Controllers
{
    [Hidden]
    [Route("[controller]")]
    [ApiController]
    [AllowAnonymous]
    public class MIRIRENController : ControllerBase
    {
        private readonly ICapPublisher _capPublisher;
        private const string ProviderName = "MIRIREN";

        public MIRIRENController(ICapPublisher capPublisher)
        {
            _capPublisher = capPublisher;
        }

        [HttpPost("Power")]
        public async Task<IActionResult> PowerAsync(PowerLogRequest request)
        {
            try
            {
                await _capPublisher.PublishAsync("ReceivePowerRealtimeByMIRIREN", request);
                return Ok();
            }
            catch (Exception)
            {
                // Any exception from the publish call reaches the caller only as an empty 400
                // response.
                return BadRequest();
            }
        }
    }
}
