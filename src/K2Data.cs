using System;
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace K2Data
{
    /// <summary>Indirizzo e timeout del TB server.</summary>
    public class K2WebService
    {
        #region Attributi privati
        private Uri m_Url;
        private TimeSpan m_Timeout;
        #endregion

        #region costruttori
        /// <param name="Url">Indirizzo del TB server</param>
        /// <param name="TimeoutSeconds">Timeout delle chiamate in secondi</param>
        public K2WebService(String Url, Int32 TimeoutSeconds)
        {
            // l'indirizzo termina con "/" perché vi si risolve il path relativo dell'API
            m_Url = new Uri(Url.EndsWith("/") ? Url : Url + "/");
            m_Timeout = TimeSpan.FromSeconds(TimeoutSeconds);
        }
        #endregion

        /// <returns>Indirizzo del TB server, terminato da "/"</returns>
        public Uri Url() { return m_Url; }

        /// <returns>Timeout delle chiamate</returns>
        public TimeSpan Timeout() { return m_Timeout; }
    }

    /// <summary>Log del servizio su file di testo, ripetuto sull'ILogger.</summary>
    public class K2ServiceLog
    {
        #region Attributi privati
        private String m_FileName;
        #endregion

        #region costruttori
        /// <param name="FileName">File di testo del log</param>
        public K2ServiceLog(String FileName)
        {
            m_FileName = FileName;
        }
        #endregion

        public static void LogWarning(K2ServiceLog ServiceLog, ILogger Logger, String ClassName, String MethodName, String Message)
        {
            Write(ServiceLog, Logger, LogLevel.Warning, ClassName, MethodName, Message);
        }

        public static void LogError(K2ServiceLog ServiceLog, ILogger Logger, String ClassName, String MethodName, String Message)
        {
            Write(ServiceLog, Logger, LogLevel.Error, ClassName, MethodName, Message);
        }

        public static void LogException(K2ServiceLog ServiceLog, ILogger Logger, String ClassName, String MethodName, Exception Ex)
        {
            Write(ServiceLog, Logger, LogLevel.Error, ClassName, MethodName, Ex.Message);
        }

        /// <summary>Chiamata API terminata con uno stato di errore</summary>
        public static void LogAPINotCompleted(K2ServiceLog ServiceLog, ILogger Logger, String ClassName, String MethodName,
                                              HttpResponseMessage Response, String Url, String Ns)
        {
            Write(ServiceLog, Logger, LogLevel.Error, ClassName, MethodName,
                  String.Format("API not completed: url {0}, ns {1}, status {2} {3}", Url, Ns, (Int32)Response.StatusCode, Response.ReasonPhrase));
        }

        /// <summary>Scrive una voce: ora, livello, classe.metodo, testo</summary>
        private static void Write(K2ServiceLog ServiceLog, ILogger Logger, LogLevel Level, String ClassName, String MethodName, String Message)
        {
            String source = ClassName + "." + MethodName;
            if (ServiceLog is not null)
            {
                lock (ServiceLog)
                {
                    File.AppendAllText(ServiceLog.m_FileName, String.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}{4}",
                                       DateTime.Now, Level, source, Message, Environment.NewLine));
                }
            }
            Logger?.Log(Level, "{Source}: {Message}", source, Message);
        }
    }
}
