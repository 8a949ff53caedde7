/*
 * Wraps a single Npgsql connection and runs SQL text, returning the results as a DataTable.
 * Connect closes any open connection, builds a connection string from its five arguments and opens
 * it. Query fills a table, or returns null on a database error or when no connection is open.
 * Silent decides how errors surface: collected in Errors for the caller to show and clear, or
 * shown at once. In non-silent mode a connection exception opens ErrorMessage through Main's
 * dispatcher, so Main must be set before Connect.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using System.Windows;

namespace ReportGenerator
{
    public class PGDB
    {
        /// <summary>
        /// Public and replaced on every Connect; after Disconnect it is null, so
        /// Disconnect called before a new Connect would fail.
        /// </summary>
        public NpgsqlConnection m_Connection;
        private String m_Server;
        private String m_Port;
        private String m_Login;
        private String m_Pass;
        private String m_BaseName;
        public bool Silent;
        public List<string> Errors;

        public Window Main;

        public PGDB()
        {
            Silent = false;
            Errors = new List<string>();
            m_Connection = new NpgsqlConnection();
        }

        // Подключение к базе данных
        public bool Connect(String Server, String Port, String DataBase, String User, String Password)
        {
            // Only one connection is ever open: an open one is closed before the new one replaces
            // it.
            if (m_Connection != null && m_Connection.State == ConnectionState.Open)
                Disconnect();
            m_Connection = new NpgsqlConnection();
            m_Server = Server;
            m_Port = Port;
            m_Login = User;
            m_Pass = Password;
            m_BaseName = DataBase;

            // Parts are joined as given, for example Server=h;Port=p;User
            // Id=u;Password=w;Database=d;CommandTimeout=120, the timeout being in seconds.
            m_Connection.ConnectionString = "Server=" + m_Server + ";Port=" + m_Port + ";User Id=" + m_Login + ";Password=" + m_Pass + ";Database=" + m_BaseName + ";CommandTimeout=120";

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
            catch (Exception ex)
            {
                    // In Silent mode the exception is dropped without an entry in Errors, so the
                    // caller sees only the false result. Otherwise the dialog is shown
                    // synchronously on Main's UI thread.
                    if( !Silent )
                            Main.Dispatcher.Invoke( new System.Windows.Forms.MethodInvoker( delegate
                            {
                                    NorroNor.ErrorMessage res = new NorroNor.ErrorMessage();
                                    res.TitleText = "Ошибка";
                                    res.Message = "При подключении к базе данных возникла критическая ошибка";
                                    res.Error = ex.Message;
                                    res.ShowDialog();
                            } ) );
            }

            return false;
        }

        // Отключение от базы данных
        public bool Disconnect()
        {
            // Returns false and changes nothing unless the connection is open; after a true result
            // m_Connection is null until the next Connect.
            if( m_Connection.State != ConnectionState.Open )
                return false;

            m_Connection.Close();

            m_Connection.Dispose();
            m_Connection = null;
            
            return true;
        }

        // Выполнение запроса к базе данных и получение результата в виде DataTable
        public DataTable Query(String Query)
        {
            // запись времени начала выполнения запроса
            long starttime = DateTime.Now.Ticks;

            // Null comes back both when no connection is open and when the command fails, so
            // callers cannot tell the two apart. Only NpgsqlException is caught; other exceptions
            // reach the caller.
            if (m_Connection != null && m_Connection.State == ConnectionState.Open)
            {
                DataTable table = new DataTable();
                try
                {
                    NpgsqlCommand Command = new NpgsqlCommand(Query, m_Connection);
                    NpgsqlDataAdapter da = new NpgsqlDataAdapter(Command);
                    da.Fill(table);
                }
                catch (NpgsqlException e)
                {
                    // BaseMessage holds the server's error text without the added context; in
                    // Silent mode it is queued for the caller to show.
                    if (Silent)
                        Errors.Add(e.BaseMessage.ToString());
                    else
                        MessageBox.Show(e.BaseMessage, "Ошибка");

                    return null;
                }

                return table;
            }

            return null;
        }
    }
}
