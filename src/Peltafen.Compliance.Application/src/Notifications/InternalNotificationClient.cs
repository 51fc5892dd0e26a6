/*
 * Posts a worker notification as JSON to the internal notification endpoint below a base address
 * and turns any non-200 reply into an exception. The constructor fixes the base address, logger
 * and a User-Agent built from a prefix and the assembly version. SendNotificationAsync builds the
 * URL, logs and sends the payload, and tries to read an error body on failure. Caller cancellation
 * and StatusCodeException propagate as they are, and any other failure is wrapped in
 * PeltafenComplianceException.
 */
using Castle.Core.Logging;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.Notifications
{
    public class InternalNotificationClient
    {
        private const string UserAgentHeaderName = "User-Agent";
        private const string UserAgentPrefix = "Peltafen.Compliance.Notifications.InternalNotificationClient/";

        public InternalNotificationClient(
            Uri baseUri,
            ILogger logger)
        {
            BaseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // The version comes from the assembly of the runtime type, so a subclass in another
            // assembly reports its own version.
            _userAgent = $"{UserAgentPrefix}{GetType().Assembly.GetName().Version}";
        }

        public Uri BaseUri { get; }

        public async Task SendNotificationAsync(
            Dto.WorkerNotificationData notification,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (notification == null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            var baseUriString = BaseUri.AbsoluteUri;
            // A trailing slash is added so the relative path is appended: for a base ending in
            // /svc, the slash keeps svc in the result instead of the relative path replacing it.
            var getMonthAttestationUri = new Uri(new Uri(baseUriString + (baseUriString.EndsWith("/") ? "" : "/")),
                    "api/internals/notifications/v1/SendWorkerNotifications")
                .ToString();
            var serializedData = notification.SerializeToJson();
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(getMonthAttestationUri))
            {
                Content = new StringContent(serializedData, Encoding.UTF8, "application/json")
            };
            httpRequestMessage.Headers.Add(UserAgentHeaderName, _userAgent);

            _logger.Debug($"Sending notification throught: {getMonthAttestationUri}");
            // The whole serialized payload, including message and user ids, is written to the
            // debug log.
            _logger.Debug($"                 Notification: {serializedData}");

            try
            {
                // A new HttpClient is created and disposed for each call, together with the
                // response.
                using (var client = new HttpClient())
                using (var response = await client.SendAsync(httpRequestMessage, cancellationToken))
                {
                    // Only 200 counts as success, so any other status, including other 2xx codes,
                    // throws.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        string contentString = await response.Content.ReadAsStringAsync(cancellationToken);
                        // An empty body, or one that is not valid JSON, ends in the generic
                        // "Unsuccessfull status code!" error with the same status.
                        if (contentString.IsPresent())
                        {
                            try
                            {
                                // Web defaults read the endpoint's JSON error; the
                                // StatusCodeException thrown here is not caught by the
                                // JsonException handler and leaves the method.
                                throw new StatusCodeException(
                                    JsonSerializer.Deserialize<Error>(contentString, _serializerOptions),
                                    (int)response.StatusCode);
                            }
                            catch (JsonException)
                            {
                                throw new StatusCodeException(new Error { Message = "Unsuccessfull status code!" },
                                    (int)response.StatusCode);
                            }
                        }

                        throw new StatusCodeException(new Error { Message = "Unsuccessfull status code!" },
                            (int)response.StatusCode);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Rethrown only when the caller's token was cancelled; other cancellations, such
                // as client timeouts, fall to the generic wrapper below.
                throw;
            }
            catch (StatusCodeException)
            {
                // Keeps status-code errors from being wrapped by the catch-all below.
                throw;
            }
            catch (Exception e)
            {
                // Only the message text is kept; the inner exception and its stack trace are not
                // attached.
                throw new PeltafenComplianceException($"Failed to send notification: {e.Message}");
            }
        }

        private readonly ILogger _logger;
        private readonly string _userAgent;

        private readonly JsonSerializerOptions _serializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }
}
