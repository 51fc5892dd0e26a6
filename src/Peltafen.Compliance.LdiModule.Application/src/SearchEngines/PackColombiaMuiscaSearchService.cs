/*
 * Fetches one Muisca record for an identity number from a configured endpoint and returns it as a
 * DTO. Each call builds a GET URL from the base URI and the escaped number, adds User-Agent and
 * API key headers, and sends it on a fresh HttpClient. The status is checked before the body is
 * parsed. Preparation, gateway and processing times are reported through events in that order, and
 * the catch chain turns errors into StatusCodeException with a 404, the upstream code, 502 or 500.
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
  /// Client for the Muisca lookup by identity number. Unlike the other clients it has no separate
  /// 400 case, so a bad request falls into the generic non-200 branch.
  /// </summary>
  internal sealed class PackColombiaMuiscaSearchService
  {
    /// <summary>
    /// Stamped as the Target of every Error raised here.
    /// </summary>
    private const string Target = "PackColombiaMuiscaSearchService";
    private const string UserAgentHeader = "User-Agent";

    private readonly ILogger _logger;
    private readonly ILocalizationManager _lm;
    /// <summary>
    /// Supplies BaseUri, whose surrounding whitespace and trailing slashes are removed before the
    /// query is appended.
    /// </summary>
    private readonly ExternalServiceEndpoint _settings;
    /// <summary>
    /// The type name and assembly version joined by '/', computed once and reused on every request.
    /// </summary>
    private readonly string _userAgent;

    public PackColombiaMuiscaSearchService(
      ILogger logger,
      ILocalizationManager localizationManager,
      ExternalServiceEndpoint settings)
    {
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _lm = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
      _settings = settings ?? throw new ArgumentNullException(nameof(settings));
      // Uses the runtime type, so the header names this concrete client.
      _userAgent = string.Format("{0}/{1}", GetType().FullName, GetType().Assembly.GetName().Version);
    }

    /// <summary>
    /// Handlers get elapsed whole milliseconds and run inline. An exception thrown by a handler is
    /// caught below and reported as a 500.
    /// </summary>
    public event StopwatchEventHandler PreparationDuration;
    public event StopwatchEventHandler GatewayDuration;
    public event StopwatchEventHandler ProcessDuration;

    private string L(string name)
    {
      // Every localized string in this class comes from the Ldi source.
      return _lm.GetString("Ldi", name);
    }

    /// <summary>
    /// A blank identity number throws ArgumentException before the try block, so it is not
    /// converted to a StatusCodeException.
    /// </summary>
    public async Task<PackColombiaMuiscaDto> GetPackColombiaMuiscaAsync(string identificacion)
    {
      if (string.IsNullOrWhiteSpace(identificacion))
      {
        throw new ArgumentException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
      }
      // Identifies this method as the source in each StatusCodeException it creates.
      var src = GetType().FullName + ".GetPackColombiaMuiscaAsync";
      // Null until a successful body is read; the catch details show null for earlier failures.
      string responseContent = null;
      try
      {
        var stw = new Stopwatch();
        stw.Start();

        // A base value of "svc/muisca/" with surrounding spaces becomes "svc/muisca" before
        // "?identificacion=" is added, so no slash is left before the query. A null BaseUri leaves
        // url starting with the query alone, which new Uri then rejects.
        var url = _settings.BaseUri?.Trim().TrimEnd('/');
        url += $"?identificacion={Uri.EscapeDataString(identificacion)}";
        // Logs the base address without the query, so the number being looked up is not written to
        // the log.
        _logger.Info("ServiceRequest -> " + _settings.BaseUri?.Trim().TrimEnd('/'));
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(url));

        request.Headers.Add(UserAgentHeader, _userAgent);
        request.Headers.Add("x-api-key", "YOUR_API_KEY");
        stw.Stop();

        PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
        // Reset clears the preparation time, so the gateway event reports only the send.
        stw.Reset();
        stw.Start();

        using (var client = new HttpClient())
        using (var response = await client.SendAsync(request))
        {
          // Because SendAsync buffers the response content by default, this figure includes
          // downloading the body.
          stw.Stop();

          GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

          // 404 gets the localized not-found text; every other non-200 status, 400 included, is
          // reported with the reason phrase, the raw body and the original status code.
          if (response.StatusCode == HttpStatusCode.NotFound)
          {
            var error = new Error()
            {
              Code = "NotFound",
              Target = Target,
              Message = L("Ldi.SearchEngine.NotFoundMUISCA")
            };
            // Carries the localized Muisca not-found text instead of the upstream body.
            throw new StatusCodeException(error, (int)HttpStatusCode.NotFound, src);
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
            // The upstream code is kept, so a 400 reaches the caller as 400 with the raw body as
            // its detail. An exception while reading that body goes to the general catch and
            // becomes a 500.
            throw new StatusCodeException(error, (int)response.StatusCode, src);
          }

          // Processing time starts after all status checks, so it measures only reading and
          // deserializing.
          stw.Reset();
          stw.Start();

          var content = await response.Content.ReadAsStringAsync();
          // Set before deserialization, so a parse failure can attach the body it failed on.
          responseContent = content;
          // The body "null" gives a null result without an exception.
          var result = JsonConvert.DeserializeObject<PackColombiaMuiscaDto>(responseContent);
          stw.Stop();

          ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

          return result;
        }
      }
      catch (StatusCodeException)
      {
        // Keeps the status-mapped exceptions from being caught again by the general handler and
        // rewrapped as 500.
        throw;
      }
      catch (JsonException e)
      {
        // A JsonReaderException or JsonSerializationException from a 200 body lands here. It is
        // reported as 502 with the parser message and the body.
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
        // Any other failure, such as an HttpRequestException from a lost connection or a
        // TaskCanceledException from the client timeout, becomes a 500. The exception type name
        // goes into the first detail.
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
        // The ResponseContent detail holds the body only when reading succeeded and the failure
        // came later. Otherwise it is null.
        throw new StatusCodeException(error, 500, src);
      }
    }
  }
}
