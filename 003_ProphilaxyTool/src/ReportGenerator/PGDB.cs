/*
 * Wraps one PostgreSQL connection through Npgsql for a WPF application. Connect builds a
 * connection string and opens it, Query fills a DataTable from SQL text over that open connection,
 * and Disconnect clears the pools and closes it. The connection field is static, so all instances
 * share it and each constructor call replaces it. Failures go into Errors when Silent is true and
 * to dialogs otherwise, and Connect's exception dialog goes through Main's dispatcher.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Npgsql;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

namespace ReportGenerator{
	public class PGDB {
		public static NpgsqlConnection m_Connection;
		private string m_Server;
		private string m_Port;
		private string m_Login;
		private string m_Pass;
		private string m_BaseName;
		public Boolean Silent;
		public List<string> Errors;
		public Window Main;

		public PGDB() {
			Silent = false;
			Errors = new List<string>();
			m_Connection = new NpgsqlConnection();
		}

		/// <summary>
		/// Подключение к базе данных PostgreSQL
		/// </summary>
		public Boolean Connect(String Server, String Port, String DataBase, String User, String Password, bool Pooling=true) {
			if (m_Connection != null && m_Connection.State == ConnectionState.Open) {
				this.Disconnect();
			}
			m_Connection = new NpgsqlConnection();
			m_Server = Server;
			m_Port = Port;
			m_Login = User;
			m_Pass = Password;
			m_BaseName = DataBase;
			// CommandTimeout=120 lets each command run for up to 120 seconds.
			m_Connection.ConnectionString = "Server=" + m_Server
				+ ";Port=" + m_Port
				+ ";User Id=" + m_Login
				+ ";Password=" + m_Pass
				+ ";Database=" + m_BaseName
				+ ";CommandTimeout=120";
			// With Pooling false, the physical connection is closed on Close instead of being
			// returned to the pool.
			if (!Pooling){
				m_Connection.ConnectionString += "; Pooling = False";
			}

			try {
				m_Connection.Open();
				if (m_Connection.State == ConnectionState.Open) {
					return true;
				}else{
					if (Silent){
						Errors.Add("Не удалось подключиться к базе данных");
					}else{
						MessageBox.Show("Не удалось подключиться к базе данных", "Ошибка");
					}
				}
			}catch (Exception e) {
				if (!Silent) {
					Main.Dispatcher.Invoke(new MethodInvoker(delegate() {
						ErrorMessage frm = new ErrorMessage();
						frm.TitleText = "Ошибка";
						frm.Message = "При подключении к базе данных возникла критическая ошибка";
						frm.Error = e.Message;
						frm.ShowDialog();
					}));
				}
			}
			return false;
		}

		/// <summary>
		/// отключение от базы данных
		/// </summary>
		public Boolean Disconnect() {
			if (m_Connection == null)
				return false;
			m_Connection.ClearPool();
			NpgsqlConnection.ClearAllPools();
			// A connection that is not open stays assigned and the method returns false. Only an
			// open one is closed, disposed and set to null.
			if (m_Connection.State != ConnectionState.Open) {
				return false;
			} else {
				m_Connection.Close();
				m_Connection.Dispose();
				m_Connection = null;
				NpgsqlConnection.ClearAllPools();
				return true;
			}
		}

		/// <summary>
		/// метод делает запрос в базу данных в синхронном режиме.
		/// </summary>
		public DataTable Query(String Query) {    
			long timeStart = DateTime.Now.Ticks;
			if (m_Connection != null && m_Connection.State == ConnectionState.Open) {
				DataTable buff = new DataTable();
				try {
					NpgsqlCommand cmd = new NpgsqlCommand(Query, m_Connection);
					NpgsqlDataAdapter da = new NpgsqlDataAdapter(cmd);
					da.Fill(buff);
					da.Dispose();
					cmd.Dispose();
					da = null; cmd = null;
					return buff;
				} catch (NpgsqlException ne){
					if (Silent){
						Errors.Add(ne.ToString());
					}else{
						MessageBox.Show(ne.BaseMessage, "Ошибка");
					}
					return null;
				}catch (Exception e){
					if (Silent){
						Errors.Add(e.ToString());
					}else{
						MessageBox.Show(e.Message, "Ошибка");
					}
					return null;
				}
			}else{
				return null;
			}
		}
	}
}
