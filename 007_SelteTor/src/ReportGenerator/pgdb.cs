/*
 * Wraps one PostgreSQL connection: Connect builds the connection string and opens it. Every Query
 * overload takes the same lock and runs InnerQuery, which fills a DataTable through an
 * NpgsqlDataAdapter. Failures never throw to the caller; they return false or null. The message
 * either goes to the user or, when Silent is true, into Errors. InnerQuery clears Errors on each
 * run, so Errors describes only the latest query, and Main must be set for the dialog shown when
 * opening the connection throws.
 */
using System;
using Npgsql;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Threading;

namespace ReportGenerator
{
    public class PGDB
    {
        /// <summary>
        /// Connect replaces this connection and a successful Disconnect sets it to null. While it
        /// is null or not open, every query returns null.
        /// </summary>
        public NpgsqlConnection m_Connection;
        string m_Server;
        string m_Port;
        string m_Login;
        string m_Pass;
        string m_BaseName;
        public bool Silent;
        /// <summary>
        /// Connect adds to this list but does not clear it; the next query clears it.
        /// </summary>
        public List<string> Errors;
        public Window Main;

        /// <summary>
        /// Held for the whole of InnerQuery, including its retries, so queries from different
        /// threads use the shared connection one at a time.
        /// </summary>
        object Locker = new object();

        static PGDB()
        {
            // Code page 1251 for Encoding=windows-1251 in the connection string
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        public PGDB()
        {
            Silent = false;
            Errors = new List<string>();
            m_Connection = new NpgsqlConnection();
        }

        public bool Connect(string Server, string Port, string DataBase, string User, string Password, bool Pooling = true)
        {           
            if (m_Connection != null && m_Connection.State == ConnectionState.Open)
                Disconnect();
            m_Connection = new NpgsqlConnection();

            m_Server = Server;
            m_Port = Port;
            m_Login = User;
            m_Pass = Password;
            m_BaseName = DataBase;

            // The parts are joined without escaping, so a ';' in any argument changes the
            // connection string. CommandTimeout is 120 seconds. The client encoding is WIN1251,
            // as every program sets it after connecting.
            m_Connection.ConnectionString = "Server=" + m_Server + ";Port=" + m_Port + ";User Id=" + m_Login + ";Password=" + m_Pass + ";Database=" + m_BaseName + ";CommandTimeout=120;Encoding=windows-1251;Client Encoding=WIN1251";
            // With pooling off, each Open starts a new physical session and Close ends it, instead
            // of returning it to the Npgsql pool.
            if (!Pooling)
                m_Connection.ConnectionString += ";Pooling=False";
            try
            {
                m_Connection.Open();

                if (m_Connection.State == ConnectionState.Open)
                    return true;
                else
                    if (Silent)
                        Errors.Add("Не удалось подключиться к базе данных");
                    else
                        MessageBox.Show("Не удалось подключиться к базе данных", "Ошибка");
            }
            catch (Exception e)
            {
                // The dialog is posted through Main's dispatcher with BeginInvoke, so it runs on
                // the UI thread even if Connect was called from another thread. Connect does not
                // wait for the dialog and returns false.
                if (!Silent)
                {
                    Main.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(
                        delegate
                        {
                            new ErrorMessage { TitleText = "Ошибка", Message = "При подключении к базе данных возникла критическая ошибка", Error = e.Message }.ShowDialog();
                        }
                    ));              
                }
            }

            return false;
        }

        public bool Disconnect()
        {
            // After a successful disconnect m_Connection is null until Connect runs again. Pools are cleared so that a later Open starts a new session.
            if (m_Connection == null)
                return false;
            NpgsqlConnection.ClearPool(m_Connection);
            NpgsqlConnection.ClearAllPools();
            if (m_Connection.State != ConnectionState.Open)
                return false;

            m_Connection.Close();
            m_Connection.Dispose();
            m_Connection = null;
            return true;
        }

        /// <summary>
        /// Callers must check for null, which is returned when there is no open connection or the
        /// query failed.
        /// </summary>
        public DataTable Query(string Query)
        {
            DataTable result;

            lock (Locker)
            {
                result = InnerQuery(Query, null, 0);
            }

            return result;
        }

        public DataTable Query(string Query, IDictionary<string, object> Parameters)
        {
            DataTable result;

            lock (Locker)
            {
                result = InnerQuery(Query, Parameters, 0);
            }

            return result;
        }

        /// <summary>
        /// Only the names and values are copied, so other settings on the NpgsqlParameter objects,
        /// such as their type, are dropped. A repeated name keeps its last value.
        /// </summary>
        public DataTable Query(string Query, params NpgsqlParameter[] Parameters)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            foreach (NpgsqlParameter param in Parameters)
                p[param.ParameterName] = param.Value;
            return this.Query(Query, p);
        }

        /// <summary>
        /// Depth counts retries: the first call passes 0 and each retry adds one.
        /// </summary>
        private DataTable InnerQuery(string Query, IDictionary<string, object> Parameters, int Depth)
        {
            Errors.Clear();

            if (m_Connection != null && m_Connection.State == ConnectionState.Open)
            {
                try
                {
                    DataTable T = new DataTable();
                    NpgsqlCommand C;

                    C = new NpgsqlCommand(Query, m_Connection);

                    if (Parameters != null)
                        foreach (KeyValuePair<string, object> p in Parameters)
                            C.Parameters.AddWithValue(p.Key, p.Value);

                    NpgsqlDataAdapter D = new NpgsqlDataAdapter(C);
                    D.Fill(T);

                    return T;
                }
                catch (NpgsqlException ne)
                {
                    // A message containing "Backend" is retried while Depth is below 2, so one
                    // query runs at most three times (Depth 0, 1, 2) before its error is reported.
                    if (ne.Message.Contains("Backend") && Depth < 2)
                        return InnerQuery(Query, Parameters, Depth + 1);
                    if (Silent)
                        Errors.Add(ne.ToString());
                    else
                        MessageBox.Show(ne.Message, "Ошибка");
                }
                catch (System.Exception e)
                {
                    if (Silent)
                        Errors.Add(e.ToString());
                    else
                        MessageBox.Show(e.Message, "Ошибка");
                }
            }
            return null;
        }
    }
}
