/*
 * Polls a SQL Server connection string on a timer and caches whether a connection could be opened,
 * together with the last error message. The first check runs 500 ms after construction. Each tick
 * then switches to the configured period, opens and disposes a connection, and passes the result
 * to the optional callback. IsSqlAvailable and GetError only read the cached values, which stay
 * false and null until the first check completes.
 */
using System.Data.SqlClient;
using System.Timers;

namespace Alsano.CommonUtils.Misc
{
    public class SqlServerAvailablity
    {
        private string connectionString;
        private System.Timers.Timer AutoCheckSqlLive = new System.Timers.Timer();
        private string? connectionError;
        private bool IsSqlLive;
        private System.Action<bool>? _action;
        private int timer = 60000;

        public bool IsSqlAvailable()
        {
            return IsSqlLive;
        }

        public string? GetError()
        {
            return connectionError;
        }

        public SqlServerAvailablity(string connection, int timer = 60000, System.Action<bool> action = null)
        {
            this.timer = timer;
            this._action = action;
            this.connectionString = connection;
            AutoCheckSqlLive.Interval = 500;
            AutoCheckSqlLive.Elapsed += AutoCheckSqlLive_Elapsed;
            AutoCheckSqlLive.Enabled = true;
            AutoCheckSqlLive.Start();
        }

        private void AutoCheckSqlLive_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Setting Interval here makes every later tick wait timer milliseconds. The timer
            // keeps firing because AutoReset is left at its default of true.
            AutoCheckSqlLive.Interval = timer;
            CheckIsSqlLive();
            _action?.Invoke(IsSqlLive);
        }

        private void CheckIsSqlLive()
        {
            using (SqlConnection sqlConnection = new SqlConnection(connectionString))
            {
                try
                {
                    // Success means the server accepted the connection. The using block disposes
                    // it at once, so the check keeps no connection open.
                    sqlConnection.Open();
                    IsSqlLive = true;
                    connectionError = null;
                }
                catch (Exception e)
                {
                    IsSqlLive = false;
                    connectionError = e.Message;
                }
            }
        }
    }
}
