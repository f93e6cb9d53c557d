using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using K2Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UPData;
using Xunit;

namespace UPmagoAPI.Tests
{
    public class SpeedUPOnLineTests : IDisposable
    {
        private const String DoRequestNs = "UPie.UP_OnLine.Components.UP_OnLineRequest_DoRequest";
        private readonly TestServer m_Server = new TestServer();
        /// <summary>
        /// Path.GetTempFileName creates the file empty. ServiceLog therefore reads "" when nothing
        /// was logged, and the file exists for the failonfile case.
        /// </summary>
        private readonly String m_LogFile = Path.GetTempFileName();
        private readonly MagoWebAuthorizationHeader m_Authorization = new MagoWebAuthorizationHeader { Type = "JWT", SecurityValue = "token" };
        private readonly MagoWebServerHeader m_ServerInfo = new MagoWebServerHeader
        { subscription = "SUB", gmtOffset = 60, date = new MagoWebServerDate { day = 13, month = 12, year = 2026 } };

        /// <summary>
        /// The Url override lets a test aim at a port nobody listens on. With a null ILogger,
        /// entries reach only the log file. Calls time out after 5 seconds.
        /// </summary>
        private SpeedUPOnLine Online(String Url = null)
        {
            return new SpeedUPOnLine(new K2WebService(Url ?? m_Server.Url, 5), new K2ServiceLog(m_LogFile), null, false);
        }

        private String ServiceLog { get { return File.ReadAllText(m_LogFile); } }

        public void Dispose()
        {
            m_Server.Dispose();
            File.Delete(m_LogFile);
        }

        [Fact]
        public void DoRequest_SendsRequestAndMapsReply()
        {
            // The reply names an existing file as its log file, because a log file that cannot be
            // seen is dropped from the response (see the zero-counters test).
            String remoteLog = m_LogFile + ".request";
            File.WriteAllText(remoteLog, "");
            m_Server.Body = JsonConvert.SerializeObject(new SpeedUPWebDoRequest
            {
                ResponseMessage = "2 of 3 imported", ResponseLogFile = remoteLog, ResponseRecordCount = 3, ResponseDoneRecord = 2,
                ResponseBadRecord = 1, ResponseLogErrors = 1, ResponseLogWarnings = 1, ResponseLogMessages = 2
            });
            // neither condition holds: the failonfile is missing, the failonfilemiss is there
            UPRequest request = new UPRequest
            {
                guid = Guid.NewGuid(), date = new DateTime(2026, 12, 1, 8, 0, 0),
                Job = new UPJob { failonfile = remoteLog + ".none", failonfilemiss = remoteLog }
            };

            // failonfile names a missing file and failonfilemiss an existing one, so neither
            // condition stops the call.
            Assert.True(Online().DoRequest(ref request, m_Authorization, m_ServerInfo));
            File.Delete(remoteLog);

            Assert.Equal("/tbserver/api/tb/document/runRestFunction/", m_Server.Path);
            Assert.Equal(DoRequestNs, (String)m_Server.Sent["ns"]);
            Assert.Equal(request.guid, (Guid)m_Server.Sent["args"]["RequestGUID"]);
            Assert.Equal(request.date, (DateTime)m_Server.Sent["args"]["RequestDate"]);
            Assert.Equal("token", (String)JObject.Parse(m_Server.Authorization)["SecurityValue"]);
            JObject serverInfo = JObject.Parse(m_Server.ServerInfo);
            Assert.Equal("SUB", (String)serverInfo["subscription"]);
            Assert.Equal(2026, (Int32)serverInfo["date"]["year"]);
            UPResponse response = request.Response;
            Assert.Equal("2 of 3 imported", response.message);
            Assert.Equal(remoteLog, response.log);
            // The mapping order is RecordCount to records, DoneRecord to recordsOK, BadRecord to
            // recordsKO, then the three log counters.
            Assert.Equal(new Int32?[] { 3, 2, 1, 1, 1, 2 }, new[] { response.records, response.recordsOK, response.recordsKO,
                                                                   response.logerrors, response.logwarnings, response.logmessages });
            // start and end are kept to the whole second
            Assert.Equal(0, response.date.Value.Ticks % TimeSpan.TicksPerSecond);
            Assert.Equal(0, response.enddate.Value.Ticks % TimeSpan.TicksPerSecond);
        }

