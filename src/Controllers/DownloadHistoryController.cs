/*
 * Gives administrators read, delete and purge access to download history records. The list routes
 * map each record from the history service to a view model. The route forms without paging forward
 * -1 for page number and page size to the paged forms. Delete loads the record first, so a missing
 * id yields 404 before the service is called, and the service's success flag and error list decide
 * between success and a 400 carrying the errors. Each action catches exceptions, logs them with
 * its arguments and returns a server error.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;
using Braritor.DownloadPortal.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Braritor.DownloadPortal.Web.Controllers
{
    /// <summary>
    /// Only administrators reach this controller. It has no [ApiController], so invalid model state
    /// is not rejected automatically; each action's own ModelState check is what returns 400 for
    /// bad input.
    /// </summary>
    [Authorize(Roles = "administrator")]
    [Route("api/[controller]")]
    public class DownloadHistoryController : BaseController
    {
        private readonly ICustomerService _customerService;
        private readonly IDownloadHistoryService _downloadHistoryService;

        public DownloadHistoryController(IDownloadHistoryService downloadHistoryService,
                                         ICustomerService customerService,
                                         IMapper mapper,
                                         ILogger<DownloadHistoryController> logger,
                                         IHttpContextAccessor httpAccessor)
        {
            _downloadHistoryService = downloadHistoryService;
            _customerService = customerService;
            _mapper = mapper;
            _logger = logger;
            // Caller id and name come from the sub and name claims, trimmed, and are null when
            // there is no HTTP context or the claim is missing.
            _userId = httpAccessor.HttpContext?.User.FindFirst("sub")?.Value?.Trim();
            _userName = httpAccessor.HttpContext?.User.FindFirst("name")?.Value?.Trim();
        }

        /// <summary>
        /// Forwards -1 paging to the paged route below.
        /// </summary>
        [HttpGet("customer/{customerId:int}")]
        [ProducesResponseType(200, Type = typeof(List<DownloadHistoryViewModel>))]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetDownloadHistorysAsync(int customerId) => await GetDownloadHistorysAsync(customerId, -1, -1);

        [HttpGet("customer/{customerId:int}/{pageNumber:int}/{pageSize:int}")]
        [ProducesResponseType(200, Type = typeof(List<DownloadHistoryViewModel>))]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetDownloadHistorysAsync(int customerId, int pageNumber, int pageSize)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The customer is loaded only to return 404 for an unknown id before its history
                // is queried.
                var customer = await _customerService.GetCustomerByIdAsync(customerId);
                if (customer == null)
                {
                    return NotFound(customerId);
                }

                var downloadHistories = await _downloadHistoryService.GetDownloadHistoryAsync(customerId, pageNumber, pageSize);

                var downloadHistoryVMs = new List<DownloadHistoryViewModel>();
                foreach (var downloadHistory in downloadHistories)
                {
                    var downloadHistoryVM = _mapper.Map<DownloadHistoryViewModel>(downloadHistory);
                    downloadHistoryVMs.Add(downloadHistoryVM);
                }

                return Ok(downloadHistoryVMs);
            }
            catch (Exception e)
            {
                LogError(e, $"GetDownloadHistorysAsync(customerId = {customerId}, pageNumber = {pageNumber}, pageSize = {pageSize})");
                return CreateInternalServerError(e);
            }
        }
        
        /// <summary>
        /// The route segment is named code in the URL and bound to productCode.
        /// </summary>
        [HttpGet("customer/{customerId:int}/product/{code}")]
        [ProducesResponseType(200, Type = typeof(List<DownloadHistoryViewModel>))]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetDownloadHistorysAsync(int customerId, [FromRoute(Name = "code")] string productCode) => await GetDownloadHistorysAsync(customerId, productCode, -1, -1);

        [HttpGet("customer/{customerId:int}/product/{code}/{pageNumber:int}/{pageSize:int}")]
        [ProducesResponseType(200, Type = typeof(List<DownloadHistoryViewModel>))]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetDownloadHistorysAsync(int customerId, [FromRoute(Name = "code")] string productCode, int pageNumber, int pageSize)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Unlike the customer-only route, this one looks up no customer, so an unknown
                // customer id goes straight to the service.
                var downloadHistories = await _downloadHistoryService.GetDownloadHistoryAsync(customerId, productCode, pageNumber, pageSize);
                var downloadHistoryVMs = new List<DownloadHistoryViewModel>();
                foreach (var downloadHistory in downloadHistories)
                {
                    var downloadHistoryVM = _mapper.Map<DownloadHistoryViewModel>(downloadHistory);
                    downloadHistoryVMs.Add(downloadHistoryVM);
                }

                return Ok(downloadHistoryVMs);
            }
            catch (Exception e)
            {
                LogError(e, $"GetDownloadHistorysAsync(customerId = {customerId}, pageNumber = {pageNumber}, pageSize = {pageSize})");
                return CreateInternalServerError(e);
            }
        }

        /// <summary>
        /// The id segment has no int constraint; a non-numeric value fails binding, and the
        /// ModelState check then returns 400.
        /// </summary>
        [HttpGet("{id}")]
        [ProducesResponseType(200, Type = typeof(DownloadHistoryViewModel))]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetDownloadHistoryAsync(int id)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                var downloadHistory = await _downloadHistoryService.GetDownloadHistoryByIdAsync(id);
                if (downloadHistory == null)
                {
                    return NotFound(id);
                }

                var downloadHistoryVM = _mapper.Map<DownloadHistoryViewModel>(downloadHistory);
                return Ok(downloadHistoryVM);
            }
            catch (Exception e)
            {
                LogError(e, $"GetDownloadHistoryAsync(id = {id})");
                return CreateInternalServerError(e);
            }
        }

        [HttpDelete("{id}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> DeleteDownloadHistoryAsync(int id)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Ids of zero or below are rejected before any lookup.
                if (id <= 0)
                {
                    return BadRequest($"Invalid DownloadHistory id ({id}).");
                }

                var downloadHistory = await _downloadHistoryService.GetDownloadHistoryByIdAsync(id);
                if (downloadHistory == null)
                {
                    return NotFound(id);
                }

                // On success the response is 204 with no body; a failure comes back as a 400
                // listing the service's errors.
                var (result, errors) = await _downloadHistoryService.DeleteDownloadHistoryAsync(downloadHistory);
                if (result)
                {
                    return NoContent();
                }

                AddError(errors);
                return BadRequest(ModelState);
            }
            catch (Exception e)
            {
                LogError(e, $"DeleteDownloadHistoryAsync(id = {id})");
                return CreateInternalServerError(e);
            }
        }
        
        [HttpPost("purge")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> PurgeDownloadHistoryAsync(DateTime? expirationDate)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The service returns a success flag, a count and errors; on success the count is
                // the response body.
                var (result, count, errors) = await _downloadHistoryService.PurgeDownloadHistoryAsync(expirationDate);
                if (result)
                {
                    return Ok(count);
                }

                AddError(errors);
                return BadRequest(ModelState);
            }
            catch (Exception e)
            {
                LogError(e, $"PurgeProductBuildAsync(expirationDate = {expirationDate})");
                return CreateInternalServerError(e);
            }
        }
    }
}
