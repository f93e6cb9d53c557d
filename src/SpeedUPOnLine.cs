using System;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Xml;
using K2Data;
using UPData;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using System.IO;

namespace UPmagoAPI
{
    /// <summary>Classe di gestione dei requests in modalità Online tramite Web Service Rest HTTP API.</summary>
    /// <revision>
    /// <date value="20260210"/>
    /// <version value="1.0.0.1"/>
    /// <description>
    ///   <para>Nella gestione Online di UPdater invio .</para>
    /// </description>
    /// </revision>
    public class SpeedUPOnLine
    {
        #region Attributi privati
        private K2WebService m_WebService;
        private K2ServiceLog m_ServiceLog;
        private ILogger m_Logger;
        private Boolean m_Verbose;
        #endregion

        #region costruttori
        public SpeedUPOnLine(K2WebService WebService, K2ServiceLog ServiceLog, ILogger Logger, Boolean Verbose)
        {
            m_WebService = WebService;
            m_ServiceLog = ServiceLog;
            m_Logger = Logger;
            m_Verbose = Verbose;
        }
        #endregion

        /// <summary>Gestione del singolo request in modalità online</summary>
        /// <param name="Request">Request da gestire</param>
        /// <param name="Authorization">Authorization header per chiamata API Mago</param>
        /// <param name="Server">Server header per chiamata API Mago</param>
        /// <returns>True se la gestione online è andata a buon fine</returns>
        public Boolean DoRequest(ref UPRequest Request,
                                 MagoWebAuthorizationHeader Authorization, MagoWebServerHeader Server)
        {
            // aggiorno lo stato della request
            Request.Response = new UPResponse();
            Request.Response.date = DateTime.Now;
            // Cuts the fraction of a second off the start time, so 10:15:30.457 is stored as
            // 10:15:30.000. The same rounding is used for every end time below, so start and end
            // values compare at the same precision.
            Request.Response.date = Request.Response.date.Value.AddTicks(-(Request.Response.date.Value.Ticks % TimeSpan.TicksPerSecond));
            // controllo delle condizioni di failonfile e failonfilemiss
            if ((Request.Job is not null) && !String.IsNullOrWhiteSpace(Request.Job.failonfile) && File.Exists(Request.Job.failonfile))
            {
                StringBuilder sb = new StringBuilder(50);
                sb.Append(UPTranslate.failOnFile(Request.Job.failonfile));
                //aggiornamento response
                Request.Response.message = sb.ToString();
                // The request description is added only after the response message has been
                // copied. This way it reaches the log but never the response. It is added only
                // when not verbose.
                if (!m_Verbose) { sb.AppendLine(); sb.Append(Request.GetLogDescription()); }
                // log
                K2ServiceLog.LogWarning(m_ServiceLog, m_Logger, this.GetType().Name, "DoRequest", sb.ToString());
            }
            else if ((Request.Job is not null) &&
                     !String.IsNullOrWhiteSpace(Request.Job.failonfilemiss) && !File.Exists(Request.Job.failonfilemiss))
            {
                StringBuilder sb = new StringBuilder(50);
                // Same skip logic as above, but triggered when the expected file is absent. A
                // blank failonfilemiss disables the check.
                sb.Append(UPTranslate.failOnFileMiss(Request.Job.failonfilemiss));
                //aggiornamento response
                Request.Response.message = sb.ToString();
                if (!m_Verbose) { sb.AppendLine(); sb.Append(Request.GetLogDescription()); }
                // log
                K2ServiceLog.LogWarning(m_ServiceLog, m_Logger, this.GetType().Name, "DoRequest", sb.ToString());
            }
            else
            {
                // A new client is built on every call, so the headers set below apply only to this
                // request.
                using HttpClient rest = new HttpClient();
                // configurazione webservice
                rest.BaseAddress = m_WebService.Url();
                rest.Timeout = m_WebService.Timeout();
                rest.DefaultRequestHeaders.Accept.Clear();
                rest.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // aggiorna Authorization header
                String jsonHeader = JsonConvert.SerializeObject(Authorization, new JsonSerializerSettings
                { NullValueHandling = NullValueHandling.Ignore });
                // The Authorization value is a JSON object rather than a "scheme credentials"
                // string. TryAddWithoutValidation lets it through where Add would reject it as a
                // malformed header.
                rest.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", jsonHeader);
                // aggiorna Server header
                jsonHeader = JsonConvert.SerializeObject(Server, new JsonSerializerSettings
                { NullValueHandling = NullValueHandling.Ignore });
                // Server-Info is a custom header name, so Add accepts the JSON text here. Null
                // fields of the header objects are left out of the JSON.
                rest.DefaultRequestHeaders.Add("Server-Info", jsonHeader);
                try
                {
                    // costruzione body
                    SpeedUPWebDoRequestArgs bodyArg = new SpeedUPWebDoRequestArgs
                    {
                        RequestGUID = Request.guid,
                        RequestDate = (Request.date ?? (new DateTime(1799, 12, 31)))
                    };
                    // The remote function is chosen by the ns string. The same runRestFunction
                    // endpoint serves DoRequest, QueryView and QueryFunction.
                    MagoWebRunRestFunctionRequest bodyObj = new MagoWebRunRestFunctionRequest
                    {
                        ns = "UPie.UP_OnLine.Components.UP_OnLineRequest_DoRequest",
                        args = bodyArg
                    };
                    // NullValueHandling.Ignore drops null properties from the body instead of
                    // sending them as JSON null.
                    String jsonBody = JsonConvert.SerializeObject(bodyObj, new JsonSerializerSettings 
                    { NullValueHandling = NullValueHandling.Ignore });
                    ByteArrayContent jsonContent = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(jsonBody));
                    jsonContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // endpoint Mago
                    var task = rest.PostAsync("tbserver/api/tb/document/runRestFunction/", jsonContent);
                    task.ConfigureAwait(false);
                    // Blocks the calling thread until the POST finishes or the client Timeout
                    // expires. A timeout or a transport failure surfaces as an exception and is
                    // handled by the catch below.
                    task.Wait();
                    if (task.Result.IsSuccessStatusCode)
                    {
                        var readTask = task.Result.Content.ReadAsStringAsync();
                        readTask.ConfigureAwait(false);
                        readTask.Wait();
                        // A successful status with an empty or whitespace body leaves enddate and
                        // all counters unset, and the method still returns true.
                        if (!String.IsNullOrWhiteSpace(readTask.Result))
                        {
                            // aggiorniamo la response (Enddate)
                            Request.Response.enddate = DateTime.Now;
                            // The end time is recorded only once a non-empty body has arrived. The
                            // failure paths set it separately before returning false.
                            Request.Response.enddate = Request.Response.enddate.Value.AddTicks(-(Request.Response.enddate.Value.Ticks % TimeSpan.TicksPerSecond));
                            // recupero il risultato del metodo di gestione
                            SpeedUPWebDoRequest result = JsonConvert.DeserializeObject<SpeedUPWebDoRequest>(readTask.Result);
                            // If the body deserializes to null, only enddate is updated and the
                            // call still counts as successful.
                            if (result is not null)
                            {
                                // aggiorniamo la response del Request
                                if (!String.IsNullOrWhiteSpace(result.ResponseMessage))
                                {
                                    // A blank remote message keeps whatever message the response
                                    // already has, which is none for a fresh response.
                                    Request.Response.message = result.ResponseMessage;
                                }
                                // A zero count is treated like a missing one and is not written,
                                // so the response field stays null rather than 0. The same rule
                                // applies to the done, bad, error, warning and message counters
                                // below.
                                if (result.ResponseRecordCount.HasValue && (result.ResponseRecordCount != 0))
                                {
                                    Request.Response.records = result.ResponseRecordCount;
                                }
                                if (result.ResponseDoneRecord.HasValue && (result.ResponseDoneRecord != 0))
                                {
                                    Request.Response.recordsOK = result.ResponseDoneRecord;
                                }
                                if (result.ResponseBadRecord.HasValue && (result.ResponseBadRecord != 0))
                                {
                                    Request.Response.recordsKO = result.ResponseBadRecord;
                                }
                                // The log path is stored only if the file is visible from this
                                // process. A path valid only on the server side is dropped.
                                if (!String.IsNullOrWhiteSpace(result.ResponseLogFile) && File.Exists(result.ResponseLogFile))
                                {
                                    Request.Response.log = result.ResponseLogFile;
                                }
                                if (result.ResponseLogErrors.HasValue && (result.ResponseLogErrors != 0))
                                {
                                    Request.Response.logerrors = result.ResponseLogErrors;
                                }
                                if (result.ResponseLogWarnings.HasValue && (result.ResponseLogWarnings != 0))
                                {
                                    Request.Response.logwarnings = result.ResponseLogWarnings;
                                }
                                if (result.ResponseLogMessages.HasValue && (result.ResponseLogMessages != 0))
                                {
                                    Request.Response.logmessages = result.ResponseLogMessages;
                                }
                            }
                        }
                    }
                    else
                    {
                        // aggiorniamo la response (Enddate)
                        Request.Response.enddate = DateTime.Now;
                        // A non-success HTTP status is logged with the full endpoint URL and the
                        // function namespace so the failed call can be identified, then the method
                        // returns false.
                        Request.Response.enddate = Request.Response.enddate.Value.AddTicks(-(Request.Response.enddate.Value.Ticks % TimeSpan.TicksPerSecond));
                        // log
                        K2ServiceLog.LogAPINotCompleted(m_ServiceLog, m_Logger, this.GetType().Name, "DoRequest",
                                                        task.Result,
                                                        rest.BaseAddress.ToString() + "tbserver/api/tb/document/runRestFunction/",
                                                        "UPie.UP_OnLine.Components.UP_OnLineRequest_DoRequest");
                        // esco con errore
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // aggiorniamo la response (Enddate)
                    Request.Response.enddate = DateTime.Now;
                    // Any exception, including a timeout, a transport error or a JSON parse error,
                    // ends the request with an end time and a false result.
                    Request.Response.enddate = Request.Response.enddate.Value.AddTicks(-(Request.Response.enddate.Value.Ticks % TimeSpan.TicksPerSecond));
                    // log exception generica
                    K2ServiceLog.LogException(m_ServiceLog, m_Logger, this.GetType().Name, "DoRequest", ex);
                    // esco con errore
                    return false;
                }
            }
            // termina normalmente
            return true;
        }

