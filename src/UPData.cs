using System;
using System.Globalization;

namespace UPData
{
    /// <summary>Request da gestire e sua risposta.</summary>
    public class UPRequest
    {
        public Guid guid { get; set; }
        public DateTime? date { get; set; }
        public UPJob Job { get; set; }
        public UPResponse Response { get; set; }

        /// <returns>Descrizione di una riga del request per il log</returns>
        public String GetLogDescription()
        {
            return String.Format("Request {0} date {1:yyyy-MM-dd HH:mm:ss}", guid, date);
        }
    }

    /// <summary>Condizioni del job: file la cui presenza o assenza salta il request.</summary>
    public class UPJob
    {
        public String failonfile { get; set; }
        public String failonfilemiss { get; set; }
    }

    /// <summary>Stato e contatori del request gestito.</summary>
    public class UPResponse
    {
        public DateTime? date { get; set; }
        public DateTime? enddate { get; set; }
        public String message { get; set; }
        public String log { get; set; }
        public Int32? records { get; set; }
        public Int32? recordsOK { get; set; }
        public Int32? recordsKO { get; set; }
        public Int32? logerrors { get; set; }
        public Int32? logwarnings { get; set; }
        public Int32? logmessages { get; set; }
    }

    /// <summary>Messaggi tradotti: italiano se la cultura UI è italiana, inglese altrimenti.</summary>
    public static class UPTranslate
    {
        private static Boolean Italian()
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "it";
        }

        public static String failOnFile(String FileName)
        {
            return Italian() ? "Request non eseguito: il file " + FileName + " è presente"
                             : "Request not run: the file " + FileName + " exists";
        }

        public static String failOnFileMiss(String FileName)
        {
            return Italian() ? "Request non eseguito: il file " + FileName + " non è presente"
                             : "Request not run: the file " + FileName + " is missing";
        }
    }
}
