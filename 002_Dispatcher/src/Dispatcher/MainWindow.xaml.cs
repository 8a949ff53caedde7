/*
 * Main window of a WPF dispatcher client. At load it runs a staged login: a server settings
 * dialog, connect and authorize through ServerRMIDefs, fetch database credentials, open a local
 * router port, then connect PGDB and build the category menus and the group and counter trees from
 * the database. Choosing a group or counter first passes an ACE permission check. It then records
 * LastGroup or LastAccountPoint and reloads every open GraphicWnd from stored readings. Server
 * notifications are XML strings routed by tag to handlers, which filter them by the current
 * selection and queue chart points through the dispatcher. Chart selections and dock layouts are
 * saved per mode, and any chart can be printed or exported to an Excel workbook on a worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Xml;
using System.Data;
using System.IO;
using System.Reflection;
using AvalonDock;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using PrintDialog = System.Windows.Controls.PrintDialog;
using MessageBox = System.Windows.MessageBox;
using SEAGraphics = Dispatcher;

namespace Dispatcher
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, SLibDLLLib.ISLIBEventLogger, Dispatcher.Panes.GraphicsListener, SEAGraphics.GraphicWndListener
	{
		/// <summary>
		/// Client type code sent as the first argument of Authorize in both login paths, together
		/// with the file version numbers.
		/// </summary>
		public const int Client_Type=4;
		/// <summary>
		/// Chart kinds, one per GraphicWnd field. ShowGraphic and RefreshGraphics map a chart
		/// window to its member by comparing references. GetCounterDatum uses the member to pick
		/// the table, the column and the units. The member spellings are used as they stand.
		/// </summary>
		public enum MeasureType
		{
			EneragyAC,EneragyRC,EneragyAT,EneragyRT,PowerAC,PowerRC,PowerAT,PowerRT,ProfileA,ProfileR,
			CurrentA,VoltageA,CurrentB,VoltageB,CurrentC,VoltageC,Frequency
		};
		/// <summary>
		/// Affects only the window title: when true, a demo marker is added both at load and after
		/// authorization.
		/// </summary>
		public static bool DemoMode=false;

		/// <summary>
		/// Server connection object. MainMenu_Connection_Click disposes it and assigns a new
		/// instance, so code must read this field each time rather than keep an older reference.
		/// </summary>
		public ActivityMonitor01.ServerRMIDefs RMIServer=new ActivityMonitor01.ServerRMIDefs();
		/// <summary>
		/// Database access used by every query in this window. Callers check Query results for null
		/// before use, and Connect runs on a worker thread in both login paths.
		/// </summary>
		public ReportGenerator.PGDB db=new ReportGenerator.PGDB();
		/// <summary>
		/// Converter that Print and ExcelExport use to turn an Address_id into address text. Its db
		/// is assigned only after the database has connected.
		/// </summary>
		public DraneNex.GroupNameConverter g_gnc=new DraneNex.GroupNameConverter();

		/// <summary>
		/// Filled from the User row whose Login matches the saved user name, right after the
		/// database connects. Both are passed to the ACE checks in GroupChoosen and CounterChoosen.
		/// </summary>
		public int MyUserId;
		public int MyUserRoleId;

		/// <summary>
		/// When true, MainMenu_Connection_Click skips db.Disconnect; that method then resets it to
		/// false.
		/// </summary>
		public bool ServerLost=false;
		/// <summary>
		/// Lowered by MainMenu_Connection_Click on its failure paths and once more on its
		/// successful end.
		/// </summary>
		public int InServerLost=0;
		public List<SelteTor.CategoryTreeWnd> CategoryWnds=new List<SelteTor.CategoryTreeWnd>();

        /// <summary>
        /// Current selection: LastGroup in group mode, LastAccountPoint in counter mode.
        /// Notification handlers drop readings that do not match them. Chart refresh, printing,
        /// export and the plan dialog all act on them.
        /// </summary>
        public int LastGroup = 0;
        private int LastAccountPoint = 0;

        /// <summary>
        /// Excel constant values. ExcelExport passes xlInsideHorizontal (12) as the chart title
        /// font size.
        /// </summary>
        const int xlDiagonalDown = 5;
        const int xlDiagonalUp = 6;
        const int xlEdgeLeft = 7;
        const int xlContinuous = 1;
        const int xlThin = 2;
        const int xlEdgeTop = 8;
        const int xlEdgeBottom = 9;
        const int xlEdgeRight = 10;
        const int xlInsideVertical = 11;
        const int xlInsideHorizontal = 12;

		/// <summary>
		/// Starts all 17 chart windows hidden and in line mode, and registers this window as the
		/// listener of each, so chart events call back into the GraphicWndListener members here.
		/// </summary>
		public MainWindow()
		{
			this.InitializeComponent();

            // Charts stay hidden until ShowGraphic shows the one whose kind was selected.
            EnergyACChart.Hide();
            EnergyRCChart.Hide();
            EnergyATChart.Hide();
            EnergyRTChart.Hide();
            PowerACChart.Hide();
            PowerRCChart.Hide();
            PowerATChart.Hide();
            PowerRTChart.Hide();
            ProfileAChart.Hide();
            ProfileRChart.Hide();
            CurrentAChart.Hide();
            VoltageAChart.Hide();
            CurrentBChart.Hide();
            VoltageBChart.Hide();
            CurrentCChart.Hide();
            VoltageCChart.Hide();
            FrequencyChart.Hide();

            // Line mode is the starting rendering. Print and ExcelExport later read Gistogram to
            // choose between line and column output.
            EnergyACChart.ProfileGraph.ShowLine();
            EnergyRCChart.ProfileGraph.ShowLine();
            EnergyATChart.ProfileGraph.ShowLine();
            EnergyRTChart.ProfileGraph.ShowLine();
            PowerACChart.ProfileGraph.ShowLine();
            PowerRCChart.ProfileGraph.ShowLine();
            PowerATChart.ProfileGraph.ShowLine();
            PowerRTChart.ProfileGraph.ShowLine();
            ProfileAChart.ProfileGraph.ShowLine();
            ProfileRChart.ProfileGraph.ShowLine();
            CurrentAChart.ProfileGraph.ShowLine();
            VoltageAChart.ProfileGraph.ShowLine();
            CurrentBChart.ProfileGraph.ShowLine();
            VoltageBChart.ProfileGraph.ShowLine();
            CurrentCChart.ProfileGraph.ShowLine();
            VoltageCChart.ProfileGraph.ShowLine();
            FrequencyChart.ProfileGraph.ShowLine();

            // Chart callbacks such as DateChanged, Print and Export reach this window through
            // these assignments.
            EnergyACChart.Listener=this;
            EnergyRCChart.Listener = this;
            EnergyATChart.Listener = this;
            EnergyRTChart.Listener = this;
            PowerACChart.Listener = this;
            PowerRCChart.Listener = this;
            PowerATChart.Listener = this;
            PowerRTChart.Listener = this;
            ProfileAChart.Listener = this;
            ProfileRChart.Listener = this;
            CurrentAChart.Listener = this;
            VoltageAChart.Listener = this;
            CurrentBChart.Listener = this;
            VoltageBChart.Listener = this;
            CurrentCChart.Listener = this;
            VoltageCChart.Listener = this;
            FrequencyChart.Listener = this;
		}

        /// <summary>
        /// Reentrancy guard for DateChanged. It is false only while DateChanged is writing a new
        /// range into the charts, and any call that arrives meanwhile returns at once.
        /// </summary>
        bool DateInteractive=true;

        /// <summary>
        /// Doubles single quotes so text can sit inside a quoted SQL literal; for example it's
        /// becomes it''s. A null value gives an empty literal. Numeric ids are appended to queries
        /// without passing through here.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Runs the whole login before the window is usable, in this order: title, settings dialog,
        /// connect, authorize, credentials, router port, database, user lookup, trees and
        /// notifications.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The title shows only Major.Minor of the file version, while Authorize also receives
            // the build part.
            System.Reflection.Assembly asm=System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);
            System.Version v = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart);
            if(DemoMode)
                this.Title = "Диспетчер АСКУЭ \"Мираж\" (Демо) " + v.Major.ToString() + "." + v.Minor.ToString();
            else
                this.Title = "Диспетчер АСКУЭ \"Мираж\" " + v.Major.ToString() + "." + v.Minor.ToString();

            this.WindowState = System.Windows.WindowState.Maximized;
			db.Main=this;

			String DBSource="";
			String DBUser="";
			String DBPassword="";

            // Each pass starts again from the settings dialog. A failing stage sets cnt and
            // continues, so the operator can change the settings and retry. Only a successful
            // third stage leaves the loop.
            while (true)
            {
                ServerPropsWnd svr = new ServerPropsWnd();
                // Cancelling the dialog kills the process instead of closing the window, so the
                // Window_Closing confirmation never runs.
                if (svr.ShowDialog() == false)
                {
                    System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
                    p.Kill();
                    return;
                }

                // Settings are saved before connecting, so the entered values are kept even when a
                // later stage fails.
                global::Dispatcher.Properties.Settings.Default.Save();

                // Main is assigned before Init and ConnectServer run on this object.
                RMIServer.Main = this;

                SelteTor.ProcessNotifyWnd not;
                not = new SelteTor.ProcessNotifyWnd();
                not.Message.Text = "Подключение к серверу ...";
                bool cnt = false;
                // Pattern used by each stage. The helper thread waits 100 ms so that
                // not.ShowDialog below is already running its modal loop. Invoke then runs the
                // work on the UI thread, and closing the notification window lets ShowDialog
                // return. The delegate captures cnt, which is read after ShowDialog returns.
                System.Threading.Thread th = new Thread(delegate()
                {
                    Thread.Sleep(100);
                    Dispatcher.Invoke(new MethodInvoker(delegate
                    {
                        if (!this.RMIServer.Init(this))
                        {
                            not.Close();
                            cnt = true;
                            return;
                        }

                        // Address and port come from the saved settings; the third argument is a
                        // fixed string.
                        if (!this.RMIServer.ConnectServer(global::Dispatcher.Properties.Settings.Default.ServerAddress, global::Dispatcher.Properties.Settings.Default.ServerPort, "<server-password>"))
                        {
                            not.Close();
                            cnt = true;
                            return;
                        }

                        not.Close();
                    }));
                });
                th.Start();
                // Blocks here while still pumping UI messages, until the delegate above closes the
                // window.
                not.ShowDialog();

                // Init or ConnectServer failed: go back to the settings dialog.
                if (cnt)
                    continue;

                not = new SelteTor.ProcessNotifyWnd();

                not.Message.Text = "Авторизация пользователя ...";
                cnt = false;
                th = new Thread(delegate()
                {
                    Thread.Sleep(100);
                    Dispatcher.Invoke(new MethodInvoker(delegate
                    {
                        // Authorize returns 0 on success. A result of -2 shows an access-denied
                        // message, and any other non-zero value shows a general authorization
                        // error; both restart the loop.
                        this.RMIServer.GetVersion();
                        int res = this.RMIServer.Authorize(Client_Type, v.Major, v.Minor, v.Build, global::Dispatcher.Properties.Settings.Default.ServerUserName, global::Dispatcher.Properties.Settings.Default.ServerUserPsw);

                        if (res != 0)
                        {
                            if (res == -2)
                                System.Windows.MessageBox.Show("Отказано в доступе");
                            else
                                System.Windows.MessageBox.Show("Ошибка авторизации");
                            not.Close();
                            cnt = true;
                            return;
                        }

                        // Once authorized, the title also carries the login name in brackets.
                        if (MainWindow.DemoMode)
                            this.Title = "Диспетчер АСКУЭ \"Мираж\" (Демо) " + v.Major.ToString() + "." + v.Minor.ToString() + " (" + global::Dispatcher.Properties.Settings.Default.ServerUserName + ")";
                        else
                            this.Title = "Диспетчер АСКУЭ \"Мираж\" " + v.Major.ToString() + "." + v.Minor.ToString() + " (" + global::Dispatcher.Properties.Settings.Default.ServerUserName + ")";

                        not.Close();
                    }));
                });
                th.Start();
                not.ShowDialog();

                if (cnt) continue;

                not = new SelteTor.ProcessNotifyWnd();

                not.Message.Text = "Запрос параметров сервера ...";
                cnt = false;
                th = new Thread(delegate()
                {
                    Thread.Sleep(100);
                    Dispatcher.Invoke(new MethodInvoker(delegate
                    {
                        // GetPostgre fills DBSource, DBUser and DBPassword through ref parameters.
                        // The delegate captures these locals, and db.Connect reads them after the
                        // loop. The result codes mean the same as for Authorize.
                        int res = this.RMIServer.GetPostgre(ref DBSource, ref DBUser, ref DBPassword);

                        if (res != 0)
                        {
                            if (res == -2)
                                System.Windows.MessageBox.Show("Отказано в доступе");
                            else
                                System.Windows.MessageBox.Show("Ошибка запроса параметров сервера");
                            not.Close();
                            cnt = true;
                            return;
                        }

                        not.Close();
                    }));
                });
                th.Start();
                not.ShowDialog();

                // cnt stays false only when the credentials request succeeded, which is the one
                // way out of the loop.
                if (!cnt)
                    break;
            }

			try
			{
				// Tries ports from 10000 upward until InitPGRouter accepts one. 20000 is an
				// exclusive bound, so there are at most 10000 attempts.
				bool Connect=false;
				int CurrentPort=10000;
				while(CurrentPort<20000 && !Connect)
				{
					Connect=this.RMIServer.InitPGRouter(CurrentPort);
					CurrentPort++;
				}

				if(!Connect)
				{
					System.Windows.MessageBox.Show("Не удается создать транзитное соединение с сервером",
						"Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
					System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
					p.Kill();
					return;
				}
				// The loop increments after the successful attempt, so one step back gives the
				// port in use: success on 10000 leaves 10001, and this restores 10000.
				CurrentPort--;

				// The database connection runs on its own thread after a 1.5 s pause. Join below
				// waits for it, so the UI thread is blocked for at least that long.
				Thread th=new Thread(delegate(object obj) {
					Thread.Sleep(1500);
					if(global::Dispatcher.Properties.Settings.Default.LocalServer==1)
					{
						if(!db.Connect("127.0.0.1", CurrentPort.ToString(), DBSource,DBUser,DBPassword))
						{
							System.Windows.MessageBox.Show("Не удалось подключиться к базе данных");
							System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
							p.Kill();
							return;
						}
					}
					else
					{
						if(!db.Connect(global::Dispatcher.Properties.Settings.Default.ServerAddress, "5432",DBSource,DBUser,DBPassword))
						{
							System.Windows.MessageBox.Show("Не удалось подключиться к базе данных");
							System.Diagnostics.Process p3=System.Diagnostics.Process.GetCurrentProcess();
							p3.Kill();
							return;
						}
					}

					// The client encoding is set before any text query. The user lookup takes
					// Rows[0], so the saved login must exist in the User table.
					System.Data.DataTable dtsql=db.Query("SET client_encoding = 'WIN1251';");
					dtsql=db.Query("select * from \"User\" where \"Login\"='"+EscapeSql(global::Dispatcher.Properties.Settings.Default.ServerUserName)+"'");
					this.MyUserId=int.Parse(dtsql.Rows[0]["id"].ToString());
					this.MyUserRoleId=int.Parse(dtsql.Rows[0]["Role_id"].ToString());
				});

				th.Start();
				// After Join, the connection, MyUserId and MyUserRoleId are all in place before
				// RefreshTrees queries the database.
				th.Join();
				this.RefreshTrees();

				// Notifications are switched on last, after the trees and database are ready,
				// because the handlers query the database and read the selection fields.
				this.RMIServer.OnNotification=OnNotification;
				this.RMIServer.SetNotifications(true);
				this.RMIServer.SetEventNotifications(true);
				this.g_gnc.db=this.db;
				// GraphicTypePane gets this window as its listener only after the database
				// connection and the user ids exist.
				this.GraphicTypePane.Listener=this;
			}
			catch(Exception ex)
			{
				// Any exception from the router or database steps ends here as a message box, and
				// the window stays open.
				System.Windows.MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Rebuilds the dynamic tail of CategoriesMenu from the Category table, then reattaches and
		/// reloads every docked category tree window. Always returns true.
		/// </summary>
		public bool RefreshTrees()
		{
			System.Data.DataTable dt;

			dt=db.Query("SELECT * FROM \"Category\"");

			// Items up to and including the first Separator are fixed, and k ends one past it; a
			// separator at index 2 gives k=3.
			int k=0;
			while(k<CategoriesMenu.Items.Count && !(CategoriesMenu.Items[k] is System.Windows.Controls.Separator))
				k++;
			k++;

			// Removes Count-k items, always at index k; for example, 6 items with k=3 loses three.
			// With no separator, k is Count+1 and nothing is removed.
			for(int i=CategoriesMenu.Items.Count-1;k<=i;i--)
				CategoriesMenu.Items.RemoveAt(k);

			for(int i=0;i<dt.Rows.Count;i++)
			{
				// Header holds the category name and Tag its id. Window lookups by title compare
				// against Header, while RefreshTreesPanel and LightRefreshTreesPanel compare Tag
				// with the category id.
				MenuItem mi=new MenuItem();
				mi.Header=dt.Rows[i]["Name"];
				mi.Tag=dt.Rows[i]["id"];
				mi.IsCheckable=true;
				mi.Checked+=new RoutedEventHandler(CategoryMenuitem_Checked);
				mi.Unchecked+=new RoutedEventHandler(CategoryMenuitem_Unchecked);
				CategoriesMenu.Items.Add(mi);
			}

			// Only a ResizingPanel root is walked; with any other dockingManager content, no tree
			// window is refreshed.
			Object pane=dockingManager.Content;
			if(pane is AvalonDock.ResizingPanel)
			{
				AvalonDock.ResizingPanel root=(AvalonDock.ResizingPanel)pane;
				RefreshTreesPanel(root);
			}

			return true;
		}

		/// <summary>
		/// Depth-first walk over nested ResizingPanels. For each CategoryTreeWnd in a DockablePane
		/// it subscribes CategoryWnd_StateChanged and sets Main. It then reloads the group tree of
		/// the category whose Name equals the window title and checks the matching menu item.
		/// </summary>
		public bool RefreshTreesPanel(AvalonDock.ResizingPanel root)
		{
			for(int i=0;i<root.Children.Count;i++)
			{
				if(root.Children[i] is AvalonDock.ResizingPanel)
					RefreshTreesPanel((AvalonDock.ResizingPanel)root.Children[i]);

				if(root.Children[i] is AvalonDock.DockablePane)
				{
					AvalonDock.DockablePane pane=(AvalonDock.DockablePane)root.Children[i];

					for(int j=0;j<pane.Items.Count;j++)
					{
						if(pane.Items[j] is SelteTor.CategoryTreeWnd)
						{
							SelteTor.CategoryTreeWnd wnd =(SelteTor.CategoryTreeWnd)pane.Items[j];
							wnd.StateChanged+=new RoutedEventHandler(CategoryWnd_StateChanged);
							wnd.Main=this;

							// Windows are matched to categories by title text, so a window whose
							// title no longer names a category is left as it is.
							System.Data.DataTable dt=db.Query("SELECT * FROM \"Category\" WHERE \"Name\"='"+EscapeSql(((SelteTor.CategoryTreeWnd)pane.Items[j]).Title)+"'");
							if(dt!=null && dt.Rows.Count>0)
							{
								RefreshGroupTree(dt.Rows[0],wnd);

								int i2=0;
								// Same separator scan as in RefreshTrees, then a match of Tag
								// against the category id. Checking an unchecked item raises
								// Checked, and CategoryMenuitem_Checked returns early because
								// FindCategoryWnd finds this window.
								while(i2<CategoriesMenu.Items.Count && !(CategoriesMenu.Items[i2] is System.Windows.Controls.Separator))
									i2++;
								i2++;
								while(i2<CategoriesMenu.Items.Count)
								{
									MenuItem mi=(MenuItem)CategoriesMenu.Items[i2];
									if(mi.Tag.ToString()==dt.Rows[0]["id"].ToString())
									{
										mi.IsChecked=true;
										break;
									}
									i2++;
								}
							}
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Same walk, but windows are matched by their Category_id. The window is renamed to the
		/// current category name and its menu item checked, or it is closed when the category row
		/// is gone. The group tree itself is not rebuilt.
		/// </summary>
		public bool LightRefreshTreesPanel(AvalonDock.ResizingPanel root)
		{
			for(int i=0;i<root.Children.Count;i++)
			{
				if(root.Children[i] is AvalonDock.ResizingPanel)
					LightRefreshTreesPanel((AvalonDock.ResizingPanel)root.Children[i]);

				if(root.Children[i] is AvalonDock.DockablePane)
				{
					AvalonDock.DockablePane pane=(AvalonDock.DockablePane)root.Children[i];

					for(int j=0;j<pane.Items.Count;j++)
					{
						if(pane.Items[j] is SelteTor.CategoryTreeWnd)
						{
							SelteTor.CategoryTreeWnd wnd =(SelteTor.CategoryTreeWnd)pane.Items[j];

							System.Data.DataTable dt=db.Query("SELECT * FROM \"Category\" WHERE \"id\"="+((SelteTor.CategoryTreeWnd)pane.Items[j]).Category_id);
							// A null result from a failed query leaves the window alone; only an
							// empty result closes it.
							if(dt!=null)
							{
								if(dt.Rows.Count>0)
								{
									((SelteTor.CategoryTreeWnd)pane.Items[j]).Title=dt.Rows[0]["Name"].ToString();

									int i2=0;
									while(i2<CategoriesMenu.Items.Count && !(CategoriesMenu.Items[i2] is System.Windows.Controls.Separator))
										i2++;
									i2++;
									while(i2<CategoriesMenu.Items.Count)
									{
										MenuItem mi=(MenuItem)CategoriesMenu.Items[i2];
										if(mi.Tag.ToString()==dt.Rows[0]["id"].ToString())
										{
											mi.IsChecked=true;
											break;
										}
										i2++;
									}
								}
								else
								{
									((SelteTor.CategoryTreeWnd)pane.Items[j]).Close();
								}
							}
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Depth-first search that returns the first CategoryTreeWnd whose Title equals Name. A
		/// nested panel is searched before the panes that follow it at the same level. Returns null
		/// when nothing matches.
		/// </summary>
		public SelteTor.CategoryTreeWnd FindCategoryWnd(string Name, AvalonDock.ResizingPanel root)
		{
			for(int i=0;i<root.Children.Count;i++)
			{
				if(root.Children[i] is AvalonDock.ResizingPanel)
				{
					SelteTor.CategoryTreeWnd wnd;

					wnd=FindCategoryWnd(Name, (AvalonDock.ResizingPanel)root.Children[i]);
					if(wnd!=null) return wnd;
				}

				if(root.Children[i] is AvalonDock.DockablePane)
				{
					AvalonDock.DockablePane pane=(AvalonDock.DockablePane)root.Children[i];

					for(int j=0;j<pane.Items.Count;j++)
					{
						if(pane.Items[j] is SelteTor.CategoryTreeWnd)
						{
							SelteTor.CategoryTreeWnd wnd =(SelteTor.CategoryTreeWnd)pane.Items[j];

							if(wnd.Title==Name)
								return wnd;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Clears and refills Wnd.GroupTree for one category row. Group nodes get a Tag of
		/// object[2]: the group id, then the parent TreeViewItem, or null for a root. Counter nodes
		/// get the account point id as an int. A modal progress window stays up while the work runs
		/// on the UI thread through Invoke.
		/// </summary>
		public bool RefreshGroupTree(System.Data.DataRow Category, SelteTor.CategoryTreeWnd Wnd)
		{
			Thread th;
			SelteTor.ProcessNotifyWnd not=new SelteTor.ProcessNotifyWnd();

			not.Message.Text="Обновление дерева групп категории "+Category["Name"].ToString()+"...";

			th=new Thread(delegate(object obj) {
				Thread.Sleep(100);
				this.Dispatcher.Invoke(new MethodInvoker(delegate	{
					Wnd.GroupTree.Items.Clear();
					// Category_id is stored on the window so LightRefreshTreesPanel can later find
					// the category by id.
					Wnd.Category_id = int.Parse(Category["id"].ToString());
					// Parent is the SuperGroup_id of the group's Relation=0 link, or DBNull for a
					// top-level group. The scalar subquery allows at most one such link per group.
					// ORDER BY Name fixes the scan order.
					System.Data.DataTable dt = db.Query("SELECT \"id\", \"Name\", (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"Group_Group\".\"SubGroup_id\"=\"Group\".\"id\" AND \"Group_Group\".\"Relation\"=0) AS \"Parent\" FROM \"Group\" WHERE \"Category_id\"=" + Category["id"].ToString() + " ORDER BY \"Name\"");

					for (int i = 0; i < dt.Rows.Count; i++)
					{
						// DBNull converts to an empty string, so this picks the top-level groups.
						if (dt.Rows[i]["Parent"].ToString() == "")
						{
							System.Windows.Controls.TreeViewItem tvi = new System.Windows.Controls.TreeViewItem();
							tvi.Header = dt.Rows[i]["Name"];
							Object[] tag = new Object[2];
							tag[0] = int.Parse(dt.Rows[i]["id"].ToString());
							tag[1] = null;
							tvi.Tag = tag;
							tvi.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));

							// The root row is removed and i set to -1, so after i++ the scan
							// restarts at 0. With 3 rows and a root at index 1, the root goes, and
							// the scan starts over on the 2 remaining rows.
							dt.Rows.RemoveAt(i);
							i = -1;

							// Counters are fetched first, but RefreshGroup adds the subgroups
							// before these counters are appended. The Header sort description then
							// orders the children for display.
							System.Data.DataTable accounts = GetGroupCounters((int)tag[0]);
							RefreshGroup(tvi, (int)tag[0], dt);

							if (accounts != null)
							{
								for (int j = 0; j < accounts.Rows.Count; j++)
								{
									System.Windows.Controls.TreeViewItem account = new System.Windows.Controls.TreeViewItem();
									// Counter label is a fixed prefix and the serial inside square
									// brackets. An account point without a Counter row gets an
									// empty serial.
									account.Header = "[Счетчик" + accounts.Rows[j]["Serial"] + "]";
									account.Tag = int.Parse(accounts.Rows[j]["id"].ToString());
									account.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));
									tvi.Items.Add(account);
								}
							}

							Wnd.GroupTree.Items.Add(tvi);
						}
					}
					// Closing the notification window after the refresh lets ShowDialog below
					// return.
					Wnd.GroupTree.Items.Refresh();
					not.Close();
				}));
			});
			th.Start();
			// The method returns only after the tree has been filled.
			not.ShowDialog();

			return true;
		}

		/// <summary>
		/// Returns account point ids and counter serials for a group, with the membership rule
		/// chosen by category: 1 by Address_id, 2 through consumers placed in the group, anything
		/// else through account points placed directly. Returns null when the query fails or the
		/// group does not exist.
		/// </summary>
		public System.Data.DataTable GetGroupCounters(int Group_id)
		{
			System.Data.DataTable dt=null;

			System.Data.DataTable dtg=null;
			dtg=db.Query("select * from \"Group\" where \"id\"="+Group_id);
			if(dtg==null)
			{
				System.Windows.MessageBox.Show("Ошибка обращения к базе данных");
				return dt;
			}
			if(dtg.Rows.Count==0)
				return dt;


			if(dtg.Rows[0]["Category_id"].ToString()=="1")
			{
				// Category 1: account points whose Address_id is this group. Account points
				// addressed to subgroups are not included.
				dt=db.Query(
@"select  ""AccountPoint"".""id"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial""
from ""AccountPoint"" where ""Address_id""="+Group_id);
				return dt;
			}

			if(dtg.Rows[0]["Category_id"].ToString()=="2") 
			{
				// Category 2: Type 0 elements linked to the group with Relation=0 name consumers
				// through Object_id, and every account point of those consumers is returned.
				dt=db.Query(
@"select  ""AccountPoint"".""id"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial""
from ""AccountPoint"" where ""Consumer_id"" in (
select ""Object_id"" from ""Element"" WHERE ""Type""=0 AND ""id"" in (select ""Element_id"" from ""Group_Element"" WHERE ""Relation""=0 AND ""Group_id""="+Group_id+
"));");
				return dt;
			}


			// Other categories: an account point is included when a Type 1 element pointing at it
			// is linked to the group with Relation=0.
			dt=db.Query(
@"select  ""AccountPoint"".""id"",  (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial""
from ""AccountPoint"" where exists (select * from ""Group_Element"" where ""Relation""=0 AND ""Group_id""="+Group_id+@" AND ""Element_id"" IN (SELECT ""id"" FROM ""Element"" WHERE ""Object_id""=""AccountPoint"".""id"" AND ""Type""=1))");
			return dt;

		}

		/// <summary>
		/// Applies the same three category rules as GetGroupCounters, filtered to one account point
		/// id, and returns true when a row comes back. An unknown group, or a failed group lookup,
		/// gives false.
		/// </summary>
		public bool IsMemberOfGroup(int Group_id, int Counter_id)
		{
			System.Data.DataTable dt = null;
			System.Data.DataTable dtg = null;
			dtg = db.Query("select * from \"Group\" where \"id\"=" + Group_id);
			if (dtg == null)
			{
				System.Windows.MessageBox.Show("Ошибка обращения к базе данных");
				return false;
			}
			if (dtg.Rows.Count == 0)
				return false;


			if (dtg.Rows[0]["Category_id"].ToString() == "1")
			{
				dt = db.Query(
	@"select  ""AccountPoint"".""id"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial""
from ""AccountPoint"" where ""Address_id""=" + Group_id + @" and ""id""="+Counter_id);
                if(dt.Rows.Count!=0)
					return true;
				else
					return false;
			}

			if (dtg.Rows[0]["Category_id"].ToString() == "2")
			{
				dt = db.Query(
@"select  ""AccountPoint"".""id"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial""
from ""AccountPoint"" where ""Consumer_id"" in (
select ""Object_id"" from ""Element"" WHERE ""Type""=0 AND ""id"" in (select ""Element_id"" from ""Group_Element"" WHERE ""Relation""=0 AND ""Group_id""=" + Group_id +
")) and \"id\"=" + Counter_id);
				if (dt.Rows.Count != 0)
					return true;
				else
					return false;
			}


			dt = db.Query(
@"select  ""AccountPoint"".""id"",  (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial""
from ""AccountPoint"" where exists (select * from ""Group_Element"" where ""Relation""=0 AND ""Group_id""=" + Group_id + @" AND ""Element_id"" IN (SELECT ""id"" FROM ""Element"" WHERE ""Object_id""=""AccountPoint"".""id"" AND ""Type""=1)) and ""id""=" + Counter_id);
			if (dt.Rows.Count != 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Adds under root every row of Rootds whose Parent equals id, recursing into each child
		/// before attaching that child's counters. Rows are only read here, so each call scans the
		/// whole table. The Group_Group parent links must not form a cycle, or the recursion does
		/// not end. tag[1] keeps the parent tree item.
		/// </summary>
		public bool RefreshGroup(System.Windows.Controls.TreeViewItem root, Int32 id, System.Data.DataTable Rootds)
		{
			string Root_id=id.ToString();
			for(int i=0;i<Rootds.Rows.Count;i++)
			{
				if(Rootds.Rows[i]["Parent"].ToString()==Root_id)
				{
					System.Windows.Controls.TreeViewItem child=new System.Windows.Controls.TreeViewItem();
					child.Header=Rootds.Rows[i]["Name"];
					Object[] tag=new Object[2];
					tag[0]=int.Parse(Rootds.Rows[i]["id"].ToString());
					tag[1]=root;
					child.Tag=tag;
					child.Items.SortDescriptions.Add(new SortDescription("Header",ListSortDirection.Ascending));


					System.Data.DataTable accounts=GetGroupCounters((int)tag[0]);
					RefreshGroup(child,(int)tag[0],Rootds);
					if(accounts!=null)
					{
						for(int j=0;j<accounts.Rows.Count;j++)
						{
							System.Windows.Controls.TreeViewItem account=new System.Windows.Controls.TreeViewItem();
							account.Header="[Счетчик"+accounts.Rows[j]["Serial"]+"]";
							account.Tag=int.Parse(accounts.Rows[j]["id"].ToString());
							account.Items.SortDescriptions.Add(new SortDescription("Header",ListSortDirection.Ascending));
							child.Items.Add(account);
						}
					}

					root.Items.Add(child);
				}
			}
			return true;
		}

		/// <summary>
		/// True only when the UserPrevs row of the named login holds "1" in column Prev. No row, or
		/// any other value, gives false. Prev must name an existing column, because DataRow
		/// indexing by an unknown name throws.
		/// </summary>
		public bool GetPrev(string UserName, string Prev)
		{
			System.Data.DataTable dt=db.Query("SELECT * FROM \"UserPrevs\" WHERE \"User_id\"=(SELECT \"id\" FROM \"User\" WHERE \"Login\"='"+EscapeSql(UserName)+"')");
			if(dt==null) return false;
			if(dt.Rows.Count==0) return false;
			if(dt.Rows[0][Prev].ToString()=="1")
				return true;
			else
				return false;
		}

		#region ISLIBEventLogger Members

		public void _Log(uint Level, uint ObjectType, string ObjectName, string Event)
		{
		}

		/// <summary>
		/// Each wrapper forwards to _Log with a fixed level: notify 0, error 1, warning 2, stage 3,
		/// IO 4, cycle 5.
		/// </summary>
		public void _LogNotify(uint ObjectType, string ObjectName, string Event)
		{
			_Log(0,ObjectType,ObjectName,Event);
		}

		public void _LogError(uint ObjectType, string ObjectName, string Event)
		{
			_Log(1,ObjectType,ObjectName,Event);
		}

		public void _LogWarning(uint ObjectType, string ObjectName, string Event)
		{
			_Log(2,ObjectType,ObjectName,Event);
		}

		public void _LogStage(uint ObjectType, string ObjectName, string Event)
		{
			_Log(3,ObjectType,ObjectName,Event);
		}

		public void _LogIO(uint ObjectType, string ObjectName, string Event)
		{
			_Log(4,ObjectType,ObjectName,Event);
		}

		public void _LogCycle(uint ObjectType, string ObjectName, string Event)
		{
			_Log(5,ObjectType,ObjectName,Event);
		}


		#endregion

		/// <summary>
		/// A No answer cancels the close. Otherwise the settings are saved, the server object is
		/// disposed and the process is killed, so nothing runs after this handler.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if(System.Windows.MessageBox.Show("Вы действительно хотите выйти?", "Внимание", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)==System.Windows.MessageBoxResult.No)
			{
				e.Cancel=true;
				return;
			}
			global::Dispatcher.Properties.Settings.Default.Save();
			RMIServer.Dispose();
			System.Diagnostics.Process.GetCurrentProcess().Kill();
		}

		/// <summary>
		/// Routes a raw server notification by substring, and the first matching marker wins, so
		/// the order of the checks matters. For example, a payload containing both "&lt;cu" and
		/// "&lt;v" reaches only the current handler. Payloads without any marker are ignored.
		/// </summary>
		public void OnNotification(string Notification)
			{
			try
			{
				if(Notification.Contains("<newenergy"))
				{
					OnNewEnergyNotification(Notification);
					return;
				}
                if (Notification.Contains("<cu"))
                {
                    OnNewCurrentNotification(Notification);
                    return;
                }
                if (Notification.Contains("<erc"))
                {
                    OnNewEnergyRCNotification(Notification);
                    return;
                }
                if (Notification.Contains("<aet"))
                {
                    OnNewEnergyATNotification(Notification);
                    return;
                }
                if (Notification.Contains("<ert"))
                {
                    OnNewEnergyRTNotification(Notification);
                    return;
                }
                if (Notification.Contains("<fre"))
                {
                    OnNewFrequencyNotification(Notification);
                    return;
                }
                if (Notification.Contains("<v"))
                {
                    OnNewVoltageNotification(Notification);
                    return;
                }
                if (Notification.Contains("<pa"))
                {
                    OnNewPowerANotification(Notification);
                    return;
                }
                if (Notification.Contains("<pr"))
                {
                    OnNewPowerRNotification(Notification);
                    return;
                }
                if (Notification.Contains("<lpa"))
                {
                    OnNewProfileACNotification(Notification);
                    return;
                }
                if (Notification.Contains("<lpr"))
                {
                    OnNewProfileRCNotification(Notification);
                    return;
                }

            }
            catch(Exception e)
			{
                System.Windows.MessageBox.Show(e.Message, "Ошибка");
			}
			}

		/// <summary>
		/// Handles "&lt;newenergy". Unlike the other handlers, it reads the account point from
		/// attribute id. The incoming sum is a running total, and the chart gets its difference
		/// from the last stored Sum in EnergyAC.
		/// </summary>
		public void OnNewEnergyNotification(string Notification)
		{
			XmlDocument doc=new XmlDocument();
			doc.XmlResolver=null;
			try
			{
				// The final character of the payload is dropped and the rest is parsed as one XML
				// element.
				Notification=Notification.Remove(Notification.Length-1);
				doc.LoadXml(Notification);
				XmlElement Root=doc.DocumentElement;
				int id=int.Parse(Root.Attributes["id"].Value);
                // The dot is replaced by a comma before parsing with the current culture, so
                // "1500.25" becomes "1500,25". The value then parses as intended only where a
                // comma is the decimal separator.
                double sum = double.Parse(Root.Attributes["sum"].Value.Replace(".", ","));
                // Live points are stamped with the local arrival time, not with a time carried in
                // the payload.
                DateTime time = DateTime.Now;

                // Group mode: only members of LastGroup pass. The plotted value is the incoming
                // sum minus the sum of every member's last stored value, e.g. 1500 - (1000 + 300)
                // = 200.
                if (GraphicTypePane.GroupMode == true)
                {
                    if (IsMemberOfGroup(LastGroup, id) == false)
                        return;
                    System.Data.DataTable historicCounters = GetGroupCounters(LastGroup);

                    double lastValue = 0;

                    for (int i = 0; i < historicCounters.Rows.Count; i++)
                    {

                        System.Data.DataTable LastValue2 = db.Query("select \"Sum\" from \"EnergyAC\" where \"AccountPoint\"=" + (int)historicCounters.Rows[i]["id"] + " order by \"Date\" desc limit 1 offset 0");

                        if (LastValue2 != null && LastValue2.Rows.Count != 0)
                        {

                            // The cast requires the Sum column to come back as a double; members
                            // without any stored row add nothing.
                            lastValue = lastValue + (double)LastValue2.Rows[0][0];
                        }

                    }
                    sum = sum - lastValue;

                    // BeginInvoke queues the chart update on the UI thread and returns at once.
                    // The lambda captures sum and time after their final values are set.
                    this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        AddMeasurement(EnergyACChart, sum, time.Ticks);
                    }));

                }
                else
                {
                    // Counter mode: only the selected account point passes, and the plotted value
                    // is the sum minus its last stored Sum, e.g. 1500 - 1420 = 80. Without a
                    // stored row, the raw sum is plotted.
                    if (LastAccountPoint != id)
                        return;

                    System.Data.DataTable LastValue = db.Query("select \"Sum\" from \"EnergyAC\" where \"AccountPoint\"=" + LastAccountPoint + " order by \"Date\" desc limit 1 offset 0");

                    if (LastValue != null && LastValue.Rows.Count != 0)
                    {
                        sum = sum - (double)LastValue.Rows[0][0];
                    }

                    this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        AddMeasurement(EnergyACChart, sum, time.Ticks);
                    }));
                }

            }
			catch(Exception)
			{
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
			};
		}

        /// <summary>
        /// Appends one point to both the line and the histogram data, then rescales. Nothing is
        /// added unless checkBox1 is checked; DateChanged sets that box from its till-now flag. The
        /// maximum only grows: with maximum 50, a value of 80 gives maximum 80 and step 8, while a
        /// value of 30 keeps 50 and step 5.
        /// </summary>
        public void AddMeasurement(SEAGraphics.GraphicWnd wnd, double Value, double Ticks)
        {
            if (wnd.checkBox1.IsChecked != true) return;

            wnd.ProfileGraph.LineArea.Datum.Add(new System.Windows.Point(Ticks, Value));
            wnd.ProfileGraph.GistArea.Datum.Add(new System.Windows.Point(Ticks, Value));

            // The minimum is pinned to 0 on every call, so negative differences fall below the
            // drawn scale.
            wnd.ProfileGraph.Scale.ScaleMinimum = 0;
            wnd.ProfileGraph.Scale.ScaleMaximum = Math.Max(Value, wnd.ProfileGraph.Scale.ScaleMaximum);
            wnd.ProfileGraph.Scale.ScaleStep = wnd.ProfileGraph.Scale.ScaleMaximum / 10;

            wnd.ProfileGraph.LineArea.OnDatumChanged();
            wnd.ProfileGraph.GistArea.OnDatumChanged();
        }

        /// <summary>
        /// Handles "&lt;cu": attribute i is the account point, and a, b and c are the three phase
        /// readings, each queued to its own chart. The filter compares with LastAccountPoint
        /// whatever the current mode.
        /// </summary>
        public void OnNewCurrentNotification(string Notification)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                doc.LoadXml(Notification);
                XmlElement Root = doc.DocumentElement;
                int id = int.Parse(Root.Attributes["i"].Value);
                if (LastAccountPoint != id)
                    return;

                DateTime time = DateTime.Now;

                
                    // Each pass of the loop gets a fresh value variable, so each queued delegate
                    // plots its own phase reading rather than the last one parsed.
                    for (int i = 0; i < 3; i++)
                    {
                        MethodInvoker CallAdd = null;
                        MethodInvoker CallAdd2 = null;
                        MethodInvoker CallAdd3 = null;
                        switch (i)
                        {
                            case 0:
                                double value = double.Parse(Root.Attributes["a"].Value.Replace(".", ","));
                                if (CallAdd == null)
                                    CallAdd = delegate()
                                    {
                                        AddMeasurement(CurrentAChart, value, time.Ticks);
                                    };
                                this.Dispatcher.BeginInvoke(CallAdd);
                                break;
                            case 1:
                                value = double.Parse(Root.Attributes["b"].Value.Replace(".", ","));
                                if (CallAdd2 == null)
                                    CallAdd2 = delegate()
                                    {
                                        AddMeasurement(CurrentBChart, value, time.Ticks);
                                    };
                                this.Dispatcher.BeginInvoke(CallAdd2);
                                break;
                            case 2:
                                value = double.Parse(Root.Attributes["c"].Value.Replace(".", ","));
                                if (CallAdd3 == null)
                                    CallAdd3 = delegate()
                                    {
                                        AddMeasurement(CurrentCChart, value, time.Ticks);
                                    };
                                this.Dispatcher.BeginInvoke(CallAdd3);
                                break;
                        }
                    }
                }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }


        /// <summary>
        /// Handles "&lt;erc" with the same difference logic as OnNewEnergyNotification, but against
        /// the EnergyRC table and with the account point taken from attribute i.
        /// </summary>
        public void OnNewEnergyRCNotification(string Notification)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                doc.LoadXml(Notification);
                XmlElement Root = doc.DocumentElement;
                int id = int.Parse(Root.Attributes["i"].Value);
                double sum = double.Parse(Root.Attributes["sum"].Value.Replace(".", ","));
                DateTime time = DateTime.Now;

                // Group mode subtracts the latest stored EnergyRC Sum of every group member;
                // counter mode below subtracts only the selected account point's.
                if (GraphicTypePane.GroupMode == true)
                {
                    if (IsMemberOfGroup(LastGroup, id) == false)
                        return;
                    System.Data.DataTable historicCounters = GetGroupCounters(LastGroup);

                    double lastValue = 0;

                    for (int i = 0; i < historicCounters.Rows.Count; i++)
                    {

                        System.Data.DataTable LastValue2 = db.Query("select \"Sum\" from \"EnergyRC\" where \"AccountPoint\"=" + (int)historicCounters.Rows[i]["id"] + " order by \"Date\" desc limit 1 offset 0");

                        if (LastValue2 != null && LastValue2.Rows.Count != 0)
                        {

                            lastValue = lastValue + (double)LastValue2.Rows[0][0];
                        }

                    }
                    // Example: incoming 900 and stored member sums 500 and 350 plot 50 on
                    // EnergyRCChart.
                    sum = sum - lastValue;

                    
                    this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        AddMeasurement(EnergyRCChart, sum, time.Ticks);
                    }));

                }
                else
                {
                    if (LastAccountPoint != id)
                        return;

                    // No stored row leaves the raw running total as the plotted value.
                    System.Data.DataTable LastValue = db.Query("select \"Sum\" from \"EnergyRC\" where \"AccountPoint\"=" + LastAccountPoint + " order by \"Date\" desc limit 1 offset 0");

                    if (LastValue != null && LastValue.Rows.Count != 0)
                    {
                        sum = sum - (double)LastValue.Rows[0][0];
                    }

                    
                    this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        AddMeasurement(EnergyRCChart, sum, time.Ticks);
                    }));
                }

            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            };
        }

        /// <summary>
        /// Handles "&lt;aet" with the same difference logic against the EnergyAT table, plotted on
        /// EnergyATChart; the account point comes from attribute i.
        /// </summary>
        public void OnNewEnergyATNotification(string Notification)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                doc.LoadXml(Notification);
                XmlElement Root = doc.DocumentElement;
                int id = int.Parse(Root.Attributes["i"].Value);
                double sum = double.Parse(Root.Attributes["sum"].Value.Replace(".", ","));
                DateTime time = DateTime.Now;

                if (GraphicTypePane.GroupMode == true)
                {
                    if (IsMemberOfGroup(LastGroup, id) == false)
                        return;
                    System.Data.DataTable historicCounters = GetGroupCounters(LastGroup);

                    double lastValue = 0;

                    for (int i = 0; i < historicCounters.Rows.Count; i++)
                    {

                        System.Data.DataTable LastValue2 = db.Query("select \"Sum\" from \"EnergyAT\" where \"AccountPoint\"=" + (int)historicCounters.Rows[i]["id"] + " order by \"Date\" desc limit 1 offset 0");

                        if (LastValue2 != null && LastValue2.Rows.Count != 0)
                        {

                            lastValue = lastValue + (double)LastValue2.Rows[0][0];
                        }

                    }
                    sum = sum - lastValue;


                    this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        AddMeasurement(EnergyATChart, sum, time.Ticks);
                    }));

                }
                else
                {
                    if (LastAccountPoint != id)
                        return;

                    System.Data.DataTable LastValue = db.Query("select \"Sum\" from \"EnergyAT\" where \"AccountPoint\"=" + LastAccountPoint + " order by \"Date\" desc limit 1 offset 0");

                    if (LastValue != null && LastValue.Rows.Count != 0)
                    {
                        sum = sum - (double)LastValue.Rows[0][0];

                    }


                    this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        AddMeasurement(EnergyATChart, sum, time.Ticks);
                    }));
                }

            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            };
        }

        /// <summary>
        /// Handles "&lt;ert" with the same difference logic against the EnergyRT table, plotted on
        /// EnergyRTChart.
        /// </summary>
        public void OnNewEnergyRTNotification(string Notification)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                doc.LoadXml(Notification);
                XmlElement Root = doc.DocumentElement;
                int id = int.Parse(Root.Attributes["i"].Value);
                double sum = double.Parse(Root.Attributes["sum"].Value.Replace(".", ","));
                DateTime time = DateTime.Now;

                if (GraphicTypePane.GroupMode == true)
                {
                    if (IsMemberOfGroup(LastGroup, id) == false)
                        return;
                    System.Data.DataTable historicCounters = GetGroupCounters(LastGroup);

                    double lastValue = 0;

                    for (int i = 0; i < historicCounters.Rows.Count; i++)
                    {

                        System.Data.DataTable LastValue2 = db.Query("select \"Sum\" from \"EnergyRT\" where \"AccountPoint\"=" + (int)historicCounters.Rows[i]["id"] + " order by \"Date\" desc limit 1 offset 0");

                        if (LastValue2 != null && LastValue2.Rows.Count != 0)
                        {

                            lastValue = lastValue + (double)LastValue2.Rows[0][0];
                        }

                    }
                    sum = sum - lastValue;

                    this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        AddMeasurement(EnergyRTChart, sum, time.Ticks);
                    }));
                }
                else
                {
                    if (LastAccountPoint != id)
                        return;

                    System.Data.DataTable LastValue = db.Query("select \"Sum\" from \"EnergyRT\" where \"AccountPoint\"=" + LastAccountPoint + " order by \"Date\" desc limit 1 offset 0");

                    if (LastValue != null && LastValue.Rows.Count != 0)
                    {
                        sum = sum - (double)LastValue.Rows[0][0];
                    }

                    this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        AddMeasurement(EnergyRTChart, sum, time.Ticks);
                    }));
                }

            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            };
        }

        /// <summary>
        /// Handles "&lt;fre": a single reading in attribute v for the selected account point,
        /// plotted as received.
        /// </summary>
        public void OnNewFrequencyNotification(string Notification)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                
                Notification = Notification.Remove(Notification.Length - 1);
                doc.LoadXml(Notification);
                XmlElement Root = doc.DocumentElement;
                int id = int.Parse(Root.Attributes["i"].Value);
                if (LastAccountPoint != id)
                    return;
                DateTime time = DateTime.Now;
                double value = 0;
                
                                value = double.Parse(Root.Attributes["v"].Value.Replace(".", ","));
                                this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                                {
                                    AddMeasurement(FrequencyChart, value, time.Ticks);
                                }));
                
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Handles "&lt;v": attributes a, b and c go to the VoltageA, VoltageB and VoltageC charts.
        /// Each loop pass captures its own value, as in OnNewCurrentNotification.
        /// </summary>
        public void OnNewVoltageNotification(string Notification)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                
                Notification = Notification.Remove(Notification.Length - 1);
                doc.LoadXml(Notification);
                XmlElement Root = doc.DocumentElement;
                int id = int.Parse(Root.Attributes["i"].Value);
                if (LastAccountPoint != id)
                    return;
                DateTime time = DateTime.Now;
                          
                    for (int i = 0; i < 3; i++)
                    {
                        MethodInvoker CallAdd = null;
                        MethodInvoker CallAdd2 = null;
                        MethodInvoker CallAdd3 = null;
                        switch (i)
                        {
                            case 0:
                                double value = double.Parse(Root.Attributes["a"].Value.Replace(".", ","));
                                if (CallAdd == null)
                                    CallAdd = delegate()
                                    {
                                        AddMeasurement(VoltageAChart, value, time.Ticks);
                                    };
                                this.Dispatcher.BeginInvoke(CallAdd);
                                break;
                            case 1:
                                value = double.Parse(Root.Attributes["b"].Value.Replace(".", ","));
                                if (CallAdd2 == null)
                                    CallAdd2 = delegate()
                                    {
                                        AddMeasurement(VoltageBChart, value, time.Ticks);
                                    };
                                this.Dispatcher.BeginInvoke(CallAdd2);
                                break;
                            case 2:
                                value = double.Parse(Root.Attributes["c"].Value.Replace(".", ","));
                                if (CallAdd3 == null)
                                    CallAdd3 = delegate()
                                    {
                                        AddMeasurement(VoltageCChart, value, time.Ticks);
                                    };
                                this.Dispatcher.BeginInvoke(CallAdd3);
                                break;
                        }
                    }
               }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Handles "&lt;pa": attribute c feeds PowerACChart and g feeds PowerATChart, the same pair
        /// GetCounterDatum reads from the Consumed and Generated columns of PowerA.
        /// </summary>
        public void OnNewPowerANotification(string Notification)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                doc.LoadXml(Notification);
                XmlElement Root = doc.DocumentElement;
                int id = int.Parse(Root.Attributes["i"].Value);
                if (LastAccountPoint != id)
                    return;
                DateTime time = DateTime.Now;
                // Each reading is skipped when its attribute is missing or holds the text
                // "(null)"; the other one can still be plotted.
                if (Root.Attributes["c"] != null && Root.Attributes["c"].Value!="(null)")
                {
                    double value = 0;

                    
                        value = double.Parse(Root.Attributes["c"].Value.Replace(".", ","));
                        if (LastAccountPoint != id)
                            return;
                        this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                        {
                            AddMeasurement(PowerACChart, value, time.Ticks);
                        }));
                }

                if (Root.Attributes["g"] != null  && Root.Attributes["g"].Value!="(null)")
                {
                    double value = 0;
                    value = double.Parse(Root.Attributes["g"].Value.Replace(".", ","));
                    
                        this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                        {
                            AddMeasurement(PowerATChart, value, time.Ticks);
                        }));
                    
                }
            }
            catch (Exception )
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Handles "&lt;pr": attribute c feeds PowerRCChart and g feeds PowerRTChart, with the same
        /// skipping of missing or "(null)" attributes.
        /// </summary>
        public void OnNewPowerRNotification(string Notification)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                doc.LoadXml(Notification);
                XmlElement Root = doc.DocumentElement;
                int id = int.Parse(Root.Attributes["i"].Value);
                if (LastAccountPoint != id)
                    return;
                DateTime time = DateTime.Now;
                if (Root.Attributes["c"] != null && Root.Attributes["c"].Value!="(null)")
                {
                    double value = 0;

                    
                        value = double.Parse(Root.Attributes["c"].Value.Replace(".", ","));
                        this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                        {
                            AddMeasurement(PowerRCChart, value, time.Ticks);
                        }));
                    
                }

                if (Root.Attributes["g"] != null && Root.Attributes["g"].Value!="(null)")
                {
                    double value = 0;
                    value = double.Parse(Root.Attributes["g"].Value.Replace(".", ","));

                    this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                    {
                        AddMeasurement(PowerRTChart, value, time.Ticks);
                    }));

                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Handles "&lt;lpa". Instead of reading a value from the payload, it reloads stored
        /// ProfileAC rows between the dates in attributes d1 and d2 and plots them.
        /// </summary>
        public void OnNewProfileACNotification(string Notification)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                doc.LoadXml(Notification);
                XmlElement Root = doc.DocumentElement;
                int id = int.Parse(Root.Attributes["i"].Value);

                if (id != LastAccountPoint)
                    return;
                // d1 is multiplied by 10,000,000 ticks per second, so it is read as a count of
                // seconds. DateTime counts ticks from year 1, and 1970 years are then added.
                Int64 ticks = (Int64.Parse(Root.Attributes["d1"].Value)) * 1000 * 10000;
                System.DateTime Time = new DateTime(ticks);
                Time = Time.AddYears(1970);
                StringBuilder BeginStringTime = new StringBuilder();
                // Formatted as yyyy-MM-dd HH:mm:ss for the query. The query compares only DATE
                // parts, so the first and last days are included whole.
                BeginStringTime.AppendFormat("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", Time.Year, Time.Month, Time.Day, Time.Hour, Time.Minute, Time.Second);

                ticks = (Int64.Parse(Root.Attributes["d2"].Value)) * 1000 * 10000;
                System.DateTime Time2 = new DateTime(ticks);
                Time2 = Time2.AddYears(1970);
                StringBuilder EndStringTime = new StringBuilder();
                EndStringTime.AppendFormat("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", Time2.Year, Time2.Month, Time2.Day, Time2.Hour, Time2.Minute, Time2.Second);

               
                // Query failure leaves ProfileDT null, and the loop in the queued delegate would
                // then throw on the UI thread.
                System.Data.DataTable ProfileDT =
                db.Query("select \"Value\", \"Date\" from \"ProfileAC\" where " +
                    "\"AccountPoint\"=" + id +
                    " and DATE(\"Date\")>=DATE('" + BeginStringTime + "') and DATE(\"Date\")<=DATE('" + EndStringTime + "')");
                
                // Rows are plotted on the UI thread in the order the query returns them. Each
                // point carries its stored Date ticks rather than the arrival time.
                this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                        {
                 for (int i = 0; i < ProfileDT.Rows.Count; i++)
                {
                   
                    double value = (double)ProfileDT.Rows[i]["Value"];
                    DateTime d = (DateTime)ProfileDT.Rows[i]["Date"];
                    
                    AddMeasurement(ProfileAChart, value, d.Ticks);
                    
                }
                        }));
                
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Handles "&lt;lpr" like the ProfileAC handler, but against ProfileRC and ProfileRChart.
        /// </summary>
        public void OnNewProfileRCNotification(string Notification)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                doc.LoadXml(Notification);
                XmlElement Root = doc.DocumentElement;
                int id = int.Parse(Root.Attributes["i"].Value);
                if (id != LastAccountPoint)
                    return;

                // Here d1 and d2 are taken directly as DateTime ticks, with no scaling or added
                // years.
                DateTime BeginTime=new DateTime(Int64.Parse(Root.Attributes["d1"].Value));
                StringBuilder BeginStringTime=new StringBuilder();
                BeginStringTime.AppendFormat("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", BeginTime.Year, BeginTime.Month, BeginTime.Day, BeginTime.Hour, BeginTime.Minute, BeginTime.Second);

                DateTime EndTime = new DateTime(Int64.Parse(Root.Attributes["d2"].Value));
                StringBuilder EndStringTime = new StringBuilder();
                EndStringTime.AppendFormat("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", EndTime.Year, EndTime.Month, EndTime.Day, EndTime.Hour, EndTime.Minute, EndTime.Second);

                System.Data.DataTable ProfileDT =
                db.Query("select \"Value\", \"Date\" from \"ProfileRC\" where " +
                    "\"AccountPoint\"=" + id +
                    " and DATE(\"Date\")>=DATE('" + BeginStringTime+ "') and DATE(\"Date\")<=DATE('" + EndStringTime + "')");

                this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                {
                    for (int i = 0; i < ProfileDT.Rows.Count; i++)
                    {

                        double value = (double)ProfileDT.Rows[i]["Value"];
                        DateTime d = (DateTime)ProfileDT.Rows[i]["Date"];
                        AddMeasurement(ProfileRChart, value, d.Ticks);

                    }
                }));
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        #region Main Menu
		/// <summary>
		/// Opens a tree window for the checked category unless one with that title is already
		/// docked. The window is created, subscribed and filled before it is added to
		/// CategoryDockPane and activated.
		/// </summary>
		public void CategoryMenuitem_Checked(Object sender, RoutedEventArgs e)
		{
			MenuItem mi=(MenuItem)sender;

			Object pane=dockingManager.Content;
			if(pane is AvalonDock.ResizingPanel)
			{
				AvalonDock.ResizingPanel root=(AvalonDock.ResizingPanel)pane;

                // Если содержимое уже открыто, то выходим
				SelteTor.CategoryTreeWnd wnd=FindCategoryWnd(mi.Header.ToString(), root);
				if(wnd!=null) return;
			}

			SelteTor.CategoryTreeWnd wnd2=new SelteTor.CategoryTreeWnd();
			wnd2.Title=mi.Header.ToString();
			wnd2.DockableStyle=(AvalonDock.DockableStyle)191;
			wnd2.Main=this;
			// Subscribing StateChanged lets hiding the window uncheck this menu item again.
			wnd2.StateChanged+=new RoutedEventHandler(CategoryWnd_StateChanged);

            // Сформируем список групп
			System.Data.DataTable dt=db.Query("SELECT * FROM \"Category\" WHERE \"Name\"='"+EscapeSql(wnd2.Title)+"'");
			if(dt!=null && dt.Rows.Count>0)
			{
				RefreshGroupTree(dt.Rows[0],wnd2);
			}

			// Добавим панельку к панели категорий
			CategoryDockPane.Items.Add(wnd2);

			wnd2.Activate();
		}

		/// <summary>
		/// Closes the docked window whose title equals the unchecked item's header; nothing happens
		/// when none is found.
		/// </summary>
		public void CategoryMenuitem_Unchecked(Object sender, RoutedEventArgs e)
		{
			MenuItem mi=(MenuItem)sender;

			Object pane=dockingManager.Content;
			if(pane is AvalonDock.ResizingPanel)
			{
				AvalonDock.ResizingPanel root=(AvalonDock.ResizingPanel)pane;

				SelteTor.CategoryTreeWnd wnd=FindCategoryWnd(mi.Header.ToString(), root);
				if(wnd!=null)
				{
					wnd.Close();
				}
			}
		}

		/// <summary>
		/// When a category window becomes Hidden, unchecks the dynamic menu item with the same
		/// header. Unchecking raises Unchecked, which then closes the window by title.
		/// </summary>
		public void CategoryWnd_StateChanged(Object sender, RoutedEventArgs e)
		{
			SelteTor.CategoryTreeWnd wnd=(SelteTor.CategoryTreeWnd)sender;
			if(wnd.State==AvalonDock.DockableContentState.Hidden)
			{
				int i=0;
				while(i<CategoriesMenu.Items.Count && !(CategoriesMenu.Items[i] is System.Windows.Controls.Separator))
					i++;
				i++;
				while(i<CategoriesMenu.Items.Count)
				{
					MenuItem mi=(MenuItem)CategoriesMenu.Items[i];
					if(mi.Header.ToString()==wnd.Title)
					{
						mi.IsChecked=false;
						break;
					}
					i++;
				}
			}
		}

		/// <summary>
		/// Reconnects with possibly new settings. It stops notifications, drops the database
		/// connection, destroys both device handles and replaces RMIServer with a new instance. It
		/// then repeats the staged login of Window_Loaded. Trees are rebuilt at the end, while open
		/// charts are not reloaded here.
		/// </summary>
		public void MainMenu_Connection_Click(Object sender, RoutedEventArgs e)
		{
			System.Reflection.Assembly asm=System.Reflection.Assembly.GetExecutingAssembly();
			System.Diagnostics.FileVersionInfo fvi=FileVersionInfo.GetVersionInfo(asm.Location);
			System.Version v=new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart);

            // Notifications go off first, so no handler runs against a connection that is being
            // torn down.
            RMIServer.AcceptNotification = false;
            RMIServer.SetNotifications(false);
            RMIServer.SetEventNotifications(false);

			// With ServerLost set, the database is not disconnected here.
			if(!ServerLost) db.Disconnect();
			ServerLost=false;

			// A zero handle means no device exists. Otherwise the device is destroyed through SLib
			// before the reference is cleared; the same applies to Server below.
			if(RMIServer.PGClient!=null)
			{
				uint oldhandle=0;
				RMIServer.PGClient._GetHandle(out oldhandle);
				if(oldhandle!=0)
					RMIServer.SLib._DestroyDevice(oldhandle, 0);

				RMIServer.PGClient=null;
			}
			if(RMIServer.Server!=null)
			{
				uint oldhandle=0;
				RMIServer.Server._GetHandle(out oldhandle);
				if(oldhandle!=0)
					RMIServer.SLib._DestroyDevice(oldhandle, 0);

				RMIServer.Server=null;
			}
			RMIServer.Dispose();
			RMIServer=null;

			// One-second pause between disposing the old server object and creating its
			// replacement.
			Thread.Sleep(1000);

			RMIServer=new ActivityMonitor01.ServerRMIDefs();
			
			String DBSource="";
			String DBUser="";
			String DBPassword="";

			while(true)
			{
				ServerPropsWnd svr=new ServerPropsWnd();
                
				// An exception from the settings dialog is swallowed, and the login continues with
				// the saved settings.
				try
				{
					if(svr.ShowDialog()==false)
					{
						System.Diagnostics.Process p=System.Diagnostics.Process.GetCurrentProcess();
						p.Kill();
						InServerLost--;
						return;
					}
				}
				catch(Exception)
				{
				}

				global::Dispatcher.Properties.Settings.Default.Save();

				// Соединяемся с сервером
				RMIServer.Main=this;

				SelteTor.ProcessNotifyWnd not = new SelteTor.ProcessNotifyWnd();
				not.Message.Text="Подключение к серверу ...";
				bool cnt=false;
				Thread th=new Thread(delegate() {
					Thread.Sleep(100);
					this.Dispatcher.Invoke(new MethodInvoker(delegate {
						if(!this.RMIServer.Init(this))
						{
								not.Close();
								cnt=true;
								this.InServerLost--;
								return;
							}

						if(!this.RMIServer.ConnectServer(global::Dispatcher.Properties.Settings.Default.ServerAddress, global::Dispatcher.Properties.Settings.Default.ServerPort, "<server-password>"))
						{
							not.Close();
							cnt=true;
							this.InServerLost--;
							return;
						}

						not.Close();
					}));
				});
				th.Start();
				not.ShowDialog();

				// Same retry rule as at startup: any failed stage returns to the settings dialog,
				// and each failure also lowers InServerLost.
				if(cnt) continue;
				// Авторизуем нового пользователя

				not=new SelteTor.ProcessNotifyWnd();
				not.Message.Text="Авторизация пользователя ...";
				cnt=false;
				th=new Thread(delegate() {
					Thread.Sleep(100);
					this.Dispatcher.Invoke(new MethodInvoker(delegate {
						this.RMIServer.GetVersion();
						int res=this.RMIServer.Authorize(Client_Type, v.Major, v.Minor, v.Build, global::Dispatcher.Properties.Settings.Default.ServerUserName, global::Dispatcher.Properties.Settings.Default.ServerUserPsw);

						if(res!=0)
						{
							if(res==-2)
								System.Windows.MessageBox.Show("Отказано в доступе");
							else
								System.Windows.MessageBox.Show("Ошибка авторизации");
							not.Close();
							cnt=true;
							this.InServerLost--;
							return;
						}

						if(MainWindow.DemoMode)
							this.Title="Диспетчер АСКУЭ \"Мираж\" (Демо) "+v.Major.ToString()+"."+v.Minor.ToString()+" ("+global::Dispatcher.Properties.Settings.Default.ServerUserName+")";
						else
							this.Title="Диспетчер АСКУЭ \"Мираж\" "+v.Major.ToString()+"."+v.Minor.ToString()+" ("+global::Dispatcher.Properties.Settings.Default.ServerUserName+")";

						not.Close();
					}));
				});
				th.Start();
				not.ShowDialog();

				if(cnt) continue;
				// Запрашиваем параметры для подключения к PostgreSQL

				not=new SelteTor.ProcessNotifyWnd();
				not.Message.Text="Запрос параметров сервера ...";
				cnt=false;
				th=new Thread(delegate() {
					Thread.Sleep(100);
					this.Dispatcher.Invoke(new MethodInvoker(delegate {
						int res=this.RMIServer.GetPostgre(ref DBSource, ref DBUser, ref DBPassword);

						if(res!=0)
						{
							if(res==-2)
								System.Windows.MessageBox.Show("Отказано в доступе");
							else
								System.Windows.MessageBox.Show("Ошибка запроса параметров сервера");
							not.Close();
							cnt=true;
							this.InServerLost--;
							return;
						}
						not.Close();
					}));
				});
				th.Start();
				not.ShowDialog();

				if(!cnt)
					break;
			}

			// Резервированая строчка - Создаем на локальном хосте TCP-Router

			bool Connect=false;
			// Same port search as in Window_Loaded: first port from 10000 that InitPGRouter
			// accepts, then one step back after the loop.
			int CurrentPort=10000;
			while(CurrentPort<20000 && !Connect)
			{
				Connect=RMIServer.InitPGRouter(CurrentPort);
				CurrentPort++;
			}

			if(!Connect)
			{
				System.Windows.MessageBox.Show("Не удается создать транзитное соединение с сервером",
					"Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
				System.Diagnostics.Process p=System.Diagnostics.Process.GetCurrentProcess();
				p.Kill();
				return;
			}
			CurrentPort--;

			// Подключаемся к базе данных

			Thread dbThread=new Thread(delegate(object obj) {
				// Same 1.5 s pause and connection choice as at startup; a failed connection kills
				// the process.
				Thread.Sleep(1500);
				if(global::Dispatcher.Properties.Settings.Default.LocalServer==1)
				{
                    if (!db.Connect("127.0.0.1", CurrentPort.ToString(), DBSource, DBUser, DBPassword))
					{
						System.Windows.MessageBox.Show("Не удалось подключиться к базе данных");
						System.Diagnostics.Process p=System.Diagnostics.Process.GetCurrentProcess();
						p.Kill();
						return;
					}
				}
				else
				{
                    if (!db.Connect(global::Dispatcher.Properties.Settings.Default.ServerAddress, "5432", DBSource, DBUser, DBPassword))
					{
						System.Windows.MessageBox.Show("Не удалось подключиться к базе данных");
						System.Diagnostics.Process p=System.Diagnostics.Process.GetCurrentProcess();
						p.Kill();
						return;
					}
				}

				System.Data.DataTable dtsql=db.Query("SET client_encoding = 'WIN1251';");
				dtsql=db.Query("select * from \"User\" where \"Login\"='"+EscapeSql(global::Dispatcher.Properties.Settings.Default.ServerUserName)+"'");
				this.MyUserId=int.Parse(dtsql.Rows[0]["id"].ToString());
				this.MyUserRoleId=int.Parse(dtsql.Rows[0]["Role_id"].ToString());
			});

			// Join keeps RefreshTrees from querying before the connection and user ids are set.
			dbThread.Start();
			dbThread.Join();
			RefreshTrees();

			RMIServer.OnNotification=OnNotification;
			RMIServer.SetNotifications(true);
			RMIServer.SetEventNotifications(true);
			g_gnc.db=db;
			// Final decrement on the successful path, after notifications are back on.
			InServerLost--;
		}

		private void MainMenu_Exit_Click(Object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void MainMenu_About(object sender, RoutedEventArgs e)
		{
			SelteTor.AboutWnd wnd=new SelteTor.AboutWnd();
			wnd.ShowDialog();
		}
		#endregion

		#region Events

		/// <summary>
		/// Writes an event row for an existing user, with name text "Login (Name)" and the server's
		/// current_timestamp. Returns false without writing when the user lookup fails or finds
		/// nothing.
		/// </summary>
		public bool UserEvent(int User_id, string Event)
		{
			System.Data.DataTable dt=db.Query("select * from \"User\" where \"id\"="+User_id);
			if(dt==null) return false;
			if(dt.Rows.Count==0) return false;

			db.Query("INSERT INTO \"UserEvent\"(\"User_id\", \"UserName\", \"Event\", " +
				"\"Date\") VALUES ("+User_id+", '"+EscapeSql(dt.Rows[0]["Login"])+" ("+EscapeSql(dt.Rows[0]["Name"])+")', '"+EscapeSql(Event)+
				"',current_timestamp)");

			return true;
		}

		#endregion

		/// <summary>
		/// Needs rSelect on the group, on a direct supergroup, or through the role. It then records
		/// LastGroup, switches GraphicTypePane to group mode and reloads every chart.
		/// </summary>
		public bool GroupChoosen(int GroupId)
		{
            if (HaveARightOnGroup("rSelect", MyUserId, MyUserRoleId, GroupId, true) == false)
                return false;

            // LastGroup changes even when the row checks below then return false.
            LastGroup = GroupId;
            

			System.Data.DataTable dt=null;

			dt=db.Query("SELECT * FROM \"Group\" WHERE \"id\"="+GroupId);
			if(dt==null)
			{
				System.Windows.MessageBox.Show("Не удается отобразить свойства группы", "Ошибка");
				return false;
			}
			if(dt.Rows.Count==0)
			{
				System.Windows.MessageBox.Show("Не удается отобразить свойства группы", "Ошибка");
				return false;
			}

			

			System.Data.DataTable dt2=null;
            dt2 = db.Query("SELECT * FROM \"Category\" WHERE \"id\"=" + dt.Rows[0]["Category_id"]);
            
            // Mode and readiness are read before SetGroupMode changes them. The group check set
            // and layout are restored only when coming from counter mode or on the first
            // selection, so moving between groups keeps the current charts.
            bool group_mode = GraphicTypePane.GroupMode;
            bool ready = GraphicTypePane.ModeInitialized;
            
            GraphicTypePane.SetGroupMode();
            try
            {
                // A missing or unreadable config or layout is ignored by the empty catch below.
                if (group_mode == false || ready == false)
                {
                    LoadChecks("groupconfig.xml");
                    dockingManager.RestoreLayout("grouplayout");
                }
            }
            catch (Exception) { }
			RefreshGraphics();
            return true;
		}

        /// <summary>
        /// Object type 1 is the Element Type that GetGroupCounters uses for account points. The
        /// counter check set and layout are restored only when coming from group mode or on the
        /// first selection.
        /// </summary>
        public bool CounterChoosen(int AccountPointId)
        {
			if(HaveARightOnObject("rSelect",MyUserId, MyUserRoleId, 1, AccountPointId, true)==false)
				return false;

            LastAccountPoint = AccountPointId;
			System.Data.DataTable dt=null;

			dt=db.Query("SELECT * FROM \"Counter\" WHERE \"AccountPoint\"="+AccountPointId);
			if(dt==null)
			{
				System.Windows.MessageBox.Show("Не удается отобразить свойства счетчика", "Ошибка");
				return false;
			}
			if(dt.Rows.Count==0)
			{
				System.Windows.MessageBox.Show("Не удается отобразить свойства счетчика", "Ошибка");
				return false;
			}

            // Read before SetCounterMode so the comparison below sees the previous mode.
            bool group_mode = GraphicTypePane.GroupMode;
            bool ready = GraphicTypePane.ModeInitialized;
            
            GraphicTypePane.SetCounterMode();
            try
            {
                if (group_mode == true || ready == false)
                {
                    LoadChecks("counterconfig.xml");
                    dockingManager.RestoreLayout("counterlayout");
                }
            }
            catch (Exception) { }
			RefreshGraphics();

            return true;
        }

		#region Access Control

		/// <summary>
		/// ACE rows match the user on this group or on any direct supergroup, plus every row of the
		/// role regardless of group. Right is the column to read, such as rSelect. ShowMessage
		/// decides whether failures are reported to the operator.
		/// </summary>
		public bool HaveARightOnGroup(string Right, int User_id, int User_Role_id, int Group_id, bool ShowMessage)
		{
			System.Data.DataTable dtace=db.Query("SELECT * FROM \"ACE\" WHERE (\"User_id\"="+User_id+" AND (\"Group_id\" IN (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"SubGroup_id\"="+Group_id+") OR \"Group_id\"="+Group_id+")) OR \"Role_id\"="+User_Role_id);
			if(dtace==null)
			{
				if(ShowMessage)
					System.Windows.MessageBox.Show("Ошибка при обращении к базе данных");
				return false;
			}

			int res=0;	// 0 - нет доступа, 1 - доступ разрешен, -1 - доступ запрещен
			// res starts at 0 and only grows, so the result is the largest value seen: rows -1 and
			// 1 give 1, granted. A lone -1 gives 0, denied the same as having no rows.
			for(int i=0;i<dtace.Rows.Count;i++)
			{
				if(int.Parse(dtace.Rows[i][Right].ToString())>=res)	// Если доступ запрещен, то более подробное разрешение отменяет его
					res=int.Parse(dtace.Rows[i][Right].ToString());
			}

			if(res!=1)
			{
				if(ShowMessage)
					System.Windows.MessageBox.Show("Отказано в доступе","Контроль доступа",System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Same resolution as HaveARightOnGroup. User rows come from groups that contain the
		/// element of the given type and object id, and role rows from any group.
		/// </summary>
		public bool HaveARightOnObject(string Right, int User_id, int User_Role_id, int ObjectType, int Object_id, bool ShowMessage)
		{
			System.Data.DataTable dtace=null;
			dtace=db.Query("SELECT * FROM \"ACE\" WHERE (\"User_id\"="+User_id+" AND \"Group_id\" IN (select \"Group_id\" from \"Group_Element\" where \"Element_id\" in (select \"id\" from \"Element\" where \"Type\"="+ObjectType+" AND \"Object_id\"="+Object_id+"))) OR \"Role_id\"="+User_Role_id);
			if(dtace==null)
			{
				if(ShowMessage)
					System.Windows.MessageBox.Show("Ошибка при обращении к базе данных");
				return false;
			}

			int res=0;	// 0 - нет доступа, 1 - доступ разрешен, -1 - доступ запрещен
			for(int i=0;i<dtace.Rows.Count;i++)
			{
				if(int.Parse(dtace.Rows[i][Right].ToString())>=res)	// Если доступ запрещен, то более подробное разрешение отменяет его
					res=int.Parse(dtace.Rows[i][Right].ToString());
			}

			if(res!=1)
			{
				if(ShowMessage)
					System.Windows.MessageBox.Show("Отказано в доступе","Контроль доступа",System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
				return false;
			}

			return true;
		}

		#endregion

		/// <summary>
		/// Showing a hidden chart also reloads it for the current mode and selection; hiding only
		/// hides. Showing an already visible chart does nothing.
		/// </summary>
		void ShowGraphic(SEAGraphics.GraphicWnd wnd, bool Show)
		{
			if(Show)
			{
				if(wnd.IsVisible==false)
				{
                    wnd.Show();

                    // A count of 1 after Show means this chart is the only document, so it starts
                    // at today with till-now on.
                    if (dockingManager.Documents.Count==1)
                    {
                        DateTime Now = DateTime.Now;
                        wnd.FromDate.SelectedDate = new DateTime(Now.Year, Now.Month, Now.Day);
                        wnd.TillDate.SelectedDate = new DateTime(Now.Year, Now.Month, Now.Day);
                        wnd.checkBox1.IsChecked = true;
                    }

					// Maps the window to its kind by reference; a window not listed keeps the
					// EneragyAC default.
					MeasureType AddMeasureTypeDesc=MeasureType.EneragyAC;

					if(wnd==EnergyACChart)
						AddMeasureTypeDesc=MeasureType.EneragyAC;
					if(wnd==EnergyRCChart)
						AddMeasureTypeDesc=MeasureType.EneragyRC;
					if(wnd==EnergyATChart)
						AddMeasureTypeDesc=MeasureType.EneragyAT;
                    if (wnd == EnergyRTChart)
						AddMeasureTypeDesc=MeasureType.EneragyRT;

					if(wnd==PowerACChart)
						AddMeasureTypeDesc=MeasureType.PowerAC;
					if(wnd==PowerRCChart)
						AddMeasureTypeDesc=MeasureType.PowerRC;
					if(wnd==PowerATChart)
						AddMeasureTypeDesc=MeasureType.PowerAT;
                    if (wnd == PowerRTChart)
						AddMeasureTypeDesc=MeasureType.PowerRT;

					if(wnd==ProfileAChart)
						AddMeasureTypeDesc=MeasureType.ProfileA;
					if(wnd==ProfileRChart)
						AddMeasureTypeDesc=MeasureType.ProfileR;

					if(wnd==CurrentAChart)
						AddMeasureTypeDesc=MeasureType.CurrentA;
					if(wnd==VoltageAChart)
						AddMeasureTypeDesc=MeasureType.VoltageA;

					if(wnd==CurrentBChart)
						AddMeasureTypeDesc=MeasureType.CurrentB;
					if(wnd==VoltageBChart)
						AddMeasureTypeDesc=MeasureType.VoltageB;

					if(wnd==CurrentCChart)
						AddMeasureTypeDesc=MeasureType.CurrentC;
					if(wnd==VoltageCChart)
						AddMeasureTypeDesc=MeasureType.VoltageC;

					if(wnd==FrequencyChart)
						AddMeasureTypeDesc=MeasureType.Frequency;

                    if (GraphicTypePane.GroupMode == true)
                    {
                        RefreshGroupGraphic(wnd, AddMeasureTypeDesc, LastGroup);
                    }
                    else
                    {
                        RefreshCounterGraphic(wnd, AddMeasureTypeDesc, LastAccountPoint);
                    }

                    // Copies the first document's range and till-now flag onto this chart so the
                    // open charts share one range. When this chart is the only document, it copies
                    // its own values.
                    if (dockingManager.Documents.Count != 0 && dockingManager.Documents[0] is SEAGraphics.GraphicWnd)
                    {
                        SEAGraphics.GraphicWnd owner = (SEAGraphics.GraphicWnd)dockingManager.Documents[0];
                        wnd.FromDate.SelectedDate = owner.FromDate.SelectedDate;
                        wnd.TillDate.SelectedDate = owner.TillDate.SelectedDate;
                        wnd.checkBox1.IsChecked = owner.checkBox1.IsChecked;
                    }

			}
			}
			else
			{
				wnd.Hide();
			}
		}

        /// <summary>
        /// Reloads every GraphicWnd document from the database for the current mode, using each
        /// window's own dates. The window-to-kind mapping matches ShowGraphic.
        /// </summary>
        public void RefreshGraphics()
        {
            for (int i = 0; i < dockingManager.Documents.Count; i++)
            {
                if (dockingManager.Documents[i] is SEAGraphics.GraphicWnd)
                {
                    SEAGraphics.GraphicWnd wnd = (SEAGraphics.GraphicWnd)dockingManager.Documents[i];

                    Dispatcher.MainWindow.MeasureType AddMeasureTypeDesc = MainWindow.MeasureType.EneragyAC;

                    if (wnd == EnergyACChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.EneragyAC;
                    if (wnd == EnergyRCChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.EneragyRC;
                    if (wnd == EnergyATChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.EneragyAT;
                    if (wnd == EnergyRTChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.EneragyRT;
                    if (wnd == PowerACChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.PowerAC;
                    if (wnd == PowerRCChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.PowerRC;
                    if (wnd == PowerATChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.PowerAT;
                    if (wnd == PowerRTChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.PowerRT;
                    if (wnd == ProfileAChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.ProfileA;
                    if (wnd == ProfileRChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.ProfileR;
                    if (wnd == CurrentAChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.CurrentA;
                    if (wnd == VoltageAChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.VoltageA;
                    if (wnd == CurrentBChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.CurrentB;
                    if (wnd == VoltageBChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.VoltageB;
                    if (wnd == CurrentCChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.CurrentC;
                    if (wnd == VoltageCChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.VoltageC;
                    if (wnd == FrequencyChart)
                        AddMeasureTypeDesc = MainWindow.MeasureType.Frequency;
                    if (GraphicTypePane.GroupMode == true)
                    {
                        RefreshGroupGraphic(wnd, AddMeasureTypeDesc, LastGroup);
                    }
                    else
                    {
                        RefreshCounterGraphic(wnd, AddMeasureTypeDesc, LastAccountPoint);
                    }
                    wnd.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Wider form of GetGroupCounters for the group chart's list: Comment, id, Consumer,
        /// Address, Serial, Model and Controller. Category 1 here also includes account points
        /// addressed to direct subgroups. The category 2 and fallback rules ignore Relation.
        /// Returns null when the group lookup fails.
        /// </summary>
        public System.Data.DataTable GetGroupCountersEx(int GroupId)
        {
            System.Data.DataTable dtAccounts = null;

            System.Data.DataTable dtgr = db.Query("select * from \"Group\" where \"id\"=" + GroupId);
            if (dtgr == null)
            {
                System.Windows.MessageBox.Show("Ошибка обращения к базе данных"); return dtAccounts;
            }
            // Категория 1 - административная группа, состоящая из групп организации, участков и потребителей
            if (dtgr.Rows[0]["Category_id"].ToString() == "1")
            {
                // Address climbs Relation=0 parent links from the Address_id group for up to four
                // levels and joins the five names top-first with ", ". array_to_string leaves out
                // NULL names, so a group with two ancestors gives "G2, G1, G0".
                dtAccounts = db.Query(
    @"select  ""Comment"", ""AccountPoint"".""id"",
	(select ""Name"" from ""Consumer"" where ""Consumer"".""id""=""AccountPoint"".""Consumer_id"") as ""Consumer"",(select ARRAY_TO_STRING(ARRAY[""Name4"", ""Name3"", ""Name2"", ""Name1"", ""Name0""],', ') from
(
select 
		(select ""Name"" from ""Group"" where ""id""=""L3"") as ""Name4"",
		""Name3"",
		""Name2"",
		""Name1"",
		""Name0""
	from
	(
	select 
		(select ""Name"" from ""Group"" where ""id""=""L2"") as ""Name3"",
		""Name2"",
		""Name1"",
		""Name0"",
		(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L2"" and ""Relation""=0) as ""L3""
	from
		(
		select 
			(select ""Name"" from ""Group"" where ""id""=""L1"") as ""Name2"",
			""Name1"",
			""Name0"",
			(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L1"" and ""Relation""=0) as ""L2""
		from
			(
			select
				(select ""Name"" from ""Group"" where ""id""=""L0"") AS ""Name1"",
				""Name0"",
				(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L0"" and ""Relation""=0) as ""L1""
			from
				(
				select
					""Name"" as ""Name0"",
					(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""id"" and ""Relation""=0) as ""L0""
				from
					""Group""
				where
					""id""= ""AccountPoint"".""Address_id""
				) as ""LQ0""
			) as ""LQ2""
		) as ""LQ3""
	) as ""LQ4""
) as ""LQ5""
) as ""Address"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial"",
	(select ""Model"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Model"",
	(select ""Serial"" from ""Controller"" where ""AccountPoint"".""Controller_id""=""Controller"".""id"") as ""Controller""
from ""AccountPoint"" where (exists (select * from ""Group_Group"" where ""SuperGroup_id""=" + GroupId + @" and ""SubGroup_id""=""Address_id"")) or ""Address_id""=" + GroupId);
                return dtAccounts;
            }

            // Категория 2 - тип потребителей
            if (dtgr.Rows[0]["Category_id"].ToString() == "2")
            {
                // Category 2: account points of consumers whose Type 0 elements are linked to the
                // group under any Relation value.
                dtAccounts = db.Query(
@"select  ""Comment"", ""AccountPoint"".""id"",
(select ""Name"" from ""Consumer"" where ""Consumer"".""id""=""AccountPoint"".""Consumer_id"") as ""Consumer"",(select ARRAY_TO_STRING(ARRAY[""Name4"", ""Name3"", ""Name2"", ""Name1"", ""Name0""],', ') from
(
select 
		(select ""Name"" from ""Group"" where ""id""=""L3"") as ""Name4"",
		""Name3"",
		""Name2"",
		""Name1"",
		""Name0""
	from
	(
	select 
		(select ""Name"" from ""Group"" where ""id""=""L2"") as ""Name3"",
		""Name2"",
		""Name1"",
		""Name0"",
		(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L2"" and ""Relation""=0) as ""L3""
	from
		(
		select 
			(select ""Name"" from ""Group"" where ""id""=""L1"") as ""Name2"",
			""Name1"",
			""Name0"",
			(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L1"" and ""Relation""=0) as ""L2""
		from
			(
			select
				(select ""Name"" from ""Group"" where ""id""=""L0"") AS ""Name1"",
				""Name0"",
				(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L0"" and ""Relation""=0) as ""L1""
			from
				(
				select
					""Name"" as ""Name0"",
					(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""id"" and ""Relation""=0) as ""L0""
				from
					""Group""
				where
					""id""= ""AccountPoint"".""Address_id""
				) as ""LQ0""
			) as ""LQ2""
		) as ""LQ3""
	) as ""LQ4""
) as ""LQ5""
) as ""Address"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial"",
(select ""Model"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Model"",
(select ""Serial"" from ""Controller"" where ""AccountPoint"".""Controller_id""=""Controller"".""id"") as ""Controller""
from ""AccountPoint"" where ""Consumer_id"" in(
select ""Object_id"" from ""Element"" WHERE ""Type""=0 AND ""id"" in (select ""Element_id"" from ""Group_Element"" WHERE ""Group_id""=" + GroupId + @")
);");
                return dtAccounts;
            }

            // Иначе (пользовательские группы) - ищем счетчики
            dtAccounts = db.Query(
@"select  ""Comment"", ""AccountPoint"".""id"",
	(select ""Name"" from ""Consumer"" where ""Consumer"".""id""=""AccountPoint"".""Consumer_id"") as ""Consumer"",(select ARRAY_TO_STRING(ARRAY[""Name4"", ""Name3"", ""Name2"", ""Name1"", ""Name0""],', ') from
(
select 
		(select ""Name"" from ""Group"" where ""id""=""L3"") as ""Name4"",
		""Name3"",
		""Name2"",
		""Name1"",
		""Name0""
	from
	(
	select 
		(select ""Name"" from ""Group"" where ""id""=""L2"") as ""Name3"",
		""Name2"",
		""Name1"",
		""Name0"",
		(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L2"" and ""Relation""=0) as ""L3""
	from
		(
		select 
			(select ""Name"" from ""Group"" where ""id""=""L1"") as ""Name2"",
			""Name1"",
			""Name0"",
			(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L1"" and ""Relation""=0) as ""L2""
		from
			(
			select
				(select ""Name"" from ""Group"" where ""id""=""L0"") AS ""Name1"",
				""Name0"",
				(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L0"" and ""Relation""=0) as ""L1""
			from
				(
				select
					""Name"" as ""Name0"",
					(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""id"" and ""Relation""=0) as ""L0""
				from
					""Group""
				where
					""id""= ""AccountPoint"".""Address_id""
				) as ""LQ0""
			) as ""LQ2""
		) as ""LQ3""
	) as ""LQ4""
) as ""LQ5""
) as ""Address"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial"",
	(select ""Model"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Model"",
	(select ""Serial"" from ""Controller"" where ""AccountPoint"".""Controller_id""=""Controller"".""id"") as ""Controller""
from ""AccountPoint"" where exists (select * from ""Group_Element"" where ""Group_id""=" + GroupId + @" AND ""Element_id"" IN (SELECT ""id"" FROM ""Element"" WHERE ""Object_id""=""AccountPoint"".""id"" AND ""Type""=1))");
            // For other categories, the query above returns account points whose Type 1 element is
            // linked to the group under any Relation value.
            return dtAccounts;
        }

        /// <summary>
        /// Plots a group as the sum of its account points over the union of their timestamps. Each
        /// account is forward-filled, and active energy adds the group plan. The counters list is
        /// bound to the account table.
        /// </summary>
        public void RefreshGroupGraphic(SEAGraphics.GraphicWnd Wnd, MeasureType Type, int GroupId)
        {
            // Row 2 of the chart grid holds the counters list; group mode gives it a star height,
            // and counter mode gives it zero.
            Wnd.MainGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            System.Data.DataTable dtAccounts = GetGroupCountersEx(GroupId);

            Wnd.CountersList.DataContext = dtAccounts;

            // A date picker without a selected date falls back to its DisplayDate.
            DateTime Begin = Wnd.FromDate.SelectedDate ?? Wnd.FromDate.DisplayDate;
            DateTime End = Wnd.TillDate.SelectedDate ?? Wnd.TillDate.DisplayDate;
            List<double> times = new List<double>();
            List<double> TotalValues = new List<double>();

            // Прочитаем данные для каждой точки учета, входящей в группу
            DateTime CurTime=DateTime.Now;
            List<List<Point>> pnts = new List<List<Point>>();
            for (int j = 0; j < dtAccounts.Rows.Count; j++)
            {
                int Account_id = (int)dtAccounts.Rows[j]["id"];
                // TheTime starts at now, and GetCounterDatum replaces it with the first reading's
                // date. CurTime keeps the earliest of these and stays now when no account has
                // data.
                DateTime TheTime = DateTime.Now;
                // Wnd is passed as null, so the per-account loads leave the chart's unit labels
                // alone.
                List<Point> Datum = GetCounterDatum(null, Begin, End, Account_id, Type, ref TheTime);
                pnts.Add(Datum);
                //	Сформируем список доступных меток времени

                for (int i = 0; i < Datum.Count; i++)
                {
                    if (times.IndexOf(Datum[i].X) == -1)
                    {
                        times.Add(Datum[i].X);
                    }
                }
                if (CurTime > TheTime)
                    CurTime = TheTime;
            }

            // Упорядочим список отметок времени
            times.Sort();

            // One running total per distinct timestamp, in sorted time order.
            for (int i = 0; i < times.Count; i++)
            {
                TotalValues.Add(0);
            }

            // Проходимся по всем точкам учета и суммируем данные - отсутствующие значения берем из последнего известного значения
            for (int j = 0; j < dtAccounts.Rows.Count; j++)
            {
                // Forward fill: each account adds its value at that time, or its last known value,
                // or 0 before its first reading. For example, A has 5 at t1 and 7 at t3, and B has
                // 3 at t2. A gives 5, 5, 7 and B gives 0, 3, 3, for totals 5, 8, 10.
                double LastValue2 = 0;

                for (int i = 0; i < times.Count; i++)
                {
                    // GetValueLast removes the points it matches from pnts[j], so the point lists
                    // are spent after this loop.
                    LastValue2 = GetValueLast(pnts[j], (long)times[i], LastValue2);

                    TotalValues[i] += LastValue2;
                }
            }

            List<Point> TotalList = new List<Point>();

            for (int i = 0; i < times.Count; i++)
            {
                TotalList.Add(new Point(times[i], TotalValues[i]));
            }

            List<Point> PlanData = new List<Point>();
            // Only active energy gets a plan series; every other kind passes an empty list.
            if (Type == MeasureType.EneragyAC)
                PlanData = GetGroupPlan(Wnd, Begin, End, GroupId, Type);

            // The summed actual series and the plan series are handed to the graph together.
            Wnd.ProfileGraph.SetDatumInMixMode(TotalList, PlanData);
            Wnd.ProfileGraph.TimeLine.Now = CurTime;
            Wnd.ProfileGraph.InvalidateVisual();
            return;
        }

        /// <summary>
        /// Returns PlaneRecord points of every plan linked to the group in Group_EnergyACPlan,
        /// inclusive by day and in Date order. Returns an empty list when the query fails. X is the
        /// Date in ticks.
        /// </summary>
        public List<Point> GetGroupPlan(SEAGraphics.GraphicWnd Wnd, DateTime Begin, DateTime End, int GroupId, MeasureType Type)
        {
            List<Point> PlanData = new List<Point>();
            System.Data.DataTable dtPlanData =
                db.Query(
                "select \"Value\", \"Date\" from \"PlaneRecord\" where " +
                    "\"Plan_id\" in (select distinct \"Plan_id\" from \"Group_EnergyACPlan\" where \"Group_id\"=" + GroupId + ") AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "')" +
                "order by \"Date\"");
            if (dtPlanData == null)
            {
                return PlanData;
            }


            for (int i = 0; i < dtPlanData.Rows.Count; i++)
            {
                Int64 Time = ((DateTime)(dtPlanData.Rows[i]["Date"])).Ticks;
                double Value = (double)dtPlanData.Rows[i]["Value"];
                PlanData.Add(new Point(Time, Value));
            }

            return PlanData;
        }

        /// <summary>
        /// Expects Datum sorted by X. An exact match returns that point's value and removes the
        /// point. When the first point is already later than Time, or the list is empty, LastValue
        /// comes back unchanged. A later point found after earlier unmatched ones returns the value
        /// just before it and removes that later point. Because matched points are removed, calls
        /// with rising Time walk the list once.
        /// </summary>
        public double GetValueLast(List<Point> Datum, Int64 Time, double LastValue)
        {
            for (int i = 0; i < Datum.Count; i++)
            {
                if (Datum[i].X == Time)
                {
                    double res = Datum[i].Y;
                    Datum.RemoveAt(i);
                    return res;
                }

                if (Datum[i].X > Time)
                {
                    if (i == 0) return LastValue;
                    double res = Datum[i - 1].Y;
                    Datum.RemoveAt(i);
                    return res;
                }
            }

            return LastValue;
        }

        /// <summary>
        /// Exact tick match only: returns and removes the matching point; otherwise returns
        /// LastValue.
        /// </summary>
        public double GetValueFromDatum(DateTime Time, List<Point> Datum, double LastValue)
        {
            for (int i = 0; i < Datum.Count; i++)
            {
                if (Datum[i].X == Time.Ticks)
                {
                    double res = Datum[i].Y;
                    Datum.RemoveAt(i);
                    return res;
                }
            }

            return LastValue;
        }

        /// <summary>
        /// Plots one account point. It hides the counters row, loads data with Wnd so the units are
        /// set, and adds the plan for active energy. TimeLine.Now is the first reading's date, or
        /// now when there are none.
        /// </summary>
        public void RefreshCounterGraphic(SEAGraphics.GraphicWnd Wnd, MeasureType Type, int CounterId)
        {
            Wnd.MainGrid.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Star);

            DateTime Begin = Wnd.FromDate.SelectedDate ?? Wnd.FromDate.DisplayDate;
            DateTime End = Wnd.TillDate.SelectedDate ?? Wnd.TillDate.DisplayDate;
            // With till-now checked, the range ends at the current moment instead of the TillDate
            // picker.
            if (Wnd.checkBox1.IsChecked == true)
                End = DateTime.Now;

            DateTime pntTime = DateTime.Now;
            List<Point> pnts = GetCounterDatum(Wnd, Begin, End, CounterId, Type, ref pntTime);
            List<Point> PlanData = new List<Point>();
            if (Type == MeasureType.EneragyAC)
                PlanData = GetCounterPlan(Wnd, Begin, End, CounterId, Type);

            Wnd.ProfileGraph.SetDatumInMixMode(pnts, PlanData);
            Wnd.ProfileGraph.TimeLine.Now = pntTime;
            Wnd.ProfileGraph.InvalidateVisual();
            return;
        }

        /// <summary>
        /// Returns PlaneRecord points of plans linked to the account point through AP_EnergyACPlan,
        /// with the same day-inclusive filter and ordering as GetGroupPlan. Returns an empty list
        /// on failure.
        /// </summary>
        public List<Point> GetCounterPlan(SEAGraphics.GraphicWnd Wnd, DateTime Begin, DateTime End, int CounterId, MeasureType Type)
        {
            List<Point> PlanData = new List<Point>();

            StringBuilder BeginSDate = new StringBuilder();
            StringBuilder EndSDate = new StringBuilder();

            BeginSDate.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            EndSDate.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);
            System.Data.DataTable dtPlanData =
                db.Query(
                "select \"Value\", \"Date\" from \"PlaneRecord\" where " +
                    "\"Plan_id\" in (select distinct \"Plan_id\" from \"AP_EnergyACPlan\" where \"AP_id\"=" + CounterId + ") AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "')" +
                "order by \"Date\"");
            if (dtPlanData == null)
            {
                return PlanData;
            }


            for (int i = 0; i < dtPlanData.Rows.Count; i++)
            {
                Int64 Time = ((DateTime)(dtPlanData.Rows[i]["Date"])).Ticks;
                double Value = (double)dtPlanData.Rows[i]["Value"];
                PlanData.Add(new Point(Time, Value));
            }

            return PlanData;
        }

        /// <summary>
        /// Selects the table and column for Type and sets unit labels only when Wnd is not null. It
        /// returns points with X as Date ticks and Y as the value. Energy kinds become per-reading
        /// differences from the reading before Begin. StartTime changes only when rows exist.
        /// </summary>
        public List<Point> GetCounterDatum(SEAGraphics.GraphicWnd Wnd, DateTime Begin, DateTime End, int CounterId, MeasureType Type, ref DateTime StartTime)
        {
            StringBuilder BeginSDate = new StringBuilder();
            StringBuilder EndSDate = new StringBuilder();
            BeginSDate.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            EndSDate.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            System.Data.DataTable dtCounterData = null;
            System.Data.DataTable dtStartValue = null;

            double StartSum = 0;
            string ValueColumn = "Value";

            switch (Type)
            {
                case MeasureType.EneragyAC:
                    dtCounterData =
                    db.Query("SELECT \"Date\", \"Sum\" FROM \"EnergyAC\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "кВт";
                        Wnd.ProfileGraph.LineArea.Units = "кВт";
                        Wnd.ProfileGraph.GistArea.Units = "кВт";
                    }
                    ValueColumn = "Sum";
                    // The latest Sum strictly before the Begin day is the base for the first
                    // difference; without one, the base stays 0.
                    dtStartValue =
                        db.Query("SELECT \"Date\", \"Sum\" FROM \"EnergyAC\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")<DATE('" + Begin.ToString() + "') ORDER BY \"Date\" DESC LIMIT 1");
                    if (dtStartValue != null && dtStartValue.Rows.Count > 0)
                    {
                        StartSum = double.Parse(dtStartValue.Rows[0][ValueColumn].ToString());
                    }

                    // A base of 0 means there is no earlier reading. For active energy received
                    // only, the counter's InSum is used as the base. Rows[0] assumes a Counter row
                    // exists for this account point.
                    if (StartSum == 0)
                    {
                        dtStartValue = db.Query("select \"InSum\" from \"Counter\" where \"AccountPoint\" = " + CounterId);

                        StartSum = double.Parse(dtStartValue.Rows[0][0].ToString());
                    }
                    break;

                case MeasureType.EneragyRC:
                    dtCounterData =
                        db.Query("SELECT \"Date\", \"Sum\" FROM \"EnergyRC\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "кВА";
                        Wnd.ProfileGraph.LineArea.Units = "кВА";
                        Wnd.ProfileGraph.GistArea.Units = "кВА";
                    }
                    ValueColumn = "Sum";
                    dtStartValue =
                        db.Query("SELECT \"Date\", \"Sum\" FROM \"EnergyRC\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")<DATE('" + Begin.ToString() + "') ORDER BY \"Date\" DESC LIMIT 1");
                    if (dtStartValue != null && dtStartValue.Rows.Count > 0)
                    {
                        StartSum = double.Parse(dtStartValue.Rows[0][ValueColumn].ToString());
                    }
                    break;

                case MeasureType.EneragyAT:
                    dtCounterData =
                        db.Query("SELECT \"Date\", \"Sum\" FROM \"EnergyAT\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "кВт";
                        Wnd.ProfileGraph.LineArea.Units = "кВт";
                        Wnd.ProfileGraph.GistArea.Units = "кВт";
                    }
                    ValueColumn = "Sum";
                    dtStartValue =
                        db.Query("SELECT \"Date\", \"Sum\" FROM \"EnergyAT\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")<DATE('" + Begin.ToString() + "') ORDER BY \"Date\" DESC LIMIT 1");
                    if (dtStartValue != null && dtStartValue.Rows.Count > 0)
                    {
                        StartSum = double.Parse(dtStartValue.Rows[0][ValueColumn].ToString());
                    }
                    break;

                case MeasureType.EneragyRT:
                    dtCounterData =
                        db.Query("SELECT \"Date\", \"Sum\" FROM \"EnergyRT\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "кВА";
                        Wnd.ProfileGraph.LineArea.Units = "кВА";
                        Wnd.ProfileGraph.GistArea.Units = "кВА";
                    }
                    ValueColumn = "Sum";
                    dtStartValue =
                        db.Query("SELECT \"Date\", \"Sum\" FROM \"EnergyRT\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")<DATE('" + Begin.ToString() + "') ORDER BY \"Date\" DESC LIMIT 1");
                    if (dtStartValue != null && dtStartValue.Rows.Count > 0)
                    {
                        StartSum = double.Parse(dtStartValue.Rows[0][ValueColumn].ToString());
                    }
                    break;

                case MeasureType.PowerAC:
                    // PowerAC reads Consumed from PowerA, and PowerAT reads Generated from the
                    // same table. PowerR gives the reactive pair the same way.
                    dtCounterData =
                        db.Query("SELECT \"Date\", \"Consumed\" FROM \"PowerA\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "кВт";
                        Wnd.ProfileGraph.LineArea.Units = "кВт";
                        Wnd.ProfileGraph.GistArea.Units = "кВт";
                    }
                    ValueColumn = "Consumed";
                    break;

                case MeasureType.PowerRC:
                    dtCounterData =
                        db.Query("SELECT \"Date\", \"Consumed\" FROM \"PowerR\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "кВА";
                        Wnd.ProfileGraph.LineArea.Units = "кВА";
                        Wnd.ProfileGraph.GistArea.Units = "кВА";
                    }
                    ValueColumn = "Consumed";
                    break;

                case MeasureType.PowerAT:
                    dtCounterData =
                        db.Query("SELECT \"Date\", \"Generated\" FROM \"PowerA\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "кВт";
                        Wnd.ProfileGraph.LineArea.Units = "кВт";
                        Wnd.ProfileGraph.GistArea.Units = "кВт";
                    }
                    ValueColumn = "Generated";
                    break;

                case MeasureType.PowerRT:
                    dtCounterData =
                        db.Query("SELECT \"Date\", \"Generated\" FROM \"PowerR\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "кВА";
                        Wnd.ProfileGraph.LineArea.Units = "кВА";
                        Wnd.ProfileGraph.GistArea.Units = "кВА";
                    }
                    ValueColumn = "Generated";
                    break;

                case MeasureType.ProfileA:
                    dtCounterData =
                        db.Query("SELECT \"Date\", \"Value\" FROM \"ProfileAC\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "кВт";
                        Wnd.ProfileGraph.LineArea.Units = "кВт";
                        Wnd.ProfileGraph.GistArea.Units = "кВт";
                    }
                    ValueColumn = "Value";
                    break;

                case MeasureType.ProfileR:
                    dtCounterData =
                        db.Query("SELECT \"Date\", \"Value\" FROM \"ProfileRC\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "кВА";
                        Wnd.ProfileGraph.LineArea.Units = "кВА";
                        Wnd.ProfileGraph.GistArea.Units = "кВА";
                    }
                    ValueColumn = "Value";
                    break;

                case MeasureType.CurrentA:
                    dtCounterData =
                        db.Query("SELECT \"Date\", \"A\" FROM \"Current\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "А";
                        Wnd.ProfileGraph.LineArea.Units = "А";
                        Wnd.ProfileGraph.GistArea.Units = "А";
                    }
                    ValueColumn = "A";
                    break;

                case MeasureType.VoltageA:
                    dtCounterData =
                    db.Query("SELECT \"Date\", \"A\" FROM \"Voltage\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "В";
                        Wnd.ProfileGraph.LineArea.Units = "В";
                        Wnd.ProfileGraph.GistArea.Units = "В";
                    }
                    ValueColumn = "A";
                    break;

                case MeasureType.CurrentB:
                    dtCounterData =
                    db.Query("SELECT \"Date\", \"B\" FROM \"Current\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "А";
                        Wnd.ProfileGraph.LineArea.Units = "А";
                        Wnd.ProfileGraph.GistArea.Units = "А";
                    }
                    ValueColumn = "B";
                    break;

                case MeasureType.VoltageB:
                    dtCounterData =
                    db.Query("SELECT \"Date\", \"B\" FROM \"Voltage\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "В";
                        Wnd.ProfileGraph.LineArea.Units = "В";
                        Wnd.ProfileGraph.GistArea.Units = "В";
                    }
                    ValueColumn = "B";
                    break;

                case MeasureType.CurrentC:
                    dtCounterData =
                    db.Query("SELECT \"Date\", \"C\" FROM \"Current\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "А";
                        Wnd.ProfileGraph.LineArea.Units = "А";
                        Wnd.ProfileGraph.GistArea.Units = "А";
                    }
                    ValueColumn = "C";
                    break;

                case MeasureType.VoltageC:
                    dtCounterData =
                    db.Query("SELECT \"Date\", \"C\" FROM \"Voltage\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "В";
                        Wnd.ProfileGraph.LineArea.Units = "В";
                        Wnd.ProfileGraph.GistArea.Units = "В";
                    }
                    ValueColumn = "C";
                    break;

                case MeasureType.Frequency:
                    dtCounterData =
                    db.Query("SELECT \"Date\", \"Value\" FROM \"Frequency\" WHERE \"AccountPoint\"=" + CounterId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");
                    if (Wnd != null)
                    {
                        Wnd.ProfileGraph.Scale.ScaleTitle = "Гц";
                        Wnd.ProfileGraph.LineArea.Units = "Гц";
                        Wnd.ProfileGraph.GistArea.Units = "Гц";
                    }
                    ValueColumn = "Value";
                    break;
            }

            List<Point> RetData = new List<Point>();
            switch (Type)
            {
                // Running totals become differences: a base of 1000 and readings 1010, 1025, 1025
                // give 10, 15, 0. Each reading becomes the base of the next.
                case MeasureType.EneragyAC:
                case MeasureType.EneragyAT:
                case MeasureType.EneragyRC:
                case MeasureType.EneragyRT:
                    for (int i = 0; i < dtCounterData.Rows.Count; i++)
                    {
                        double LastSum = double.Parse(dtCounterData.Rows[i][ValueColumn].ToString());
                        long time = DateTime.Parse(dtCounterData.Rows[i]["Date"].ToString()).Ticks;
                        double Value = LastSum - StartSum;
                        StartSum = LastSum;

                        RetData.Add(new Point(time, Value));
                    }

                    break;

                // Power, profile, current, voltage and frequency values are plotted as stored.
                default:
                    for (int i = 0; i < dtCounterData.Rows.Count; i++)
                    {

                        DateTime Date = DateTime.Parse(dtCounterData.Rows[i]["Date"].ToString());
                        long time = Date.Ticks;
                        double Value = double.Parse(dtCounterData.Rows[i][ValueColumn].ToString());

                        RetData.Add(new Point(time, Value));
                    }
                    break;
            }
            // StartTime becomes the first row's date; callers show it as the time line's Now.
            if (dtCounterData.Rows.Count > 0)
            {
                StartTime = DateTime.Parse(dtCounterData.Rows[0]["Date"].ToString());
            }
            return RetData;

        }

        /// <summary>
        /// The id and GroupMode arguments are ignored. Each Show method shows or hides its own
        /// chart, and ShowGraphic takes the mode and selection from GraphicTypePane and the Last
        /// fields.
        /// </summary>
        public void ShowEnergyAC(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(EnergyACChart, Show);
        }

        public void ShowEnergyRC(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(EnergyRCChart, Show);
        }

        public void ShowEnergyAT(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(EnergyATChart, Show);
        }

        public void ShowEnergyRT(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(EnergyRTChart, Show);
        }

        public void ShowPowerAC(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(PowerACChart, Show);
        }

        public void ShowPowerRC(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(PowerRCChart, Show);
        }

        public void ShowPowerAT(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(PowerATChart, Show);
        }
        public void ShowPowerRT(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(PowerRTChart, Show);
        }

        public void ShowProfileA(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(ProfileAChart, Show);
        }

        public void ShowProfileR(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(ProfileRChart, Show);
        }

        public void ShowCurrentA(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(CurrentAChart, Show);
        }

        public void ShowVoltageA(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(VoltageAChart, Show);
        }

        public void ShowCurrentB(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(CurrentBChart, Show);
        }

        public void ShowVoltageB(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(VoltageBChart, Show);
        }

        public void ShowCurrentC(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(CurrentCChart, Show);
        }

        public void ShowVoltageC(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(VoltageCChart, Show);
        }

        public void ShowFrequency(int id, bool GroupMode, bool Show)
        {
            ShowGraphic(FrequencyChart, Show);
        }


        #region Save Content

        /// <summary>
        /// Group and counter modes keep separate check files and layout names, the same ones
        /// GroupChoosen and CounterChoosen restore.
        /// </summary>
        public void SaveContent(bool GroupMode)
        {
            if (GroupMode == true)
            {
                SaveChecks("groupconfig.xml");
                dockingManager.SaveLayout("grouplayout");
            }
            else
            {
                SaveChecks("counterconfig.xml");
                dockingManager.SaveLayout("counterlayout");
            }
        }

        /// <summary>
        /// Overwrites FileName, relative to the working directory, with a config root holding one
        /// empty element per checked chart kind. With EnergyAC and Frequency checked, it writes
        /// &lt;config&gt;, &lt;EnergyAC/&gt;, &lt;Frequency/&gt;, &lt;/config&gt; on separate
        /// lines.
        /// </summary>
        public void SaveChecks(string FileName)
        {
            TextWriter tw2 = new StreamWriter(FileName, false);
            tw2.Write("<config>\n");
            if (GraphicTypePane.EnergyACChk.IsChecked == true)
                tw2.Write("<EnergyAC/>\n");
            if (GraphicTypePane.EnergyRCChk.IsChecked == true)
                tw2.Write("<EnergyRC/>\n");
            if (GraphicTypePane.EnergyATChk.IsChecked == true)
                tw2.Write("<EnergyAT/>\n");
            if (GraphicTypePane.EnergyRTChk.IsChecked == true)
                tw2.Write("<EnergyRT/>\n");
            if (GraphicTypePane.PowerACChk.IsChecked == true)
                tw2.Write("<PowerAC/>\n");
            if (GraphicTypePane.PowerRCChk.IsChecked == true)
                tw2.Write("<PowerRC/>\n");
            if (GraphicTypePane.PowerATChk.IsChecked == true)
                tw2.Write("<PowerAT/>\n");
            if (GraphicTypePane.PowerRTChk.IsChecked == true)
                tw2.Write("<PowerRT/>\n");
            if (GraphicTypePane.ProfileAChk.IsChecked == true)
                tw2.Write("<ProfileA/>\n");
            if (GraphicTypePane.ProfileRChk.IsChecked == true)
                tw2.Write("<ProfileR/>\n");
            if (GraphicTypePane.CurrentAChk.IsChecked == true)
                tw2.Write("<CurrentA/>\n");
            if (GraphicTypePane.CurrentBChk.IsChecked == true)
                tw2.Write("<CurrentB/>\n");
            if (GraphicTypePane.CurrentCChk.IsChecked == true)
                tw2.Write("<CurrentC/>\n");
            if (GraphicTypePane.VoltageAChk.IsChecked == true)
                tw2.Write("<VoltageA/>\n");
            if (GraphicTypePane.VoltageBChk.IsChecked == true)
                tw2.Write("<VoltageB/>\n");
            if (GraphicTypePane.VoltageCChk.IsChecked == true)
                tw2.Write("<VoltageC/>\n");
            if (GraphicTypePane.FrequencyChk.IsChecked == true)
                tw2.Write("<Frequency/>\n");
            tw2.Write("</config>\n");
            tw2.Close();
        }

        /// <summary>
        /// A missing or unreadable file leaves the checkboxes as they are. Otherwise each checkbox
        /// follows whether its element appears anywhere under the root, so kinds absent from the
        /// file end up unchecked.
        /// </summary>
        public void LoadChecks(string FileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(FileName);
            }
            catch (Exception)
            {
                return;
            }

            XmlElement Root = doc.DocumentElement;
            // A root element other than config stops loading after a message, with the checkboxes
            // unchanged.
            if (Root.Name != "config")
            {
                System.Windows.MessageBox.Show("Файл config.xml не содержит конфигурации", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }

            try
            {
                if (Root.GetElementsByTagName("EnergyAC").Count != 0)
                    GraphicTypePane.EnergyACChk.IsChecked = true;
                else GraphicTypePane.EnergyACChk.IsChecked = false;
                if (Root.GetElementsByTagName("EnergyRC").Count != 0)
                    GraphicTypePane.EnergyRCChk.IsChecked = true;
                else GraphicTypePane.EnergyRCChk.IsChecked = false;
                if (Root.GetElementsByTagName("EnergyAT").Count != 0)
                    GraphicTypePane.EnergyATChk.IsChecked = true;
                else GraphicTypePane.EnergyATChk.IsChecked = false;
                if (Root.GetElementsByTagName("EnergyRT").Count != 0)
                    GraphicTypePane.EnergyRTChk.IsChecked = true;
                else GraphicTypePane.EnergyRTChk.IsChecked = false;

                if (Root.GetElementsByTagName("PowerAC").Count != 0)
                    GraphicTypePane.PowerACChk.IsChecked = true;
                else GraphicTypePane.PowerACChk.IsChecked = false;
                if (Root.GetElementsByTagName("PowerRC").Count != 0)
                    GraphicTypePane.PowerRCChk.IsChecked = true;
                else GraphicTypePane.PowerRCChk.IsChecked = false;
                if (Root.GetElementsByTagName("PowerAT").Count != 0)
                    GraphicTypePane.PowerATChk.IsChecked = true;
                else GraphicTypePane.PowerATChk.IsChecked = false;
                if (Root.GetElementsByTagName("PowerRT").Count != 0)
                    GraphicTypePane.PowerRTChk.IsChecked = true;
                else GraphicTypePane.PowerRTChk.IsChecked = false;

                if (Root.GetElementsByTagName("ProfileA").Count != 0)
                    GraphicTypePane.ProfileAChk.IsChecked = true;
                else GraphicTypePane.ProfileAChk.IsChecked = false;
                if (Root.GetElementsByTagName("ProfileR").Count != 0)
                    GraphicTypePane.ProfileRChk.IsChecked = true;
                else GraphicTypePane.ProfileRChk.IsChecked = false;

                if (Root.GetElementsByTagName("CurrentA").Count != 0)
                    GraphicTypePane.CurrentAChk.IsChecked = true;
                else GraphicTypePane.CurrentAChk.IsChecked = false;
                if (Root.GetElementsByTagName("VoltageA").Count != 0)
                    GraphicTypePane.VoltageAChk.IsChecked = true;
                else GraphicTypePane.VoltageAChk.IsChecked = false;

                if (Root.GetElementsByTagName("CurrentB").Count != 0)
                    GraphicTypePane.CurrentBChk.IsChecked = true;
                else GraphicTypePane.CurrentBChk.IsChecked = false;
                if (Root.GetElementsByTagName("VoltageB").Count != 0)
                    GraphicTypePane.VoltageBChk.IsChecked = true;
                else GraphicTypePane.VoltageBChk.IsChecked = false;

                if (Root.GetElementsByTagName("CurrentC").Count != 0)
                    GraphicTypePane.CurrentCChk.IsChecked = true;
                else GraphicTypePane.CurrentCChk.IsChecked = false;
                if (Root.GetElementsByTagName("VoltageC").Count != 0)
                    GraphicTypePane.VoltageCChk.IsChecked = true;
                else GraphicTypePane.VoltageCChk.IsChecked = false;

                if (Root.GetElementsByTagName("Frequency").Count != 0)
                    GraphicTypePane.FrequencyChk.IsChecked = true;
                else GraphicTypePane.FrequencyChk.IsChecked = false;
            }

            catch (Exception exp)
            {
                System.Windows.MessageBox.Show("Файл конфигурации содержит ошибки: " + exp.Message, "Внимание"); return;
            }
        }
        #endregion

        #region Graphics Listener

        /// <summary>
        /// Applies one range and till-now flag to every chart document, then reloads them all once.
        /// The DateInteractive guard ignores any call made while this runs.
        /// </summary>
        public void DateChanged(DateTime From, DateTime Till, bool TillNow)
        {
            if (DateInteractive == false)
                return;
            DateInteractive = false;

            // Only GraphicWnd documents are updated; other document types are left alone.
            for (int j = 0; j < dockingManager.Documents.Count; j++)
            {
                if (dockingManager.Documents[j] is SEAGraphics.GraphicWnd)
                {
                    SEAGraphics.GraphicWnd wnd = (SEAGraphics.GraphicWnd)dockingManager.Documents[j];

                    wnd.FromDate.SelectedDate = new Nullable<DateTime>(From);
                    wnd.TillDate.SelectedDate = new Nullable<DateTime>(Till);
                    wnd.checkBox1.IsChecked = new Nullable<bool>(TillNow);
                }
            }
            RefreshGraphics();

            DateInteractive = true;
        }
        #endregion

        /// <summary>
        /// Appends a text cell to row Row of the first row group. The row must already exist, which
        /// is why Print adds the next row before filling it.
        /// </summary>
        private System.Windows.Documents.TableCell AddCell(Table table, int Row, string Text)
        {
            System.Windows.Documents.TableCell cl1 = new System.Windows.Documents.TableCell();

            Paragraph par = new Paragraph();
            System.Windows.Documents.Run run = new System.Windows.Documents.Run(Text);
            par.Inlines.Add(run);
            cl1.Blocks.Add(par);
            table.RowGroups[0].Rows[Row].Cells.Add(cl1);
            return cl1;
        }

        /// <summary>
        /// Builds a print preview: an info table topped by the measure name, and a scaled copy of
        /// the chart with the same data, units, titles and mode. It then shows the preview window
        /// modally.
        /// </summary>
        public void Print(SEAGraphics.GraphicWnd Wnd)
        {
            RenvaTec.TablePrintWnd wnd = new RenvaTec.TablePrintWnd();

            System.Windows.Documents.FlowDocument flowDoc = new System.Windows.Documents.FlowDocument();

            wnd.DocReader.Document = flowDoc;
            wnd.DocReader.IsPrintEnabled = true;

            Table docTable = new Table();
            docTable.FontSize = 12;
            docTable.FontFamily = new System.Windows.Media.FontFamily("Seqoe UI");
            docTable.CellSpacing = 5;
            docTable.BorderThickness = new System.Windows.Thickness(0);
            docTable.TextAlignment = System.Windows.TextAlignment.Left;

            System.Windows.Documents.TableColumn tc1 = new System.Windows.Documents.TableColumn();
            tc1.Width = new GridLength(200, GridUnitType.Pixel);
            docTable.Columns.Add(tc1);
            System.Windows.Documents.TableColumn tc2 = new System.Windows.Documents.TableColumn();
            tc2.Width = new GridLength(500, GridUnitType.Pixel);
            docTable.Columns.Add(tc2);

            docTable.RowGroups.Add(new System.Windows.Documents.TableRowGroup());
            docTable.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());


            System.Windows.Documents.TableCell cl1 = new System.Windows.Documents.TableCell();
            Paragraph par = new Paragraph();
            System.Windows.Documents.Run run = new System.Windows.Documents.Run(Wnd.MeasureName.Text);
            run.FontSize = 14;
            run.FontWeight = System.Windows.FontWeights.Bold;
            par.Inlines.Add(run);
            cl1.Blocks.Add(par);
            cl1.ColumnSpan = 2;
            docTable.RowGroups[0].Rows[0].Cells.Add(cl1);

            // Rows 0 to 2 exist at this point, and filling starts at row 2, so row 1 stays empty
            // under the title.
            int FirstRow = 2;
            docTable.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
            docTable.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());


            // Counter mode adds serial, consumer and address rows, each time adding the next empty
            // row ahead of use. Rows[0] needs a Counter row and a Consumer row for
            // LastAccountPoint.
            if (GraphicTypePane.GroupMode == false)
            {
                System.Data.DataTable dtAc = db.Query("select * from \"Counter\" where \"AccountPoint\"=" + LastAccountPoint);
                AddCell(docTable, FirstRow, "Счетчик:");
                AddCell(docTable, FirstRow, dtAc.Rows[0]["Serial"].ToString());
                FirstRow++;
                docTable.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
                AddCell(docTable, FirstRow, "Потребитель:");
                System.Data.DataTable dtConsumer = db.Query("select * from \"Consumer\" where \"id\" in (select \"Consumer_id\" from \"AccountPoint\" where \"id\"=" + LastAccountPoint + ")");
                AddCell(docTable, FirstRow, dtConsumer.Rows[0]["Name"].ToString());
                FirstRow++;
                docTable.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
                AddCell(docTable, FirstRow, "Адрес:");
                AddCell(docTable, FirstRow, g_gnc.Convert(dtConsumer.Rows[0]["Address_id"].ToString(), null, null, null).ToString());
                FirstRow++;
                docTable.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
            }
            flowDoc.Blocks.Add(docTable);

            Table profileTable = new Table();
            profileTable.FontSize = 12;
            profileTable.FontFamily = new System.Windows.Media.FontFamily("Seqoe UI");
            profileTable.CellSpacing = 0;
            profileTable.BorderThickness = new System.Windows.Thickness(1); ;
            profileTable.BorderBrush = System.Windows.Media.Brushes.Black;
            profileTable.RowGroups.Add(new System.Windows.Documents.TableRowGroup());

            Paragraph par2 = new Paragraph();
            System.Windows.Documents.InlineUIContainer container = new System.Windows.Documents.InlineUIContainer();
            GraphTry.ProfilrGraph gr = new GraphTry.ProfilrGraph();
            gr.LineArea.MixMode = true;
            gr.GistArea.MixMode = true;
            container.Child = gr;
            container.Child.IsEnabled = true;
            par2.Inlines.Add(container);
            flowDoc.Blocks.Add(par2);

            // The dialog supplies only the printable area for page and chart sizing; it is not
            // shown in this method.
            System.Windows.Controls.PrintDialog dlg = new PrintDialog();
            flowDoc.PageHeight = dlg.PrintableAreaHeight;
            flowDoc.PageWidth = dlg.PrintableAreaWidth;
            flowDoc.ColumnWidth = dlg.PrintableAreaWidth;
            flowDoc.IsColumnWidthFlexible = false;

            // The copy keeps its proportions and fits the printable area. For example, an area of
            // 800x1000 and a chart of 400x300 give k1=2, k2≈3.33 and k=2, so the copy is 800x600.
            double k1 = dlg.PrintableAreaWidth / Wnd.ProfileGraph.ActualWidth;
            double k2 = dlg.PrintableAreaHeight / Wnd.ProfileGraph.ActualHeight;
            double k = Math.Min(k1, k2);
            gr.Height = Wnd.ProfileGraph.ActualHeight * k;
            gr.Width = Wnd.ProfileGraph.ActualWidth * k;

            // Copies both the actual series (Datum) and the plan series (Datum2).
            gr.SetDatumInMixMode(Wnd.ProfileGraph.LineArea.Datum, Wnd.ProfileGraph.LineArea.Datum2);

            gr.TimeLine.Now = Wnd.ProfileGraph.TimeLine.Now;
            gr.TimeLine.TimeScale = Wnd.ProfileGraph.TimeLine.TimeScale;
            gr.Scale.ScaleTitle = Wnd.ProfileGraph.Scale.ScaleTitle;

            gr.LineArea.Units = Wnd.ProfileGraph.LineArea.Units;
            gr.GistArea.Units = Wnd.ProfileGraph.GistArea.Units;

            gr.GraphTitle.Text = Wnd.ProfileGraph.GraphTitle.Text;

            wnd.gr = gr;

            // The copy uses the same line or histogram mode as the on-screen chart.
            if (Wnd.ProfileGraph.Gistogram == false)
                gr.ShowLine();
            else
                gr.ShowGistogram();

            wnd.ShowDialog();
        }

        /// <summary>
        /// Runs on the thread started by Export, with obj holding the progress window and then the
        /// chart window. It writes the header details, the actual series in columns C and D and the
        /// plan series in E and F, then adds a chart over them. Excel is made visible at the end,
        /// on cancel and on error.
        /// </summary>
        private void ExcelExport(object obj)
        {
            Object[] _obj = (Object[])obj;
            RenvaTec.ExportProgressWnd wnd = (RenvaTec.ExportProgressWnd)_obj[0];
            SEAGraphics.GraphicWnd Wnd = (SEAGraphics.GraphicWnd)_obj[1];
            
            Microsoft.Office.Interop.Excel.Application excelApp;
            try 
            {
				// If Excel cannot be created, the progress window gets an error and the method
				// returns without touching a workbook.
				excelApp = new Microsoft.Office.Interop.Excel.Application(); 
			}
			catch (Exception) 
			{
				excelApp = null;
			}
			if(excelApp==null)
			{
				wnd.SetError("Не удалось создать экземпляр Excel, возможно это приложение не установлено.");
				return;
			}

			try
			{
				// The workbook starts with three sheets, and everything is written to the first
				// one.
				excelApp.SheetsInNewWorkbook = 3;
				Microsoft.Office.Interop.Excel.Workbook wBook = excelApp.Workbooks.Add(Missing.Value);
				Microsoft.Office.Interop.Excel.Worksheet wSheet = (Microsoft.Office.Interop.Excel.Worksheet)wBook.Worksheets[1];
				Microsoft.Office.Interop.Excel.Range range;

				String LastConsumer="";
				int StartRow=2;
				double TotalSteps=0;
				

				range = wSheet.get_Range("B"+18, "B"+22);
                String ChartName = "График";

                // Counter mode writes the serial, consumer and address in rows 2 to 4 of columns B
                // and C. StartRow then ends at 6 after the blank row below; in group mode it ends
                // at 3.
                if (GraphicTypePane.GroupMode == false)
                {
                    // Text format "@" keeps the serial exactly as read rather than letting Excel
                    // convert it.
                    range = wSheet.get_Range("B" + StartRow, "B" + StartRow);
                    range.Value2 = "Счетчик:";
                    System.Data.DataTable DtAp = db.Query("select * from \"Counter\" where \"AccountPoint\"=" + LastAccountPoint);
                    range = wSheet.get_Range("C" + StartRow, "C" + StartRow);
                    range.NumberFormat = "@";
                    range.Value2 = DtAp.Rows[0]["Serial"].ToString();
                    StartRow++;
                    range = wSheet.get_Range("B" + StartRow, "B" + StartRow);
                    range.Value2 = "Потребитель:";
                    System.Data.DataTable dt1 = db.Query("select * from \"Consumer\" where \"id\" in (select \"Consumer_id\" from \"AccountPoint\" where \"id\"=" + LastAccountPoint + ")");
                    range = wSheet.get_Range("C" + StartRow, "C" + StartRow);
                    range.Value2 = dt1.Rows[0]["Name"].ToString();
                    StartRow++;
                    range = wSheet.get_Range("B" + StartRow, "B" + StartRow);
                    range.Value2 = "Адрес:";
                    range = wSheet.get_Range("C" + StartRow, "C" + StartRow);
                    string Addr = g_gnc.Convert(dt1.Rows[0]["Address_id"].ToString(), null, null, null).ToString();
                    if (dt1.Rows[0]["Address_Comment"].ToString() != "")
                    {
                        Addr = Addr + " (" + dt1.Rows[0]["Address_Comment"].ToString() + ")";
                    }
                    range.Value2 = Addr;
                    StartRow++;
                }
                StartRow++;

				int dc1, dc2;
				StringBuilder sb = new StringBuilder();
                Double StepCount = 0.0;
                // Progress is StepCount/TotalSteps*100 with TotalSteps = 8 × actual points. With
                // 100 points, 200 written cells report (200/800)*100 = 25.
                if (TotalSteps == 0)
                {
                    TotalSteps = 8 * Wnd.ProfileGraph.LineArea.Datum.Count;
                }
				for(dc1=0, dc2=0;dc1<2 && !wnd.IsCanceled;dc1++)
				{
					int CountRow=Wnd.ProfileGraph.LineArea.Datum.Count;

					// Заполняем заголовок
					sb.Clear();
					// (char)(dc2+67) gives column C on the first pass and D on the second. The
					// header sits at StartRow, and the data starts one row below it.
					sb.AppendFormat("{0}{1:D}", (char)(dc2+67), StartRow);
					range = wSheet.get_Range(sb.ToString(), sb.ToString());
					range.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
					range.VerticalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;

					if(dc1==0)
						range.Value2="Value";
					else
						range.Value2="Date";

					for(int i=0;i<CountRow && !wnd.IsCanceled;i++)
					{
						sb.Clear();
						sb.AppendFormat("{0}{1:D}", (char)(dc2+67), (StartRow+i+1));
						range = wSheet.get_Range(sb.ToString(), sb.ToString());
						String val;
						// Each cell is first written as text and then rewritten with its final
						// format. A text of "-1" leaves the cell empty.
						if(dc1==0)
						{
							val=Wnd.ProfileGraph.LineArea.Datum[i].Y.ToString();
						}
						else
						{
							DateTime dt=new DateTime((long)Wnd.ProfileGraph.LineArea.Datum[i].X);
							val=dt.ToString();
						}
						// Values are parsed back from their ToString text into a number with three
						// decimals. Dates go in as DateTime.ToString text under a long-date
						// format.
						range.NumberFormat = "@";
						range.Value2 = val;
						if(dc1==0)
						{
							range.NumberFormat = "0.000";
							if (val == "-1")
								range.Value2 = "";
							else
								range.Value2 = double.Parse(val);
							
						}
						else
						{
							range.NumberFormat = "[$-F800]dddd, mmmm dd, yyyy";
							if (val == "-1")
								range.Value2 = "";
							else
								range.Value2 = val;
						}
						range.HorizontalAlignment=Microsoft.Office.Interop.Excel.Constants.xlRight;
						range.VerticalAlignment=Microsoft.Office.Interop.Excel.Constants.xlCenter;
                        
                        StepCount = StepCount + 1;
                        wnd.SetValue((int)((StepCount / TotalSteps) * 100));
					}

					range.EntireColumn.AutoFit();
					dc2++;

					// Cancelling leaves the partly filled workbook visible in Excel.
					if(wnd.IsCanceled)
					{
						wnd.SetOK();
						excelApp.Visible = true;
						return;
					}
				}

				for(dc1=0, dc2=0;dc1<2 && !wnd.IsCanceled;dc1++)
				{
					int CountRow=Wnd.ProfileGraph.LineArea.Datum2.Count;

					// Заполняем заголовок
					sb.Clear();
					// (char)(dc2+69) gives columns E and F for the plan series (Datum2), with the
					// same header row and layout.
					sb.AppendFormat("{0}{1:D}", (char)(dc2+69), StartRow);
					range = wSheet.get_Range(sb.ToString(), sb.ToString());
					range.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
					range.VerticalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;

					if(dc1==0)
						range.Value2="Value";
					else
						range.Value2="Date";

					for(int i=0;i<CountRow && !wnd.IsCanceled;i++)
					{
						sb.Clear();
						sb.AppendFormat("{0}{1:D}", (char)(dc2+69), (StartRow+i+1));
						range = wSheet.get_Range(sb.ToString(), sb.ToString());
						String val2;
						if(dc1==0)
						{
							val2=Wnd.ProfileGraph.LineArea.Datum2[i].Y.ToString();
						}
						else
						{
							DateTime dt2=new DateTime((long)Wnd.ProfileGraph.LineArea.Datum2[i].X);
							val2=dt2.ToString();
						}
						range.NumberFormat = "@";
						range.Value2 = val2;
						if(dc1==0)
						{
							range.NumberFormat = "0.000";
							if (val2 == "-1")
								range.Value2 = "";
							else
								range.Value2 = double.Parse(val2);
							
						}
						else
						{
							range.NumberFormat = "[$-F800]dddd, mmmm dd, yyyy";
							if (val2 == "-1")
								range.Value2 = "";
							else
								range.Value2 = val2;
						}
						range.HorizontalAlignment=Microsoft.Office.Interop.Excel.Constants.xlRight;
						range.VerticalAlignment=Microsoft.Office.Interop.Excel.Constants.xlCenter;
                        
                        StepCount = StepCount + 1;
                        wnd.SetValue((int)((StepCount / TotalSteps) * 100));
					}

					range.EntireColumn.AutoFit();
					dc2++;

					if(wnd.IsCanceled)
					{
						wnd.SetOK();
						excelApp.Visible = true;
						return;
					}
				}

				sb.Clear();
				// Sets the font colour from B6 to column G of the last actual-data row to
				// 0xFFFFFF.
				sb.AppendFormat("{0}{1:D}", 'G', (StartRow + Wnd.ProfileGraph.LineArea.Datum.Count));
				range = wSheet.get_Range("B6", sb.ToString());
				range.Font.Color = 0xFFFFFF;

                Microsoft.Office.Interop.Excel.ChartObjects xlCharts = (Microsoft.Office.Interop.Excel.ChartObjects)wSheet.ChartObjects(Type.Missing);
				double ChartWidth=0, ChartHeight=0;
				// ActualWidth and ActualHeight are read on the chart's own thread through Invoke,
				// because this method runs on a worker thread.
				Wnd.Dispatcher.Invoke(new MethodInvoker(delegate { ChartWidth=Wnd.ProfileGraph.ActualWidth; ChartHeight=Wnd.ProfileGraph.ActualHeight; }));
				// The chart is placed at 50,100 on the sheet with the on-screen graph's size.
				Microsoft.Office.Interop.Excel.ChartObject myChart = xlCharts.Add(50, 100, ChartWidth, ChartHeight);

				myChart.Activate();

				Microsoft.Office.Interop.Excel.Chart chartPage = wBook.ActiveChart;

				// Line chart for line mode, clustered columns for histogram mode.
				if(Wnd.ProfileGraph.Gistogram == false)
					chartPage.ChartType = Microsoft.Office.Interop.Excel.XlChartType.xlLine;
				else
					chartPage.ChartType = Microsoft.Office.Interop.Excel.XlChartType.xlColumnClustered;

				chartPage.HasTitle=true;
				chartPage.ChartTitle.Text = ChartName;
				chartPage.ChartTitle.Font.Size = xlInsideHorizontal;

				Microsoft.Office.Interop.Excel.SeriesCollection seriesCollection = (Microsoft.Office.Interop.Excel.SeriesCollection)excelApp.ActiveChart.SeriesCollection(Type.Missing);

				Microsoft.Office.Interop.Excel.Series newSeries = seriesCollection.NewSeries();
				newSeries.Name = "Фактическая";
				// Actual series: X values from column D and values from column C, set only when
				// actual data exists.
				if(Wnd.ProfileGraph.LineArea.Datum.Count>0)
				{
					newSeries.XValues = wSheet.get_Range("D"+(StartRow+1).ToString(), "D"+(StartRow+Wnd.ProfileGraph.LineArea.Datum.Count).ToString());
					newSeries.Values = wSheet.get_Range("C"+(StartRow+1).ToString(), "C"+(StartRow+Wnd.ProfileGraph.LineArea.Datum.Count).ToString());
				}

				newSeries = seriesCollection.NewSeries();
				newSeries.Name = "Плановая";
				// Plan series: X values from column F and values from column E, set only when plan
				// data exists.
				if(Wnd.ProfileGraph.LineArea.Datum2.Count>0)
				{
					newSeries.XValues = wSheet.get_Range("F"+(StartRow+1).ToString(), "F"+(StartRow+Wnd.ProfileGraph.LineArea.Datum2.Count).ToString());
					newSeries.Values = wSheet.get_Range("E"+(StartRow+1).ToString(), "E"+(StartRow+Wnd.ProfileGraph.LineArea.Datum2.Count).ToString());
				}

				StartRow=StartRow+Math.Max(Wnd.ProfileGraph.LineArea.Datum2.Count, Wnd.ProfileGraph.LineArea.Datum.Count)+2;
			}
			catch(Exception ex)
			{
				// Any Excel error goes to the progress window, and the partial workbook is shown.
				wnd.SetError(ex.Message);
				excelApp.Visible = true;
				return;
			}

			wnd.SetOK();
			excelApp.Visible = true;
            return;
        }

        /// <summary>
        /// The progress window is owned by this window, and ShowDialog blocks until it closes. The
        /// worker reports through SetValue, SetOK and SetError and polls IsCanceled.
        /// </summary>
        public void Export(SEAGraphics.GraphicWnd Wnd)
        {
            RenvaTec.ExportProgressWnd wnd = new RenvaTec.ExportProgressWnd();
            wnd.Owner = this;

            Object[] obj = new Object[2];
            obj[0] = wnd;
            obj[1] = Wnd;
            Thread th = new Thread(new ParameterizedThreadStart(ExcelExport));
            th.Start(obj);
            wnd.ShowDialog();
        }

        /// <summary>
        /// Opens the plan import dialog with only Main set; no Type, Counter_id or Group_id is
        /// assigned.
        /// </summary>
        public void Tools_PlanImportClick(object sender, RoutedEventArgs e)
        {
            Dialogs.PlanImportDlg dlg = new Dialogs.PlanImportDlg();
            dlg.Main = this;
            dlg.ShowDialog();
        }



        /// <summary>
        /// The clicked id is not used; the menu acts on the current selection through
        /// ShowGroupCounterPlans.
        /// </summary>
        public void CounterRightClick(int Counter_id)
        {
            ShowLinkCtxMenu();
        }

        public void GroupRightClick(int Group_id)
        {
            ShowLinkCtxMenu();
        }

        /// <summary>
        /// Single-item context menu opened against the main window rather than the clicked tree
        /// item.
        /// </summary>
        public void ShowLinkCtxMenu()
        {
            ContextMenu cm = new ContextMenu();

            MenuItem smi = new MenuItem();
            smi.Header = "Управдение планами потребления";
            smi.Click += new RoutedEventHandler(ShowGroupCounterPlans);
            cm.Items.Add(smi);
            cm.PlacementTarget = this;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Handled stops the click from routing further. The dialog targets LastAccountPoint in
        /// counter mode and LastGroup in group mode.
        /// </summary>
        public void ShowGroupCounterPlans(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            Dispatcher.Dialogs.PlanImportDlg dlg=new Dispatcher.Dialogs.PlanImportDlg();
            if (GraphicTypePane.GroupMode == false)
            {
                dlg.Main=this;
                dlg.Type=Dialogs.PlanImportDlg.ShowType.Counter;
                dlg.Counter_id = LastAccountPoint;
                dlg.ShowDialog();
            }
            else
            {
                dlg.Main=this;
                dlg.Type = Dialogs.PlanImportDlg.ShowType.Group;
                dlg.Group_id = LastGroup;
                dlg.ShowDialog();
            }
        }
    }
}