        /// <summary>Chiamata del metodo Web dalla libreria su interfaccia Rest</summary>
        /// <param name="Arguments">Argomenti richiesti dal metodo Web</param>
        /// <param name="Authorization">Authorization header per chiamata API Mago</param>
        /// <param name="Server">Server header per chiamata API Mago</param>
        /// <returns>Documento xml con il risultato, null se non disponibile</returns>
        public XmlDocument QueryView(SpeedUPWebQueryViewArgs Arguments,
                                     MagoWebAuthorizationHeader Authorization, MagoWebServerHeader Server)
        {
            // Unlike DoRequest, QueryView never signals failure through its return value. Every
            // failure path only logs and returns the current value of result.
            using HttpClient rest = new HttpClient();
            // configurazione webservice
            rest.BaseAddress = m_WebService.Url();
            rest.Timeout = m_WebService.Timeout();
            rest.DefaultRequestHeaders.Accept.Clear();
            rest.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // aggiorna Authorization header
            String jsonHeader = JsonConvert.SerializeObject(Authorization, new JsonSerializerSettings
            { NullValueHandling = NullValueHandling.Ignore });
            rest.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", jsonHeader);
            // aggiorna Server header
            jsonHeader = JsonConvert.SerializeObject(Server, new JsonSerializerSettings
            { NullValueHandling = NullValueHandling.Ignore });
            rest.DefaultRequestHeaders.Add("Server-Info", jsonHeader);
            // This stays null on a non-success status, an empty body, or a reply without XmlData.
            XmlDocument result = null;
            try
            {
                // costruzione body
                MagoWebRunRestFunctionRequest bodyObj = new MagoWebRunRestFunctionRequest
                {
                    ns = "UPie.UP_OnLine.Components.UP_OnLineWeb_QueryView",
                    args = Arguments
                };
                String jsonBody = JsonConvert.SerializeObject(bodyObj, new JsonSerializerSettings
                { NullValueHandling = NullValueHandling.Ignore });
                ByteArrayContent jsonContent = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(jsonBody));
                jsonContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // endpoint Mago
                var task = rest.PostAsync("tbserver/api/tb/document/runRestFunction/", jsonContent);
                task.ConfigureAwait(false);
                task.Wait();
                if (task.Result.IsSuccessStatusCode)
                {
                    var readTask = task.Result.Content.ReadAsStringAsync();
                    readTask.ConfigureAwait(false);
                    readTask.Wait();
                    if (!String.IsNullOrWhiteSpace(readTask.Result))
                    {
                        // recupero il risultato ottenuto dalla query e lo ricostruisco in xml document
                        SpeedUPWebDoQuery wResult = JsonConvert.DeserializeObject<SpeedUPWebDoQuery>(readTask.Result);
                        // trasformazione xml
                        if ((wResult is not null) && !String.IsNullOrWhiteSpace(wResult.XmlData))
                        {
                            XmlDocument xmlDoc = new XmlDocument();
                            // The document is kept in result only once parsed. If LoadXml throws,
                            // the catch logs the exception and null is returned.
                            xmlDoc.LoadXml(wResult.XmlData);
                            result = xmlDoc;
                        }
                        // verifica del risultato
                        if ((wResult is null) || !wResult.retVal.HasValue || (!wResult.retVal.Value || !String.IsNullOrWhiteSpace(wResult.ErrorMessage)))
                        {
                            K2ServiceLog.LogError(m_ServiceLog, m_Logger, this.GetType().Name, "QueryView", wResult?.ErrorMessage);
                        }
                    }
                }
                else
                {
                    // log
                    K2ServiceLog.LogAPINotCompleted(m_ServiceLog, m_Logger, this.GetType().Name, "QueryView",
                                                    task.Result,
                                                    rest.BaseAddress.ToString() + "tbserver/api/tb/document/runRestFunction/",
                                                    "UPie.UP_OnLine.Components.UP_OnLineWeb_QueryView");
                }
            }
            catch (Exception ex)
            {
                // log exception generica
                K2ServiceLog.LogException(m_ServiceLog, m_Logger, this.GetType().Name, "QueryView", ex);
            }
            // termina normalmente
            return result;
        }

