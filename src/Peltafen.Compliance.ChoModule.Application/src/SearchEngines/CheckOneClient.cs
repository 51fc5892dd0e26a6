/*
 * Defines JSON response shapes for an external search service and a client that calls it over
 * HTTP. The client builds each request URL from the configured base URI and sends JSON or form
 * bodies with a User-Agent header, attaching a bearer token where the call needs one. LoginAsync
 * yields a CHOLoginResponse whose token the caller passes to GetReportAsRawJsonAsync and
 * GetDataReferenceAsync; DownloadDocumentAsync sends no token. Most methods time their preparation
 * and network stages through events. Every failure inside a call surfaces as a StatusCodeException
 * that carries either the upstream status code or 500, or 502 for an unreadable login response.
 */
using Abp.Localization;
using Castle.Core.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.ChoModule.SearchEngines
{
    #region response classes

    /// <summary>
    /// Detail row for the LDISASRCO_MNT list; Newtonsoft fills these properties by matching JSON
    /// keys to property names, so renaming a property breaks the mapping unless an attribute is
    /// added.
    /// </summary>
    class LDISASRCO_MNT_Det
    {
        public string ident { get; set; }
        public string nombre { get; set; }
        public string rel { get; set; }
    }

    /// <summary>
    /// Adds a list of detail rows to the members inherited from ResponseApiField; info stays null
    /// when the JSON omits the key.
    /// </summary>
    class LDISASRCO_MNT : ResponseApiField
    {
        public List<LDISASRCO_MNT_Det> info { get; set; }
    }


    /// <summary>
    /// Detail row for LDISASQUI_MNT; every field is kept as a raw string, including fecha, so no
    /// date parsing or format checking happens here.
    /// </summary>
    class LDISASQUI_MNT_Det
    {
        public string fecha { get; set; }
        public string prov { get; set; }
        public string rol { get; set; }
        public string texto { get; set; }
    }

    class LDISASQUI_MNT : ResponseApiField
    {
        public List<LDISASQUI_MNT_Det> info { get; set; }
    }


    /// <summary>
    /// Holds a single value rather than a list, unlike most detail types in this region.
    /// </summary>
    class LDISASNSE_MNT_Det
    {
        public string nse { get; set; }
        /// <summary>
        /// Nullable so that a missing or null bound in the JSON stays null instead of becoming 0.
        /// </summary>
        public decimal? minimo { get; set; }
        public decimal? maximo { get; set; }
    }
    class LDISASNSE_MNT : ResponseApiField
    {
        public LDISASNSE_MNT_Det valor { get; set; }
    }

    /// <summary>
    /// Declares no members of its own, so deserializing this block keeps only what ResponseApiField
    /// defines.
    /// </summary>
    class LDISASPDF_MNT : ResponseApiField
    {

    }
    class LDISASCMI_MNT : ResponseApiField
    {

    }
    class LDISASCCQ_MNT : ResponseApiField
    {

    }

    class LDISASCCR_MNT : ResponseApiField
    {

    }

    class LDISASCJE_MNT : ResponseApiField
    {

    }
    class LDISASCOT_MNT : ResponseApiField
    {

    }

    /// <summary>
    /// Detail row for LDISASDOF_MNT, with every field kept as a plain string.
    /// </summary>
    class LDISASDOF_MNT_Det
    {
        public string domic { get; set; }
        public string prov { get; set; }
        public string local { get; set; }
        public string pais { get; set; }
        public string cp { get; set; }
    }

    class LDISASDOF_MNT : ResponseApiField
    {
        public List<LDISASDOF_MNT_Det> info { get; set; }
    }
    class LDISASFIA_MNT : ResponseApiField
    {

    }
    class LDISASPOB_MNT : ResponseApiField
    {

    }
    class LDISASPRI_MNT : ResponseApiField
    {

    }
    class LDISASPSB_MNT : ResponseApiField
    {

    }
    /// <summary>
    /// Same fields as LDISASRCO_MNT_Det plus fecha, again kept as a string.
    /// </summary>
    class LDISASRPC_MNT_Det
    {
        public string ident { get; set; }
        public string nombre { get; set; }
        public string rel { get; set; }
        public string fecha { get; set; }
    }
    class LDISASRPC_MNT : ResponseApiField
    {
        public List<LDISASRPC_MNT_Det> info { get; set; }
    }

    class LDISASSCV_MNT : ResponseApiField
    {

    }
    class LDISASSIB_MNT : ResponseApiField
    {

    }
    class LDISASSMB_MNT : ResponseApiField
    {

    }

    class LDISASTIN_MNT : ResponseApiField
    {

    }

    /// <summary>
    /// Detail row for LDISASTSC_MNT holding tipo and desc.
    /// </summary>
    class LDISASTSC_MNT_Det
    {
        public string tipo { get; set; }
        public string desc { get; set; }
    }
    class LDISASTSC_MNT : ResponseApiField
    {
        public List<LDISASTSC_MNT_Det> info { get; set; }
    }

    #endregion

    /// <summary>
    /// Container with one property per response block; because Newtonsoft matches property names to
    /// JSON keys, each property name must equal the block key the service sends, and blocks absent
    /// from the JSON stay null.
    /// </summary>
    class APIBlock
    {
        public LDISASPEP_MNT LDISASPEP_MNT { get; set; }
        public LDISASTER_MNT LDISASTER_MNT { get; set; }
        public LDISASSOB_MNT LDISASSOB_MNT { get; set; }
        public LDISASSAN_MNT LDISASSAN_MNT { get; set; }
        public LDISASCHR_MNT LDISASCHR_MNT { get; set; }
        public LDISASFAP_MNT LDISASFAP_MNT { get; set; }
        public LDISASNDV_MNT LDISASNDV_MNT { get; set; }
        public LDISASLIC_MNT LDISASLIC_MNT { get; set; }
        public LDISASCOM_MNT LDISASCOM_MNT { get; set; }
        public LDISASCEN_MNT LDISASCEN_MNT { get; set; }
        public LDISASCRP_MNT LDISASCRP_MNT { get; set; }
        public LDISASEFI_MNT LDISASEFI_MNT { get; set; }
        public LDISASACT_MNT LDISASACT_MNT { get; set; }
        public LDISASIMP_MNT LDISASIMP_MNT { get; set; }
        public LDISASMAR_MNT LDISASMAR_MNT { get; set; }
        public LDISASFNA_MNT LDISASFNA_MNT { get; set; }
        public LDISASEDA_MNT LDISASEDA_MNT { get; set; }
        public LDISASTIP_MNT LDISASTIP_MNT { get; set; }
        public LDISASGEN_MNT LDISASGEN_MNT { get; set; }
        public LDISASIMC_MNT LDISASIMC_MNT { get; set; }
        public LDISASEXP_MNT LDISASEXP_MNT { get; set; }
        public LDISASSEG_MNT LDISASSEG_MNT { get; set; }
        public LDISASLEG_MNT LDISASLEG_MNT { get; set; }
        public LDISASDEF_MNT LDISASDEF_MNT { get; set; }
        public LDISASTEL_MNT LDISASTEL_MNT { get; set; }
        public LDISASPRO_MNT LDISASPRO_MNT { get; set; }
        public LDISASCIV_MNT LDISASCIV_MNT { get; set; }
        public LDISASDOM_MNT LDISASDOM_MNT { get; set; }
        public LDISASLNA_MNT LDISASLNA_MNT { get; set; }
        public LDISASNAC_MNT LDISASNAC_MNT { get; set; }
        public LDISASCLA_MNT LDISASCLA_MNT { get; set; }
        public LDISASBOL_MNT LDISASBOL_MNT { get; set; }

        /// <summary>
        /// These properties use the response classes declared above; the ones before this point use
        /// types declared elsewhere.
        /// </summary>
        public LDISASRSC_MNT LDISASRSC_MNT { get; set; }
        public LDISASRFA_MNT LDISASRFA_MNT { get; set; }
        public LDISASRCO_MNT LDISASRCO_MNT { get; set; }
        public LDISASQUI_MNT LDISASQUI_MNT { get; set; }
        public LDISASNSE_MNT LDISASNSE_MNT { get; set; }
        public LDISASPDF_MNT LDISASPDF_MNT { get; set; }
        public LDISASCMI_MNT LDISASCMI_MNT { get; set; }
        public LDISASCCQ_MNT LDISASCCQ_MNT { get; set; }
        public LDISASCCR_MNT LDISASCCR_MNT { get; set; }
        public LDISASCJE_MNT LDISASCJE_MNT { get; set; }
        public LDISASCOT_MNT LDISASCOT_MNT { get; set; }

        public LDISASDOF_MNT LDISASDOF_MNT { get; set; }
        public LDISASFIA_MNT LDISASFIA_MNT { get; set; }
        public LDISASPOB_MNT LDISASPOB_MNT { get; set; }
        public LDISASPRI_MNT LDISASPRI_MNT { get; set; }
        public LDISASPSB_MNT LDISASPSB_MNT { get; set; }
        public LDISASRPC_MNT LDISASRPC_MNT { get; set; }
        public LDISASSCV_MNT LDISASSCV_MNT { get; set; }
        public LDISASSIB_MNT LDISASSIB_MNT { get; set; }
        public LDISASSMB_MNT LDISASSMB_MNT { get; set; }
        public LDISASTIN_MNT LDISASTIN_MNT { get; set; }

        public LDISASTSC_MNT LDISASTSC_MNT { get; set; }
    }


    /// <summary>
    /// Each public method creates its own HttpClient and request, so an instance keeps no per-call
    /// state apart from its event subscribers.
    /// </summary>
    internal sealed class CheckOneClient
    {
        /// <summary>
        /// Written into the Target field of every Error this class builds, so callers can tell
        /// which client produced it.
        /// </summary>
        private const string Target = "CheckOneClient";
        private const string UserAgentHeader = "User-Agent";

        private readonly ILogger _logger;
        private readonly ILocalizationManager _localizationManager;
        /// <summary>
        /// Supplies BaseUri, used to build every URL except the one given to DownloadDocumentAsync,
        /// and the UserName and Password sent by LoginAsync.
        /// </summary>
        private readonly ExternalServiceEndpoint _settings;
        private readonly string _userAgent;

        /// <summary>
        /// Raised with the milliseconds spent between a method's start and the moment just before
        /// the request is sent; GetDataReferenceAsync raises none of these events.
        /// </summary>
        public event StopwatchEventHandler PreparationDuration;
        /// <summary>
        /// Raised with the milliseconds taken by SendAsync; with the default completion option that
        /// includes buffering the response body, not only receiving the headers.
        /// </summary>
        public event StopwatchEventHandler GatewayDuration;
        /// <summary>
        /// Raised only by LoginAsync, with the time spent reading and deserializing the response
        /// after a 200.
        /// </summary>
        public event StopwatchEventHandler ProcessDuration;


        /// <summary>
        /// Fails fast on any null dependency so that later calls never have to check for one.
        /// </summary>
        public CheckOneClient(ILogger logger, ILocalizationManager localizationManager, ExternalServiceEndpoint settings)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Built from the type's full name, a slash and the assembly version, and sent as the
            // User-Agent on every request.
            _userAgent = $"{GetType().FullName}/{GetType().Assembly.GetName().Version}";
        }

        /// <summary>
        /// Looks up a localized message by name in the "Cho" source; used only for the user-facing
        /// message of wrapped errors.
        /// </summary>
        string L(string n)
        {
            return _localizationManager.GetString("Cho", n);
        }

        /// <summary>
        /// Wraps the token in a Bearer scheme value; the caller has already rejected blank tokens
        /// before this is reached.
        /// </summary>
        static System.Net.Http.Headers.AuthenticationHeaderValue
            GetAuthorizationHeader(string token)
        { return new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token); }

        /// <summary>
        /// Posts value to one of the category endpoints chosen by dataReferenceBlock and returns
        /// the raw response body unparsed.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetDataReferenceAsync(
            string value,
            string dataReferenceBlock,
            string token)
        {
            // These argument checks sit before the try block, so they throw plain
            // ArgumentException instead of being wrapped as a 500 StatusCodeException.
            if (string.IsNullOrWhiteSpace(value))
            { throw new ArgumentException("Argument null or empty: value"); }
            if (string.IsNullOrWhiteSpace(dataReferenceBlock))
            { throw new ArgumentException("Argument null or empty: dataReferenceBlock"); }

            string traceNode = GetType().FullName + ".GetDataReferenceAsync";


            if (string.IsNullOrWhiteSpace(token))
            { throw new ArgumentException("Argument null or empty: token"); }

            try
            {
                string content = string.Empty;
                // Trimming spaces and a trailing slash from BaseUri means a base that ends in "/"
                // still joins with a single slash; if BaseUri is null the URL is only the relative
                // path, new Uri then throws, and the catch turns that into a 500.
                string url = _settings.BaseUri?.Trim()?.TrimEnd('/') + "/api/categorias/v1/";
                // Only PRI, CMI and STB are matched; each one picks an endpoint suffix and wraps
                // value under a different JSON property name, for example CMI sends {"segmento":
                // value} to ".../cmi".
                switch (dataReferenceBlock)
                {
                    case "PRI":
                        url += "predictor-ingresos";
                        content = JsonConvert.SerializeObject(new { nombre = value });
                        break;
                    case "CMI":
                        content = JsonConvert.SerializeObject(new { segmento = value });
                        url += "cmi";
                        break;
                    case "STB":
                        content = JsonConvert.SerializeObject(new { descripcion = value });
                        url += "situacion-bcra";
                        break;
                }


                System.Net.Http.HttpRequestMessage req = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post, new Uri(url));
                req.Headers.Add(UserAgentHeader, _userAgent);
                req.Content = new System.Net.Http.StringContent(content, System.Text.Encoding.UTF8, "application/json");

                // The request is logged before the Authorization header is attached on the next
                // step, so the logged headers do not contain the bearer token.
                _logger.Info("CHO:GetDataReferenceAsync -> Request = " + JsonConvert.SerializeObject(req, Formatting.None));

                req.Headers.Authorization = GetAuthorizationHeader(token);

                // The client and the response are disposed when the block ends, so the response
                // body must be fully read inside it.
                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                using (System.Net.Http.HttpResponseMessage res = await client.SendAsync(req))
                {
                    // Any status other than exactly 200, including other 2xx codes, is treated as
                    // a failure.
                    if (res.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        // en el caso de error ... 
                        Error nex = new Error { Code = "UnsuccessfullServiceResponse", Target = Target, Message = res.ReasonPhrase };
                        // Keeps the upstream response body as a detail entry so the service's own
                        // error text reaches the caller.
                        nex.Details = new ErrorCollection()
                        { new Error { Code = "ResponseContent", Target = Target, Message = await res.Content.ReadAsStringAsync() } };

                        // Uses the upstream status code, and the catch below rethrows this
                        // exception unchanged instead of turning it into a 500.
                        throw new StatusCodeException(nex, (int)res.StatusCode, traceNode);
                    }

                    string responseContent = await res.Content.ReadAsStringAsync();

                    return responseContent;
                }
            }
            catch (StatusCodeException) { throw; }
            catch (Exception ex)
            {
                // excepción general
                Error nex = new Error { Code = "InternalServerError", Target = Target, Message = L("Cho.Msg.InternalServerError") };
                // Any other failure, such as a network error or a bad URI, is reported as 500 with
                // the exception type name as the detail code.
                nex.Details = new ErrorCollection() { new Error { Code = ex.GetType().FullName, Target = Target, Message = ex.Message } };

                throw new StatusCodeException(nex, 500, traceNode);
            }
        }

        /// <summary>
        /// Fetches an absolute URL with GET and returns the body as bytes; the URL is used as
        /// given, not joined to BaseUri, and no Authorization header is sent.
        /// </summary>
        public async System.Threading.Tasks.Task<byte[]> DownloadDocumentAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            { throw new ArgumentException("Argument null or empty: url"); }

            string traceNode = GetType().FullName + ".DownloadDocumentAsync";

            try
            {
                System.Diagnostics.Stopwatch stw = new System.Diagnostics.Stopwatch();

                stw.Start();

                // cargo la solicitud.
                System.Net.Http.HttpRequestMessage req = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Get, new Uri(url));
                req.Headers.Add(UserAgentHeader, _userAgent);

                _logger.Info("CHO:DownloadDocumentAsync -> Request = " + JsonConvert.SerializeObject(req, Formatting.None));

                stw.Stop();
                // The stopwatch is stopped, reported, reset and restarted so that the gateway
                // timing below covers only SendAsync.
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                stw.Reset();
                stw.Start();

                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                using (System.Net.Http.HttpResponseMessage response = await client.SendAsync(req))
                {
                    // Stopped as soon as SendAsync returns, before the status check, so
                    // GatewayDuration is raised for failed responses too.
                    stw.Stop();
                    GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        // en el caso de error ... 
                        Error nex = new Error { Code = "UnsuccessfullServiceResponse", Target = Target, Message = response.ReasonPhrase };
                        nex.Details = new ErrorCollection()
                        { new Error { Code = "ResponseContent", Target = Target, Message = await response.Content.ReadAsStringAsync() } };

                        throw new StatusCodeException(nex, (int)response.StatusCode, traceNode);
                    }

                    // ReadAsByteArrayAsync keeps the body's exact bytes with no text decoding,
                    // which suits binary documents.
                    return await response.Content.ReadAsByteArrayAsync();
                }
            }
            catch (StatusCodeException) { throw; }
            catch (Exception ex)
            {
                // excepción general
                Error nex = new Error { Code = "InternalServerError", Target = Target, Message = L("Cho.Msg.InternalServerError") };
                nex.Details = new ErrorCollection() { new Error { Code = ex.GetType().FullName, Target = Target, Message = ex.Message } };

                throw new StatusCodeException(nex, 500, traceNode);
            }
        }

        /// <summary>
        /// Requests a report for iddocumento and returns the response JSON as a string without
        /// deserializing it; token normally comes from LoginAsync.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetReportAsRawJsonAsync(
            string token, 
            string iddocumento, 
            string plan,
            bool nse,
            int? cantElementos, 
            int tenantId, 
            string tenantName)
        {
            if (string.IsNullOrWhiteSpace(token))
            { throw new ArgumentException("Argument null or empty: token"); }
            if (string.IsNullOrWhiteSpace(iddocumento))
            { throw new ArgumentException("Argument null or empty: iddocumento"); }
            if (string.IsNullOrWhiteSpace(plan))
            { throw new ArgumentException("Argument null or empty: plan"); }
            if (string.IsNullOrWhiteSpace(tenantName))
            { throw new ArgumentException("Argument null or empty: tenantName"); }
            // Zero and negative tenant ids are rejected; cantElementos is the only optional input.
            if (tenantId <= 0)
            { throw new ArgumentException("Argument invalid: tenantId"); }

            // Never assigned in this method, so the ResponseContent detail added by the general
            // catch below carries null.
            string responseContent = null;
            string traceNode = GetType().FullName + ".GetReportAsRawJsonAsync";

            try
            {
                System.Diagnostics.Stopwatch stw = new System.Diagnostics.Stopwatch();
                stw.Start();

                // cargo la solicitud.
                string url = _settings.BaseUri?.Trim()?.TrimEnd('/') + "/api/v2/checkone";
                // The anonymous object's property names become the JSON keys; informes is always
                // true, and a null cantElementos is written as "cantidadresultados": null because
                // Newtonsoft includes null values by default.
                string content = JsonConvert.SerializeObject(
                    new { 
                        iddocumento, 
                        canal = plan, 
                        informes = true,
                        cantidadresultados = cantElementos ,
                        idtenant = tenantId,
                        nombretenant = tenantName,
                        nse
                    });

                System.Net.Http.HttpRequestMessage req = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post, new Uri(url));
                req.Headers.Add(UserAgentHeader, _userAgent);
                req.Content = new System.Net.Http.StringContent(content, System.Text.Encoding.UTF8, "application/json");

                // The body is logged alongside the request; the token is not, since it is attached
                // only after this line.
                _logger.Info("CHO:GetReportAsRawJsonAsync -> Request = " + JsonConvert.SerializeObject(req, Formatting.None) + ", Body = " + content);

                req.Headers.Authorization = GetAuthorizationHeader(token);

                stw.Stop();
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                stw.Reset();
                stw.Start();

                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                using (System.Net.Http.HttpResponseMessage response = await client.SendAsync(req))
                {
                    // Stops the clock as soon as SendAsync returns, so the gateway time excludes
                    // the status check and the read below.
                    stw.Stop();
                    GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        // en el caso de error ... 
                        Error nex = new Error { Code = "UnsuccessfullServiceResponse", Target = Target, Message = response.ReasonPhrase };
                        nex.Details = new ErrorCollection()
                        { new Error { Code = "ResponseContent", Target = Target, Message = await response.Content.ReadAsStringAsync() } };

                        throw new StatusCodeException(nex, (int)response.StatusCode, traceNode);
                    }

                    // The body is read inside the using block, before the response is disposed.
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (StatusCodeException) { throw; }
            catch (Exception ex)
            {
                // excepción general
                Error nex = new Error { Code = "InternalServerError", Target = Target, Message = L("Cho.Msg.InternalServerError") };
                // Besides the exception details, records a ResponseContent entry using the same
                // detail code as the upstream error path.
                nex.Details = new ErrorCollection()
                {
                    new Error { Code = ex.GetType().FullName, Target = Target, Message = ex.Message },
                    new Error { Code = "ResponseContent", Target = Target, Message = responseContent }
                };

                throw new StatusCodeException(nex, 500, traceNode);
            }
        }

        /// <summary>
        /// Posts the configured credentials as a form and deserializes the reply into
        /// CHOLoginResponse; this is the only method that takes no token and raises
        /// ProcessDuration.
        /// </summary>
        public async System.Threading.Tasks.Task<CHOLoginResponse> LoginAsync()
        {

            // Declared outside the try block so the catch blocks can attach whatever body was read
            // before the failure.
            string responseContent = null;
            string traceNode = GetType().FullName + ".LoginAsync";

            try
            {
                System.Diagnostics.Stopwatch stw = new System.Diagnostics.Stopwatch();
                stw.Start();

                // cargo la solicitud.
                string url = _settings.BaseUri?.Trim()?.TrimEnd('/') + "/api/login";

                System.Net.Http.HttpRequestMessage req = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post, new Uri(url));
                req.Headers.Add(UserAgentHeader, _userAgent);
                // Sent as application/x-www-form-urlencoded with email and password fields taken
                // from settings rather than as JSON.
                req.Content = new System.Net.Http.FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("email", _settings.UserName),
                    new KeyValuePair<string, string>("password", _settings.Password),
                });

                // No Authorization header is ever set here, since this call is the one that
                // obtains the token.
                _logger.Info("CHO:LoginAsync -> Request = " + JsonConvert.SerializeObject(req, Formatting.None));

                stw.Stop();
                PreparationDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));
                stw.Reset();
                stw.Start();

                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                using (System.Net.Http.HttpResponseMessage response = await client.SendAsync(req))
                {
                    stw.Stop();
                    GatewayDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        // en el caso de error ... 
                        Error nex = new Error { Code = "UnsuccessfullServiceResponse", Target = Target, Message = response.ReasonPhrase };
                        nex.Details = new ErrorCollection()
                        { new Error { Code = "ResponseContent", Target = Target, Message = await response.Content.ReadAsStringAsync() } };

                        throw new StatusCodeException(nex, (int)response.StatusCode, traceNode);
                    }

                    // Restarting the stopwatch here makes ProcessDuration cover only reading and
                    // deserializing the body.
                    stw.Reset();
                    stw.Start();

                    responseContent = await response.Content.ReadAsStringAsync();
                    // A body of JSON null yields a null result rather than an exception, while
                    // malformed JSON throws a JsonException that is handled below.
                    CHOLoginResponse rta = JsonConvert.DeserializeObject<CHOLoginResponse>(responseContent);

                    stw.Stop();
                    ProcessDuration?.Invoke(this, new StopwatchEventArgs(stw.ElapsedMilliseconds));

                    return rta;
                }
            }
            catch (StatusCodeException) { throw; }
            catch (JsonException jex)
            {
                // excepción al procesar la respuesta
                Error nex = new Error { Code = "InvalidSearchEngineResponse", Target = Target, Message = L("Cho.Msg.InvalidResponse") };
                // Includes the raw body that failed to parse, which was assigned just before
                // deserialization.
                nex.Details = new ErrorCollection()
                {
                    new Error { Code = "JsonException", Target = Target, Message = jex.Message },
                    new Error { Code = "ResponseContent", Target = Target, Message = responseContent }
                };

                // 502 marks the response as received but unusable, which keeps it apart from the
                // 500 used for failures inside this client.
                throw new StatusCodeException(nex, 502, traceNode);

            }
            catch (Exception ex)
            {
                // excepción general
                Error nex = new Error { Code = "InternalServerError", Target = Target, Message = L("Cho.Msg.InternalServerError") };
                nex.Details = new ErrorCollection()
                {
                    new Error { Code = ex.GetType().FullName, Target = Target, Message = ex.Message },
                    new Error { Code = "ResponseContent", Target = Target, Message = responseContent }
                };

                // Reached for network and URI failures; in those cases responseContent is still
                // null when it is attached.
                throw new StatusCodeException(nex, 500, traceNode);
            }
        }

    }
}
