// Stand-in of the ERP's TB server, for trying the UPmagoAPI library: it is not the TB server itself.
// It answers runRestFunction for the library's three calls, computing each answer from a DataSet XML.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UPmagoAPI;

namespace TbServer
{
    /// <summary>Stand-in del TB server: risponde a runRestFunction con i dati di un DataSet XML.</summary>
    public static class Program
    {
        #region Attributi privati
        private static DataSet m_Data = new DataSet();
        private static String m_Token;
        #endregion

        /// <summary>TbServer URL TOKEN [DATA]</summary>
        public static Int32 Main(String[] args)
        {
            if (args.Length < 2 || !new Uri(args[0]).IsLoopback)
            {
                Console.Error.WriteLine("usage: TbServer URL TOKEN [DATA]   (URL on loopback, such as http://localhost:5080/)");
                return 2;
            }
            m_Token = args[1];
            m_Data.ReadXml(args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "data.xml"));
            String endpoint = new Uri(new Uri(args[0]), "tbserver/api/tb/document/runRestFunction/").AbsolutePath;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("TB server stand-in listening on " + args[0]);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                Object reply = null;
                Int32 status;
                try { status = Answer(ctx.Request, endpoint, out reply); }
                catch (Exception ex) { status = 500; Console.WriteLine(ex.Message); }
                Console.WriteLine("{0} {1} -> {2}", ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, status);
                try
                {
                    ctx.Response.StatusCode = status;
                    if (reply is not null)
                    {
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply)));
                    }
                    ctx.Response.Close();
                }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
            }
        }

        /// <returns>Stato HTTP della risposta; Reply il body</returns>
        private static Int32 Answer(HttpListenerRequest Request, String Endpoint, out Object Reply)
        {
            Reply = null;
            MagoWebAuthorizationHeader authorization = null;
            try { authorization = JsonConvert.DeserializeObject<MagoWebAuthorizationHeader>(Request.Headers["Authorization"] ?? ""); }
            catch (JsonException) { }
            if (authorization?.SecurityValue != m_Token) return 401;
            if (Request.HttpMethod != "POST" || Request.Url.AbsolutePath != Endpoint) return 404;
            MagoWebRunRestFunctionRequest body;
            using (StreamReader reader = new StreamReader(Request.InputStream))
            {
                body = JsonConvert.DeserializeObject<MagoWebRunRestFunctionRequest>(reader.ReadToEnd());
            }
            JObject args = body?.args as JObject ?? new JObject();
            switch (body?.ns)
            {
                case "UPie.UP_OnLine.Components.UP_OnLineRequest_DoRequest":
                    Reply = DoRequest(args.ToObject<SpeedUPWebDoRequestArgs>().RequestGUID);
                    return 200;
                case "UPie.UP_OnLine.Components.UP_OnLineWeb_QueryView":
                    SpeedUPWebQueryViewArgs view = args.ToObject<SpeedUPWebQueryViewArgs>();
                    Reply = Query(view.ViewName, table => table.Select(view.Filter));
                    return 200;
                case "UPie.UP_OnLine.Components.UP_OnLineWeb_QueryFunction":
                    SpeedUPWebQueryFunctionArgs function = args.ToObject<SpeedUPWebQueryFunctionArgs>();
                    Reply = Query(function.FunctionName, table => table.Select().Where(row => (function.Parameters ?? new())
                                  .All(parameter => Convert.ToString(row[parameter.Key]) == parameter.Value)).ToArray());
                    return 200;
                default:
                    return 404;
            }
        }

        /// <summary>Importa le righe di UP_RequestRecords del request e ne scrive il log</summary>
        private static SpeedUPWebDoRequest DoRequest(Guid RequestGuid)
        {
            DataTable table = m_Data.Tables["UP_RequestRecords"];
            DataRow[] rows = table?.Select().Where(row => Guid.TryParse(Convert.ToString(row["RequestGuid"]), out Guid guid) && guid == RequestGuid)
                                   .ToArray() ?? new DataRow[0];
            if (rows.Length == 0) return new SpeedUPWebDoRequest { ResponseMessage = "Request " + RequestGuid + " not found" };
            StringBuilder log = new StringBuilder();
            Int32 errors = 0, warnings = 0, messages = 0;
            for (Int32 i = 0; i < rows.Length; i++)
            {
                String item = Convert.ToString(rows[i]["Item"]);
                DataColumn empty = table.Columns.Cast<DataColumn>().FirstOrDefault(column => String.IsNullOrWhiteSpace(Convert.ToString(rows[i][column])));
                if (String.IsNullOrWhiteSpace(item))
                {
                    errors++;
                    log.AppendLine(String.Format("ERROR record {0}: Item is empty, rejected", i + 1));
                }
                else if (empty is not null)
                {
                    warnings++;
                    log.AppendLine(String.Format("WARNING record {0}: item {1} imported, {2} is empty", i + 1, item, empty.ColumnName));
                }
                else
                {
                    messages++;
                    log.AppendLine(String.Format("MESSAGE record {0}: item {1} imported", i + 1, item));
                }
            }
            String logFile = Path.Combine(Path.GetTempPath(), RequestGuid + ".log");
            File.WriteAllText(logFile, log.ToString());
            return new SpeedUPWebDoRequest
            {
                ResponseMessage = String.Format("{0} of {1} records imported", rows.Length - errors, rows.Length),
                ResponseLogFile = logFile, ResponseRecordCount = rows.Length, ResponseDoneRecord = rows.Length - errors,
                ResponseBadRecord = errors, ResponseLogErrors = errors, ResponseLogWarnings = warnings, ResponseLogMessages = messages
            };
        }

        /// <summary>Righe scelte della tabella Name come DataSet XML</summary>
        private static SpeedUPWebDoQuery Query(String Name, Func<DataTable, DataRow[]> Choose)
        {
            DataTable table = String.IsNullOrEmpty(Name) ? null : m_Data.Tables[Name];
            if (table is null) return new SpeedUPWebDoQuery { retVal = false, ErrorMessage = "No view or function named '" + Name + "'" };
            try
            {
                DataTable chosen = table.Clone();
                foreach (DataRow row in Choose(table)) chosen.ImportRow(row);
                DataSet result = new DataSet();
                result.Tables.Add(chosen);
                StringWriter xml = new StringWriter();
                result.WriteXml(xml);
                return new SpeedUPWebDoQuery { retVal = true, XmlData = xml.ToString() };
            }
            catch (Exception ex)
            {
                return new SpeedUPWebDoQuery { retVal = false, ErrorMessage = ex.Message };
            }
        }
    }
}