        [Fact]
        public void DoRequest_ZeroCountersStayNullAndUnseenLogIsDropped()
        {
            // Every counter is 0, and the log file lies in a folder that does not exist.
            m_Server.Body = JsonConvert.SerializeObject(new SpeedUPWebDoRequest
            {
                ResponseLogFile = "/no/such/folder/request.log", ResponseRecordCount = 0, ResponseDoneRecord = 0,
                ResponseBadRecord = 0, ResponseLogErrors = 0, ResponseLogWarnings = 0, ResponseLogMessages = 0
            });
            UPRequest request = new UPRequest { guid = Guid.NewGuid() };

            Assert.True(Online().DoRequest(ref request, m_Authorization, m_ServerInfo));

            // a request without date is sent with the placeholder date
            Assert.Equal(new DateTime(1799, 12, 31), (DateTime)m_Server.Sent["args"]["RequestDate"]);
            UPResponse response = request.Response;
            // Counters reported as 0 come back as null, not as 0.
            Assert.All(new[] { response.records, response.recordsOK, response.recordsKO,
                               response.logerrors, response.logwarnings, response.logmessages }, Assert.Null);
            // The log path points to no visible file, so it is not kept. No ResponseMessage was
            // sent, so message stays null.
            Assert.Null(response.log);
            Assert.Null(response.message);
        }

        [Fact]
        public void DoRequest_ErrorStatusReturnsFalseAndLogsUrlAndNs()
        {
            // Body stays "", so the 500 reply has an empty body. Even after this failure, enddate
            // is still filled in.
            m_Server.Status = 500;
            UPRequest request = new UPRequest { guid = Guid.NewGuid() };

            Assert.False(Online().DoRequest(ref request, m_Authorization, m_ServerInfo));

            Assert.NotNull(request.Response.enddate);
            // Url ends with "/", so this is the base address followed by the API path, as the
            // error entry writes it.
            Assert.Contains(m_Server.Url + "tbserver/api/tb/document/runRestFunction/", ServiceLog);
            Assert.Contains(DoRequestNs, ServiceLog);
            Assert.Contains("status 500", ServiceLog);
        }

