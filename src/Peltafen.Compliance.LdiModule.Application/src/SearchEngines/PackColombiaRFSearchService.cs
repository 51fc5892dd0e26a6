/*
 * Queries the RF service for one identity number, together with a person type and an
 * identification type, and returns the matches as an array. Each call builds a GET URL from the
 * trimmed base URI and three escaped query parameters, attaches User-Agent and API key headers,
 * and sends it on a new HttpClient. Status codes are mapped to StatusCodeException before any
 * parsing. A 200 body is then deserialized as a JSON array. Three duration events mark the stages,
 * and the catch chain sorts remaining failures into 502 for bad JSON and 500 for everything else.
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
  /// Client for the RF lookup. It returns an array, so the body must be a JSON array or the call
  /// ends in a 502.
  /// </summary>
  internal sealed class PackColombiaRFSearchService
  {
    /// <summary>
    /// The Target value on every Error this class raises.
    /// </summary>
    private const string Target = "PackColombiaRFSearchService";
    private const string UserAgentHeader = "User-Agent";

    private readonly ILogger _logger;
    private readonly ILocalizationManager _lm;
    /// <summary>
    /// Only BaseUri is used. After trimming it must form an absolute URI with the query, or new Uri
    /// throws and the call ends as a 500.
    /// </summary>
    private readonly ExternalServiceEndpoint _settings;
    /// <summary>
    /// Computed once from the type's full name and its assembly version, separated by '/'.
    /// </summary>
    private readonly string _userAgent;

    public PackColombiaRFSearchService(
      ILogger logger,
      ILocalizationManager localizationManager,
      ExternalServiceEndpoint settings)
    {
      // Constructor checks make a missing dependency fail when the service is created.
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
      _settings = settings ?? throw new ArgumentNullException(nameof(settings));
      _userAgent = string.Format("{0}/{1}", GetType().FullName, GetType().Assembly.GetName().Version);
    }

    /// <summary>
    /// Raised in this order on a successful call. Each handler receives one stage's whole
    /// milliseconds and runs synchronously, so an exception it throws becomes a 500 through the
    /// general catch.
    /// </summary>
    public event StopwatchEventHandler PreparationDuration;
    public event StopwatchEventHandler GatewayDuration;
    public event StopwatchEventHandler ProcessDuration;

    private string L(string name)
    {
      // Localized messages for arguments and errors are all read from the Ldi source.
      return _lm.GetString("Ldi", name);
    }

    /// <summary>
    /// The optional arguments default to "natural" and "cc". They are not checked, so a null value
    /// makes Uri.EscapeDataString throw inside the try block, which is reported as 500, not as an
    /// ArgumentException.
    /// </summary>
    public async Task<PackColombiaRFDto[]> GetPackColombiaRFAsync(string identificacion,string tipo_persona="natural",string tipo_identificacion="cc")
    {
      if (string.IsNullOrWhiteSpace(identificacion))
      {
        // Only identificacion is validated here. Blank or whitespace-only input fails before any
        // timing or request work.
        throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
      }


      // Stored in each StatusCodeException to identify this method.
      var src = GetType().FullName + ".GetPackColombiaRFAsync";
      // Null for any failure before a 200 body is read.
      string responseContent = null;
      try
      {
        // A single stopwatch times all three stages and is reset between them.
        var stw = new Stopwatch();
        stw.Start();
        var url = _settings.BaseUri?.Trim().TrimEnd('/');
        url += $"?identificacion={Uri.EscapeDataString(identificacion)}";
        // With the defaults, GetPackColombiaRFAsync("123") sends
        // ?identificacion=123&tipo_persona=natural&tipo_identificacion=cc. Each value is
        // percent-encoded, so a space becomes %20.
        url += $"&tipo_persona={Uri.EscapeDataString(tipo_persona)}";
        url += $"&tipo_identificacion={Uri.EscapeDataString(tipo_identificacion)}";
        // The query, including the identity number, is left out of the log line.
        _logger.Info("ServiceRequest -> " + _settings.BaseUri?.Trim().TrimEnd('/'));
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(url));

        request.Headers.Add(UserAgentHeader, _userAgent);
        request.Headers.Add("x-api-key", "YOUR_API_KEY");
        stw.Stop();

        PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
        stw.Reset();
        // Timing restarts so that the gateway figure excludes URL and header preparation.
        stw.Start();

        // The client is created and disposed on every call.
        using (var client = new HttpClient())
        using (var response = await client.SendAsync(request))
        {
          // Covers SendAsync, which by default returns only after buffering the full response
          // body.
          stw.Stop();

          GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

          // 404 and 400 map to localized messages; other non-200 codes pass through with the raw
          // body.
          if (response.StatusCode == HttpStatusCode.NotFound)
          {
            var error = new Error()
            {
              Code = "NotFound",
              Target = Target,
              Message = L("Ldi.SearchEngine.NotFoundRF")
            };
            // The localized RF not-found text replaces any upstream body.
            throw new StatusCodeException(error, (int)HttpStatusCode.NotFound, src);
          }

          if (response.StatusCode == HttpStatusCode.BadRequest)
          {
            var error = new Error()
            {
              Code = "BadRequest",
              Target = Target,
              Message = L("Ldi.SearchEngine.BadRequestRF")
            };
            // A 400 gets the localized RF bad-request text. The upstream body is not kept.
            throw new StatusCodeException(error, (int)HttpStatusCode.BadRequest, src);
          }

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
            // Any other non-200 status, such as 500 or 204, keeps its own code. If reading the
            // body for the detail throws, the call becomes a 500 instead.
            throw new StatusCodeException(error, (int)response.StatusCode, src);
          }

          // Processing time starts after all status branches have passed.
          stw.Reset();
          stw.Start();

          var content = await response.Content.ReadAsStringAsync();
          // Saved before deserialization, so both catch blocks can report the body once it has
          // been read.
          responseContent = content;
          // An empty JSON array yields an empty result, and "null" yields a null result; neither
          // is treated as not found.
          var result = JsonConvert.DeserializeObject<PackColombiaRFDto[]>(responseContent);
          stw.Stop();

          ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

          return result;
        }
      }
      catch (StatusCodeException)
      {
        // Rethrown as is, so the general handler below does not convert status-mapped errors into
        // 500.
        throw;
      }
      catch (JsonException e)
      {
        // A 200 body that is a single JSON object rather than an array raises
        // JsonSerializationException and arrives here. The call then ends as a 502 with the parser
        // message and the body.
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
        // Network errors, timeouts, URI failures, a null optional argument and handler exceptions
        // all reach this block. The exception's full type name becomes the first detail's code.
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
        // ResponseContent is null here unless the body was read before the failure.
        throw new StatusCodeException(error, 500, src);
      }
    }
  }
}
