/*
 * Wraps an SQLite database behind string-built SQL. Either constructor fixes the connection
 * string, and every operation opens and closes its own connection. Update, UpdateGetAffected,
 * Delete, Insert, ClearTable and CompactDB build statement text and pass it to NoQuery, and
 * ClearDB reads the table list through GetDataTable before clearing each table. When the LogWriter
 * statement switch is on, most operations first log the statement and return false without
 * touching the database if that write fails. Errors are logged to LogDB.txt in the process's
 * current directory, and some paths also keep the message for AppError.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using Log;

namespace Calrifen
{
    /// <summary>
    /// Klassenname: DBSS - DB-Service- und -Steuerklasse
    /// Zweck: Durchfuehren aller DB-Operationen sowie
    ///        nach Zulassung die Protokolierung in LogWriter.
    /// </summary>
    public class DBSS
    {
        // feildDeklarationen

        private string dbConnection;     // Database string
        /// <summary>
        /// Last error text, set by the second constructor, the array length checks, NoQuery, Delete
        /// and Insert; it is never cleared, so it may describe an older failure.
        /// </summary>
        private string msgError;         // better error-handling the first time now;
        /// <summary>
        /// Relative name that every log write joins to the current directory at call time, so the
        /// log lands wherever the process is running from.
        /// </summary>
        private string sLogFile = "LogDB.txt";

        /// <summary>
        /// One LogWriter per instance; its statement switch only controls the optional
        /// pre-statement logging, while error entries are written whether it is on or off.
        /// </summary>
        private LogWriter lw = new LogWriter();
        /// <summary>
        /// One-shot table name for GetSets: SetStmtTable sets it and GetSets clears it again after
        /// using it.
        /// </summary>
        private string sgStmtTbls;

        /// <summary>
        /// Returns null until some path has stored an error message.
        /// </summary>
        public string AppError()
        {
            return msgError;
        }

        /// <summary>
        /// Builds the connection only when the file exists; otherwise the connection string is left
        /// empty and the missing file is logged, so later calls run against an empty connection
        /// string.
        /// </summary>
        public DBSS(string directory, string inputFile)
        {
            try
            {
                // The existence check joins the parts with a backslash, while the connection
                // string below uses Path.Combine.
                if (System.IO.File.Exists(directory + "\\" + inputFile))
                {
                    dbConnection = string.Format("Data Source={0}", System.IO.Path.Combine(directory, inputFile));
                }
                else
                {
                    lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-Constructor1", "Database " + directory + "\\" + inputFile + " could not be found!");
                    dbConnection = "";
                }
            }
            catch (Exception ex)
            {
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-Constructor1", ex.Message);
            }
        }

        /// <summary>
        /// Pairs keys and values by index into "key=value; " segments; for example {"Data
        /// Source","Version"} with {"my.db","3"} gives "Data Source=my.db; Version=3;".
        /// </summary>
        public DBSS(string[] connectionOpts, string[] valueOpts)
        {
            string conStrBuilder = "";

            //Kontrolle ob die Felder den gleichen Platz beanspruchen.
            if (connectionOpts.Length != valueOpts.Length)
            {
                msgError = "Parameters Array field and value of different sizes";
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-Constructor2", msgError);
                return;
            }
            // Building of connection string
            for (int idx = 0; idx < connectionOpts.Length; idx++)
            {
                // Pairs with an empty key are skipped along with their value.
                if (connectionOpts[idx] != "")
                    conStrBuilder += string.Format("{0}={1}; ", connectionOpts[idx], valueOpts[idx]);
            }

            // the last character must be cut, because this is space char.
            conStrBuilder = conStrBuilder.Trim().Substring(0, conStrBuilder.Length - 1);
            // Trim removes the trailing space, but Substring uses the untrimmed length, so "a=b; "
            // becomes "a=b;" and the final semicolon is kept.
            dbConnection = conStrBuilder;
        }

        /// <summary>
        /// Private helper used by ClearDB; unlike the public methods it rethrows after logging, so
        /// the caller's catch decides the result.
        /// </summary>
        DataTable GetDataTable(string sql)
        {
            DataTable dt = new DataTable();
            try
            {
                using SQLiteConnection cnn = new SQLiteConnection(this.dbConnection);
                cnn.Open();
                using SQLiteCommand mycommand = new SQLiteCommand(cnn);
                mycommand.CommandText = sql;
                using SQLiteDataReader reader = mycommand.ExecuteReader();
                // Load reads every row into memory before the connection is closed, so the
                // returned table does not depend on the connection.
                dt.Load(reader);
                reader.Close();
                cnn.Close();
                cnn.Dispose();
            }
            catch (Exception ex)
            {
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-GetDataTable", ex.Message);
                throw;
            }
            return dt;
        }

        /// <summary>
        /// Must be called before each GetSets that needs a named table, because GetSets clears the
        /// value after one use; always returns true.
        /// </summary>
        public bool SetStmtTable(string spTableName)
        {
            this.sgStmtTbls = spTableName;
            return true;
        }

        /// <summary>
        /// Turns pre-statement logging on or off and returns the LogWriter's result.
        /// </summary>
        public bool SetStmtProtok(bool bSetProtok)
        {
            return lw.SetLogStatements(bSetProtok);
        }

        // SQL-Literal: einfache Hochkommata verdoppeln
        private static string Quote(string value)
        {
            // A null value becomes an empty string, so Insert and Update store '' for it rather
            // than SQL NULL.
            if (value == null)
                return "";
            // Doubling quotes keeps a value inside its literal: O'Neil becomes O''Neil and is
            // written as 'O''Neil'. Column names, table names and conditions are not passed
            // through here.
            return value.Replace("'", "''");
        }

        //#################################################################################
        // Ergebnis eines Selects als XML-Datei schreiben
        public bool GetSets(string sql, string file)
        {
            // With logging on, a failed log write stops the call before any file or database work.
            if (lw.GetLogStatements())
            {
                if (!lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-GetSets ", "sql: " + sql + "  file: " + file))
                {
                    return false;
                }
            }
            
            bool bSpSuccess = false;
            DataTable dtTableDataValues = new DataTable();
            try
            {
                // The old output file is deleted first, so a failing query leaves no file rather
                // than a stale one.
                if (System.IO.File.Exists(file))
                    System.IO.File.Delete(file);
               
                using SQLiteConnection cnn = new SQLiteConnection(this.dbConnection);
                cnn.Open();
                using SQLiteCommand mycommand = new SQLiteCommand(cnn);
                mycommand.CommandText = sql;
                if (string.IsNullOrEmpty(sgStmtTbls))
                    dtTableDataValues.TableName = "";
                else
                {
                    dtTableDataValues.TableName = this.sgStmtTbls;
                    // Cleared before the query runs, so the name is used up even if the query or
                    // the XML write then fails.
                    this.sgStmtTbls = "";   //muss fuer den naechsten Aufruf leer gesetzt sein
                }
                using SQLiteDataReader reader = mycommand.ExecuteReader();
                dtTableDataValues.Load(reader);
                reader.Close();
                cnn.Close();
                cnn.Dispose();

                // Writes the loaded rows to the target file as XML, using the table name set
                // above.
                dtTableDataValues.WriteXml(file);
                bSpSuccess = true;
            }
            catch (Exception ex)
            {
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-WriteXMLResult ", ex.Message);
            }
            return bSpSuccess;
        }

        //#################################################################################
        // INSERT, UPDATE, DELETE
        public bool NoQuery(string sql, ref int rowsUpdated)
        {
            // #################### Loggcode
            if (lw.GetLogStatements())
            {
                // If the statement cannot be logged, the statement is not executed and false is
                // returned.
                if (!lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-NoQuery", "sql: " + sql))
                    return false;
            }
            // #################### Loggcode

            bool bQueried = false;
            try
            {
                using SQLiteConnection cnn = new SQLiteConnection(this.dbConnection);
                cnn.Open();
                using SQLiteCommand mycommand = new SQLiteCommand(cnn);
                mycommand.CommandText = sql;
                // Returns the number of rows the statement changed; on an exception the caller's
                // rowsUpdated keeps its old value.
                rowsUpdated = mycommand.ExecuteNonQuery();
                if (lw.GetLogStatements())
                    lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-NoQuery", "rowsUpdated:" + rowsUpdated);
                cnn.Close();
                cnn.Dispose();
                bQueried = true;
            }
            catch (Exception ex)
            {
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-NoQuery ", sql + ex.Message);
                // Stored so AppError can report why NoQuery, or a wrapper built on it, returned
                // false.
                msgError = ex.Message;
            }
            return bQueried;
        }
        //#################################################################################
        //reading of a spelcific value from a db
        //sql = "Select max(dDate) from instruments;";
        public bool GetValue(string sql, ref string scalar)
        {
            // #################### Loggcode
            if (lw.GetLogStatements())
            {
                if (!lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-GetValue ", "sql: " + sql))
                    return false;
            }
            // #################### Loggcode

            bool bQueried = false;
            // Stays null when the query fails, which leaves the caller's scalar unchanged below.
            object Ret = null;
            try
            {
                using SQLiteConnection cnn = new SQLiteConnection(this.dbConnection);
                cnn.Open();
                using SQLiteCommand mycommand = new SQLiteCommand(cnn);
                mycommand.CommandText = sql;
                // ExecuteScalar gives the first column of the first row and null when there is no
                // row; an SQL NULL such as max() on an empty table comes back as DBNull, whose
                // ToString is "".
                Ret = mycommand.ExecuteScalar();
                cnn.Close();
                cnn.Dispose();
                bQueried = true;
            }
            catch (Exception ex)
            {
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-GetValue ", ex.Message);
            }
            // A true result with an unchanged scalar means the query returned no row, so callers
            // should preset scalar to a value they can recognise.
            if (Ret != null)
            {
                scalar = Ret.ToString();
            }
            return bQueried;
        }

        //#################################################################################
        // Update of db
        public bool Update(string tableName, string[] Feld, string[] Wert, string Condition)
        {
            string Args = "";
            bool UpdBool = false;
            int Updated =0;

            // #################### Loggcode
            if (lw.GetLogStatements())
            {
                // Logs only the two array lengths; IsFixedSize is always true for arrays.
                if (!lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-Update", "cl:" + Feld.Length + " vl: " + Wert.Length + " fixed size:" + Feld.IsFixedSize.ToString()))
                    return false;
            }
            // #################### Loggcode

            //Kontrolle ob die Felder den gleichen Platz beanspruchen.
            if (Feld.Length != Wert.Length)
            {
                msgError = "Parameters Array field and value of different sizes";
                return UpdBool;
            }

            // Builds the SET list; for example {"name","qty"} with {"O'Neil","5"} gives " name =
            // 'O''Neil', qty = '5',". Every value is written as a quoted text literal.
            for (int idx = 0; idx < Feld.Length; idx++)
            {
                if (Feld[idx] != "")
                    Args += string.Format(" {0} = '{1}',", Feld[idx], Quote(Wert[idx]));
            }
            try
            {
                // Drops the trailing comma; if every name was empty, Args is "" and Substring
                // throws, which the catch turns into false.
                Args = Args.Substring(0, Args.Length - 1);

                // #################### Loggcode for debugging
                if (lw.GetLogStatements())
                {
                    lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-Update", "cl:" + Args);
                }
                // #################### Loggcode
                UpdBool = NoQuery(string.Format("update {0} set {1} where {2};", tableName, Args, Condition), ref Updated);
            }
            catch (Exception ex)
            {
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-Update", ex.Message);
                UpdBool = false;
            }
            return UpdBool;
        }

        //#################################################################################
        // Update of db
        public bool UpdateGetAffected(string tableName, string[] Feld, string[] Wert, string Condition, ref int rowsUpdated)
        {
            // Same SET building as Update, but it also hands back the number of affected rows,
            // checks lengths before logging, and does not stop when the log write fails.
            string Args = "";
            bool UpdBool = false;

            //Kontrolle ob die Felder den gleichen Platz beanspruchen.
            if (Feld.Length != Wert.Length)
            {
                msgError = "Parameters Array field and value of different sizes";
                return UpdBool;
            }
            
            for (int idx = 0; idx < Feld.Length; idx++)
            {
                if (Feld[idx] != "")
                    Args += string.Format(" {0} = '{1}',", Feld[idx], Quote(Wert[idx]));
            }

            // #################### Loggcode
            if (lw.GetLogStatements())
            {
                // The result of this log write is ignored, so the update still runs when logging
                // fails.
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-UpdateGetAffected", "Args: " + Args + " Cond: " + Condition);
            }
            // #################### Loggcode

            try
            {
                Args = Args.Substring(0, Args.Length - 1);
                // rowsUpdated comes straight from NoQuery, so it keeps the caller's value if the
                // statement fails.
                UpdBool = NoQuery(string.Format("update {0} set {1} where {2};",tableName, Args, Condition), ref rowsUpdated);
            }
            catch (Exception ex)
            {
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-UpdateGetAffected", ex.Message);
                UpdBool = false;
            }
            return UpdBool;
        }

        //###############################################################
        // Deletion of record(s)
        public bool Delete(string tableName, string Condition)
        {
            // Condition is inserted into the statement text unchanged, so it must already be valid
            // SQL.
            bool DlBool = false;
            int rowsDeleted = 0;

            // #################### Loggcode
            if (lw.GetLogStatements())
            {
                if (!lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-Delete", "Table: " + tableName + " Cond: " + Condition))
                    return false;
            }
            // #################### Loggcode

            try
            {
                // Any database error is caught inside NoQuery, so this catch only sees errors
                // raised while building the statement.
                DlBool = NoQuery(string.Format("delete from {0} where {1};", tableName, Condition), ref rowsDeleted);
            }
            catch (Exception ex)
            {
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-Delete", ex.Message);
                msgError = ex.Message;
                DlBool = false;
            }
            return DlBool;
        }

        //###############################################################
        // Inserten of a record
        public bool Insert(string tableName, string[] Feld, string[] Wert)
        {
            // Column and value lists are built in step, so each kept name stays aligned with its
            // quoted value.
            string FldStrg = string.Empty;
            string WertStrg = string.Empty;

            //Kontrolle ob die Felder den gleichen Platz beanspruchen.
            bool InsBool = false;
            int rowsInserted = 0;

            if (Feld.Length != Wert.Length)
            {
                msgError = "Parameters Array field and value of different sizes";
                return InsBool;
            }

            for (int idx = 0; idx < Feld.Length; idx++)
            {
                if (Feld[idx] != "")
                {
                    FldStrg += string.Format(" {0},", Feld[idx]);
                    // For example {"id","txt"} with {"7","a'b"} gives " id," " txt," and " '7'," "
                    // 'a''b',".
                    WertStrg += string.Format(" '{0}',", Quote(Wert[idx]));
                }
            }

            // #################### Loggcode
            if (lw.GetLogStatements())
            {
                if (!lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-Insert", "Table:" + tableName + " Columns: " + FldStrg + " Values: " + WertStrg))
                    return false;
            }
            // #################### Loggcode

            try
            {
                // Removes the trailing commas; if no names remain, Substring throws and the catch
                // returns false.
                FldStrg = FldStrg.Substring(0, FldStrg.Length - 1);
                WertStrg = WertStrg.Substring(0, WertStrg.Length - 1);

                // The number of inserted rows is read but not returned.
                InsBool = NoQuery(string.Format("insert into {0} ({1}) values({2});", tableName, FldStrg, WertStrg), ref rowsInserted);
            }
            catch (Exception ex)
            {
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-Insert", ex.Message);
                msgError = ex.Message;
                InsBool = false;
            }
            return InsBool;
        }

        //###############################################################
        // Loeschen der DB-Inhalte - aller Tabellen
        public bool ClearDB()
        {
            // #################### Loggcode
            if (lw.GetLogStatements())
            {
                // Logs an empty message, so the log entry only records that ClearDB ran.
                if (!lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-ClearDB ", ""))
                    return false;
            }
            // #################### Loggcode

            try
            {
                bool bCleared = true;
                // Reads every table name from sqlite_master; if that read fails, GetDataTable
                // rethrows and the catch below returns false.
                foreach (DataRow row in GetDataTable("select NAME from SQLITE_MASTER where type='table' order by NAME;").Rows)
                    if (!ClearTable(row["NAME"].ToString()))
                        bCleared = false;
                // Clearing goes on after a failed table, and each table is cleared in its own
                // statement and connection, so a false result can leave some tables already
                // emptied.
                return bCleared;
            }
            catch (Exception ex)
            {
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-ClearDB", ex.Message);
                return false;
            }
        }

        //############################################################
        // Einen gesamten Tabelleninhalt loeschen
        public bool ClearTable(string table)
        {
            int rowsDeleted = 0;

            // #################### Loggcode
            if (lw.GetLogStatements())
            {
                if (!lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-ClearTable ", "Table: " + table))
                    return false;
            }
            // #################### Loggcode

            try
            {
                // The table name is inserted unchanged and the deleted row count is discarded.
                return NoQuery(string.Format("delete from {0};", table), ref rowsDeleted);
            }
            catch (Exception ex)
            {
                lw.WriteLog(System.IO.Directory.GetCurrentDirectory() + "\\" + sLogFile, "DB-ClearTable", ex.Message);
                return false;
            }
        }

        //################################################################
        // Datenbank vacken, da vermutet wird, dass die DB durch die vielen
        // updates immer groesser wird.
        public bool CompactDB()
        {
            int rowsUpdated = 0;
            try
            {
                // Clears any pending GetSets table name so it does not carry over to a later call.
                SetStmtTable("");
                // VACUUM runs through NoQuery, so it is logged and its errors are recorded like
                // any other statement.
                return NoQuery("Vacuum;", ref rowsUpdated);
            }
            catch (Exception)
            {
                return false;
            }
        } 
    }
}