        [Fact]
        public void DoRequest_UnreachableServerReturnsFalse()
        {
            UPRequest request = new UPRequest { guid = Guid.NewGuid() };

            // FreePort hands back a port it has just released, with nothing listening on it, so
            // the connection fails.
            Assert.False(Online("http://127.0.0.1:" + TestServer.FreePort()).DoRequest(ref request, m_Authorization, m_ServerInfo));

            Assert.NotNull(request.Response.enddate);
            // K2ServiceLog writes "level class.method: message", so an error from DoRequest starts
            // with "Error SpeedUPOnLine.DoRequest".
            Assert.Contains("Error SpeedUPOnLine.DoRequest", ServiceLog);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DoRequest_FailOnFileConditionsSkipTheCall(Boolean FilePresent)
        {
            // the service log exists, the same name with ".{none}" does not; braces are plain text in the message
            String file = FilePresent ? m_LogFile : m_LogFile + ".{none}";
            // With FilePresent, failonfile names the existing service log. Otherwise
            // failonfilemiss names the missing ".{none}" file. Both cases skip the request.
            UPRequest request = new UPRequest
            {
                guid = Guid.NewGuid(),
                Job = FilePresent ? new UPJob { failonfile = file } : new UPJob { failonfilemiss = file }
            };

            Assert.True(Online().DoRequest(ref request, m_Authorization, m_ServerInfo));

            // Calls still being 0 shows that no HTTP request went out.
            Assert.Equal(0, m_Server.Calls);
            // The skip message names the file but not the request guid. The guid reaches the
            // service log only through GetLogDescription, at Warning level.
            Assert.Contains(file, request.Response.message);
            Assert.DoesNotContain(request.guid.ToString(), request.Response.message);
            Assert.Contains("Warning SpeedUPOnLine.DoRequest", ServiceLog);
            Assert.Contains(request.GetLogDescription(), ServiceLog);
        }

        [Fact]
        public void QueryView_SendsViewArgsAndReturnsXml()
        {
            m_Server.Body = JsonConvert.SerializeObject(new SpeedUPWebDoQuery
            { retVal = true, XmlData = "<NewDataSet><Items><Item>A100</Item></Items></NewDataSet>" });

            XmlDocument xml = Online().QueryView(new SpeedUPWebQueryViewArgs { ViewName = "Items", Filter = "Item = 'A100'" },
                                                 m_Authorization, m_ServerInfo);

            Assert.Equal("UPie.UP_OnLine.Components.UP_OnLineWeb_QueryView", (String)m_Server.Sent["ns"]);
            Assert.Equal("Items", (String)m_Server.Sent["args"]["ViewName"]);
            Assert.Equal("Item = 'A100'", (String)m_Server.Sent["args"]["Filter"]);
            Assert.Equal("A100", xml.SelectSingleNode("/NewDataSet/Items/Item").InnerText);
            // A successful query writes nothing to the service log.
            Assert.Equal("", ServiceLog);
        }

        [Fact]
        public void QueryFunction_SendsFunctionArgsAndReturnsXml()
        {
            m_Server.Body = JsonConvert.SerializeObject(new SpeedUPWebDoQuery
            { retVal = true, XmlData = "<NewDataSet><ItemPrices><Price>12.5</Price></ItemPrices></NewDataSet>" });

            XmlDocument xml = Online().QueryFunction(new SpeedUPWebQueryFunctionArgs
            { FunctionName = "ItemPrices", Parameters = new Dictionary<String, String> { { "PriceList", "RETAIL" } } },
                                                     m_Authorization, m_ServerInfo);

            Assert.Equal("UPie.UP_OnLine.Components.UP_OnLineWeb_QueryFunction", (String)m_Server.Sent["ns"]);
            Assert.Equal("ItemPrices", (String)m_Server.Sent["args"]["FunctionName"]);
            Assert.Equal("RETAIL", (String)m_Server.Sent["args"]["Parameters"]["PriceList"]);
            Assert.Equal("12.5", xml.SelectSingleNode("/NewDataSet/ItemPrices/Price").InnerText);
        }

        /// <summary>
        /// Two kinds of failure are covered. In the first, a 200 reply with retVal false logs its
        /// ErrorMessage. In the second, a 404 logs the LogAPINotCompleted text, "…, ns NS, status
        /// 404 …".
        /// </summary>
        [Theory]
        [InlineData(200, "{\"retVal\":false,\"ErrorMessage\":\"Filter not valid\"}", "Filter not valid")]
        [InlineData(404, "", "UPie.UP_OnLine.Components.UP_OnLineWeb_QueryView, status 404")]
        public void QueryView_FailuresGiveNullAndAreLogged(Int32 Status, String Body, String Logged)
        {
            m_Server.Status = Status;
            m_Server.Body = Body;

            Assert.Null(Online().QueryView(new SpeedUPWebQueryViewArgs { ViewName = "Items" }, m_Authorization, m_ServerInfo));

            // Write's format puts the level, the class.method and ": " ahead of the message.
            Assert.Contains("Error SpeedUPOnLine.QueryView: ", ServiceLog);
            Assert.Contains(Logged, ServiceLog);
        }
    }
}
