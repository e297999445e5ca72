/*
 * Probes one URL with a GET through a client from the factory and maps the outcome to a health
 * result.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Braritor.DownloadPortal.Web.Health
{
    /// <summary>
    /// Healthy when the URL answers with a success status.
    /// </summary>
    public class ApiHealthCheck : IHealthCheck
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly string _url;

        public ApiHealthCheck(IHttpClientFactory httpClientFactory, string url)
        {
            _httpClientFactory = httpClientFactory;
            _url = url;
        }

        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            try
            {
                using var response = await _httpClientFactory.CreateClient().GetAsync(_url, cancellationToken);
                // A non-success status reports the registration's failure status with the code;
                // for example, a 503 answer gives the URL followed by "answered 503".
                return response.IsSuccessStatusCode
                    ? HealthCheckResult.Healthy()
                    : new HealthCheckResult(context.Registration.FailureStatus, $"{_url} answered {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                // Timeouts, connection errors and cancellation also report the failure status,
                // carrying the exception.
                return new HealthCheckResult(context.Registration.FailureStatus, ex.Message, ex);
            }
        }
    }
}
