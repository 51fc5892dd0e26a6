/*
 * Validates an internal worker-notification request, turns its user ids into user identifiers
 * under the request's tenant, and publishes one message notification to them. Automatic unit of
 * work is switched off for the action, so the method opens its own unit of work, sets the tenant
 * and completes it after publishing. Failures become JSON error bodies: validation errors give 400
 * with one detail per inner error, StatusCodeException keeps its own status and error, and
 * anything else goes through InternalServerError.
 */
using Abp;
using Abp.Domain.Uow;
using Abp.Notifications;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.Notifications
{
    /// <summary>
    /// InternalNotificationClient posts to this route plus SendWorkerNotifications, so a change
    /// here must be matched in the client's relative path.
    /// </summary>
    [Route("api/internals/notifications/v1")]
    [Produces("application/json")]
    [Abp.Web.Models.DontWrapResult]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class InternalNotificationApiApplicationService
        : ComplianceAppServiceBase
    {
        /// <summary>
        /// Same path as the route; it prefixes the Target of every error body and every log message
        /// below.
        /// </summary>
        private const string TargetPrefix = "api/internals/notifications/v1/";

        private readonly INotificationPublisher _notificationPublisher;

        public InternalNotificationApiApplicationService(
            INotificationPublisher notificationPublisher)
        {
            _notificationPublisher = notificationPublisher;
        }

        /// <summary>
        /// With the automatic unit of work disabled, the explicit Begin below is the only unit of
        /// work, which lets the tenant be set before publishing.
        /// </summary>
        [UnitOfWork(IsDisabled = true)]
        [HttpPost("SendWorkerNotifications")]
        public async Task<IActionResult> SendWorkerNotifications(Dto.WorkerNotificationData notification)
        {
            try
            {
                // A null or empty list is rejected here and surfaces as a 400 from the
                // ValidationException catch.
                if (notification.UserIds == null || notification.UserIds.Length == 0)
                {
                    throw new ValidationException("Missing UserIds.");
                }

                if (string.IsNullOrWhiteSpace(notification.Message))
                {
                    throw new ValidationException("Missing Message.");
                }

                var userIdentifiers = new UserIdentifier[notification.UserIds.Length];

                for (int i = 0; i < notification.UserIds.Length; i++)
                {
                    // A TenantId of zero or less becomes a null tenant; for example TenantId 0
                    // with UserIds [5, 7] yields two identifiers, both with a null tenant.
                    userIdentifiers[i] = new UserIdentifier(notification.TenantId > 0 ? notification.TenantId : null,
                        notification.UserIds[i]);
                }

                var data = new MessageNotificationData(notification.Message);

                // The downloadUrl key is added only when a URL is present, so receivers see it
                // only then.
                if (StringExtensions.IsPresent(notification.DownloadUrl))
                {
                    data["downloadUrl"] = notification.DownloadUrl;
                }

                // The tenant uses the same zero-or-less-to-null rule as the identifiers, and
                // CompleteAsync runs before either scope is disposed, so completion happens while
                // the tenant is still set.
                using (var uow = UnitOfWorkManager.Begin())
                using (UnitOfWorkManager.Current.SetTenantId(notification.TenantId > 0 ? notification.TenantId : null))
                {
                    await _notificationPublisher.PublishAsync(notification.NotificationName,
                        data,
                        severity: notification.Severity,
                        userIds: userIdentifiers);

                    await uow.CompleteAsync();
                }

                return new OkResult();
            }
            catch (ValidationException ex)
            {
                Logger.Warn($"{TargetPrefix}SendWorkerNotifications failed with ValidationException", ex);

                var error = new Error
                {
                    Code = nameof(ValidationException),
                    Target = $"{TargetPrefix}SendWorkerNotifications",
                    Message = ex.Message
                };

                // Each inner validation error becomes a detail entry with the same code and
                // target, and its own message.
                ex.Errors.ForEach(err => error.Details.Add(new Error
                {
                    Code = nameof(ValidationException),
                    Target = $"{TargetPrefix}SendWorkerNotifications",
                    Message = err.Message
                }));

                return new ObjectResult(error)
                {
                    StatusCode = StatusCodes.Status400BadRequest
                };
            }
            catch (StatusCodeException ex)
            {
                // The exception's own error object and status code are passed to the caller
                // unchanged.
                Logger.Warn($"{TargetPrefix}SendWorkerNotifications failed with StatusCodeException", ex);

                return new ObjectResult(ex.Error)
                {
                    StatusCode = ex.StatusCode
                };
            }
            catch (Exception e)
            {
                // Anything unexpected is logged at error level and answered by the base class's
                // internal-server-error helper.
                Logger.Error($"{TargetPrefix}SendWorkerNotifications failed!", e);

                return InternalServerError($"{TargetPrefix}SendWorkerNotifications", e);
            }
        }
    }
}
