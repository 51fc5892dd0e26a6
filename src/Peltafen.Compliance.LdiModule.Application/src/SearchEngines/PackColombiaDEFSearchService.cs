/*
 * Looks up one identity number against a configured HTTP endpoint and returns the parsed DTO. The
 * constructor fixes the endpoint settings and a User-Agent value. Each call then builds a GET with
 * the escaped number as its only query parameter, sends it, maps the status code to a
 * StatusCodeException, and deserializes a 200 body with Newtonsoft.Json. Three stopwatch events
 * report the stages in order. The catch blocks sort every failure inside the try into a
 * passed-through status, a 502 or a 500.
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
  /// <summary>
  /// Client for the DEF lookup by identity number alone; its request, timing and error mapping
  /// follow the same pattern as the CCR client.
  /// </summary>
  internal sealed class PackColombiaDEFSearchService
  {
    /// <summary>
    /// Written into the Target of every Error this class builds, so a caller can tell which lookup
    /// produced it.
    /// </summary>
    private const string Target = "PackColombiaDEFSearchService";
    private const string UserAgentHeader = "User-Agent";

    private readonly ILogger _logger;
    private readonly ILocalizationManager _lm;
    /// <summary>
    /// Only BaseUri is read, and it must be absolute: new Uri(url) rejects a relative value with
    /// UriFormatException, which ends as a 500.
    /// </summary>
    private readonly ExternalServiceEndpoint _settings;
    /// <summary>
    /// Built once per instance from the namespace-qualified type name, a slash and the assembly
    /// version, and sent with every request.
    /// </summary>
    private readonly string _userAgent;

    public PackColombiaDEFSearchService(
      ILogger logger,
      ILocalizationManager localizationManager,
      ExternalServiceEndpoint settings)
    {
      // Each dependency is checked here, so a missing one fails at construction instead of on the
      // first lookup.
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
      _settings = settings ?? throw new ArgumentNullException(nameof(settings));
      _userAgent = string.Format("{0}/{1}", GetType().FullName, GetType().Assembly.GetName().Version);
    }

    /// <summary>
    /// Each handler receives the whole milliseconds of one stage, and with no subscribers the
    /// ?.Invoke calls do nothing. Handlers run synchronously inside the try, so a handler that
    /// throws an ordinary exception turns the call into a 500.
    /// </summary>
    public event StopwatchEventHandler PreparationDuration;
    public event StopwatchEventHandler GatewayDuration;
    public event StopwatchEventHandler ProcessDuration;

    /// <summary>
    /// Resolves a key from the Ldi localization source and serves both the argument message and the
    /// Error messages.
    /// </summary>
    private string L(string name)
    {
      return _lm.GetString("Ldi", name);
    }

    /// <summary>
    /// The identity number must be non-blank; the ArgumentException is raised outside the try
    /// block, so callers receive it unwrapped.
    /// </summary>
    public async Task<PackColombiaDEFDto> GetPackColombiaDEFAsync(string identificacion)
    {
      // Whitespace-only input counts as blank, so "  " is rejected the same way as null.
      if (string.IsNullOrWhiteSpace(identificacion))
      {
        throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
      }
      // Passed as the third StatusCodeException argument on every wrapped failure, naming this
      // type and method.
      var src = GetType().FullName + ".GetPackColombiaDEFAsync";
      // Remains null for any failure before a 200 body is read.
      string responseContent = null;
      try
      {
        // One stopwatch serves all three stages. It is reset between them so that each event
        // carries only its own stage's time.
        var stw = new Stopwatch();
        stw.Start();

        // Trailing slash removed before appending the query; a null BaseUri makes new Uri throw,
        // which is reported as 500.
        var url = _settings.BaseUri?.Trim().TrimEnd('/');
        // EscapeDataString percent-encodes reserved characters, so an input of "12 34" is sent as
        // identificacion=12%2034, and an '&' inside the number cannot start a new parameter.
        url += $"?identificacion={Uri.EscapeDataString(identificacion)}";
        // Only the base URI is logged, so the identity number in the query does not reach the log.
        _logger.Info("ServiceRequest -> " + _settings.BaseUri?.Trim().TrimEnd('/'));
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(url));

        request.Headers.Add(UserAgentHeader, _userAgent);
        request.Headers.Add("x-api-key", "YOUR_API_KEY");
        stw.Stop();

        PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
        stw.Reset();
        stw.Start();

        // One HttpClient per call, disposed along with the response.
        using (var client = new HttpClient())
        using (var response = await client.SendAsync(request))
        {
          // Gateway time covers SendAsync, which by default also buffers the response body before
          // it returns.
          stw.Stop();

          GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

          // Only 404 and 400 get localized messages; any other status that is not 200 passes
          // through with its own code and the raw body.
          if (response.StatusCode == HttpStatusCode.NotFound)
          {
            var error = new Error()
            {
              Code = "NotFound",
              Target = Target,
              Message = L("Ldi.SearchEngine.NotFoundDEF")
            };
            // The localized not-found text replaces whatever body the service sent.
            throw new StatusCodeException(error, (int)HttpStatusCode.NotFound, src);
          }

          if (response.StatusCode == HttpStatusCode.BadRequest)
          {
            var error = new Error()
            {
              Code = "BadRequest",
              Target = Target,
              Message = L("Ldi.SearchEngine.BadRequestDEF")
            };
            throw new StatusCodeException(error, (int)HttpStatusCode.BadRequest, src);
          }

          // For example, a 503 becomes a StatusCodeException carrying 503, with the server's
          // reason phrase as the message and the body in a ResponseContent detail. If reading that
          // body throws, the call ends as a 500 instead.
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
          // Assigned before parsing, so the 502 path always has the body to report.
          responseContent = content;
          // A literal "null" body yields a null DTO rather than an error.
          var result = JsonConvert.DeserializeObject<PackColombiaDEFDto>(responseContent);
          stw.Stop();

          ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

          return result;
        }
      }
      catch (StatusCodeException)
      {
        // Rethrows the 404, 400 and other status exceptions unchanged. Without this catch, the
        // general handler below would rewrap them as 500.
        throw;
      }
      catch (JsonException e)
      {
        // Newtonsoft's reader and serialization errors derive from JsonException, so a body that
        // is not JSON but comes with a 200 lands here as a 502.
        var error = new Error
        {
          Code = "InvalidSearchEngineResponse",
          Target = Target,
          Message = L("Ldi.SearchEngine.InvalidResponse"),
          Details = new ErrorCollection()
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
              // Network failures, timeouts, URI errors and handler exceptions all reach this
              // block. The exception's full type name becomes the detail code, for example
              // System.Net.Http.HttpRequestException for a refused connection or
              // System.Threading.Tasks.TaskCanceledException for a timeout.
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
        throw new StatusCodeException(error, 500, src);
      }
    }
  }
}
