/*
 * After an action runs, a System.Text.Json output formatter using web defaults and
 * LdiHitV1JsonConverter is added to its object result, so that result's serialization can use the
 * converter; other result types are left unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Formatters;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Peltafen.Compliance.LdiModule.Api
{
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
    public class LdiHitV1Attribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(ActionExecutedContext context)
        {
            if (context.Result is ObjectResult response)
            {
                // A fresh options instance is built for each response.
                var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { TypeInfoResolver = new DefaultJsonTypeInfoResolver() };
                options.Converters.Add(new LdiHitV1JsonConverter());
                response.Formatters.Add(new SystemTextJsonOutputFormatter(options));
            }
        }
    }
}
