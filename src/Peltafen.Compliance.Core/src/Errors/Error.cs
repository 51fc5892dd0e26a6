using System.Collections.Generic;

namespace Peltafen.Compliance.Errors
{
    /// <summary>
    /// An error as the API returns it: a code, the target it concerns, a message and nested
    /// details (one entry per inner cause).
    /// </summary>
    public class Error
    {
        public string Code { get; set; }

        public string Target { get; set; }

        public string Message { get; set; }

        public ErrorCollection Details { get; set; } = new ErrorCollection();

        /// <summary>
        /// The HTTP status the error stands for, where the answer carries it in its body (the Ldi
        /// API's Evaluate); not written when unset.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? HttpCode { get; set; }

        /// <summary>
        /// The error's own code within <see cref="Code"/>'s kind; not written when unset.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SubCode { get; set; }

        // The errors Evaluate (Ldi API) answers with; each read gives a new instance.
        public static Error API_TENANT_NOT_FOUND => new Error { Code = nameof(API_TENANT_NOT_FOUND), HttpCode = 404, SubCode = "TenantNotFound", Message = "There is no tenant with the given tenancy name." };

        public static Error API_TENANT_NOT_ACTIVE => new Error { Code = nameof(API_TENANT_NOT_ACTIVE), HttpCode = 403, SubCode = "TenantNotActive", Message = "The tenant is not active." };

        public static Error API_LDI_SERVICE_NOTENABLED => new Error { Code = nameof(API_LDI_SERVICE_NOTENABLED), HttpCode = 403, SubCode = "LdiServiceNotEnabled", Message = "The Ldi evaluation service is not enabled for the tenant: it must be the caller's own, with the features Ldi.SaaSApi and Ldi.SaaSApi.Compliance, and the sources search settings must be set." };

        public static Error GRAPE_NOT_VALID_CONFIGURATION => new Error { Code = nameof(GRAPE_NOT_VALID_CONFIGURATION), HttpCode = 400, SubCode = "InvalidConfiguration", Message = "The search configuration can't evaluate: it was not found, or the tenant's monthly evaluation limit is reached." };

        public static Error API_LDI_SERVICE_CONFIG_NOT_FOUND => new Error { Code = nameof(API_LDI_SERVICE_CONFIG_NOT_FOUND), HttpCode = 404, SubCode = "ConfigurationSourcesNotFound", Message = "The search configuration was not found or names no sources." };
    }

    /// <summary>
    /// The details of an <see cref="Error"/>.
    /// </summary>
    public class ErrorCollection : List<Error>
    {
    }
}
