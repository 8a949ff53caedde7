/*
 * Wraps a single Npgsql connection to a PostgreSQL database. Connect builds the connection string
 * and opens it. Query runs SQL under a lock and returns the filled DataTable, or null when the
 * connection is not open or the query fails. Errors are shown in message boxes, or collected in
 * Errors when Silent is set, and a query that fails with a backend error is retried up to two more
 * times.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Forms;
using Npgsql;

namespace ReportGenerator
{
    public class PGDB
    {
        public NpgsqlConnection m_Connection;
        private string m_Server;
        private string m_Port;
        private string m_Login;
        private string m_Pass;
        private string m_BaseName;
        /// <summary>
        /// When true, failures go into Errors instead of dialogs; an exception thrown while
        /// connecting is then not recorded anywhere.
        /// </summary>
        public bool Silent;
        /// <summary>
        /// Cleared at the start of every query, so it holds only the errors of the last query, or
        /// of Connect since then.
        /// </summary>
        public List<string> Errors;
        /// <summary>
        /// The window whose dispatcher shows the error dialog when Connect throws; it must be set
        /// when Silent is false.
        /// </summary>
        public Window Main;
        /// <summary>
        /// Makes Query calls from different threads run one at a time, because they share one
        /// connection.
        /// </summary>
        private object Locker = new object();

        public PGDB()
        {
            Silent = false;
            Errors = new List<string>();
            m_Connection = new NpgsqlConnection();
        }

        public bool Connect(string Server, string Port, string DataBase, string User, string Password)
        {
            // An open connection is closed first; a connection that exists but is not open is
            // replaced without being closed.
            if (m_Connection != null && m_Connection.State == ConnectionState.Open)
                Disconnect();
            m_Connection = new NpgsqlConnection();
            m_Server = Server;
            m_Port = Port;
            m_Login = User;
            m_Pass = Password;
            m_BaseName = DataBase;
            // Commands time out after 120 seconds.
            m_Connection.ConnectionString = "Server=" + m_Server + ";Port=" + m_Port + ";User Id=" + m_Login + ";Password=" + m_Pass + ";Database=" + m_BaseName + ";CommandTimeout=120";

            try
            {
                m_Connection.Open();
                if (m_Connection.State == ConnectionState.Open)
                    return true;

                if (Silent)
                    Errors.Add("Не удалось подключиться к базе данных");
                else
                    System.Windows.MessageBox.Show("Не удалось подключиться к базе данных", "Ошибка");
            }
            catch (Exception ex)
            {
                if (!Silent)
                {
                    Main.Dispatcher.Invoke(new MethodInvoker(delegate()
                    {
                        new ErrorMessage()
                        {
                            TitleText = "Ошибка",
                            Message = "При подключении к базе данных возникла критическая ошибка",
                            Error = ex.Message
                        }.ShowDialog();
                    }));
                }
            }
            // Reached on every failure path.
            return false;
        }

        /// <summary>
        /// Returns false and changes nothing when a connection exists but is not open. After a
        /// successful call m_Connection is null, so Query returns null until Connect is called
        /// again.
        /// </summary>
        public bool Disconnect()
        {
            if (m_Connection != null)
            {
                if (m_Connection.State != ConnectionState.Open)
                    return false;

                m_Connection.Close();
                m_Connection.Dispose();
                m_Connection = null;
            }
            return true;
        }

        public DataTable Query(string Query)
        {
            lock (Locker)
            {
                return InnerQuery(Query, 0, null);
            }
        }

        public DataTable Query(string Query, params NpgsqlParameter[] Parameters)
        {
            lock (Locker)
            {
                return InnerQuery(Query, 0, Parameters);
            }
        }

        /// <summary>
        /// Depth counts retries: the first call is 0, a backend error recurses with 1 and then 2,
        /// and after that it gives up, so there are at most three attempts.
        /// </summary>
        private DataTable InnerQuery(string Query, int Depth, NpgsqlParameter[] Parameters)
        {
            Errors.Clear();

            if (m_Connection == null || m_Connection.State != ConnectionState.Open)
                return null;

            DataTable dt = new DataTable();
            try
            {
                NpgsqlCommand cmd = new NpgsqlCommand(Query, m_Connection);
                if (Parameters != null)
                {
                    foreach (NpgsqlParameter param in Parameters)
                        cmd.Parameters.AddWithValue(param.ParameterName, param.Value);
                }
                NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(cmd);
                // Fill also runs statements that return no rows; for an UPDATE it leaves the table
                // empty, so callers get an empty table rather than null on success.
                adapter.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                // Only errors whose base message contains "Backend" are retried, and the retry
                // runs the same query with the same parameters.
                if (ex.BaseMessage.Contains("Backend") && Depth < 2)
                    return InnerQuery(Query, Depth + 1, Parameters);

                if (Silent)
                    Errors.Add(ex.ToString());
                else
                    System.Windows.MessageBox.Show(ex.BaseMessage, "Ошибка");
                return null;
            }
            catch (Exception ex)
            {
                if (Silent)
                    Errors.Add(ex.ToString());
                else
                    System.Windows.MessageBox.Show(ex.Message, "Ошибка");
                return null;
            }
            return dt;
        }
    }
}
