/*
 * Provides the shared helpers that the API controllers inherit: turning exceptions into HTTP 500
 * results, copying errors into ModelState, writing log entries tagged with the calling user's
 * name, and working out the caller's IP and the public base URL. The protected fields are not set
 * here; a derived controller assigns them, usually in its constructor, before any helper that
 * reads them runs. The logging helpers read _logger and _userName, and GetScheme reads _config and
 * _hostEnvironment. GetBaseUrl depends on GetScheme, which can override the request's scheme from
 * configuration when the app runs behind a reverse proxy on a non-Windows production host.
 */
using AutoMapper;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;

namespace Braritor.DownloadPortal.Web.Controllers
{
    public abstract class BaseController : ControllerBase
    {
        /// <summary>
        /// Shared state for the helpers below; each derived controller must assign the fields it
        /// relies on, since nothing here initialises them.
        /// </summary>
        protected IMapper _mapper;
        protected ILogger _logger;
        protected string _userId;
        /// <summary>
        /// Appended to every log line; when null, string concatenation leaves the line ending in "
        /// by ".
        /// </summary>
        protected string _userName;
        protected IConfiguration _config;
        protected IHostEnvironment _hostEnvironment;
        protected IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// Returns the exception message as the response body with status 500; with
        /// addSupportMessage the message gets a sentence asking the caller to contact support.
        /// </summary>
        protected ObjectResult CreateInternalServerError(Exception e, bool addSupportMessage = false)
        {
            var er = new ObjectResult(addSupportMessage ? e.Message + ". Please contact support@portal-support.example." : e.Message);
            er.StatusCode = 500;
            return er;
        }

        /// <summary>
        /// Adds each message under the same ModelState key; an empty key makes them model-level
        /// rather than property-level errors.
        /// </summary>
        protected void AddError(IEnumerable<string> errors, string key = "")
        {
            foreach (var e in errors)
            {
                AddError(e, key);
            }
        }

        protected void AddError(string error, string key = "")
        {
            ModelState.AddModelError(key, error);
        }

        protected void LogError(Exception ex, string message)
        {
            _logger.LogError(ex, message + " by " + _userName);
        }

        protected void LogError(string message)
        {
            _logger.LogError(message + " by " + _userName);
        }

        protected void LogInfo(string message)
        {
            _logger.LogInformation(message + " by " + _userName);
        }

        /// <summary>
        /// Takes the (success, count, errors) tuple returned by bulk operations; a success with
        /// count 0 logs nothing, and a failure logs the errors joined with commas.
        /// </summary>
        protected void Log(string operation, (bool success, int count, string[] errors) rslt)
        {
            if (rslt.success)
            {
                if (rslt.count > 0)
                {
                    _logger.LogInformation($"{operation}: {rslt.count} records, by ({_userName})");
                }
            }
            else
            {
                _logger.LogError($"{operation} failed - {string.Join(',', rslt.errors)}, by ({_userName})");
            }
        }

        /// <summary>
        /// Copies FluentValidation failures into ModelState keyed by property name, so
        /// BadRequest(ModelState) reports them per field.
        /// </summary>
        protected void AddToModelState(ValidationResult result)
        {
            foreach (var eachError in result.Errors)
            {
                ModelState.AddModelError(eachError.PropertyName, eachError.ErrorMessage);
            }
        }

        protected string ToJsonString(object obj)
        {
            return JsonSerializer.Serialize(obj);
        }

        protected string GetScheme(HttpRequest request)
        {
            string scheme = request.Scheme;
            // Only a non-Windows production host reads the override; anywhere else, or with no
            // host environment, the request's own scheme is kept.
            if (!OperatingSystem.IsWindows() && _hostEnvironment != null && _hostEnvironment.IsProduction())
            {
                var schemeCfg = _config["NonWindowReverseProxyScheme"];
                LogInfo("GetScheme(): schemeCfg=" + schemeCfg);
                if (!string.IsNullOrWhiteSpace(schemeCfg))
                {
                    // The check ignores case but the configured casing is kept: "HTTPS" passes and
                    // is returned as "HTTPS", while a value such as "ftp" is ignored.
                    if (schemeCfg.ToLower() == "http" || schemeCfg.ToLower() == "https")
                    {
                        scheme = schemeCfg;
                    }
                }
            }
            LogInfo($"GetScheme(): isWindow={OperatingSystem.IsWindows()}, isProduction={_hostEnvironment != null && _hostEnvironment.IsProduction()}, HttpRequest.Scheme={request.Scheme}, returned scheme={scheme}");

            return scheme;
        }

        protected string GetIp()
        {
            // IPv4-mapped IPv6 addresses are converted so an IPv4 client is reported in dotted
            // form rather than as "::ffff:a.b.c.d".
            var ipAddr = HttpContext.Connection.RemoteIpAddress;
            if(ipAddr != null)
            {
                if (ipAddr.IsIPv4MappedToIPv6)
                {
                    ipAddr = ipAddr.MapToIPv4();
                }
            }

            var ip = ipAddr != null ? ipAddr.ToString() : null;
            // A loopback IPv6 caller is replaced by the second address of this host's DNS entry; a
            // host with fewer than two addresses keeps "::1".
            if (ip == "::1")
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                ip = host.AddressList.ElementAtOrDefault(1)?.ToString() ?? ip;
            }

            return ip;
        }

        protected string GetBaseUrl()
        {
            return $"{GetScheme(Request)}://{Request.Host}{Request.PathBase}";
        }
    }
}
