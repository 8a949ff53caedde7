/*
 * Connects the client first to its remote server and then to its database, one step at a time.
 * ConnectServerTask, AuthorizeTask and PostgreParamsTask each hold the shared w state and a
 * progress window. Each runs its step either directly or, in the Delayed form, after a 100 ms
 * pause on the window's dispatcher. A failed step closes the window, sets cnt and lowers
 * InServerLost. A successful step only closes the window. PostgreParamsTask writes the DBSource,
 * DBUser and DBPassword fields that ConnectDatabase reads, so it must succeed before
 * ConnectDatabase runs.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using SLibDLLLib;
using MethodInvoker = System.Windows.Forms.MethodInvoker;

namespace RenvaTec
{
	public partial class MainWindow : Window, ISLIBEventLogger
	{
		private sealed partial class w
		{
			public void ConnectDatabase()
			{
				Thread.Sleep(500);
				Process currentProcess;
				Process currentProcess2;
				// A LocalServer value of 1 selects the loopback address with CurrentPort. Any
				// other value selects the ServerAddress setting with the fixed PostgreSQL port
				// 5432.
				if (Properties.Settings.Default.LocalServer == 1)
				{
					if (!this.dw.db.Connect("127.0.0.1", this.CurrentPort.ToString(), this.DBSource, this.DBUser, this.DBPassword))
					{
						MessageBox.Show("Не удалось подключиться к базе данных");
						// Kill ends the process at once without normal shutdown, so the following
						// return only satisfies the compiler.
						currentProcess = Process.GetCurrentProcess();
						currentProcess.Kill();
						return;
					}
				}
				else if (!this.dw.db.Connect(Properties.Settings.Default.ServerAddress, "5432", this.DBSource, this.DBUser, this.DBPassword))
				{
					MessageBox.Show("Не удалось подключиться к базе данных");
					currentProcess2 = Process.GetCurrentProcess();
					currentProcess2.Kill();
					return;
				}
				// The session encoding is set to the WIN1251 code page before the user lookup. The
				// returned table is discarded.
				DataTable dataTable = this.dw.db.Query("SET client_encoding = 'WIN1251';");
				// A null setting becomes an empty login, and doubling each single quote keeps the
				// login inside the SQL string literal.
				string userName = Properties.Settings.Default.ServerUserName ?? "";
				dataTable = this.dw.db.Query("select * from \"User\" where \"Login\"='" + userName.Replace("'", "''") + "'");
				// Reads the first row only; if no user has this login the table is empty and
				// Rows[0] throws.
				this.dw.MyUserId = int.Parse(dataTable.Rows[0]["id"].ToString());
				this.dw.MyUserRoleId = int.Parse(dataTable.Rows[0]["Role_id"].ToString());
			}
		}
		/// <summary>
		/// Initializes the remote server object and then connects it with the ServerAddress and
		/// ServerPort settings. ConnectServer is attempted only after Init succeeds.
		/// </summary>
		private sealed class ConnectServerTask
		{
			/// <summary>
			/// state is the shared connection context, not is closed on every path, and cnt becomes
			/// true only on failure.
			/// </summary>
			public MainWindow.w state;
			public JaldeZa.ProcessNotifyWnd @not;
			public bool cnt;
			public void ConnectDelayed()
			{
				Thread.Sleep(100);
				// Invoke blocks the sleeping caller until the delegate has run on the window's UI
				// thread.
				this.state.dw.Dispatcher.Invoke(new MethodInvoker(delegate
				{
					if (!this.state.dw.RMIServer.Init(this.state.dw))
					{
						this.@not.Close();
						this.cnt = true;
						MainWindow dw3 = this.state.dw;
						// Each failure path lowers InServerLost by one; success leaves it
						// unchanged.
						int inServerLost = dw3.InServerLost;
						dw3.InServerLost = inServerLost - 1;
						return;
					}
					if (!this.state.dw.RMIServer.ConnectServer(Properties.Settings.Default.ServerAddress, Properties.Settings.Default.ServerPort, "11111"))
					{
						this.@not.Close();
						this.cnt = true;
						MainWindow dw3 = this.state.dw;
						int inServerLost = dw3.InServerLost;
						dw3.InServerLost = inServerLost - 1;
						return;
					}
					this.@not.Close();
				}), new object[0]);
			}
			/// <summary>
			/// Performs the same Init-then-ConnectServer steps as ConnectDelayed, but on the
			/// calling thread without the pause.
			/// </summary>
			public void Connect()
			{
				if (!this.state.dw.RMIServer.Init(this.state.dw))
				{
					this.@not.Close();
					this.cnt = true;
					MainWindow dw3 = this.state.dw;
					int inServerLost = dw3.InServerLost;
					dw3.InServerLost = inServerLost - 1;
					return;
				}
				if (!this.state.dw.RMIServer.ConnectServer(Properties.Settings.Default.ServerAddress, Properties.Settings.Default.ServerPort, "11111"))
				{
					this.@not.Close();
					this.cnt = true;
					MainWindow dw3 = this.state.dw;
					int inServerLost = dw3.InServerLost;
					dw3.InServerLost = inServerLost - 1;
					return;
				}
				this.@not.Close();
			}
		}
		private sealed class AuthorizeTask
		{
			public MainWindow.w state;
			public JaldeZa.ProcessNotifyWnd @not;
			public bool cnt;
			public void AuthorizeDelayed()
			{
				Thread.Sleep(100);
				this.state.dw.Dispatcher.Invoke(new MethodInvoker(this.Authorize), new object[0]);
			}
			public void Authorize()
			{
				// The GetVersion result is discarded; only Authorize decides success.
				this.state.dw.RMIServer.GetVersion();
				// Sends the client type, the Major/Minor/Build parts of state.v and the saved
				// login and password. A result of 0 means success, -2 shows access denied, and any
				// other nonzero value shows a generic authorization error.
				int num = this.state.dw.RMIServer.Authorize(Client_Type, this.state.v.Major, this.state.v.Minor, this.state.v.Build, Properties.Settings.Default.ServerUserName, Properties.Settings.Default.ServerUserPsw);
				if (num != 0)
				{
					if (num == -2)
					{
						MessageBox.Show("Отказано в доступе");
					}
					else
					{
						MessageBox.Show("Ошибка авторизации");
					}
					this.@not.Close();
					this.cnt = true;
					MainWindow dw3 = this.state.dw;
					int inServerLost = dw3.InServerLost;
					dw3.InServerLost = inServerLost - 1;
					return;
				}
				// The title carries Major.Minor and the login; for example Major 2, Minor 5 and
				// login op end in "2.5 (op)". Demo mode adds a demo marker before the version.
				if (MainWindow.DemoMode)
				{
					this.state.dw.Title = string.Concat(new object[]
					{
						"Монитор АСКУЭ \"Мираж\" (Демо) ",
						this.state.v.Major,
						".",
						this.state.v.Minor,
						" (",
						Properties.Settings.Default.ServerUserName,
						")"
					});
				}
				else
				{
					this.state.dw.Title = string.Concat(new object[]
					{
						"Монитор АСКУЭ \"Мираж\" ",
						this.state.v.Major,
						".",
						this.state.v.Minor,
						" (",
						Properties.Settings.Default.ServerUserName,
						")"
					});
				}
				this.@not.Close();
			}
		}
		private sealed class PostgreParamsTask
		{
			public MainWindow.w state;
			public JaldeZa.ProcessNotifyWnd @not;
			public bool cnt;
			public void RequestDelayed()
			{
				Thread.Sleep(100);
				this.state.dw.Dispatcher.Invoke(new MethodInvoker(delegate
				{
					// GetPostgre fills state's database source, user and password by ref. A result
					// of 0 keeps them for ConnectDatabase, -2 reports access denied, and anything
					// else reports a parameter request error.
					int postgre = this.state.dw.RMIServer.GetPostgre(ref this.state.DBSource, ref this.state.DBUser, ref this.state.DBPassword);
					if (postgre != 0)
					{
						if (postgre == -2)
						{
							MessageBox.Show("Отказано в доступе");
						}
						else
						{
							MessageBox.Show("Ошибка запроса параметров сервера");
						}
						this.@not.Close();
						this.cnt = true;
						MainWindow dw3 = this.state.dw;
						int inServerLost = dw3.InServerLost;
						dw3.InServerLost = inServerLost - 1;
						return;
					}
					this.@not.Close();
				}), new object[0]);
			}
			/// <summary>
			/// Performs the same request as RequestDelayed, synchronously on the calling thread.
			/// </summary>
			public void Request()
			{
				int postgre = this.state.dw.RMIServer.GetPostgre(ref this.state.DBSource, ref this.state.DBUser, ref this.state.DBPassword);
				if (postgre != 0)
				{
					if (postgre == -2)
					{
						MessageBox.Show("Отказано в доступе");
					}
					else
					{
						MessageBox.Show("Ошибка запроса параметров сервера");
					}
					this.@not.Close();
					this.cnt = true;
					MainWindow dw3 = this.state.dw;
					int inServerLost = dw3.InServerLost;
					dw3.InServerLost = inServerLost - 1;
					return;
				}
				this.@not.Close();
			}
		}
	}
}
