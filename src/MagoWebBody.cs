using System;
using System.Collections.Generic;

namespace UPmagoAPI
{
    /// <summary>JSON dell'header Authorization letto dal TB server.</summary>
    public class MagoWebAuthorizationHeader
    {
        public String Type { get; set; }
        public String AppId { get; set; }
        public String SecurityValue { get; set; }
    }

    /// <summary>JSON dell'header Server-Info.</summary>
    public class MagoWebServerHeader
    {
        public String subscription { get; set; }
        public Int32 gmtOffset { get; set; }
        public MagoWebServerDate date { get; set; }
    }

    /// <summary>Data dell'header Server-Info.</summary>
    public class MagoWebServerDate
    {
        public Int32 day { get; set; }
        public Int32 month { get; set; }
        public Int32 year { get; set; }
    }

    /// <summary>Body di runRestFunction: funzione (ns) e suoi argomenti.</summary>
    public class MagoWebRunRestFunctionRequest
    {
        public String ns { get; set; }
        public Object args { get; set; }
    }

    /// <summary>Argomenti di UP_OnLineRequest_DoRequest.</summary>
    public class SpeedUPWebDoRequestArgs
    {
        public Guid RequestGUID { get; set; }
        public DateTime RequestDate { get; set; }
    }

    /// <summary>Risposta di UP_OnLineRequest_DoRequest.</summary>
    public class SpeedUPWebDoRequest
    {
        public String ResponseMessage { get; set; }
        public String ResponseLogFile { get; set; }
        public Int32? ResponseRecordCount { get; set; }
        public Int32? ResponseDoneRecord { get; set; }
        public Int32? ResponseBadRecord { get; set; }
        public Int32? ResponseLogErrors { get; set; }
        public Int32? ResponseLogWarnings { get; set; }
        public Int32? ResponseLogMessages { get; set; }
    }

    /// <summary>Argomenti di UP_OnLineWeb_QueryView: vista e filtro sulle sue righe.</summary>
    public class SpeedUPWebQueryViewArgs
    {
        public String ViewName { get; set; }
        public String Filter { get; set; }
    }

    /// <summary>Argomenti di UP_OnLineWeb_QueryFunction: funzione e parametri per nome.</summary>
    public class SpeedUPWebQueryFunctionArgs
    {
        public String FunctionName { get; set; }
        public Dictionary<String, String> Parameters { get; set; }
    }

    /// <summary>Risposta di QueryView e QueryFunction.</summary>
    public class SpeedUPWebDoQuery
    {
        public Boolean? retVal { get; set; }
        public String XmlData { get; set; }
        public String ErrorMessage { get; set; }
    }
}
