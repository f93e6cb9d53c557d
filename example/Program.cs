// Example of the UPmagoAPI library: runs one of its three calls against a TB server (or the stand-in in stubs/TbServer).
using System;
using System.IO;
using System.Linq;
using System.Xml;
using K2Data;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using UPData;
using UPmagoAPI;

// The five required arguments are the URL, token, subscription, command and its operand; FILTER
// and the NAME=VALUE pairs are optional.
if (args.Length < 5)
{
    Console.Error.WriteLine("usage: URL TOKEN SUBSCRIPTION dorequest REQUEST.json | queryview VIEW [FILTER] | queryfunction FUNCTION [NAME=VALUE ...]");
    return 2;
}
using ILoggerFactory loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
// Calls time out after 30 seconds, and the service log is appended in the working directory.
SpeedUPOnLine online = new SpeedUPOnLine(new K2WebService(args[0], 30), new K2ServiceLog("speedup-service.log"),
                                         loggerFactory.CreateLogger("example"), false);
DateTime today = DateTime.Now;
MagoWebAuthorizationHeader authorization = new MagoWebAuthorizationHeader { Type = "JWT", SecurityValue = args[1] };
// gmtOffset is the local offset from UTC in minutes at today's date, so UTC+1 gives 60.
MagoWebServerHeader server = new MagoWebServerHeader
{
    subscription = args[2], gmtOffset = (Int32)TimeZoneInfo.Local.GetUtcOffset(today).TotalMinutes,
    date = new MagoWebServerDate { day = today.Day, month = today.Month, year = today.Year }
};
XmlDocument xml;
switch (args[3])
{
    case "dorequest":
        UPRequest request = JsonConvert.DeserializeObject<UPRequest>(File.ReadAllText(args[4]));
        // DoRequest stores the outcome in request.Response through the ref argument, so the
        // response is printed after the call.
        Console.WriteLine(online.DoRequest(ref request, authorization, server));
        Console.WriteLine(JsonConvert.SerializeObject(request.Response, Newtonsoft.Json.Formatting.Indented));
        return 0;
    case "queryview":
        xml = online.QueryView(new SpeedUPWebQueryViewArgs { ViewName = args[4], Filter = args.Length > 5 ? args[5] : null },
                               authorization, server);
        break;
    case "queryfunction":
        // Each pair is split at its first '=': "A=B=C" gives name A and value "B=C", and "A" alone
        // gives an empty value. A repeated name makes ToDictionary throw.
        xml = online.QueryFunction(new SpeedUPWebQueryFunctionArgs
        {
            FunctionName = args[4],
            Parameters = args.Skip(5).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "")
        }, authorization, server);
        break;
    default:
        Console.Error.WriteLine("unknown command " + args[3]);
        return 2;
}
// QueryView and QueryFunction give null when the call fails or the server reports an error.
Console.WriteLine(xml is null ? "Nothing came back" : xml.OuterXml);
return 0;
