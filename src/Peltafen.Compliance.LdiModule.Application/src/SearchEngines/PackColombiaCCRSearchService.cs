/*
 * Fetches a CCR pack for an identification number and its issue date from an HTTP endpoint set in
 * configuration, and deserializes the JSON reply into a PackColombiaCCRDto. The single async
 * method builds the query URL, sends a GET, maps each non-OK status to a StatusCodeException
 * carrying an Error tree, and turns JSON or other failures into 502 or 500 errors. Three stopwatch
 * events let subscribers time preparation, the gateway round trip and response processing.
 */
using Abp.Localization;
using Castle.Core.Logging;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Search;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
  internal sealed class PackColombiaCCRSearchService
  {
    private const string Target = "PackColombiaCCRSearchService";
    private const string UserAgentHeader = "User-Agent";

    private readonly ILogger _logger;
    private readonly ILocalizationManager _lm;
    private readonly ExternalServiceEndpoint _settings;
    private readonly string _userAgent;

    public PackColombiaCCRSearchService(
      ILogger logger,
      ILocalizationManager localizationManager,
      ExternalServiceEndpoint settings)
    {
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
      _settings = settings ?? throw new ArgumentNullException(nameof(settings));
      // Yields the full type name, a slash and the assembly version, and is sent as the User-Agent
      // header on each request.
      _userAgent = string.Format("{0}/{1}", GetType().FullName, GetType().Assembly.GetName().Version);
    }

    public event StopwatchEventHandler PreparationDuration;
    public event StopwatchEventHandler GatewayDuration;
    public event StopwatchEventHandler ProcessDuration;

    /// <summary>
    /// Resolves a message key from the "Ldi" localization source.
    /// </summary>
    private string L(string name)
    {
      return _lm.GetString("Ldi", name);
    }

    public async Task<PackColombiaCCRDto> GetPackColombiaCCRAsync(string identificacion, string fecha_expedicion)
    {
      if (string.IsNullOrWhiteSpace(identificacion))
      {
        throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
      }

      if (string.IsNullOrWhiteSpace(fecha_expedicion))
      {
        throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": fecha_expedicion");
      }
      // Passed as the source of every StatusCodeException the method throws.
      var src = GetType().FullName + ".GetPackColombiaCCRAsync";
      // Stays null until the body is read on success, so the error details record the body only
      // for a JSON failure.
      string responseContent = null;
      try
      {
        var stw = new Stopwatch();
        stw.Start();

        // A trailing slash is trimmed so the query attaches directly: a base ending in "/ccr/"
        // becomes ".../ccr?identificacion=...". A null BaseUri leaves only the query string, and
        // the Uri constructor then throws, which surfaces as a 500.
        var url = _settings.BaseUri?.Trim().TrimEnd('/');
        url += $"?identificacion={Uri.EscapeDataString(identificacion)}";
        url += $"&fecha_expedicion={Uri.EscapeDataString(fecha_expedicion)}";
        // Logs just the base address, so the two query values are not written to the log.
        _logger.Info("ServiceRequest -> " + _settings.BaseUri?.Trim().TrimEnd('/'));
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(url));

        request.Headers.Add(UserAgentHeader, _userAgent);
        request.Headers.Add("x-api-key", "YOUR_API_KEY");
        stw.Stop();

        // Covers only URL building and headers. The stopwatch is reset before reuse, so each event
        // reports its own phase.
        PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
        stw.Reset();
        stw.Start();

        using (var client = new HttpClient())
        using (var response = await client.SendAsync(request))
        {
          stw.Stop();

          // Raised before the status check, so subscribers get gateway timing even for a 404, 400
          // or other failing status.
          GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

          if (response.StatusCode == HttpStatusCode.NotFound)
          {
            var error = new Error()
            {
              Code = "NotFound",
              Target = Target,
              Message = L("Ldi.SearchEngine.NotFoundCCR")
            };
            throw new StatusCodeException(error, (int)HttpStatusCode.NotFound, src);
          }

          if (response.StatusCode == HttpStatusCode.BadRequest)
          {
            var error = new Error()
            {
              Code = "BadRequest",
              Target = Target,
              Message = L("Ldi.SearchEngine.BadRequestCCR")
            };
            throw new StatusCodeException(error, (int)HttpStatusCode.BadRequest, src);
          }

          // Any status other than 200, including other 2xx codes, counts as a failure. A 503, for
          // example, throws with status 503, the reason phrase, and the response body as a detail.
          if (response.StatusCode != HttpStatusCode.OK)
          {
            var error = new Error()
            {
              Code = "UnsuccessfullSearchEngineResponse",
              Target = Target,
              Message = response.ReasonPhrase,
              Details = new ErrorCollection()
              {
                new Error()
                {
                  Code = "ResponseContent",
                  Target = Target,
                  Message = await response.Content.ReadAsStringAsync()
                }
              }
            };
            throw new StatusCodeException(error, (int)response.StatusCode, src);
          }

          stw.Reset();
          stw.Start();

          var content = await response.Content.ReadAsStringAsync();
          responseContent = content;
          // A body of "null" deserializes to a null result, which is returned without error.
          var result = JsonConvert.DeserializeObject<PackColombiaCCRDto>(responseContent);
          stw.Stop();

          ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

          return result;
        }
      }
      catch (StatusCodeException)
      {
        // Rethrown unchanged so the general catch below does not rewrap status errors as 500.
        throw;
      }
      catch (JsonException e)
      {
        var error = new Error
        {
          Code = "InvalidSearchEngineResponse",
          Target = Target,
          Message = L("Ldi.SearchEngine.InvalidResponse"),
          Details = new ErrorCollection
          {
            new Error()
            {
              Code = "JsonException",
              Target = Target,
              Message = e.Message
            },
            new Error()
            {
              Code = "ResponseContent",
              Target = Target,
              Message = responseContent
            }
          }
        };
        // A body that is not valid JSON for the DTO becomes a 502. The exception message and the
        // raw body are kept as details.
        throw new StatusCodeException(error, 502, src);
      }
      catch (Exception r)
      {
        var error = new Error()
        {
          Code = "InternalServerError",
          Target = Target,
          Message = L("Ldi.InternalServerError"),
          Details = new ErrorCollection()
          {
            new Error()
            {
              Code = r.GetType().FullName,
              Target = Target,
              Message = r.Message
            },
            new Error()
            {
              Code = "ResponseContent",
              Target = Target,
              Message = responseContent
            }
          }
        };
        // Anything else, such as network or URI errors, becomes a 500 that records the exception
        // type name and message.
        throw new StatusCodeException(error, 500, src);
      }
    }
  }
}
