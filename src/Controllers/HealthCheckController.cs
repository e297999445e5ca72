/*
 * Answers GET api/healthcheckzy with the current UTC time, so a monitor can see the app
 * responding.
 */
using Microsoft.AspNetCore.Mvc;
using System;

namespace Braritor.DownloadPortal.Web.Controllers
{
    public class HealthCheckController : ControllerBase
    {
        [HttpGet]
        [Route("api/healthcheckzy", Name = "healthcheckzy")]
        [ProducesResponseType(200)]
        public IActionResult Check()
        {
            return Ok(DateTime.UtcNow);
        }
    }
}