        /// <summary>Chiamata del metodo Web dalla libreria su interfaccia Rest</summary>
        /// <param name="Arguments">Argomenti richiesti dal metodo Web</param>
        /// <param name="Authorization">Authorization header per chiamata API Mago</param>
        /// <param name="Server">Server header per chiamata API Mago</param>
        /// <returns>Documento xml con il risultato, null se non disponibile</returns>
        public XmlDocument QueryFunction(SpeedUPWebQueryFunctionArgs Arguments,
                                         MagoWebAuthorizationHeader Authorization, MagoWebServerHeader Server)
        {
            // Same flow as QueryView, but it targets the remote function component through its own
            // ns value.
            using HttpClient rest = new HttpClient();
            // configurazione webservice
            rest.BaseAddress = m_WebService.Url();
            rest.Timeout = m_WebService.Timeout();
            rest.DefaultRequestHeaders.Accept.Clear();
            rest.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // aggiorna Authorization header
            String jsonHeader = JsonConvert.SerializeObject(Authorization, new JsonSerializerSettings
            { NullValueHandling = NullValueHandling.Ignore });
            rest.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", jsonHeader);
            // aggiorna Server header
            jsonHeader = JsonConvert.SerializeObject(Server, new JsonSerializerSettings
            { NullValueHandling = NullValueHandling.Ignore });
            rest.DefaultRequestHeaders.Add("Server-Info", jsonHeader);
            // This stays null on a non-success status, an empty body, or a reply without XmlData.
            XmlDocument result = null;
            try
            {
                // costruzione body
                MagoWebRunRestFunctionRequest bodyObj = new MagoWebRunRestFunctionRequest
                {
                    ns = "UPie.UP_OnLine.Components.UP_OnLineWeb_QueryFunction",
                    args = Arguments
                };
                String jsonBody = JsonConvert.SerializeObject(bodyObj, new JsonSerializerSettings
                { NullValueHandling = NullValueHandling.Ignore });
                ByteArrayContent jsonContent = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(jsonBody));
                jsonContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // endpoint Mago
                var task = rest.PostAsync("tbserver/api/tb/document/runRestFunction/", jsonContent);
                task.ConfigureAwait(false);
                task.Wait();
                if (task.Result.IsSuccessStatusCode)
                {
                    var readTask = task.Result.Content.ReadAsStringAsync();
                    readTask.ConfigureAwait(false);
                    readTask.Wait();
                    if (!String.IsNullOrWhiteSpace(readTask.Result))
                    {
                        // recupero il risultato ottenuto dalla funzione e lo ricostruisco in xml document
                        SpeedUPWebDoQuery wResult = JsonConvert.DeserializeObject<SpeedUPWebDoQuery>(readTask.Result);
                        // trasformazione xml
                        if ((wResult is not null) && !String.IsNullOrWhiteSpace(wResult.XmlData))
                        {
                            XmlDocument xmlDoc = new XmlDocument();
                            // As in QueryView, a parse failure leaves result null, and null is
                            // returned after the exception is logged.
                            xmlDoc.LoadXml(wResult.XmlData);
                            result = xmlDoc;
                        }
                        // verifica del risultato
                        if ((wResult is null) || !wResult.retVal.HasValue || (!wResult.retVal.Value || !String.IsNullOrWhiteSpace(wResult.ErrorMessage)))
                        {
                            K2ServiceLog.LogError(m_ServiceLog, m_Logger, this.GetType().Name, "QueryFunction", wResult?.ErrorMessage);
                        }
                    }
                }
                else
                {
                    // log
                    K2ServiceLog.LogAPINotCompleted(m_ServiceLog, m_Logger, this.GetType().Name, "QueryFunction",
                                                    task.Result,
                                                    rest.BaseAddress.ToString() + "tbserver/api/tb/document/runRestFunction/",
                                                    "UPie.UP_OnLine.Components.UP_OnLineWeb_QueryFunction");
                }
            }
            catch (Exception ex)
            {
                // log exception generica
                K2ServiceLog.LogException(m_ServiceLog, m_Logger, this.GetType().Name, "QueryFunction", ex);
            }
            // termina normalmente
            return result;
        }
    }
}
