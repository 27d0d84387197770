using System;
using System.IO;

namespace Log
{
    /// <summary>
    /// Zweck der Anwendungsklasse: protokollieren aller laufenden Operationen
    /// </summary>
    internal class LogWriter
    {
        //############################ Zugriffsmethoden
        public bool SetLogStatements(bool bSet)
        {
            // Turns on the per-statement entries. Error entries from DBSS catch blocks are written
            // whether this is set or not.
            bStmtProtok = bSet;
            return true;
        }

        public bool GetLogStatements()
        {
            return bStmtProtok;
        }

        public string LastError()
        {
            return msgError;
        }

        //##############################################################
        // Protokollierung der laufenden Vorgaenge in LogWriter
        // es hat sich gezeigt, dass die Auswertung von Fehlermeldungen
        // in runtime-exe sinnvoll ist.
        public bool WriteLog(string file, string module, string msg)
        {
            bool succ = false;
            try
            {
                StreamWriter sw;
                // Creates the file on first use and appends afterwards, so entries accumulate
                // across runs.
                if (!File.Exists(file))
                    sw = new StreamWriter(file);
                else
                    sw = File.AppendText(file);
                // The writer is disposed even if a WriteLine throws.
                using (sw)
                {
                    sw.WriteLine("************************************************************");
                    sw.WriteLine("Where: " + module);
                    sw.WriteLine("When:  " + System.DateTime.Now);
                    sw.WriteLine("What:  " + msg);
                    sw.WriteLine();
                    sw.Close();
                    sw.Dispose();
                }
                succ = true;
            }
            catch (Exception ex)
            {
                // Any I/O error is kept for LastError and reported as false. It is never cleared
                // on a later success.
                msgError = ex.Message;
            }
            return succ;
        }

        // feilddeklarationen ##########################################
        private bool bStmtProtok;       // Schalter fuer die Protokollierung von Statements
        private string msgError = "";   // letzten (LogWriter-)Fehler merken
        
    }
}
