/*
 * Serves the download list and records downloads for signed-in customers and administrators. A
 * list request first resolves the user. It then requires exactly one active, undeleted customer
 * with that user's account number and gets that customer's downloads. It drops those whose link
 * the file service no longer reports as valid and fills each remaining entry from its latest
 * download record, preferring the caller's own. Recording a download goes through validation and
 * the history service, and a repeat download updates an existing record only for its owner. Every
 * action catches exceptions, logs them with its arguments and returns a server error.
 */
using AutoMapper;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.Domain.Identity;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;
using Braritor.DownloadPortal.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Braritor.DownloadPortal.Web.Controllers
{
    /// <summary>
    /// Either role passes here; per-user limits beyond this are checked inside the actions.
    /// </summary>
    [Authorize(Roles = "customer,administrator")]
    [Route("api/[controller]")]
    [ApiController]
    public class DownloadController : BaseController
    {
        private readonly IAccountManager _accountManager;
        private readonly IDownloadHistoryService _downloadHistoryService;
        private readonly ICustomerService _customerService;
        private readonly IValidator<DownloadHistoryCreateModel> _createValidator;
        /// <summary>
        /// Reports which download links still exist on the file store; used to hide downloads whose
        /// file is gone.
        /// </summary>
        private readonly INextCloudFileApiService _nextCloudService;

        public DownloadController(IAccountManager accountManager,
                                  ICustomerService customerService,
                                  IDownloadHistoryService downloadHistoryService,
                                  IMapper mapper,
                                  ILogger<DownloadController> logger,
                                  IHttpContextAccessor httpAccessor,
                                  IValidator<DownloadHistoryCreateModel> createValidator,
                                  INextCloudFileApiService nextCloudService)
        {
            _accountManager = accountManager;
            _customerService = customerService;
            _downloadHistoryService = downloadHistoryService;
            _mapper = mapper;
            _logger = logger;
            // The caller's id comes from the sub claim and the name from the name claim, both
            // trimmed; each is null when there is no HTTP context or the claim is missing. Later
            // checks compare against these: ownership in the update action and the
            // self-or-administrator check in the user routes.
            _userId = httpAccessor.HttpContext?.User.FindFirst("sub")?.Value?.Trim();
            _userName = httpAccessor.HttpContext?.User.FindFirst("name")?.Value?.Trim();
            _createValidator = createValidator;
            _nextCloudService = nextCloudService;
        }

        [HttpPost]
        [ProducesResponseType(200, Type = typeof(DownloadHistoryViewModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> CreateDownloadHistoryAsync([FromBody] DownloadHistoryCreateModel createModel)
        {
            try
            {
                LogInfo($"Download file (product build id = {createModel.ProductBuildId}) first time at {GetIp()}");
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                if (createModel == null)
                {
                    return BadRequest("createModel cannot be null.");
                }

                // Field rules live in the injected validator; its failures are copied into
                // ModelState so the 400 lists them per field.
                var validationResult = await _createValidator.ValidateAsync(createModel);
                if (validationResult.IsValid)
                {
                    var downloadHistory = _mapper.Map<DownloadHistory>(createModel);
                    // The service reports success and an error list rather than throwing; on
                    // success the same entity it received is mapped back for the response.
                    var (result, errors) = await _downloadHistoryService.CreateDownloadHistoryAsync(downloadHistory);
                    if (result)
                    {
                        var downloadHistoryVM = _mapper.Map<DownloadHistoryViewModel>(downloadHistory);
                        return Ok(downloadHistoryVM);
                    }

                    // Service errors go into ModelState and fall through to the shared 400 below.
                    AddError(errors);
                }
                else
                {
                    AddToModelState(validationResult);
                }

                return BadRequest(ModelState);
            }
            catch (Exception e)
            {
                LogError(e, $"CreateDownloadHistoryAsync({createModel})");
                return CreateInternalServerError(e);
            }
        }

        /// <summary>
        /// Route without paging: forwards -1 for page number and page size to the paged overload,
        /// so both routes share one path.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(200, Type = typeof(List<DownloadViewModel>))]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetDownloadsAsync() => await GetDownloadsAsync(-1, -1);

        [HttpGet("{pageNumber:int}/{pageSize:int}")]
        [ProducesResponseType(200, Type = typeof(List<DownloadViewModel>))]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetDownloadsAsync(int pageNumber, int pageSize)
        {
            try
            {
                LogInfo($"Get available downloads at {GetIp()}");
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // This route finds the user by the name claim, whereas the user/{userId} routes
                // look the user up by id.
                var user = await _accountManager.GetUserByUserNameAsync(_userName);
                if (user == null)
                {
                    return BadRequest($"can't find user - {_userName}.");
                }

                // The account number links the user to a customer record; without one there is
                // nothing to search for.
                if (string.IsNullOrWhiteSpace(user.AccountNumber))
                {
                    return BadRequest($"user - {_userName}'s account has not been setup.");
                }

                return await GetDownloadsInternalAsync(user, pageNumber, pageSize);
            }
            catch (Exception e)
            {
                LogError(e, $"GetDownloadsAsync(pageNumber = {pageNumber}, pageSize = {pageSize})");
                return CreateInternalServerError(e, true);
            }
        }

        [HttpPut("{downloadHistoryId}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> UpdateDownloadHistoryAsync(int downloadHistoryId)
        {
            try
            {
                LogInfo($"Download file (download history id = {downloadHistoryId}) again at {GetIp()}");
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Only the route id is used, since the request has no body; the loaded record is
                // passed back unchanged, so the service decides what a repeat download updates.
                var downloadHistoryInDb = await _downloadHistoryService.GetDownloadHistoryByIdAsync(downloadHistoryId);
                if (downloadHistoryInDb == null)
                {
                    return NotFound(downloadHistoryId);
                }

                // Only the user who downloaded the file gets its history id from the downloads list.
                if (downloadHistoryInDb.UserId != _userId)
                {
                    return Forbid();
                }

                var (result, errors) = await _downloadHistoryService.UpdateDownloadHistoryAsync(downloadHistoryInDb);
                if (result)
                {
                    var downloadHistoryVM = _mapper.Map<DownloadHistoryViewModel>(downloadHistoryInDb);
                    return Ok(downloadHistoryVM);
                }

                AddError(errors);
                return BadRequest(ModelState);
            }
            catch (Exception e)
            {
                LogError(e, $"UpdateDownloadHistoryAsync(downloadHistoryId = {downloadHistoryId})");
                return CreateInternalServerError(e);
            }
        }

        /// <summary>
        /// Same forwarding as the parameterless list route, for a given user id.
        /// </summary>
        [HttpGet("user/{userId}")]
        [ProducesResponseType(200, Type = typeof(List<DownloadViewModel>))]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetDownloadsAsync(string userId) => await GetDownloadsAsync(userId, -1, -1);

        [HttpGet("user/{userId}/{pageNumber:int}/{pageSize:int}")]
        [ProducesResponseType(200, Type = typeof(List<DownloadViewModel>))]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetDownloadsAsync(string userId, int pageNumber, int pageSize)
        {
            try
            {
                // A customer may read only their own downloads.
                if (userId != _userId && !User.IsInRole("administrator"))
                {
                    return Forbid();
                }

                // The user is looked up by id here, so an administrator can list downloads for any
                // user who has an account number.
                var user = await _accountManager.GetUserByIdAsync(userId);
                if (user == null)
                {
                    return BadRequest($"can't find user - {userId}.");
                }

                if (string.IsNullOrWhiteSpace(user.AccountNumber))
                {
                    return BadRequest($"user - {userId}'s account has not been setup.");
                }

                return await GetDownloadsInternalAsync(user, pageNumber, pageSize);
            }
            catch (Exception e)
            {
                LogError(e, $"GetDownloadsAsync(userId = {userId}, pageNumber = {pageNumber}, pageSize = {pageSize})");
                return CreateInternalServerError(e);
            }
        }

        [HttpGet("customer")]
        [ProducesResponseType(200)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetCustomer()
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The customer search below matches on account number only, so deleted or inactive
                // customers are found too, unlike the list path.
                var user = await _accountManager.GetUserByIdAsync(_userId);

                Func<DownloadPortal.Domain.Customer, bool> searchFunction = c => c.AccountNumber == user.AccountNumber;
                var customers = _customerService.Search(searchFunction);
                if (customers.Count == 0)
                {
                    _logger.LogWarning($"GetCustomer() no customer were found for user ({_userName}) with account number ({user.AccountNumber}).");
                    // No match is not treated as an error: the action returns a null result and
                    // logs a warning.
                    return Ok(null);
                }

                // When several customers share the number, only the first is returned; its account
                // number is blanked before serializing so the response does not carry it.
                customers[0].AccountNumber = "";
                return Ok(customers[0]);
            }
            catch (Exception e)
            {
                LogError(e, "GetCustomer() user id = " + _userId + ")");
                return CreateInternalServerError(e);
            }
        }

        /// <summary>
        /// Shared by all list routes once the user is resolved. It returns 400 unless exactly one
        /// active, undeleted customer has the user's account number: zero means no such customer,
        /// and two or more is treated as ambiguous.
        /// </summary>
        private async Task<IActionResult> GetDownloadsInternalAsync(ApplicationUser user, int pageNumber, int pageSize)
        {
            Func<DownloadPortal.Domain.Customer, bool> searchFunction = c => !c.IsDeleted && c.IsActive && c.AccountNumber == user.AccountNumber;
            var customers = _customerService.Search(searchFunction);
            if (customers.Count == 0)
            {
                return BadRequest($"Customer with account number = {user.AccountNumber} doesn't exist.");
            }

            if (customers.Count > 1)
            {
                return BadRequest($"There are multiple active customer with account number = {user.AccountNumber}.");
            }

            var customer = customers[0];
            var downloads = await _customerService.GetDownloadsAsync(customer.Id, pageNumber, pageSize);
            // All links are checked in one call; the resulting set is used below to skip downloads
            // whose file no longer exists.
            var validLinks = _nextCloudService.GetValidLinks(downloads.Select(d => d.DownloadLink).ToList());

            // Per-download details are logged only when callers list their own downloads, not when
            // an administrator reads someone else's.
            if (_userName == user.UserName)
            {
                LogInfo($"Got {downloads.Count} available downloads for {customer.Name} ({customer.AccountNumber}) at {GetIp()}");
                foreach (var download in downloads)
                {
                    LogInfo(ToJsonString(download) ?? "");
                }
            }

            // All of the customer's history records are fetched once with -1 paging and then
            // matched in memory for each download.
            var downloadHistoriesForCustomer = await _downloadHistoryService.GetDownloadHistoryForCustomerUserAsync(customer.Id, -1, -1);
            var downloadVMs = new List<DownloadViewModel>();
            foreach (var download in downloads)
            {
                // Downloads with a missing file are logged and left out of the response rather
                // than failing the request.
                if (!validLinks.Contains(download.DownloadLink!))
                {
                    LogInfo($"{download.Code} {download.FileName} {download.ProductBuildVersion} {download.ExpirationDate} {download.DownloadLink} was deleted from next cloud for {customer.Name} ({customer.AccountNumber}) at {GetIp()}");
                    continue;
                }

                var downloadVM = _mapper.Map<DownloadViewModel>(download);

                // Matches this user's records on product, build and subscription and keeps the
                // newest by download date. Its Id becomes the entry's Id, which the update route
                // accepts from its owner.
                var downloadHistory = downloadHistoriesForCustomer
                                        .Where(r => r.ProductId == downloadVM.ProductId && r.ProductBuildId == downloadVM.ProductBuildId && r.SubscriptionId == downloadVM.SubscriptionId && r.UserId == user.Id)
                                        .OrderByDescending(r => r.DownloadDate)
                                        .FirstOrDefault();
                if (downloadHistory != null)
                {
                    downloadVM.Id = downloadHistory.Id;
                    downloadVM.DownloadDate = downloadHistory.DownloadDate;
                    downloadVM.UserName = downloadHistory.UserName;
                }
                else
                {
                    // Otherwise the entry shows who last downloaded it among the customer's other
                    // users, without that record's Id. Example: user A downloaded build 5 on day 1
                    // and user B on day 3. A sees A's record id and day 1, while a third user sees
                    // day 3 and B's name with no history id.
                    downloadHistory = downloadHistoriesForCustomer
                                        .Where(r => r.ProductId == downloadVM.ProductId && r.ProductBuildId == downloadVM.ProductBuildId && r.SubscriptionId == downloadVM.SubscriptionId && r.UserId != user.Id)
                                        .OrderByDescending(r => r.DownloadDate)
                                        .FirstOrDefault();

                    if (downloadHistory != null)
                    {
                        downloadVM.DownloadDate = downloadHistory.DownloadDate;
                        downloadVM.UserName = downloadHistory.UserName;
                    }
                }

                downloadVMs.Add(downloadVM);
            }

            // Sorted by product code with culture-aware string.Compare; a null code sorts first.
            downloadVMs.Sort((DownloadViewModel a, DownloadViewModel b) => { return string.Compare(a.Code, b.Code); });
            return Ok(downloadVMs);
        }
    }
}
