/*
 * Exposes an administrator-only REST API for customers: create, list (all or paged), fetch by id,
 * search, update and delete, plus sending product-update emails to a list of addresses. Each
 * action checks ModelState, trims and validates incoming models with FluentValidation, maps
 * between view models and the Customer entity with AutoMapper, and turns the (success, errors)
 * tuples returned by the services into 200, 400 or 404 responses. Any exception escaping an action
 * is logged and returned as a 500 through the base class. Deleting a customer then deletes the
 * customer's user accounts and download history as separate steps whose failures are only logged.
 * The email action checks the subscription, customer, product and builds in turn before sending
 * one message per address.
 */
using AutoMapper;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.EmailService;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;
using Braritor.DownloadPortal.ViewModels;
using Braritor.DownloadPortal.Web.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Braritor.DownloadPortal.Web.Controllers
{
    /// <summary>
    /// Every action requires the "administrator" role; routes resolve under "api/customer".
    /// </summary>
    [Authorize(Roles = "administrator")]
    [Route("api/[controller]")]
    public class CustomerController : BaseController
    {
        private readonly IAccountManager _accountManager;
        private readonly ICustomerService _customerService;
        private readonly IDownloadHistoryService _downloadHistoryService;
        private readonly IProductBuildService _productBuildService;
        private readonly ISubscriptionService _subscriptionService;
        private readonly IValidator<CustomerCreateModel> _createValidator;
        private readonly IValidator<CustomerEditModel> _editValidator;
        private readonly IEmailSender _emailSender;
        /// <summary>
        /// Read once per controller instance, which is once per request, so a configuration change
        /// takes effect on the next request.
        /// </summary>
        private readonly string _productUpdateEmailSubject;

        public CustomerController(
            ICustomerService customerService,
            IDownloadHistoryService downloadHistoryService,
            IProductBuildService productBuildService,
            ISubscriptionService subscriptionService,
            IMapper mapper,
            ILogger<CustomerController> logger,
            IHttpContextAccessor httpAccessor,
            IValidator<CustomerCreateModel> createValidator,
            IValidator<CustomerEditModel> editValidator,
            IAccountManager accountManager,
            IEmailSender emailSender,
            IConfiguration config
        )
        {
            _customerService = customerService;
            _downloadHistoryService = downloadHistoryService;
            _productBuildService = productBuildService;
            _subscriptionService = subscriptionService;
            _mapper = mapper;
            _logger = logger;
            // The "sub" and "name" claims are read when the controller is constructed; with no
            // HttpContext or no such claim the field stays null.
            _userId = httpAccessor.HttpContext?.User.FindFirst("sub")?.Value?.Trim();          
            _userName = httpAccessor.HttpContext?.User.FindFirst("name")?.Value?.Trim();
            _createValidator = createValidator;
            _editValidator = editValidator;
            _accountManager = accountManager;
            _emailSender = emailSender;
            _config = config;
            // A missing or blank configuration value falls back to the fixed subject line.
            _productUpdateEmailSubject = _config["ProductUpdateEmailSubject"];
            if(string.IsNullOrWhiteSpace(_productUpdateEmailSubject))
            {
                _productUpdateEmailSubject = "BrariTor Download Portal - An Update Available";
            }           
        }

        /// <summary>
        /// Always throws, so a call produces whatever response the pipeline gives for an unhandled
        /// exception; this action has no catch block of its own.
        /// </summary>
        [HttpGet("throw")]
        public IEnumerable<CustomerViewModel> Throw()
        {
            throw new InvalidOperationException("This is a test exception: " + DateTime.Now.ToString());
        }

        [HttpPost]
        [ProducesResponseType(200, Type = typeof(CustomerViewModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> CreateCustomerAsync([FromBody] CustomerCreateModel createModel)
        {
            try
            {
                // Binding errors, such as an unparsable body, are caught here before the model is
                // used.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                if (createModel == null)
                {
                    return BadRequest("createModel cannot be null.");
                }

                // Trimming before validation means values that are only whitespace are judged as
                // empty strings.
                createModel.Trim();

                var validationResult = await this._createValidator.ValidateAsync(createModel);
                if (validationResult.IsValid)
                {
                    var customer = this._mapper.Map<Customer>(createModel);
                    var (success, errors) = await this._customerService.CreateCustomerAsync(customer);
                    if (success)
                    {
                        // The response is mapped from the entity passed to the service, not from
                        // createModel, so any values the service set on that entity are included.
                        var createdCustomer = this._mapper.Map<CustomerViewModel>(customer);
                        return Ok(createdCustomer);
                    }
                    else
                    {
                        // The service errors are logged and also added to ModelState under an
                        // empty key, then fall through to the shared BadRequest below.
                        LogError(string.Join(',', errors));
                        AddError(errors);
                    }
                }
                else
                {
                    AddToModelState(validationResult);
                }

                // Reached on validation failure and on service failure; both return the collected
                // ModelState errors.
                return BadRequest(ModelState);
            }
            catch (Exception ex)
            {
                LogError(ex, $"CreateCustomerAsync({createModel})");
                return CreateInternalServerError(ex);
            }
        }

        [HttpGet]
        [ProducesResponseType(200, Type = typeof(List<CustomerViewModel>))]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetCustomersAsync()
        {
            // Delegates to the paged overload with -1 for both page number and page size, leaving
            // the service to decide what those values mean.
            return await GetCustomersAsync(-1, -1);            
        }

        [HttpGet("{pageNumber:int}/{pageSize:int}")]
        [ProducesResponseType(200, Type = typeof(List<CustomerViewModel>))]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetCustomersAsync(int pageNumber, int pageSize)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                var customers = await this._customerService.GetCustomersAsync(pageNumber, pageSize);
                var viewModels = new List<CustomerViewModel>();
                foreach (var c in customers)
                {
                    var vm = this._mapper.Map<CustomerViewModel>(c);
                    viewModels.Add(vm);
                }
                return Ok(viewModels);
            }
            catch (Exception ex)
            {
                LogError(ex, $"GetCustomersAsync(pageNumber = {pageNumber}, pageSize = {pageSize})");
                return CreateInternalServerError(ex);
            }
        }
       
        /// <summary>
        /// The route has no int constraint, so a non-numeric id fails binding, marks ModelState
        /// invalid and produces a 400 rather than a 404.
        /// </summary>
        [HttpGet("{id}")]
        [ProducesResponseType(200, Type = typeof(CustomerViewModel))]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetCustomerAsync(int id)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                var customer = await this._customerService.GetCustomerByIdAsync(id);
                if (customer == null)
                {
                    return NotFound(id);
                }
                var viewModel = this._mapper.Map<CustomerViewModel>(customer);
                return Ok(viewModel);
            }
            catch (Exception ex)
            {
                LogError(ex, $"GetCustomerAsync(id = {id})");
                return CreateInternalServerError(ex);
            }
        }

        [HttpGet("search/{value}")]
        [ProducesResponseType(200, Type = typeof(List<CustomerViewModel>))]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> SearchAsync(string value)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // A blank or whitespace-only search value returns the full customer list instead
                // of filtering.
                if (string.IsNullOrWhiteSpace(value))
                {
                    return await GetCustomersAsync();
                }
                
                value = value.Trim();

                // The name match ignores case but the account-number match does not: "ab" matches
                // a customer named "Abc Ltd" but not one with account "XAB1".
                var customers = _customerService.Search(c => c.Name.ToLower().Contains(value.ToLower()) || c.AccountNumber.Contains(value));
             
                // A null or empty result is returned as an empty JSON array rather than as 404.
                if (customers == null || customers.Count == 0)
                {
                    return Ok(new List<CustomerViewModel>());
                }

                var viewModels = new List<CustomerViewModel>();
                foreach(var e in customers)
                {
                    var viewModel = _mapper.Map<CustomerViewModel>(e);
                    viewModels.Add(viewModel);
                }
                return Ok(viewModels);
            }
            catch (Exception ex)
            {
                LogError(ex, "SearchAsync(search string = " + value + ")");
                return CreateInternalServerError(ex);
            }
        }

        [HttpPut("{id}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> UpdateCustomerAsync(int id, [FromBody] CustomerEditModel editModel)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                if (editModel == null)
                {
                    return BadRequest("editModel cannot be null.");
                }

                // The id in the URL and the id in the body must agree, so a body cannot redirect
                // the update to a different customer.
                if (id != editModel.Id)
                {
                    return BadRequest("Conflicting customer id in parameter and model data.");
                }

                editModel.Trim();

                var validationResult = await this._editValidator.ValidateAsync(editModel);
                if (validationResult.IsValid)
                {
                    var customer = _mapper.Map<Customer>(editModel);
                    // Looks up the existing row by the id just confirmed to match the URL; a
                    // missing customer gives 404 before any update is tried.
                    var customerInDb = await this._customerService.GetCustomerByIdAsync(customer.Id);
                    if (customerInDb == null)
                    {
                        return NotFound(id);
                    }

                    // The service receives both the stored entity and the incoming values; the
                    // response is mapped from the stored entity, so it shows whatever the service
                    // applied to it.
                    var (success, errors) = await _customerService.UpdateCustomerAsync(customerInDb, customer);
                    if (success)
                    {
                        // The edit model is logged as JSON to record the values the customer was
                        // changed to.
                        LogInfo("Customer with account number = " + customer.AccountNumber + " was updated to " + ToJsonString(editModel));
                        var updatedCustomer = _mapper.Map<CustomerViewModel>(customerInDb);
                        return Ok(updatedCustomer);
                    }
                    else
                    {
                        AddError(errors);
                    }

                    return BadRequest(ModelState);
                }
                else
                {
                    this.AddToModelState(validationResult);

                    return BadRequest(ModelState);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, $"UpdateCustomerAsync(id = {id},{editModel})");
                return CreateInternalServerError(ex);
            }
        }

        [HttpDelete("{id}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> DeleteCustomerAsync(int id)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Zero and negative ids are rejected before any database lookup.
                if (id <= 0)
                {
                    return BadRequest($"Invalid customer id ({id}).");
                }

                var customer = await _customerService.GetCustomerByIdAsync(id);
                if (customer == null)
                {
                    return NotFound(id);
                }

                // The account number is captured before deletion because the follow-up cleanup
                // steps use it.
                var accountNumber = customer.AccountNumber;
                var (success, errors) = await this._customerService.DeleteCustomerAsync(customer);
                if (success)
                {
                    LogInfo("Customer with account number = " + customer.AccountNumber + " was deleted"); 

                    // User accounts are deleted only when the customer had a non-blank account
                    // number; otherwise this step is skipped.
                    if(!string.IsNullOrWhiteSpace(accountNumber))
                    {
                        // Cleanup runs in its own try blocks, so a failure here is logged but
                        // still leaves the response at 204, since the customer row is already
                        // deleted.
                        try
                        {
                            var delUserRslt = await this._accountManager.DeleteUsersByAccountNumberAsync(accountNumber);
                            Log("Delete users by account number (" + accountNumber + ")", delUserRslt);                            
                        }
                        catch (Exception ex)
                        {
                            this.LogError(ex, $"Got exception when delete customer (id = {id})'s users");
                        }
                    }

                    try
                    {
                        // Download history is deleted by customer id, whether or not the user
                        // deletion above succeeded.
                        var delDLHistoryRslt = await this._downloadHistoryService.DeleteCustomerDownloadHistoryAsync(id);
                        Log("Delete customer download history by account number (" + accountNumber + ")", delDLHistoryRslt);
                    }
                    catch (Exception ex)
                    {
                        this.LogError(ex, $"Got exception when delete customer (id = {id})'s download history");
                    }

                    return NoContent();
                }
                else
                {
                    AddError(errors);
                    return BadRequest(ModelState);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, $"DeleteCustomerAsync(id = {id})");
                return CreateInternalServerError(ex);
            }
        }

        [HttpPost("sendUpdateEmails/{customerId}/{productId}")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> SendProductUpdateEmailsAsync(int customerId, int productId, [FromBody]List<string> emails)
        {
            try
            {
                // Logged before any validation; a null list is logged as an empty string rather
                // than throwing.
                LogInfo($"Sending email to {string.Join(';', emails ?? new List<string>())} for customer ({customerId}), product ({productId})");
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                if(emails == null || emails.Count() == 0)
                {
                    return BadRequest("email address is not provided.");
                }

                // Only the first matching subscription is checked; any others for the same
                // customer and product are ignored.
                var subscriptions = await _subscriptionService.GetSubscriptionsAsync(customerId, productId);
                if(subscriptions.Count == 0)
                {
                    return BadRequest($"customer with id = {customerId} has no subscription to product with id = {productId}.");
                }

                var subscription = subscriptions[0];
                if(!subscription.IsActive)
                {
                    return BadRequest($"The subscription for customer with id = {customerId} to product with id = {productId} is not active.");
                }

                // The comparison uses UTC dates only, so a subscription expiring on the current
                // UTC day still passes and is rejected from the next day on.
                if(subscription.ExpirationDate.HasValue)
                {
                    if(subscription.ExpirationDate.Value.Date < System.DateTime.UtcNow.Date)
                    {
                        return BadRequest($"The subscription for customer with id = {customerId} to product with id = {productId} is expired.");
                    }
                }

                // Customer and product come from the first subscription's navigation properties
                // rather than from separate lookups.
                var customer = subscriptions[0].Customer;
                var product = subscriptions[0].Product;

                if(customer.IsDeleted || !customer.IsActive)
                {
                    return BadRequest("Customer (" + customer.AccountNumber + ") is either deleted or not active");
                }

                if(product.IsDeleted || !product.IsActive)
                {
                    return BadRequest("Product (" + product.Code + ") is either deleted or not active");
                }

                var builds = await _productBuildService.GetProductBuildsAsync(productId);
                // Keeps builds that are not deleted, are active, and either never expire or expire
                // today or later in UTC date terms.
                builds = builds.Where(b => !b.IsDeleted && b.IsActive && (b.ExpirationDate == null || b.ExpirationDate.Value.Date >= DateTime.UtcNow.Date)).ToList();

                if (builds.Count() == 0)
                {
                    return BadRequest($"no valid product builds found for product with id = {productId}.");
                }

                // Later expiration dates sort first; builds without an expiration date compare
                // lower than any date, so they come last and are chosen only when no dated build
                // remains.
                var buildList = builds.OrderByDescending(x => x.ExpirationDate).ToList();

                // The base URL feeds both the logo link and the portal link in the template, so it
                // depends on GetScheme's proxy override.
                string baseUrl = GetBaseUrl();
                string logoBraritor = baseUrl + "/assets/images/logo_braritor.png";
                // Only the first build after sorting supplies the description, version and
                // expiration shown in the email.
                string messageContent = EmailTemplates.GetProductUpdateEmail(buildList[0].Description, buildList[0].Version, buildList[0].ExpirationDate, logoBraritor, baseUrl);

                // Collects the addresses whose send failed, separated by semicolons, for the log
                // and the error response.
                var sb = new System.Text.StringBuilder();
                foreach (var email in emails)
                {
                    // Each address gets its own message, so recipients do not see one another's
                    // addresses, and one failure does not stop later sends.
                    var message = new Message(new List<string>() { email }, _productUpdateEmailSubject, messageContent, isHtml: true);
                    var (success, sendError) = await this._emailSender.SendEmailAsync(message);
                    if(!success)
                    {
                        LogError($"SendProductUpdateEmailsAsync(productId = {productId}, emails = {string.Join(';', emails)}) failed and errors are {sendError}");
                        if(sb.Length == 0)
                        {
                            sb.Append(email);
                        }
                        else
                        {
                            sb.Append(";" + email);
                        }                      
                    }
                }

                // Any failed address makes the whole call return 400 listing those addresses, even
                // though messages to the other addresses have already been sent.
                if (sb.Length > 0)
                {
                    LogError($"Sending email to {string.Join(';', emails)} for customer ({customer.AccountNumber}, {customer.Name}), product ({product.Code}) failed for {sb.ToString()}");
                    return BadRequest("failed to send email to " + sb.ToString());
                }
                else
                {
                    LogInfo($"Sending email to {string.Join(';', emails)} for customer ({customer.AccountNumber}, {customer.Name}), product ({product.Code}) succeeded");
                    return Ok();
                }
                
            }
            catch (Exception ex)
            {
                LogError(ex, $"SendProductUpdateEmailsAsync(customerId = {customerId}, productId = {productId}, emails = {string.Join(';', emails ?? new List<string>())})");
                return CreateInternalServerError(ex);
            }
        }
    }
}
