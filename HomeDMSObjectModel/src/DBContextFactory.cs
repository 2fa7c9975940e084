/*
 * Keeps one shared HomeDMSContext for the process, built on first request from CurrentDB and
 * optionally logging generated SQL to a file named by the "LogSql" app setting. CurrentDB must be
 * set before the first GetCurrentContext call, and changing it later has no effect until
 * ClearContext drops the cached context.
 */
using System;
using System.Configuration;
using System.Data.Linq;
using System.IO;


namespace HomeDMSObjectModel
{
    public class DBContextFactory
    {
        private static DataContext _dataBase;

        public static string CurrentDB { get; set; }

        public static DataContext GetCurrentContext()
        {
            if (_dataBase == null)
            {
                if (string.IsNullOrEmpty(CurrentDB))
                {
                    // Thrown for both a null and an empty CurrentDB.
                    throw new NullReferenceException("Current data base is not assigned");
                }
                _dataBase = new HomeDMSContext(CurrentDB);
                var logFileName = ConfigurationManager.AppSettings["LogSql"];
                if (!string.IsNullOrEmpty(logFileName))
                {
                    // The setting is appended directly to the application base directory, and the
                    // writer replaces any existing file of that name.
                    _dataBase.Log = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + logFileName) { AutoFlush = true };
                }

            }
            return _dataBase;
        }

        public static void ClearContext()
        {
            // The log file and the context are released, so that the next context can write the
            // log again.
            if (_dataBase != null)
            {
                if (_dataBase.Log != null) _dataBase.Log.Dispose();
                _dataBase.Dispose();
            }
            _dataBase = null;
        }
    }
}
