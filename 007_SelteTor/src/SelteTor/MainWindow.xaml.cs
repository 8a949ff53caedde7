/*
 * Runs the main window of a service-engineer monitor. It logs in to a remote server and connects
 * db through a local router port. It then fills docked panes from SQL: category group trees,
 * controllers, messages, tasks and properties. Window_Loaded and MainMenu_Connection_Click run the
 * same steps: a settings dialog, three server calls each behind a modal progress window, a scan
 * for a free router port, a database connect on a worker thread, then RefreshTrees and the server
 * notification subscription. OnNotification routes each incoming text to a handler that parses it
 * as XML and patches the DataTables bound to the panes, or reloads through a Show* method when a
 * list was never bound. The selection handlers record LastGroup, LastController and LastTask, and
 * the notification handlers read these to choose what to reload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Diagnostics;
using System.Windows.Forms;
using DraneNex;
using System.Xml;
using AvalonDock;
using SelteTor.Dialogs;
using MenuItem = System.Windows.Controls.MenuItem;
using CheckBox = System.Windows.Controls.CheckBox;

namespace SelteTor
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window,  SLibDLLLib.ISLIBEventLogger
    {
        /// <summary>
        /// MainMenu_Connection_Click disposes this instance and replaces it with a new one. Any
        /// code that took its own reference earlier, such as the firmware browser, holds whichever
        /// instance existed when it was handed over.
        /// </summary>
        public ActivityMonitor01.ServerRMIDefs RMIServer = new ActivityMonitor01.ServerRMIDefs();
        /// <summary>
        /// Connected only after the router port is found in Window_Loaded or
        /// MainMenu_Connection_Click, and every query method below depends on that. g_gnc and the
        /// firmware browser are given this same instance.
        /// </summary>
        public ReportGenerator.PGDB db = new ReportGenerator.PGDB();
		/// <summary>
		/// ShowGroupTasks uses it to turn a group id into the text in the task pane title. Its db
		/// is assigned only once the connection is up, so it is not ready before that.
		/// </summary>
		public DraneNex.GroupNameConverter g_gnc = new DraneNex.GroupNameConverter();
		public List<CategoryTreeWnd> CategoryWnds = new List<CategoryTreeWnd>();

		/// <summary>
		/// Sent to Authorize as the client type and also used as the Element "Type" filter in
		/// ShowGroupTasks. The controller queries elsewhere write the literal 3, so these values
		/// must stay equal for group tasks to line up with group controllers.
		/// </summary>
		public const Int32 Client_Type = 3;

		/// <summary>
		/// Only affects the window title; both the initial title and the title set after a
		/// successful login check it.
		/// </summary>
		public static bool DemoMode = false;

		/// <summary>
		/// Both ids are read from the User row whose Login matches the saved user name, right after
		/// the database connects. They stay zero until then. GroupChoosen's rights check and the
		/// firmware browser read them.
		/// </summary>
		public int MyUserId = 0;
		public int MyUserRoleId = 0;

		/// <summary>
		/// The last selections made. OnNewTaskNotification and OnControllerMessageNotification
		/// reload the current view from LastGroup and LastController. LastTask keys every per-task
		/// config query in TaskChoosen.
		/// </summary>
		public int LastGroup = 0;
		public int LastController = 0;
		public int LastTask = 0;

		/// <summary>
		/// When true, MainMenu_Connection_Click skips db.Disconnect and then resets this flag. That
		/// method decrements InServerLost when the dialog is cancelled, on each failed login step
		/// and after a successful reconnect.
		/// </summary>
		public bool ServerLost = false;
		public int  InServerLost = 0;

		/// <summary>
		/// Created on first use by MainMenu_Tools_Search and reused after that; Window_Closing
		/// closes it if one exists.
		/// </summary>
		public SearchWnd SearchWin = null;

        public MainWindow()
        {
            InitializeComponent();
        }
		
		/// <summary>
		/// Startup sequence. Each pane gets a Main reference to this window before
		/// ControllersList.Init and the sort calls run, and the server and database work comes only
		/// after the layout is prepared.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Version v;
			System.Diagnostics.FileVersionInfo fvi;
			// The version comes from the file version of the running assembly, not the assembly
			// version. Major, minor and build are kept, and Authorize receives all three, while
			// the title shows only major.minor.
			System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(executingAssembly.Location);
			
			v = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart);
			
			if (DemoMode)
			    Title = "Монитор сервисного инженера АСКУЭ \"Мираж\" (Демо) " + v.Major + "." + v.Minor;
			else
			    Title = "Монитор сервисного инженера АСКУЭ \"Мираж\" " + v.Major + "." + v.Minor;
			
			WindowState = WindowState.Maximized;
			
			db.Main  = this;
			
			ControllersList.Main = this;
			
			MessagesPane.Main = this;
			// Calling the header-click handler on the first column, with null event args, applies
			// the same sort a user click would. Each message list therefore starts out sorted by
			// its first column.
			GridView gv = (GridView)(MessagesPane.MessagesList.View);
			MessagesPane.GridViewColumnHeader_Click(gv.Columns[0].Header, null);
			gv = (GridView)(MessagesPane.MessagesList2.View);
			MessagesPane.GridViewColumnHeader_Click2(gv.Columns[0].Header, null);
			
			TasksPane.Main = this;
			
			// Runs after ControllersList.Main is set, so the initialisation can reach this window.
			ControllersList.Init();
			
			PropertiesPane.Main = this;
			// Every properties column is collapsed at start. GroupChoosen later widens column 1,
			// ControllerChoosen column 0 and TaskChoosen column 3, so only one kind of property
			// view is visible at a time.
			for (Int32 i = 0; i < PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
				PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
			
			ServerPropsWnd PropsWindow;
			
			String DBSource = "";
			String DBUser = "";
			String DBPassword = "";
			
			// Login loop. Each pass shows the settings dialog, then runs connect, authorize and
			// database-parameter steps; any failed step sets cnt and continues, which shows the
			// dialog again with the values just entered.
			while (true)
			{
				PropsWindow = new ServerPropsWnd();
				
				// Cancelling the settings dialog ends the process at once instead of leaving a
				// window with no server.
				if (PropsWindow.ShowDialog() == false)
				{
					System.Diagnostics.Process tp = System.Diagnostics.Process.GetCurrentProcess();
					tp.Kill();
					return;
				}
				
				// Persists the current settings before the attempt, so the address and user name
				// used below are saved even if the attempt fails.
				Properties.Settings.Default.Save();
				
				// The RMI object gets this window as its Main before Init is called.
				RMIServer.Main = this;
				ProcessNotifyWnd not = new ProcessNotifyWnd();
				not.Message.Text = "Подключение к серверу ...";
				bool cnt = false;
				// The worker thread waits 100 ms and then uses Dispatcher.Invoke to run the real
				// work back on the UI thread. That work runs while the modal progress window below
				// is pumping messages, and each branch ends with not.Close(), which lets
				// ShowDialog return. cnt is captured by the delegate and is true only if Init or
				// ConnectServer returned false.
				Thread t = new Thread(delegate() { Thread.Sleep(100); Dispatcher.Invoke(new MethodInvoker(delegate() {if (!RMIServer.Init(this)) {not.Close();cnt = true;return;}if (!RMIServer.ConnectServer(Properties.Settings.Default.ServerAddress, Properties.Settings.Default.ServerPort, "RMI_SERVER_PASSWORD_PLACEHOLDER")) {not.Close();cnt = true;return;}not.Close(); })); });
				t.Start();
				not.ShowDialog();
				
				// A failed connection restarts from the settings dialog; the authorize and
				// database steps are skipped for this pass.
				if (cnt)
					continue;
				
			    not = new ProcessNotifyWnd();
				not.Message.Text = "Авторизация пользователя ...";
				cnt = false;
				// Authorize returns 0 on success. On -2 a denial message is shown, and any other
				// non-zero value shows a general authorization error; both set cnt. On success the
				// title is rebuilt with the user name in parentheses at the end.
				t = new Thread(delegate() { Thread.Sleep(100); Dispatcher.Invoke(new MethodInvoker(delegate() { RMIServer.GetVersion();int i = RMIServer.Authorize(Client_Type, v.Major, v.Minor, v.Build, Properties.Settings.Default.ServerUserName, Properties.Settings.Default.ServerUserPsw);if (i != 0) {if (i == -2)System.Windows.MessageBox.Show("Отказано в доступе");else System.Windows.MessageBox.Show("Ошибка авторизации");not.Close();cnt = true;return;}if (DemoMode)Title = "Монитор сервисного инженера АСКУЭ \"Мираж\" (Демо) " + v.Major + "." + v.Minor + " (" + Properties.Settings.Default.ServerUserName + ")";else Title = "Монитор сервисного инженера АСКУЭ \"Мираж\" " + v.Major + "." + v.Minor + " (" + Properties.Settings.Default.ServerUserName + ")";not.Close(); })); });
				t.Start();
				not.ShowDialog();
				
				if (cnt)
					continue;
				
				not = new ProcessNotifyWnd();
				not.Message.Text = "Запрос параметров сервера ...";
				cnt = false;
				// GetPostgre fills DBSource, DBUser and DBPassword by ref. These locals are
				// captured by the delegate, so after a zero return they hold the database name and
				// credentials used by db.Connect below.
				t = new Thread(delegate() { Thread.Sleep(100); Dispatcher.Invoke(new MethodInvoker(delegate() { int i = RMIServer.GetPostgre(ref DBSource, ref DBUser, ref DBPassword);if (i != 0) {if (i == -2)System.Windows.MessageBox.Show("Отказано в доступе");else System.Windows.MessageBox.Show("Ошибка запроса параметров сервера");not.Close();cnt = true;return;}not.Close(); })); });
				t.Start();
				not.ShowDialog();
				
				if (cnt)
					continue;
				
				break;
			}

			 Int32 CurrentPort = 10000;

			 try
			 {
				 Boolean RouterInit = false;
				
				 // The loop increments CurrentPort even after a success, so it ends one past the
				 // port that worked. If no port in the range works, RouterInit stays false.
				 while (CurrentPort < 20000 && !RouterInit)
				 {
					 RouterInit = RMIServer.InitPGRouter(CurrentPort);
						 
					 CurrentPort++;
				 }
				 
				 if (!RouterInit)
				 {
				 	System.Windows.MessageBox.Show ("Не удается создать транзитное соединение с сервером", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
					
					Process tp = Process.GetCurrentProcess();
					tp.Kill();
					
					return;
				 }
				 
				 // Undoes the extra increment. Example: success at 10000 leaves CurrentPort at
				 // 10001, and this step brings it back to 10000 before db.Connect uses it.
				 CurrentPort--;
				
				 // The database connection is opened on a separate thread after a 1.5 s pause,
				 // then Join blocks the UI thread until it finishes. MyUserId and MyUserRoleId are
				 // therefore set before RefreshTrees and the notification setup run.
				 Thread thr = new Thread
					(
						delegate()
						{
							Thread.Sleep(1500);

							// Connects to the local router port found above, not to the server
							// address, using the name and credentials from GetPostgre. If the
							// connection fails, a message is shown and the process is killed.
							if (db.Connect("127.0.0.1", CurrentPort.ToString(), DBSource, DBUser, DBPassword))
							{
								DataTable ds;
								
								// Sets the session's client encoding before any text is read.
								ds = db.Query("SET client_encoding = 'WIN1251';");
								
								// Single quotes in the login are doubled so the name stays one SQL
								// string literal. The first matching row gives the user id and
								// role id.
								ds = db.Query("select * from \"User\" where \"Login\"='"+Properties.Settings.Default.ServerUserName.Replace("'", "''")+"'");
								
								MyUserId = int.Parse(ds.Rows[0]["id"].ToString());
								MyUserRoleId = int.Parse(ds.Rows[0]["Role_id"].ToString());
							}
							else
							{
								System.Windows.MessageBox.Show("Не удалось подключиться к базе данных");
								
								Process tp = Process.GetCurrentProcess();
								tp.Kill();
							}
						}
					);

				 thr.Start();
				 // Join makes the rest of this method wait for the connection and the user lookup;
				 // a delay in either stalls the window for that time.
				 thr.Join();
				
				 // Category trees are built before notifications are enabled, so handlers that
				 // reach the panes find the trees already loaded.
				 RefreshTrees();
				 RMIServer.OnNotification = new ActivityMonitor01.ServerRMIDefs._OnNotification(OnNotification);
				 RMIServer.SetNotifications(true);
				 RMIServer.SetEventNotifications(true);

				 // Calls the tasks pane's own selection handler with null arguments so the pane
				 // loads its lists for whatever ShowType is currently selected.
				 TasksPane.ShowType_SelectionChanged(null, null);

				 g_gnc.db = db;

				 // Marks the three view menu items checked; the MainMenu_View_* toggles read
				 // IsChecked to decide whether to hide or show each pane.
				 View_Properties.IsChecked = true;
				 View_Tasks.IsChecked = true;
				 View_Messages.IsChecked = true;
				 // Sets the results date, which the Show*Tasks methods use as the lower bound for
				 // finished events.
				 TasksPane.ResultsDate.SelectedDate = DateTime.Now;
			 }
			 catch (System.Exception exc) 
			 {
			 	// Any exception during the router, database or pane setup is only shown in a
			 	// message box; the window stays open.
			 	System.Windows.MessageBox.Show (exc.Message);
			 }
		}
		
		/// <summary>
		/// Rebuilds the category part of CategoriesMenu from the Category table, then walks the
		/// dock layout so open category windows are reloaded and their menu items checked. Returns
		/// true on every path that does not throw.
		/// </summary>
		public bool RefreshTrees()
		{
			DataTable CategoriesTable = db.Query ("SELECT * FROM \"Category\"");
			
			Int32 i;
			Int32 j;
			
			MenuItem Item;

			i = 0;	
			// Finds the first Separator. Items before it are fixed; everything after it is the
			// category list that this method owns.
			while (i < CategoriesMenu.Items.Count)
			{
				if (CategoriesMenu.Items[i] is Separator)
				break;
				i++;
			}
			
			// Removes every item after the separator by deleting at the same index repeatedly.
			// Example: [A, B, Sep, X, Y] gives i = 2 and j = 3, so the loop runs for i = 4 and 3
			// and removes X and then Y. With no separator, j is past the end and nothing is
			// removed.
			j = i + 1;
			
			for (i = CategoriesMenu.Items.Count - 1; i >= j; i--)
				CategoriesMenu.Items.RemoveAt(j);
			
			i = 0;
			// Adds one checkable item per category row, with Header set to the name and Tag set to
			// the id. RefreshTreesPanel matches items by that Tag, and CategoryWnd_StateChanged
			// matches them by Header.
			while (i < CategoriesTable.Rows.Count)
			{
				Item = new MenuItem();
				
				Item.Header = CategoriesTable.Rows [i] ["Name"];
				
				Item.Tag = CategoriesTable.Rows [i] ["id"];
				Item.IsCheckable = true;
				
				// Checking an item opens a category window and unchecking it closes one; these are
				// the only handlers attached here.
				Item.Checked   += new RoutedEventHandler(CategoryMenuitem_Checked);
				Item.Unchecked += new RoutedEventHandler(CategoryMenuitem_Unchecked);
				
				CategoriesMenu.Items.Add(Item);
				
			    i++;
			}
			
			// Only a ResizingPanel root is walked; with any other root content, no open window is
			// refreshed and no item is checked.
			object content = dockingManager.Content;
			if (content is AvalonDock.ResizingPanel)
			{
				AvalonDock.ResizingPanel rootPanel = (AvalonDock.ResizingPanel)content;
				RefreshTreesPanel(rootPanel);
			}

			return true;
		}
		
		/// <summary>
		/// Recursively visits nested ResizingPanels and, in each DockablePane, every
		/// CategoryTreeWnd. It reattaches the window, reloads its group tree from the category with
		/// the same Title, and checks that category's menu item.
		/// </summary>
		public bool RefreshTreesPanel(AvalonDock.ResizingPanel root)
		{
			Int32 i, j;
			
			for (i = 0; i < root.Children.Count; i++)
			{
				if (root.Children[i] is AvalonDock.ResizingPanel)
					RefreshTreesPanel((AvalonDock.ResizingPanel)root.Children[i]);
					
				if (root.Children[i] is AvalonDock.DockablePane)
				{
					AvalonDock.DockablePane pn = (AvalonDock.DockablePane)root.Children[i];
					
					DataTable dt;
					for (j = 0; j < pn.Items.Count; j++)
					{
						if (pn.Items[j] is CategoryTreeWnd)
						{
                            CategoryTreeWnd ctw = ((CategoryTreeWnd)(pn.Items[j]));

							// Adds a StateChanged handler each time this runs, then gives the
							// window this Main.
							ctw.StateChanged +=new RoutedEventHandler(CategoryWnd_StateChanged);
							ctw.Main = this;
							
							// The category is found by the window Title, with quotes doubled. A
							// window whose title matches no category is left untouched and its
							// menu item stays unchecked.
							dt = db.Query ("SELECT * FROM \"Category\" WHERE \"Name\"='"+((ManagedContent)pn.Items[j]).Title.Replace("'", "''")+"'");
							
							if (dt != null)
                            {
								if (dt.Rows.Count > 0)
                                {
									RefreshGroupTree (dt.Rows[0], ((CategoryTreeWnd)pn.Items[j]) );
							
									Int32 ii = 0;
									// Skips past the separator and checks the item whose Tag
									// equals the category id. Setting IsChecked raises Checked,
									// but CategoryMenuitem_Checked finds this window by title and
									// returns without opening a second one.
									while (ii < CategoriesMenu.Items.Count)
									{
										if (CategoriesMenu.Items[ii] is Separator)
										break;
										ii++;
									}
							
									ii++;
							
									while (ii < CategoriesMenu.Items.Count)
									{
										MenuItem Item = (MenuItem) CategoriesMenu.Items[ii];
								
										if (Item.Tag.ToString() == dt.Rows [0]["id"].ToString())
										{
											Item.IsChecked = true;
											break;
										}
								
									    ii++;
									}
								}
                            }
						}
					}
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Same walk as RefreshTreesPanel, but it looks each window up by its stored Category_id
		/// instead of its title. It renames the window to the current category name and checks the
		/// menu item, without rebuilding the group tree. A window whose category row no longer
		/// exists is closed.
		/// </summary>
		public bool LightRefreshTreesPanel(AvalonDock.ResizingPanel root)
		{
			Int32 i, j;
			
			for (i = 0; i < root.Children.Count; i++)
			{
				if (root.Children[i] is AvalonDock.ResizingPanel)
					LightRefreshTreesPanel((AvalonDock.ResizingPanel)root.Children[i]);
					
				if (root.Children[i] is AvalonDock.DockablePane)
				{
					AvalonDock.DockablePane pn = (AvalonDock.DockablePane)root.Children[i];
					
					DataTable dt;
					for (j = 0; j < pn.Items.Count; j++)
					{
						if (pn.Items[j] is CategoryTreeWnd)
						{
							CategoryTreeWnd ctw = (CategoryTreeWnd)pn.Items[j];
							
							dt = db.Query ("SELECT * FROM \"Category\" WHERE \"id\"="+ctw.Category_id);

							// A null result leaves the window alone; only an empty result closes
							// it.
							if (dt != null)
							{
								if (dt.Rows.Count > 0)
                                {
									((CategoryTreeWnd)pn.Items[j]).Title = dt.Rows[0]["Name"].ToString();
							
									Int32 ii = 0;
									while (ii < CategoriesMenu.Items.Count)
									{
										if (CategoriesMenu.Items[ii] is Separator)
										  break;
										ii++;
									}
							
									ii++;
							
									while (ii < CategoriesMenu.Items.Count)
									{
										MenuItem Item = (MenuItem) CategoriesMenu.Items[ii];

										if (Item.Tag.ToString () == dt.Rows [0]["id"].ToString ())
										{
											Item.IsChecked = true;
											break;
										}
								
									    ii++;
									}
								}
                                else
                                {
									((CategoryTreeWnd)pn.Items[j]).Close();
								}
                            }
						}
					}
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Depth-first search for the first CategoryTreeWnd whose Title equals Name exactly.
		/// Children are visited in order, and a nested panel is searched before later siblings.
		/// Returns null when nothing matches.
		/// </summary>
		public CategoryTreeWnd FindCategoryWnd(String Name, AvalonDock.ResizingPanel root)
		{
			Int32 i, j;
			
			for (i = 0; i < root.Children.Count; i++)
			{
				if (root.Children[i] is AvalonDock.ResizingPanel)
				{
					CategoryTreeWnd ctw = FindCategoryWnd(Name, (AvalonDock.ResizingPanel)root.Children[i]);
					if (ctw != null) return ctw;
				}
				
				if (root.Children[i] is DockablePane)
				{
					DockablePane pn = (DockablePane)root.Children[i];
					for (j = 0; j < pn.Items.Count; j++)
					{
						if (pn.Items[j] is CategoryTreeWnd)
						{
							CategoryTreeWnd ctw = (CategoryTreeWnd)pn.Items[j];
							if (ctw.Title == Name) return ctw;
						}
					}
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// Clears and refills a category window's group tree. The work runs on the UI thread
		/// through the same worker-thread and Dispatcher.Invoke pattern as the login steps, while a
		/// modal progress window is shown. Returns true even when loading fails inside the
		/// delegate.
		/// </summary>
		public bool RefreshGroupTree(DataRow Category, CategoryTreeWnd Wnd)
		{
			ProcessNotifyWnd not = new ProcessNotifyWnd();
			not.Message.Text = "Обновление дерева групп категории "+Category["Name"].ToString()+"...";
			
			int i;
			
			// Category_id is stored on the window here, and LightRefreshTreesPanel reads it later.
			Thread t = new Thread(delegate() { Thread.Sleep(100); Dispatcher.Invoke(new MethodInvoker(delegate() { Wnd.GroupTree.Items.Clear ();			Wnd.Category_id = Int32.Parse(Category["id"].ToString());
			
			// Every group of the category is loaded with its "Parent" taken from the Group_Group
			// row with Relation 0 that names it as SubGroup. A group with no such row gets a null
			// Parent, which ToString turns into an empty string.
			DataTable dt = db.Query ("SELECT \"id\", \"Name\", (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"Group_Group\".\"SubGroup_id\"=\"Group\".\"id\" AND \"Group_Group\".\"Relation\"=0) AS \"Parent\" FROM \"Group\" WHERE \"Category_id\"="+Category["id"].ToString()+" ORDER BY \"Name\"");
			
			i = 0;
			while (i < dt.Rows.Count)
			{
				TreeViewItem Item;
				
				// A row with no parent is a root: it becomes a top-level item whose Tag is {id,
				// null}, with its children sorted by header text.
				if (dt.Rows [i] ["Parent"].ToString () == "")
				{
					Item = new TreeViewItem();
				
					Item.Header = dt.Rows [i] ["Name"];
					object [] ee = new object [2];
					ee [0] = Int32.Parse (dt.Rows [i] ["id"].ToString ());
					ee [1] = null;
					Item.Tag = ee;
					
					SortDescription sd = new SortDescription("Header", ListSortDirection.Ascending);
					Item.Items.SortDescriptions.Add(sd);

					// The root row is removed and i is set to -1, so the following i++ restarts
					// the scan at row 0 of the shrunken table. Example: rows (1,A,root),
					// (2,B,parent 1), (3,C,root). A is taken first, then the scan restarts, skips
					// B and takes C. B stays in the table and is attached under A by RefreshGroup.
					dt.Rows.RemoveAt (i);
					i=-1;
					
					// Children are attached before the root is added to the tree, so each root
					// arrives with its whole subtree.
					RefreshGroup (Item, (Int32)ee [0], dt);
					
					Wnd.GroupTree.Items.Add(Item);
				}
				
				i++;
			}
			
			// Forces the tree to re-read its items after the bulk changes.
			Wnd.GroupTree.Items.Refresh();
			
			not.Close(); })); });
			t.Start();
			not.ShowDialog();
			
			return true;
		}

		/// <summary>
		/// Adds a child item under root for every row whose Parent equals id, then recurses into
		/// each child. Matching rows are not removed, so the table is rescanned at every level. The
		/// Parent links must form a tree; a cycle would make the recursion never end.
		/// </summary>
		public bool RefreshGroup (TreeViewItem root, Int32 id, DataTable Rootds)
		{
			Int32 i=0;
			String ID = id.ToString();
			
			while (i < Rootds.Rows.Count)
			{
				if (Rootds.Rows[i] ["Parent"].ToString() == ID)
				{
					TreeViewItem Item;

					Item = new TreeViewItem();
					
					Item.Header = Rootds.Rows [i] ["Name"];
					object [] ee = new object [2];
					ee [0] = Int32.Parse (Rootds.Rows [i] ["id"].ToString ());
					// The Tag holds {group id, parent TreeViewItem}; roots carry null in the
					// second slot.
					ee [1] = root;
					Item.Tag = ee;
					
					SortDescription sd = new SortDescription("Header", ListSortDirection.Ascending);
					Item.Items.SortDescriptions.Add(sd);
					
					RefreshGroup (Item, (Int32)ee [0], Rootds);
					
					root.Items.Add(Item);
				}
				
				i++;
			}
			
			return true;
		}
		
		/// <summary>
		/// Looks up the UserPrevs row for the user with this login; a null UserName is treated as
		/// an empty string. The Prev argument names the column to test.
		/// </summary>
		public bool GetPrev (String UserName, String Prev)
		{
			DataTable dt = db.Query ("SELECT * FROM \"UserPrevs\" WHERE \"User_id\"=(SELECT \"id\" FROM \"User\" WHERE \"Login\"='"+(UserName ?? "").Replace("'", "''")+"')");
			
			if (dt == null) return false;
			if (dt.Rows.Count == 0) return false;
			// A right counts as granted only if that column's text is exactly "1". A missing row
			// or a null result gives false.
			if (dt.Rows [0] [Prev].ToString () == "1") return true;
			
			return false;
		}

		public void _Log(UInt32 Level, UInt32 ObjectType, String ObjectName, String Event)
		{
		}

		/// <summary>
		/// Each wrapper calls _Log with a fixed level: notify 0, error 1, warning 2, stage 3, IO 4,
		/// cycle 5.
		/// </summary>
		public void _LogNotify(uint ObjectType, String ObjectName, String Event)
		{
			_Log (0, ObjectType, ObjectName, Event);
		}
		
		public void _LogError(uint ObjectType, String ObjectName, String Event)
		{
			_Log (1, ObjectType, ObjectName, Event);
		}
		
		public void _LogWarning(uint ObjectType, String ObjectName, String Event)
		{
			_Log (2, ObjectType, ObjectName, Event);
		}
		
		public void _LogStage(uint ObjectType, String ObjectName, String Event)
		{
			_Log (3, ObjectType, ObjectName, Event);
		}
		
		public void _LogIO(uint ObjectType, String ObjectName, String Event)
		{
			_Log (4, ObjectType, ObjectName, Event);
		}
		
		public void _LogCycle(uint ObjectType, String ObjectName, String Event)
		{
			_Log (5, ObjectType, ObjectName, Event);
		}
		
		/// <summary>
		/// Asks for confirmation; answering No cancels the close and changes nothing.
		/// </summary>
		void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (System.Windows.MessageBox.Show ("Вы действительно хотите выйти?", "Внимание", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) ==  MessageBoxResult.No)
			{
				e.Cancel = true;
				return;
			}
			// Saves settings, closes the search window and disposes the RMI object, in that order,
			// before the process is ended.
			Properties.Settings.Default.Save();

			if (SearchWin != null)
				SearchWin.Close();

			RMIServer.Dispose();

			// The process is killed here, so no code after this handler runs, including the normal
			// window shutdown.
			System.Diagnostics.Process tp = System.Diagnostics.Process.GetCurrentProcess ();
			tp.Kill ();
		}
		
		/// <summary>
		/// Routes a notification by the first of these keywords found anywhere in the text, so the
		/// order of the checks decides which handler wins if several match. Text with none of the
		/// keywords is ignored, and any exception thrown in a handler is discarded here.
		/// </summary>
		public void OnNotification(String Notification)
		{
			try
			{
				if (Notification.Contains("deviceauthorized"))
				{
					OnDeviceAuthorizedNotification(Notification);
					return;
				}
				
				if (Notification.Contains("deviceconfigured"))
				{
					OnDeviceConfiguredNotification(Notification);
					return;
				}

				if (Notification.Contains("deviceinfochanged"))
				{
					OnDeviceInfoNotification(Notification);
					return;
				}
				
				if (Notification.Contains("connectionlost"))
				{
					OnConnectionLost(Notification);
					return;
				}
				
				if (Notification.Contains("activitychanged"))
				{
					OnActivityChangedNotification(Notification);
					return;
				}
				
				if (Notification.Contains("controllerlinestate"))
				{
					OnControllerLineStateNotification(Notification);
					return;
				}
				
				if (Notification.Contains("controllertaskstate"))
				{
					OnControllerTaskStateNotification(Notification);
					return;
				}
				
				if (Notification.Contains("controllermessage"))
				{
					OnControllerMessageNotification(Notification);
					return;
				}

				if (Notification.Contains("newservicetaskevent"))
				{
					OnNewTaskNotification(Notification);
					return;
				}

				if (Notification.Contains("updateservicetaskevent"))
				{
					OnUpdateTaskNotification(Notification);
					return;
				}
			}
			catch (Exception)
			{
			}
		}
		
		/// <summary>
		/// Parses the message and reads the integer id and serial attributes. Nothing else is
		/// updated; a parse failure shows an error box.
		/// </summary>
		public void OnDeviceAuthorizedNotification(String Notification)
		{
			XmlDocument d = new XmlDocument ();
			
			try 
			{
				    // The last character of the text is dropped before XML parsing. Empty text
				    // makes Remove throw, and that ends up in the catch below.
				    Notification = Notification.Remove (Notification.Length-1);
			    d.LoadXml(Notification);
			    
			    XmlElement e = d.DocumentElement;
			    
			    Int32 Id = Int32.Parse (e.Attributes ["id"].Value);
			    Int32 Serial = Int32.Parse (e.Attributes ["serial"].Value);
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show ("Ошибка интерпретации нотификации", "Получение списка устройств");
			}
		}
		
		/// <summary>
		/// Parses id, clienttype, network and channel as integers; any parse failure shows the
		/// error box.
		/// </summary>
		public void OnDeviceConfiguredNotification(String Notification)
		{
			XmlDocument d = new XmlDocument ();
			
			try 
			{
				Notification = Notification.Remove (Notification.Length-1);
			    d.LoadXml(Notification);
			    
			    XmlElement e = d.DocumentElement;
			    
			    Int32 Id = Int32.Parse (e.Attributes ["id"].Value);
			    Int32 ClientType = Int32.Parse (e.Attributes ["clienttype"].Value);
			    Int32 Network = Int32.Parse (e.Attributes ["network"].Value);
			    Int32 Channel = Int32.Parse (e.Attributes ["channel"].Value);
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show ("Ошибка интерпретации нотификации", "Получение списка устройств");
			}
		}

		/// <summary>
		/// Updates the controller list row whose Serial matches. Type, the "Firmware (base)" text
		/// and SyncDate are changed, with SyncDate set to the local time the update runs. The
		/// attribute names must match the incoming XML exactly, "frimware" included.
		/// </summary>
		public void OnDeviceInfoNotification(String Notification)
		{
			XmlDocument d = new XmlDocument ();
			
			try 
			{
				Notification = Notification.Remove (Notification.Length-1);
			    d.LoadXml(Notification);
			    
			    XmlElement e = d.DocumentElement;
			    Int32 id = Int32.Parse (e.Attributes ["id"].Value);
			    String Serial  = id.ToString ();
			    Serial = e.Attributes ["serial"].Value;
			    Int32 DeviceType = Int32.Parse (e.Attributes ["devicetype"].Value);
			    String Firmware; Int32 Base;
			    Firmware = e.Attributes ["frimware"].Value;
			    Base = Int32.Parse (e.Attributes ["base"].Value);
			    
				// The row update is queued on the UI thread with BeginInvoke, so this method
				// returns before the row changes. Unlike the other handlers, a parse failure here
				// is discarded with no message.
				Dispatcher.BeginInvoke (new MethodInvoker(delegate (){
						// The scan runs over the list view's items, not the bound table directly,
						// and stops at the first row with a matching Serial.
						for (Int32 i = 0; i < ControllersList.ControllersList.Items.Count; i++)
						{
							DataRow dr = ((DataRowView)ControllersList.ControllersList.Items[i]).Row;
							
							if (dr["Serial"].ToString () == Serial)
							{
								dr["Type"] = DeviceType;
								dr["Firmware"] = Firmware+" ("+Base.ToString()+")";
								dr["SyncDate"] = DateTime.Now;
								break;
							}
						}
					}));
			}
			catch (Exception)
			{
			}
		}
		
		/// <summary>
		/// Parses the id attribute; a parse failure shows the error box.
		/// </summary>
		public void OnConnectionLost(String Notification)
		{
			XmlDocument d = new XmlDocument ();
			
			try 
			{
				Notification = Notification.Remove (Notification.Length-1);
			    d.LoadXml(Notification);
			    
			    XmlElement e = d.DocumentElement;
			    Int32 id = Int32.Parse (e.Attributes ["id"].Value);
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show ("Ошибка интерпретации нотификации", "Получение списка устройств");
			}
		}
		
		/// <summary>
		/// Parses id, activity and stage; a parse failure shows the error box.
		/// </summary>
		public void OnActivityChangedNotification(String Notification)
		{
			XmlDocument d = new XmlDocument ();
			
			try 
			{
				Notification = Notification.Remove (Notification.Length-1);
			    d.LoadXml(Notification);
			    
			    XmlElement e = d.DocumentElement;
			    Int32 id = Int32.Parse (e.Attributes ["id"].Value);
			    String Activity = e.Attributes ["activity"].Value;
			    String Stage = e.Attributes ["stage"].Value;
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show ("Ошибка интерпретации нотификации", "Получение списка устройств");
			}
		}
		
		/// <summary>
		/// Merges a line state into the matching controller's State. The low four bits of the old
		/// value are kept and the new state is ORed over them, so bits above the low nibble come
		/// only from the notification.
		/// </summary>
		public void OnControllerLineStateNotification(String Notification)
		{
			XmlDocument d = new XmlDocument ();
			
			try 
			{
				Notification = Notification.Remove (Notification.Length-1);
			    d.LoadXml(Notification);
			    
			    XmlElement e = d.DocumentElement;
			    
			    String Serial = e.Attributes ["serial"].Value;
			    Int32  State = Int32.Parse (e.Attributes ["state"].Value);
			    
				Dispatcher.BeginInvoke (new MethodInvoker(delegate (){
						DataTable dt = (DataTable)ControllersList.ControllersList.DataContext;
						
						if (dt != null)
						{
							for (Int32 i = 0; i < dt.Rows.Count; i++)
							{
								if (dt.Rows[i]["Serial"].ToString () == Serial)
								{
									Int32 OldState = Int32.Parse (dt.Rows[i]["State"].ToString());
									// Example: old State 0x13 with notified State 0x10 gives 0x03
									// | 0x10 = 0x13. Notified State 0 gives 0x03, which drops the
									// 0x10 bit.
									dt.Rows[i]["State"] = (OldState & 0x000F) | State;
									break;
								}
							}
						}
					}));
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show ("Ошибка интерпретации нотификации", "Получение списка устройств");
			}
		}
		
		/// <summary>
		/// Raises the task state in the low nibble of State; a value at or below the current nibble
		/// is ignored.
		/// </summary>
		public void OnControllerTaskStateNotification(String Notification)
		{
			XmlDocument d = new XmlDocument ();
			
			try 
			{
				Notification = Notification.Remove (Notification.Length-1);
			    d.LoadXml(Notification);
			    
			    XmlElement e = d.DocumentElement;
			    
			    String Serial = e.Attributes ["serial"].Value;
			    Int32  State = Int32.Parse (e.Attributes ["state"].Value);
			    
				Dispatcher.BeginInvoke (new MethodInvoker(delegate (){
						DataTable dt = (DataTable)ControllersList.ControllersList.DataContext;
						
						if (dt != null)
						{
							for (Int32 i = 0; i < dt.Rows.Count; i++)
							{
								if (dt.Rows[i]["Serial"].ToString () == Serial)
								{
									Int32 OldState = Int32.Parse (dt.Rows[i]["State"].ToString());
									// Example: old State 0x12 with notified 3 gives 2 < 3, so
									// State becomes (0x12 & 0x10) | 3 = 0x13. Notified 1 leaves it
									// at 0x12, because 2 >= 1. Only bit 0x10 is kept from the old
									// value.
									if ((OldState & 0x000F) >= State) break;
									dt.Rows[i]["State"] = (OldState & 0x0010) | State;
									break;
								}
							}
						}
					}));
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show ("Ошибка интерпретации нотификации", "Получение списка устройств");
			}
		}
		
		/// <summary>
		/// Adds an incoming controller message to the messages list when the view shows it. View
		/// index 1 lists all controllers; index 0 lists only the controller in LastController.
		/// </summary>
		public void OnControllerMessageNotification(String Notification)
		{
			XmlDocument d = new XmlDocument ();
			
			try 
			{
				Notification = Notification.Remove (Notification.Length-1);
			    d.LoadXml(Notification);
			    
			    XmlElement e = d.DocumentElement;
			    
			    String Serial = e.Attributes ["serial"].Value;
			    DateTime dt = DateTime.Parse(e.Attributes ["time"].Value);
			    String Message = e.Attributes ["message"].Value;
			    Int32  State = Int32.Parse (e.Attributes ["state"].Value);
			    Int32  Read = Int32.Parse (e.Attributes ["read"].Value);
			    Int32 id = Int32.Parse (e.Attributes ["id"].Value);
			    
				Dispatcher.BeginInvoke (new MethodInvoker(delegate (){
						// In the all-controllers view, a list that was never bound is reloaded in
						// full instead; otherwise the row is appended.
						if (MessagesPane.ShowType.SelectedIndex==1)
						{
							DataTable dt2 = (DataTable)MessagesPane.MessagesList.DataContext;
							
							if (dt2 == null)
							{
								ShowAllControllersMessages();
								return;
							}
							 
							// Rows.Add assigns by position, so the bound Messages table must have
							// id, Serial, time, message, state and read as its first columns, in
							// that order.
							dt2.Rows.Add(new Object [] {id, Serial, dt, Message, State, Read});
						}
						
						// In the single-controller view, the row is appended only if the message
						// serial equals LastController's serial; a missing controller row ends the
						// update.
						if (MessagesPane.ShowType.SelectedIndex==0)
						{
							DataTable dt0 = db.Query("SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"="+LastController);
							
							if (dt0 == null)
								return;
							if (dt0.Rows.Count == 0)
								return;
								
							if (dt0.Rows[0][0].ToString () == Serial)
							{
								DataTable dt2 = (DataTable)MessagesPane.MessagesList.DataContext;
							
								if (dt2 == null)
								{
									ShowControllerMessages(LastController);
									return;
								}
							 
								dt2.Rows.Add(new Object [] {id, Serial, dt, Message, State, Read});
							}
						}
					}));
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show ("Ошибка интерпретации нотификации", "Получение списка устройств");
			}
		}

		/// <summary>
		/// Adds a new service-task event to whichever tasks view is open. Status 0 goes to
		/// RunningList and any other status to ResultsList. An id already in the list is skipped,
		/// and an unbound list triggers the matching Show* reload. Exceptions inside the queued
		/// update are discarded.
		/// </summary>
		public void OnNewTaskNotification(String Notification)
		{
			XmlDocument d = new XmlDocument ();
			
			try 
			{
				Notification = Notification.Remove (Notification.Length-1);
			    d.LoadXml(Notification);
			    
			    XmlElement e = d.DocumentElement;
			    
			    Int32 id = Int32.Parse (e.Attributes ["id"].Value);
			    DateTime dt = DateTime.Parse(e.Attributes ["time"].Value);
			    String Text = e.Attributes ["text"].Value;
			    Int32 Task = Int32.Parse (e.Attributes ["task"].Value);
			    Int32 Status = Int32.Parse (e.Attributes ["status"].Value);
				
				Dispatcher.BeginInvoke (new MethodInvoker(delegate (){
					try
					{
					// View index 3 is the all-tasks view; an unbound list reloads through
					// ShowAllTasks.
					if (TasksPane.ShowType.SelectedIndex==3)
					{
					if (Status == 0)
						{
						DataTable dt2 = (DataTable)TasksPane.RunningList.DataContext;
						
						if (dt2 == null)
						{
							ShowAllTasks();
							return;
						}
						
						// The id check keeps repeated notifications for the same event from adding
						// duplicate rows.
						for (Int32 i = 0; i < dt2.Rows.Count; i++)
						{
							if (dt2.Rows[i]["id"].ToString() == id.ToString ())
							{
							    return;
							}
						}
						
						// Rows.Add copies the nine values by position, so the alias "Controller"
						// here against "Serial" in the Show* queries does not matter, but the
						// column order must match theirs. A missing event makes Rows[0] throw, and
						// the inner catch discards it.
						DataTable d2 = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Controller\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\" WHERE \"id\"="+id);dt2.Rows.Add(new Object [] {d2.Rows[0][0], d2.Rows[0][1], d2.Rows[0][2], d2.Rows[0][3], d2.Rows[0][4], d2.Rows[0][5], d2.Rows[0][6], d2.Rows[0][7], d2.Rows[0][8]});
						}
					else
						{
						DataTable dt2 = (DataTable)TasksPane.ResultsList.DataContext;
						
						if (dt2 == null)
						{
							ShowAllTasks();
							return;
						}
						
						for (Int32 i = 0; i < dt2.Rows.Count; i++)
						{
							if (dt2.Rows[i]["id"].ToString() == id.ToString ())
							{
							    return;
							}
						}
						
						DataTable d2 = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Controller\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\" WHERE \"id\"="+id);dt2.Rows.Add(new Object [] {d2.Rows[0][0], d2.Rows[0][1], d2.Rows[0][2], d2.Rows[0][3], d2.Rows[0][4], d2.Rows[0][5], d2.Rows[0][6], d2.Rows[0][7], d2.Rows[0][8]});
						}
					}
					
					// View index 2 shows LastController's tasks; an unbound list reloads through
					// ShowControllerTasks.
					if (TasksPane.ShowType.SelectedIndex==2)
					{
					DataTable d2 = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Controller\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\" WHERE \"id\"="+id);
					
					if (Status == 0)
						{
						DataTable dt2 = (DataTable)TasksPane.RunningList.DataContext;
						
						if (dt2 == null)
						{
							ShowControllerTasks(LastController);
							return;
						}
						
						for (Int32 i = 0; i < dt2.Rows.Count; i++)
						{
							if (dt2.Rows[i]["id"].ToString() == id.ToString ())
							{
							    return;
							}
						}
						
						dt2.Rows.Add(new Object [] {d2.Rows[0][0], d2.Rows[0][1], d2.Rows[0][2], d2.Rows[0][3], d2.Rows[0][4], d2.Rows[0][5], d2.Rows[0][6], d2.Rows[0][7], d2.Rows[0][8]});
						}
					else
						{
						DataTable dt2 = (DataTable)TasksPane.ResultsList.DataContext;
						
						if (dt2 == null)
						{
							ShowControllerTasks(LastController);
						    return;
						}
						
						for (Int32 i = 0; i < dt2.Rows.Count; i++)
						{
							if (dt2.Rows[i]["id"].ToString() == id.ToString ())
							{
							    return;
							}
						}
						
						dt2.Rows.Add(new Object [] {d2.Rows[0][0], d2.Rows[0][1], d2.Rows[0][2], d2.Rows[0][3], d2.Rows[0][4], d2.Rows[0][5], d2.Rows[0][6], d2.Rows[0][7], d2.Rows[0][8]});
						}
					}
					
					// View index 1 shows LastGroup's tasks; an unbound list reloads through
					// ShowGroupTasks.
					if (TasksPane.ShowType.SelectedIndex==1)
					{					
					DataTable d2 = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Controller\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\" WHERE \"id\"="+id);
					
					if (Status == 0)
						{
						DataTable dt2 = (DataTable)TasksPane.RunningList.DataContext;
						
						if (dt2 == null)
						{
							ShowGroupTasks(LastGroup);
							return;
						}
						
						for (Int32 i = 0; i < dt2.Rows.Count; i++)
						{
							if (dt2.Rows[i]["id"].ToString() == id.ToString ())
							{
							    return;
							}
						}
						
						dt2.Rows.Add(new Object [] {d2.Rows[0][0], d2.Rows[0][1], d2.Rows[0][2], d2.Rows[0][3], d2.Rows[0][4], d2.Rows[0][5], d2.Rows[0][6], d2.Rows[0][7], d2.Rows[0][8]});
						}	
					else
						{
						DataTable dt2 = (DataTable)TasksPane.ResultsList.DataContext;
						
						if (dt2 == null)
						{
							ShowGroupTasks(LastGroup);
						    return;
						}
						
						for (Int32 i = 0; i < dt2.Rows.Count; i++)
						{
							if (dt2.Rows[i]["id"].ToString() == id.ToString ())
							{
							    return;
							}
						}
						
						dt2.Rows.Add(new Object [] {d2.Rows[0][0], d2.Rows[0][1], d2.Rows[0][2], d2.Rows[0][3], d2.Rows[0][4], d2.Rows[0][5], d2.Rows[0][6], d2.Rows[0][7], d2.Rows[0][8]});
						}
					}
					
					// View index 0 is the global view; an unbound list reloads through
					// ShowGlobalTasks.
					if (TasksPane.ShowType.SelectedIndex==0)
					{
					DataTable d2 = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Controller\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\" WHERE \"id\"="+id);
					
					// The global view shows only events whose task TargetType is 12, as
					// ShowGlobalTasks filters.
					if (d2.Rows [0] ["TargetType"].ToString () != "12") return;
					
					if (Status == 0)
						{
						DataTable dt2 = (DataTable)TasksPane.RunningList.DataContext;
						
						if (dt2 == null)
						{
							ShowGlobalTasks();
							return;
						}
						
						for (Int32 i = 0; i < dt2.Rows.Count; i++)
						{
							if (dt2.Rows[i]["id"].ToString() == id.ToString ())
							{
							    return;
							}
						}
						
						dt2.Rows.Add(new Object [] {d2.Rows[0][0], d2.Rows[0][1], d2.Rows[0][2], d2.Rows[0][3], d2.Rows[0][4], d2.Rows[0][5], d2.Rows[0][6], d2.Rows[0][7], d2.Rows[0][8]});
						}
					else
						{
						DataTable dt2 = (DataTable)TasksPane.ResultsList.DataContext;
						
						if (dt2 == null)
						{
							ShowGlobalTasks();
						    return;
						}
						
						for (Int32 i = 0; i < dt2.Rows.Count; i++)
						{
							if (dt2.Rows[i]["id"].ToString() == id.ToString ())
							{
							    return;
							}
						}
						
						dt2.Rows.Add(new Object [] {d2.Rows[0][0], d2.Rows[0][1], d2.Rows[0][2], d2.Rows[0][3], d2.Rows[0][4], d2.Rows[0][5], d2.Rows[0][6], d2.Rows[0][7], d2.Rows[0][8]});
						}
					}
					}
					catch (Exception)
					{
					}
				    }));
				    
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show ("Ошибка интерпретации нотификации", "Получение списка устройств");
			}
		}
		
		/// <summary>
		/// Refreshes an existing event row after it changes. A running event is replaced in
		/// RunningList. A finished event that was still running is moved from RunningList to
		/// ResultsList; otherwise it is replaced within ResultsList. Replacing removes the row and
		/// adds it again, so it moves to the end.
		/// </summary>
		public void OnUpdateTaskNotification(String Notification)
		{
			XmlDocument d = new XmlDocument ();
			
			try 
			{
				Notification = Notification.Remove (Notification.Length-1);
			    d.LoadXml(Notification);
			    
			    XmlElement e = d.DocumentElement;
			    
			    Int32 id = Int32.Parse (e.Attributes ["id"].Value);
			    DateTime dt = DateTime.Parse(e.Attributes ["time"].Value);
			    String Text = e.Attributes ["text"].Value;
			    Int32 Status = Int32.Parse (e.Attributes ["status"].Value);
				
				Dispatcher.BeginInvoke (new MethodInvoker(delegate (){
					// Loads the Task owning this event. No task means nothing is updated.
					DataTable dts = db.Query ("select * from \"Task\" where \"id\"=(select \"Task\" from \"ServiceTaskEvent\" where \"id\"="+id+")");
					
					if (dts == null || dts.Rows.Count == 0) return;
					
					// For tasks whose Activation is 0, the Active value in TaskList is copied from
					// the fresh task row.
					if (dts.Rows [0] ["Activation"].ToString () == "0")
					{ //а вдруг стабильное задание опять стало активным
						DataTable mdt = (DataTable)TasksPane.TaskList.DataContext;
						
						if (mdt != null)
						{
							for (Int32 i = 0; i < mdt.Rows.Count; i++)
							{
								if (mdt.Rows[i]["id"].ToString() == dts.Rows [0] ["id"].ToString())
								{
									mdt.Rows[i]["Active"] = dts.Rows [0] ["Active"];
									break;
								}
							}
						}
					}
					
					// A running event is refreshed only if it is already in RunningList. A running
					// event not found there is left for the new-task notification to add.
					if (Status == 0)
					{
						DataTable dt2 = (DataTable)TasksPane.RunningList.DataContext;
						
						if (dt2 == null)
						{
							TasksPane.ShowType_SelectionChanged(null, null);
							return;
						}
					
						for (Int32 i = 0; i < dt2.Rows.Count; i++)
						{
							if (dt2.Rows[i]["id"].ToString() == id.ToString ())
							{
								DataTable d2 = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Controller\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\" WHERE \"id\"="+id);
								dt2.Rows.RemoveAt(i);
								dt2.Rows.Add(new Object [] {d2.Rows[0][0], d2.Rows[0][1], d2.Rows[0][2], d2.Rows[0][3], d2.Rows[0][4], d2.Rows[0][5], d2.Rows[0][6], d2.Rows[0][7], d2.Rows[0][8]});
								return;
							}
						}
					}
					else
					{
						// A finished event is first looked for in RunningList, because it may have
						// been added there while it was running.
						DataTable dt2 = (DataTable)TasksPane.RunningList.DataContext;
						
						if (dt2 == null)
						{
							TasksPane.ShowType_SelectionChanged(null, null);
							return;
						}
					
						for (Int32 i = 0; i < dt2.Rows.Count; i++)
						{
							if (dt2.Rows[i]["id"].ToString() == id.ToString ())
							{
								DataTable d2 = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Controller\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\" WHERE \"id\"="+id);
								dt2.Rows.RemoveAt(i);
								DataTable dt3 = (DataTable)TasksPane.ResultsList.DataContext;
								// If ResultsList was never bound, both lists are reloaded instead.
								if (dt3 == null)
								{
									TasksPane.ShowType_SelectionChanged(null, null);
									return;
								}
								dt3.Rows.Add(new Object [] {d2.Rows[0][0], d2.Rows[0][1], d2.Rows[0][2], d2.Rows[0][3], d2.Rows[0][4], d2.Rows[0][5], d2.Rows[0][6], d2.Rows[0][7], d2.Rows[0][8]});
								return;
							}
						}
						
						// If it was not in RunningList, it is refreshed in place within
						// ResultsList; an unbound ResultsList reloads the whole pane.
						DataTable dt4 = (DataTable)TasksPane.ResultsList.DataContext;
						
						if (dt4 == null)
						{
							TasksPane.ShowType_SelectionChanged(null, null);
							return;
						}
					
						for (Int32 i = 0; i < dt4.Rows.Count; i++)
						{
							if (dt4.Rows[i]["id"].ToString() == id.ToString ())
							{
								DataTable d2 = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Controller\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\" WHERE \"id\"="+id);
								dt4.Rows.RemoveAt(i);
								dt4.Rows.Add(new Object [] {d2.Rows[0][0], d2.Rows[0][1], d2.Rows[0][2], d2.Rows[0][3], d2.Rows[0][4], d2.Rows[0][5], d2.Rows[0][6], d2.Rows[0][7], d2.Rows[0][8]});
							}
						}
						
						return;
					}
					}));
			}
			catch (Exception)
			{
			}
		}
		
		/// <summary>
		/// Selecting a group needs the rSelect right; a refusal shows a message and leaves
		/// LastGroup unchanged. Otherwise it refreshes the controller and task lists when they show
		/// group data, then fills the group properties.
		/// </summary>
		public bool GroupChoosen(Int32 GroupId)
		{
			if (!HaveARightOnGroup("rSelect", MyUserId, MyUserRoleId, GroupId, true))
				return false;
				
			LastGroup = GroupId;
			
			// Controllers are reloaded only in controller view 0 and tasks only in task view 1;
			// other views keep their content.
			if (ControllersList.ShowType.SelectedIndex == 0)
				ShowGroupControllers(GroupId);
			
			if (TasksPane.ShowType.SelectedIndex == 1)
				ShowGroupTasks(GroupId);

			DataTable dt = db.Query ("SELECT * FROM \"Group\" WHERE \"id\"=" + GroupId);
			
			if (dt == null)
            {
				System.Windows.MessageBox.Show ("Не удается отобразить свойства группы", "Ошибка");
				return false;
			}
			
			if (dt.Rows.Count == 0)
            {
				System.Windows.MessageBox.Show ("Не удается отобразить свойства группы", "Ошибка");
				return false;
			}
			
			DataTable dt2 = db.Query ("SELECT * FROM \"Category\" WHERE \"id\"=" + dt.Rows[0]["Category_id"].ToString ());
			
			// Shows only properties column 1, the group view, and marks the pane as not editing a
			// new item.
			PropertiesPane.New = false;
			for (Int32 i = 0; i < PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
				PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
			PropertiesPane.MainGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
			PropertiesPane.GroupCategoryName.Content = "Категория: " + dt2.Rows[0]["Name"].ToString();
			String SuperGroups = "";
			
			Int32 Group = GroupId;
			
			// Builds the ancestor path by following Relation 0 parents upward and prepending each
			// name. Example: group C under B under A gives "B, " and then "A, B, ", which goes to
			// SuperGroupName while C goes to GroupName. A parent cycle would make the loop never
			// end.
			DataTable dt3 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"="+Group+" and \"Relation\"=0");
			
			while (dt3.Rows.Count != 0)
			{
				SuperGroups = dt3.Rows[0]["Name"].ToString() + ", " + SuperGroups;
				
				Group = Int32.Parse (dt3.Rows[0]["SuperGroup_id"].ToString());
				
				dt3 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"="+Group+" and \"Relation\"=0");
			}
			
			PropertiesPane.SuperGroupName.Text=SuperGroups;
			PropertiesPane.GroupName.Text = dt.Rows[0]["Name"].ToString ();
			
			return true;
		}

		/// <summary>
		/// Reads ACE rows for the user on the group or its direct super groups (any relation), plus
		/// every row for the user's role on any group. The right is granted only if the largest
		/// value in the Right column is exactly 1.
		/// </summary>
		public bool HaveARightOnGroup (String Right, Int32 User_id, Int32 User_Role_id,  Int32 Group_id, Boolean ShowMessage)
		{
			DataTable dt = db.Query("SELECT * FROM \"ACE\" WHERE (\"User_id\"="+User_id+" AND (\"Group_id\" IN (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"SubGroup_id\"="+Group_id+") OR \"Group_id\"="+Group_id+")) OR \"Role_id\"="+User_Role_id);

			if (dt == null)
            {
			    if (ShowMessage)
					System.Windows.MessageBox.Show ("Ошибка при обращении к базе данных");
				return false;
			}
			
			Int32 max=0;
			
			// Example: values 0 and 1 give max 1, so the right is granted. Values 0 and 2 give max
			// 2, and no rows at all give max 0; both are refused. A null query result is refused
			// with a database error message when ShowMessage is true.
			for (Int32 i = 0; i < dt.Rows.Count; i++)
            {
				if (Int32.Parse(dt.Rows[i][Right].ToString())>=max)
					max = Int32.Parse(dt.Rows[i][Right].ToString());
			}
			
			if( max != 1 )
            {
			    if (ShowMessage)
					System.Windows.MessageBox.Show ("Отказано в доступе", "Контроль доступа", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
			
			return true;			
		}		
					
		/// <summary>
		/// Same maximum-equals-1 rule as HaveARightOnGroup. The user's rows count only for groups
		/// that contain the Element of the given type and object id, while role rows count without
		/// any group filter.
		/// </summary>
		public bool HaveARightOnObject (String Right, Int32 User_id, Int32 User_Role_id, Int32 ObjectType, Int32 Object_id, Boolean ShowMessage)
		{
			DataTable dt = db.Query("SELECT * FROM \"ACE\" WHERE (\"User_id\"="+User_id+" AND \"Group_id\" IN (select \"Group_id\" from \"Group_Element\" where \"Element_id\" in (select \"id\" from \"Element\" where \"Type\"="+ObjectType+" AND \"Object_id\"="+Object_id+"))) OR \"Role_id\"="+User_Role_id);
			
			if (dt == null)
            {
			    if (ShowMessage)
					System.Windows.MessageBox.Show ("Ошибка при обращении к базе данных");
				return false;
			}
			
			Int32 max=0;
			
			for (Int32 i = 0; i < dt.Rows.Count; i++)
            {
				if (Int32.Parse(dt.Rows[i][Right].ToString())>=max)
					max = Int32.Parse(dt.Rows[i][Right].ToString());
			}
			
			if( max != 1 )
            {
			    if (ShowMessage)
					System.Windows.MessageBox.Show ("Отказано в доступе", "Контроль доступа", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
			
			return true;			
		}		
					
		/// <summary>
		/// Binds the controllers that belong to the group through Element rows of type 3, and
		/// titles the list with the full group path. An unknown group clears the list and returns
		/// false.
		/// </summary>
		public bool ShowGroupControllers(Int32 GroupId)
		{
			DataTable dt = db.Query("select * from \"Group\" where \"id\"="+GroupId);
			
			if (dt == null)
            {
				System.Windows.MessageBox.Show ("Ошибка обращения к базе данных");
				return false;
			}
			
			if (dt.Rows.Count == 0)
			{
				ControllersList.ControllersList.DataContext = null;
				ControllersList.ShowName.Content = "Ни чего не выбрано";
				return false;
			}

			// Firmware is shown as "Firmware (Base)". In PostgreSQL, concatenation with a null
			// gives null, so a missing base or firmware leaves the column empty.
			ControllersList.ControllersList.DataContext = db.Query("select \"Comment\", \"State\", \"id\",\"Serial\", \"Password\", \"Type\", \"Address\", \"Firmware\"||' ('||\"Base\"||')' as \"Firmware\", \"SyncDate\" from \"Controller\"\r\n\t\t\t\t\t\twhere \"id\" in(select \"Object_id\" from \"Element\" WHERE \"Type\"=3 AND \"id\" in (select \"Element_id\" from \"Group_Element\" WHERE \"Group_id\"=" + GroupId + "))");
						
						
			// The path starts from the group's own name, so it has no trailing separator. Example:
			// C under B under A gives "A, B, C".
			String SuperGroups = dt.Rows[0]["Name"].ToString();
			Int32 Group = GroupId;
			DataTable dt3 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"="+Group+" and \"Relation\"=0");
			while (dt3.Rows.Count != 0)
			{
				SuperGroups = dt3.Rows[0]["Name"].ToString() + ", " + SuperGroups;
				Group = Int32.Parse (dt3.Rows[0]["SuperGroup_id"].ToString());
				dt3 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"="+Group+" and \"Relation\"=0");
			}
			
			ControllersList.ShowName.Content = "Группа: " + SuperGroups;
			
			return true;
		}
		
		/// <summary>
		/// Lists controllers with no group membership. When a controller has no Element row of type
		/// 3, the inner subquery gives null, no Group_Element row can match, and the controller
		/// counts as ungrouped.
		/// </summary>
		public bool ShowNoGroupControllers()
		{
			ControllersList.ControllersList.DataContext = db.Query ("select \"Comment\", \"State\", \"id\",\"Serial\", \"Password\", \"Type\", \"Address\", \"Firmware\"||' ('||\"Base\"||')' as \"Firmware\", \"SyncDate\"\r\n\t\t\t\t\t\tfrom\r\n\t\t\t\t\t\t\t\"Controller\"\r\n\t\t\t\t\t\twhere not exists \r\n\t\t\t\t\t\t(select * from \"Group_Element\" where \"Element_id\"=(select \"id\" from \"Element\" where \"Element\".\"Object_id\"=\"Controller\".\"id\" and \"Element\".\"Type\"=3))");
			
			ControllersList.ShowName.Content = "Не входящие в группы";
			return true;
		}

		/// <summary>
		/// Binds every controller with the same columns as the group view.
		/// </summary>
		public bool ShowAllControllers()
		{
			ControllersList.ControllersList.DataContext = db.Query ("select \"Comment\", \"State\", \"id\",\"Serial\", \"Password\", \"Type\", \"Address\", \"Firmware\"||' ('||\"Base\"||')' as \"Firmware\", \"SyncDate\" from \"Controller\"");

			ControllersList.ShowName.Content = "Все контроллеры";
			
			return true;
		}
		
		
		/// <summary>
		/// Records LastController, refreshes messages in view 0 and tasks in view 2, then fills the
		/// controller properties. It sets the general fields, the group list, and the SD1 or SD2
		/// config panels chosen by the Type 27 or 50. A missing controller shows a message and
		/// returns false.
		/// </summary>
		public bool ControllerChoosen(Int32 ControllerId)
		{
			LastController = ControllerId;
			
			if (MessagesPane.ShowType.SelectedIndex==0)
				ShowControllerMessages(ControllerId);
				
			if (TasksPane.ShowType.SelectedIndex==2)
				ShowControllerTasks(LastController);
			
			DataTable dt = db.Query ("SELECT * FROM \"Controller\" WHERE \"id\"=" + ControllerId);
			
			if (dt == null)
            {
				System.Windows.MessageBox.Show ("Не удается отобразить свойства контроллера", "Ошибка");
				return false;
			}
			
			if (dt.Rows.Count == 0)
            {
				System.Windows.MessageBox.Show ("Не удается отобразить свойства контроллера", "Ошибка");
				return false;
			}
			
			PropertiesPane.New = false;
			for (Int32 i = 0; i < PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
				PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
			// Shows only properties column 0, the controller view.
			PropertiesPane.MainGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
			PropertiesPane.ShowName.Content = "Контроллер: " + dt.Rows[0]["Serial"].ToString();
			
			// Selects the model whose ComboBoxItem Tag text equals the controller Type. If none
			// matches, the previous selection stays.
			for (Int32 i = 0; i < PropertiesPane.CtrModelCombo.Items.Count; i++)
			{
				if (((ComboBoxItem)PropertiesPane.CtrModelCombo.Items[i]).Tag.ToString() == dt.Rows[0]["Type"].ToString())
				{
					PropertiesPane.CtrModelCombo.SelectedIndex = i;
					break;
				}
			}
			
			PropertiesPane.CtrSerialEdt.Text = dt.Rows[0]["Serial"].ToString();
			PropertiesPane.CtrAddressEdt.Text = dt.Rows[0]["Address"].ToString();
			PropertiesPane.CtrPasswordEdt.Text = dt.Rows[0]["Password"].ToString();
			PropertiesPane.CtrCommentEdt.Text = dt.Rows[0]["Comment"].ToString();

			
			PropertiesPane.CtrGroupList.Items.Clear();
			
			// Lists only Relation 0 memberships, each shown with its full ancestor path and tagged
			// with the group id.
			DataTable dt2 = db.Query("SELECT * FROM \"Group\" WHERE \"id\" IN (SELECT \"Group_id\" FROM \"Group_Element\" WHERE \"Relation\"=0 AND \"Element_id\" IN (SELECT \"id\" FROM \"Element\" WHERE \"Object_id\"="+ControllerId+" AND \"Type\"=3))");
			
			if (dt2 == null)
            {
				System.Windows.MessageBox.Show ("Ошибка при получении групп контроллера", "Ошибка");
				return false;
			}
			
			for (Int32 i = 0; i < dt2.Rows.Count; i++)
			{
			    ListBoxItem li = new ListBoxItem();
				
				String SuperGroups = dt2.Rows[i]["Name"].ToString();
				
				Int32 Group = Int32.Parse(dt2.Rows[i]["id"].ToString());
				
				DataTable dt3 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"="+Group+" and \"Relation\"=0");
				
				while (dt3.Rows.Count != 0)
				{
					SuperGroups = dt3.Rows[0]["Name"].ToString() + ", " + SuperGroups;
					Group = Int32.Parse (dt3.Rows[0]["SuperGroup_id"].ToString());
					dt3 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"="+Group+" and \"Relation\"=0");
				}
				
				li.Content = SuperGroups;
			    li.Tag = Int32.Parse (dt2.Rows[i]["id"].ToString());
				
				PropertiesPane.CtrGroupList.Items.Add (li);
			}
			
			// Type 27 reveals the right-hand config column and fills the SD1 flag checkboxes,
			// connection schedule and serial settings.
			if (dt.Rows[0]["Type"].ToString()=="27")
			{
				PropertiesPane.ControllerConfigGrid.ColumnDefinitions[0].Width = new GridLength(0);
				PropertiesPane.ControllerConfigGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
				
				DataTable dD = db.Query("select\r\n\t(select \"c_flag\" from \"SD1_MI_Config\" where \"id\"="+LastController+") as \"MI\",\r\n\t(select \"c_flag\" from \"SD1_DATA_Config\" where \"id\"="+LastController+") as \"DATA\",\r\n\t(select \"c_flag\" from \"SD1_SMS_Config\" where \"id\"="+LastController+") as \"SMS\"");
				
				// Each channel flag is "1" for checked. The write list holds a CheckBox inside a
				// CheckBox, and the inner one is set, so the read and write lists show the same
				// state.
				if (dD.Rows [0] ["MI"].ToString () == "1")
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD1_Config_ChannelsList.Items[0])).Content).IsChecked = true;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD1_WriteConfig_ChannelsList.Items[0])).Content)).Content).IsChecked = true;
				}
				else
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD1_Config_ChannelsList.Items[0])).Content).IsChecked = false;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD1_WriteConfig_ChannelsList.Items[0])).Content)).Content).IsChecked = false;
				}
				
				if (dD.Rows [0] ["DATA"].ToString () == "1")
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD1_Config_ChannelsList.Items[1])).Content).IsChecked = true;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD1_WriteConfig_ChannelsList.Items[1])).Content)).Content).IsChecked = true;
				}
				else
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD1_Config_ChannelsList.Items[1])).Content).IsChecked = false;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD1_WriteConfig_ChannelsList.Items[1])).Content)).Content).IsChecked = false;
				}
				
				if (dD.Rows [0] ["SMS"].ToString () == "1")
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD1_Config_ChannelsList.Items[2])).Content).IsChecked = true;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD1_WriteConfig_ChannelsList.Items[2])).Content)).Content).IsChecked = true;
				}
				else
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD1_Config_ChannelsList.Items[2])).Content).IsChecked = false;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD1_WriteConfig_ChannelsList.Items[2])).Content)).Content).IsChecked = false;
				}
				
				// A missing or empty schedule row shows a no-data text instead. The write fields
				// are filled only when a row exists.
				DataTable dTS = db.Query("select * from \"SD1_TCONNECTION_Config\" where \"id\"="+LastController);
				
				if (dTS != null)
				{
				    if (dTS.Rows.Count != 0)
					{
				        PropertiesPane.SD1_TCONNECTION_capturetime.Content = "Время считывния: "+new DraneNex.MyDateConverter().Convert(dTS.Rows[0]["capturetime"].ToString(), null, null, null).ToString();
				        PropertiesPane.SD1_TCONNECTION_time.Text = dTS.Rows[0]["c_time"].ToString();
                        PropertiesPane.SD1_TCONNECTION_period.Text = dTS.Rows[0]["c_period"].ToString();
					    PropertiesPane.SD1_WriteTCONNECTION_time.Text = dTS.Rows[0]["c_time"].ToString();
                        PropertiesPane.SD1_WriteTCONNECTION_period.Text = dTS.Rows[0]["c_period"].ToString();
				    }
					else
					{
						PropertiesPane.SD1_TCONNECTION_capturetime.Content = "Данные отсутствуют";
						PropertiesPane.SD1_TCONNECTION_time.Text = "Данные отсутствуют";
				        PropertiesPane.SD1_TCONNECTION_period.Text = "Данные отсутствуют";
					}
				}
				else
				{
					PropertiesPane.SD1_TCONNECTION_capturetime.Content = "Данные отсутствуют";
					PropertiesPane.SD1_TCONNECTION_time.Text = "Данные отсутствуют";
				    PropertiesPane.SD1_TCONNECTION_period.Text = "Данные отсутствуют";
				}
				
				DataTable dUS = db.Query("select * from \"SD1_USART_Config\" where \"id\"="+LastController);
				
				if (dUS != null)
				{
				    if (dUS.Rows.Count != 0)
					{
						// The serial settings object is parsed from text columns, so a non-numeric
						// speed or databits value throws out of this method.
						PropertiesWnd.SD1_USART_RDProperties ud = new PropertiesWnd.SD1_USART_RDProperties();
						
						ud.speed = UInt16.Parse (dUS.Rows[0]["c_speed"].ToString());
						ud.databits = UInt16.Parse (dUS.Rows[0]["c_databits"].ToString());
						ud.parity = PropertiesPane.USARTParityToString(dUS.Rows[0]["c_parity"].ToString());
						ud.stopbits = PropertiesPane.USARStopbitsToString(dUS.Rows[0]["c_stopbits"].ToString());
						
						PropertiesPane.SD1_RS485_ConfigPP.SelectedObjectName = new DraneNex.MyDateConverter().Convert(dUS.Rows[0]["capturetime"].ToString(), null, null, null).ToString();
						
						PropertiesPane.SD1_RS485_ConfigPP.SelectedObject = ud;
						
						PropertiesPane.SD1USARTprops.speed = dUS.Rows[0]["c_speed"].ToString();
						PropertiesPane.SD1USARTprops.databits = dUS.Rows[0]["c_databits"].ToString();
						PropertiesPane.SD1USARTprops.parity = PropertiesPane.USARTParityToString(dUS.Rows[0]["c_parity"].ToString());
						PropertiesPane.SD1USARTprops.stopbits = PropertiesPane.USARStopbitsToString(dUS.Rows[0]["c_stopbits"].ToString());
				    }
					else
					{
						PropertiesWnd.SD1_USART_RDProperties ud = new PropertiesWnd.SD1_USART_RDProperties();
						PropertiesPane.SD1_RS485_ConfigPP.SelectedObjectName = "Данные отсутствуют";
						PropertiesPane.SD1_RS485_ConfigPP.SelectedObject = ud;
					}
				}
				else
				{
					PropertiesWnd.SD1_USART_RDProperties ud = new PropertiesWnd.SD1_USART_RDProperties();
					PropertiesPane.SD1_RS485_ConfigPP.SelectedObjectName = "Данные отсутствуют";
					PropertiesPane.SD1_RS485_ConfigPP.SelectedObject = ud;
				}
			}
			
			// Type 50 reveals the left-hand config column and fills the four SD2 channel flags,
			// TRANSIT included.
			if (dt.Rows[0]["Type"].ToString()=="50")
			{
				PropertiesPane.ControllerConfigGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
				PropertiesPane.ControllerConfigGrid.ColumnDefinitions[1].Width = new GridLength(0);
				
				DataTable dD = db.Query("select\r\n\t(select \"c_flag\" from \"SD2_MI_Config\" where \"id\"="+LastController+") as \"MI\",\r\n\t(select \"c_flag\" from \"SD2_DATA_Config\" where \"id\"="+LastController+") as \"DATA\",\r\n\t(select \"c_flag\" from \"SD2_SMS_Config\" where \"id\"="+LastController+") as \"SMS\",\r\n\t(select \"c_flag\" from \"SD2_TRANSIT_Config\" where \"id\"="+LastController+") as \"TRANSIT\"");
				
				if (dD.Rows [0] ["MI"].ToString () == "1")
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD2_Config_ChannelsList.Items[0])).Content).IsChecked = true;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD2_WriteConfig_ChannelsList.Items[0])).Content)).Content).IsChecked = true;
				}
				else
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD2_Config_ChannelsList.Items[0])).Content).IsChecked = false;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD2_WriteConfig_ChannelsList.Items[0])).Content)).Content).IsChecked = false;
				}
				
				if (dD.Rows [0] ["DATA"].ToString () == "1")
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD2_Config_ChannelsList.Items[1])).Content).IsChecked = true;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD2_WriteConfig_ChannelsList.Items[1])).Content)).Content).IsChecked = true;
				}
				else
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD2_Config_ChannelsList.Items[1])).Content).IsChecked = false;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD2_WriteConfig_ChannelsList.Items[1])).Content)).Content).IsChecked = false;
				}
				
				if (dD.Rows [0] ["SMS"].ToString () == "1")
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD2_Config_ChannelsList.Items[2])).Content).IsChecked = true;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD2_WriteConfig_ChannelsList.Items[2])).Content)).Content).IsChecked = true;
				}
				else
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD2_Config_ChannelsList.Items[2])).Content).IsChecked = false;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD2_WriteConfig_ChannelsList.Items[2])).Content)).Content).IsChecked = false;
				}
				
				if (dD.Rows [0] ["TRANSIT"].ToString () == "1")
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD2_Config_ChannelsList.Items[3])).Content).IsChecked = true;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD2_WriteConfig_ChannelsList.Items[3])).Content)).Content).IsChecked = true;
				}
				else
				{
					((CheckBox)((ListBoxItem)(PropertiesPane.SD2_Config_ChannelsList.Items[3])).Content).IsChecked = false;
					((CheckBox)((CheckBox)(((ListBoxItem)(PropertiesPane.SD2_WriteConfig_ChannelsList.Items[3])).Content)).Content).IsChecked = false;
				}
			}
			
			
			// These config tables are read for every controller type, so the shared props objects
			// are overwritten whenever a row exists. TaskChoosen writes the same objects, and the
			// last call wins.
			DataTable dD2 = db.Query("select * from \"SD2_MI_Config\" where \"id\"="+LastController);
			
			if (dD2 != null)
				if (dD2.Rows.Count != 0)
				{
					PropertiesPane.SD2MIprops.ip1=dD2.Rows[0]["c_ip1"].ToString();
					PropertiesPane.SD2MIprops.port1=dD2.Rows[0]["c_port1"].ToString();
					// The derived port is port plus delta. Both are parsed as UInt16 and added as
					// int, so the sum cannot overflow. Example: port 5000 with delta 1 gives
					// "5001".
					PropertiesPane.SD2MIprops.dport1 = (UInt16.Parse(PropertiesPane.SD2MIprops.port1) + UInt16.Parse(dD2.Rows[0]["c_delta1"].ToString())).ToString();
					PropertiesPane.SD2MIprops.ip2=dD2.Rows[0]["c_ip2"].ToString();
					PropertiesPane.SD2MIprops.port2=dD2.Rows[0]["c_port2"].ToString();
					PropertiesPane.SD2MIprops.dport2 = (UInt16.Parse(PropertiesPane.SD2MIprops.port2) + UInt16.Parse(dD2.Rows[0]["c_delta2"].ToString())).ToString();
					PropertiesPane.SD2MIprops.login1=dD2.Rows[0]["c_login1"].ToString();
					PropertiesPane.SD2MIprops.pass1=dD2.Rows[0]["c_pass1"].ToString();
					PropertiesPane.SD2MIprops.apn1=dD2.Rows[0]["c_apn1"].ToString();
					PropertiesPane.SD2MIprops.login2=dD2.Rows[0]["c_login2"].ToString();
					PropertiesPane.SD2MIprops.pass2=dD2.Rows[0]["c_pass2"].ToString();
					PropertiesPane.SD2MIprops.apn2=dD2.Rows[0]["c_apn2"].ToString();
					PropertiesPane.SD2MIprops.time=dD2.Rows[0]["c_time"].ToString();
				}
			
			DataTable dD3 = db.Query("select * from \"SD2_DATA_Config\" where \"id\"="+LastController);
			
			if (dD3 != null)
				if (dD3.Rows.Count != 0)
				{
					PropertiesPane.SD2DATAprops.phone1=dD3.Rows[0]["c_phone1"].ToString();
					PropertiesPane.SD2DATAprops.phone2=dD3.Rows[0]["c_phone2"].ToString();
					PropertiesPane.SD2DATAprops.phone3=dD3.Rows[0]["c_phone3"].ToString();
					PropertiesPane.SD2DATAprops.phone4=dD3.Rows[0]["c_phone4"].ToString();
				}
			
			DataTable dD4 = db.Query("select * from \"SD2_SMS_Config\" where \"id\"="+LastController);
			
			if (dD4 != null)
				if (dD4.Rows.Count != 0)
				{
					PropertiesPane.SD2SMSprops.phone1=dD4.Rows[0]["c_phone1"].ToString();
					PropertiesPane.SD2SMSprops.phone2=dD4.Rows[0]["c_phone2"].ToString();
				}
			
			
			DataTable dD5 = db.Query("select * from \"SD2_TRANSIT_Config\" where \"id\"="+LastController);
			
			if (dD5 != null)
				if (dD5.Rows.Count != 0)
				{
					PropertiesPane.SD2TRANSITprops.ip1 = dD5.Rows[0]["c_ip1"].ToString();
					PropertiesPane.SD2TRANSITprops.port1 = dD5.Rows[0]["c_port1"].ToString();
					PropertiesPane.SD2TRANSITprops.dport1 = (UInt16.Parse(dD5.Rows[0]["c_port1"].ToString()) + UInt16.Parse (dD5.Rows[0]["c_delta1"].ToString())).ToString();
					PropertiesPane.SD2TRANSITprops.ip2 = dD5.Rows[0]["c_ip2"].ToString();
					PropertiesPane.SD2TRANSITprops.port2 = dD5.Rows[0]["c_port2"].ToString();
					PropertiesPane.SD2TRANSITprops.dport2 = (UInt16.Parse(dD5.Rows[0]["c_port2"].ToString()) + UInt16.Parse (dD5.Rows[0]["c_delta2"].ToString())).ToString();
					PropertiesPane.SD2TRANSITprops.connperiod = dD5.Rows[0]["c_connperiod"].ToString();
				}
				
			DataTable dD6 = db.Query("select * from \"SD1_MI_Config\" where \"id\"="+LastController);
			
			if (dD6 != null)
				if (dD6.Rows.Count != 0)
				{
					PropertiesPane.SD1MIprops.ip1 = dD6.Rows[0]["c_ip1"].ToString();
					PropertiesPane.SD1MIprops.port = dD6.Rows[0]["c_port"].ToString();
					// For SD1 the delta column is c_dport; the same port-plus-delta rule applies.
					PropertiesPane.SD1MIprops.dport = (UInt16.Parse (dD6.Rows[0]["c_port"].ToString()) + UInt16.Parse (dD6.Rows[0]["c_dport"].ToString())).ToString();
					PropertiesPane.SD1MIprops.ip2 = dD6.Rows[0]["c_ip2"].ToString();
					PropertiesPane.SD1MIprops.loging = dD6.Rows[0]["c_loging"].ToString();
					PropertiesPane.SD1MIprops.passg = dD6.Rows[0]["c_passg"].ToString();
					PropertiesPane.SD1MIprops.apng = dD6.Rows[0]["c_apng"].ToString();
					PropertiesPane.SD1MIprops.loginr = dD6.Rows[0]["c_loginr"].ToString();
					PropertiesPane.SD1MIprops.passr = dD6.Rows[0]["c_passr"].ToString();
					PropertiesPane.SD1MIprops.apnr = dD6.Rows[0]["c_apnr"].ToString();
					PropertiesPane.SD1MIprops.time = dD6.Rows[0]["c_testtime"].ToString();
				}
				
			DataTable dD7 = db.Query("select * from \"SD1_DATA_Config\" where \"id\"="+LastController);
			
			if (dD7 != null)
				if (dD7.Rows.Count != 0)
				{
					PropertiesPane.SD1DATAprops.phone1 = dD7.Rows[0]["c_tel1g"].ToString();
					PropertiesPane.SD1DATAprops.phone2 = dD7.Rows[0]["c_tel2g"].ToString();
					PropertiesPane.SD1DATAprops.phone3 = dD7.Rows[0]["c_tel1r"].ToString();
					PropertiesPane.SD1DATAprops.phone4 = dD7.Rows[0]["c_tel2r"].ToString();
				}
				
			DataTable dD8 = db.Query("select * from \"SD1_SMS_Config\" where \"id\"="+LastController);
			
			if (dD8 != null)
				if (dD8.Rows.Count != 0)
				{
					PropertiesPane.SD1SMSprops.phone1 = dD8.Rows[0]["c_tel1"].ToString();
					PropertiesPane.SD1SMSprops.phone2 = dD8.Rows[0]["c_tel2"].ToString();
				}
			
			return true;
		}
		
		/// <summary>
		/// Shows the messages of one controller in the first message column and hides the second.
		/// An unknown controller clears the list and returns false.
		/// </summary>
		public bool ShowControllerMessages(Int32 ControllerId)
		{
			MessagesPane.MainGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
			MessagesPane.MainGrid.ColumnDefinitions[1].Width = new GridLength(0);
			
			DataTable dt = db.Query("select * from \"Controller\" where \"id\"="+ControllerId);
			
			if (dt == null)
            {
				System.Windows.MessageBox.Show ("Ошибка обращения к базе данных");
				return false;
			}
			
			if (dt.Rows.Count == 0)
			{
				MessagesPane.MessagesList.DataContext = null;
				MessagesPane.ShowName.Content = "Ни чего не выбрано";
				return false;
			}
			
			// The serial is passed as a parameter; a controller without a serial matches no messages.
			MessagesPane.MessagesList.DataContext = db.Query(@"SELECT * FROM ""Messages"" WHERE ""Serial""=@serial", new Npgsql.NpgsqlParameter("serial", dt.Rows[0]["Serial"]));

			MessagesPane.ShowName.Content = "Контроллер: " + dt.Rows[0]["Serial"];
			
			return true;
		}
		
		/// <summary>
		/// Binds every row of Messages in the first column; OnControllerMessageNotification falls
		/// back to this when its list is unbound.
		/// </summary>
		public bool ShowAllControllersMessages()
		{
			MessagesPane.MainGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
			MessagesPane.MainGrid.ColumnDefinitions[1].Width = new GridLength(0);
			
			MessagesPane.MessagesList.DataContext = db.Query(@"SELECT * FROM ""Messages""");
			
			MessagesPane.ShowName.Content = "Все контроллеры";
			
			return true;
		}
		
		/// <summary>
		/// Opens a category window for the checked menu item unless a window with that title
		/// already exists. That is the case when RefreshTreesPanel checks items for windows that
		/// are already open.
		/// </summary>
		public void CategoryMenuitem_Checked (object sender, System.Windows.RoutedEventArgs e)
		{
			MenuItem mi = (MenuItem) sender;
			
			object content = dockingManager.Content;
			
			if (content is AvalonDock.ResizingPanel)
			{
				AvalonDock.ResizingPanel rootPanel = (AvalonDock.ResizingPanel)content;
				CategoryTreeWnd ctw =  FindCategoryWnd (mi.Header.ToString(), rootPanel);
				
				if (ctw != null)
					return;
			}
			
			CategoryTreeWnd c = new CategoryTreeWnd();
			
			c.Title = mi.Header.ToString();
			c.DockableStyle = (AvalonDock.DockableStyle)191;

			c.Main = this;

			c.StateChanged +=new RoutedEventHandler(CategoryWnd_StateChanged);

			// The group tree is loaded before the window is added to CategoryDockPane. An unknown
			// category name still adds an empty window.
			DataTable dt = db.Query ("SELECT * FROM \"Category\" WHERE \"Name\"='"+c.Title.Replace("'", "''")+"'");
			
			if (dt != null)
				if (dt.Rows.Count > 0)
					RefreshGroupTree (dt.Rows[0], c);
							
			CategoryDockPane.Items.Add(c);
			c.Activate();
		}
		
		/// <summary>
		/// Closes the category window whose title matches the item's header, if one is found.
		/// </summary>
		public void CategoryMenuitem_Unchecked (object sender, System.Windows.RoutedEventArgs e)
		{
			MenuItem mi = (MenuItem) sender;
			
			object content = dockingManager.Content;
			
			if (content is AvalonDock.ResizingPanel)
			{
				AvalonDock.ResizingPanel rootPanel = (AvalonDock.ResizingPanel)content;
				CategoryTreeWnd ctw =  FindCategoryWnd (mi.Header.ToString(), rootPanel);
				
				if (ctw != null)
					ctw.Close();
			}
		}
		
		/// <summary>
		/// When a category window is hidden, its menu item is unchecked by matching Header to
		/// Title. That raises Unchecked, and CategoryMenuitem_Unchecked then closes the window, so
		/// hiding ends in closing.
		/// </summary>
		public void CategoryWnd_StateChanged(object sender, System.Windows.RoutedEventArgs e)
		{
			CategoryTreeWnd w = (CategoryTreeWnd)sender;
			
			if (w.State == DockableContentState.Hidden)
			{
				Int32 ii = 0;
				while (ii < CategoriesMenu.Items.Count)
				{
					if (CategoriesMenu.Items[ii] is Separator)
					  break;
					ii++;
				}
				
				ii++;
				
				while (ii < CategoriesMenu.Items.Count)
				{
					MenuItem Item = (MenuItem) CategoriesMenu.Items[ii];

					if (Item.Header.ToString () == w.Title)
					{
						Item.IsChecked = false;
						break;
					}
					
				    ii++;
				}
			}
		}


		/// <summary>
		/// Loads tasks with TargetType 12, finished events of those tasks from the results date
		/// onward, and all of their running events with no date limit.
		/// </summary>
		public bool ShowGlobalTasks()
		{
			TasksPane.ShowName.Content = "Глобальные";
			
			String d;
			// Uses the picked date, or the displayed month when nothing is picked. The text is
			// built without zero padding, in year-month-day order, which DATE() reads as a date.
			DateTime dt = (TasksPane.ResultsDate.SelectedDate==null) ? TasksPane.ResultsDate.DisplayDate : TasksPane.ResultsDate.SelectedDate.Value;
			d = dt.Year+"-"+dt.Month+"-"+dt.Day;
			
			TasksPane.TaskList.DataContext = db.Query("SELECT id,\"Activation\",\"TargetType\",(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"Task\".\"Controller_id\") AS \"Serial\",\"Controller_id\",\"ControllerGroup_id\",\"Comment\",\"MeasureName\", \"Active\" FROM \"Task\" WHERE \"TargetType\"=12");
					
		    // Finished events are those with Status > 0; running events have Status 0, and both
		    // are ordered by Time.
		    TasksPane.ResultsList.DataContext = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Serial\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\"  WHERE (SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\")=12 AND \"Status\">0 AND DATE(\"Time\")>=DATE('"+d+"') ORDER BY \"Time\"");
					        
		    TasksPane.RunningList.DataContext = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Serial\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\"  WHERE (SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\")=12 AND \"Status\"=0 ORDER BY \"Time\"");
			   
			return true;
		}
		
		/// <summary>
		/// Loads the tasks of a group and the events of controllers in that group, with the Element
		/// type taken from Client_Type. GroupId 0 clears the pane instead.
		/// </summary>
		public bool ShowGroupTasks(Int32 GroupId)
		{
			// Clearing leaves the result tables bound but empty, so the notification handlers find
			// a non-null DataContext and append to it rather than reloading.
			if (GroupId == 0)
			{
				TasksPane.TaskList.DataContext = null;
				
				if (TasksPane.ResultsList.DataContext != null)
					((DataTable)TasksPane.ResultsList.DataContext).Clear();
					
				if (TasksPane.RunningList.DataContext != null)
					((DataTable)TasksPane.RunningList.DataContext).Clear();
					
				TasksPane.ShowName.Content = "Ни чего не выбрано";
				
				return true;
			}
			
			TasksPane.ShowName.Content = "Задания группы: "+g_gnc.Convert(GroupId, null, null, null);
			
			String d;
			DateTime dt = (TasksPane.ResultsDate.SelectedDate==null) ? TasksPane.ResultsDate.DisplayDate : TasksPane.ResultsDate.SelectedDate.Value;
			d = dt.Year+"-"+dt.Month+"-"+dt.Day;
			
			TasksPane.TaskList.DataContext = db.Query ("SELECT id,\"Activation\",\"TargetType\",(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"Task\".\"Controller_id\") AS \"Serial\", \"Controller_id\", \"ControllerGroup_id\",\"Comment\",\"MeasureName\", \"Active\" FROM \"Task\" WHERE \"ControllerGroup_id\"="+GroupId);
					
		    TasksPane.ResultsList.DataContext = db.Query ("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Serial\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\"  WHERE \"Controller_id\" IN (select \"Object_id\" from \"Element\" where \"id\" in (select \"Element_id\" from \"Group_Element\" where \"Group_id\"="+GroupId+") and \"Type\"="+Client_Type+") AND \"Status\">0 AND DATE(\"Time\")>=DATE('"+d+"') ORDER BY \"Time\"");
					        
		    TasksPane.RunningList.DataContext = db.Query ("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Serial\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\"  WHERE \"Controller_id\" IN (select \"Object_id\" from \"Element\" where \"id\" in (select \"Element_id\" from \"Group_Element\" where \"Group_id\"="+GroupId+") and \"Type\"="+Client_Type+") AND \"Status\"=0 ORDER BY \"Time\"");
			   
			return true;
		}
		
		/// <summary>
		/// Loads the tasks and events of one controller. A failed or empty lookup clears the pane
		/// the same way as ShowGroupTasks with GroupId 0.
		/// </summary>
		public bool ShowControllerTasks(Int32 ControllerId)
		{
			DataTable dt = db.Query("SELECT * FROM \"Controller\" WHERE \"id\"="+ControllerId);
			
			if (dt == null)
            {
				TasksPane.TaskList.DataContext = null;
				
				if (TasksPane.ResultsList.DataContext != null)
					((DataTable)TasksPane.ResultsList.DataContext).Clear();
					
				if (TasksPane.RunningList.DataContext != null)
					((DataTable)TasksPane.RunningList.DataContext).Clear();
					
				TasksPane.ShowName.Content = "Ни чего не выбрано";
				
				return true;
			}
			
			
			if (dt.Rows.Count == 0)
			{
				TasksPane.TaskList.DataContext = null;
				
				if (TasksPane.ResultsList.DataContext != null)
					((DataTable)TasksPane.ResultsList.DataContext).Clear();
					
				if (TasksPane.RunningList.DataContext != null)
					((DataTable)TasksPane.RunningList.DataContext).Clear();
					
				TasksPane.ShowName.Content = "Ни чего не выбрано";
				
				return true;
			}
			
			TasksPane.ShowName.Content = "Задания контроллера: "+dt.Rows[0]["Serial"];
			
			String d;
			DateTime dt2 = (TasksPane.ResultsDate.SelectedDate==null) ? TasksPane.ResultsDate.DisplayDate : TasksPane.ResultsDate.SelectedDate.Value;
			d = dt2.Year+"-"+dt2.Month+"-"+dt2.Day;
			
			TasksPane.TaskList.DataContext = db.Query ("SELECT id,\"Activation\",\"TargetType\",(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"Task\".\"Controller_id\") AS \"Serial\",\"Controller_id\", \"ControllerGroup_id\",\"Comment\",\"MeasureName\", \"Active\" FROM \"Task\" WHERE \"Controller_id\"="+ControllerId);
					
		    TasksPane.ResultsList.DataContext = db.Query ("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Serial\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\"  WHERE \"Controller_id\"="+ControllerId+" AND \"Status\">0 AND DATE(\"Time\")>=DATE('"+d+"') ORDER BY \"Time\"");
					        
		    TasksPane.RunningList.DataContext = db.Query ("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Serial\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\"  WHERE \"Controller_id\"="+ControllerId+" AND \"Status\"=0 ORDER BY \"Time\"");
			   
			return true;
		}
		
		/// <summary>
		/// Loads every task with TargetType &gt;= 10, together with finished events from the
		/// results date onward and all running events of such tasks.
		/// </summary>
		public bool ShowAllTasks()
		{
			TasksPane.ShowName.Content = "Все задания";

			TasksPane.TaskList.DataContext = db.Query("SELECT id,\"Activation\",\"TargetType\",(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"Task\".\"Controller_id\") AS \"Serial\", \"Controller_id\", \"ControllerGroup_id\",\"Comment\",\"MeasureName\", \"Active\" FROM \"Task\" WHERE \"TargetType\">=10;");
			
			String d;
			DateTime dt = (TasksPane.ResultsDate.SelectedDate==null) ? TasksPane.ResultsDate.DisplayDate : TasksPane.ResultsDate.SelectedDate.Value;
			d = dt.Year+"-"+dt.Month+"-"+dt.Day;
			
			TasksPane.ResultsList.DataContext = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Serial\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\" WHERE \"Status\">0 AND DATE(\"Time\")>=DATE('"+d+"') AND (SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"Task\")>=10 ORDER BY \"Time\"");
			
			TasksPane.RunningList.DataContext = db.Query("SELECT\r\n\t\"id\",\r\n\t\"Time\",\r\n\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Activation\",\r\n\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"TargetType\",\r\n\t(SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=\"ServiceTaskEvent\".\"Controller_id\") AS \"Serial\",\r\n\t(SELECT \"ControllerGroup_id\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"ControllerGroup\",\r\n\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"Comment\",\r\n\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"ServiceTaskEvent\".\"Task\") AS \"MeasureName\",\r\n\t\"Text\"\r\nFROM \"ServiceTaskEvent\" WHERE \"Status\"=0 AND (SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"Task\")>=10 ORDER BY \"Time\"");
				
			return true;
		}
		
		/// <summary>
		/// Shows task properties in column 3. The target type selects which of the controller and
		/// group fields are filled, and the MeasureName selects which extra block is loaded:
		/// firmware update, written configuration or CRU address. Returns false only when firmware
		/// data is missing.
		/// </summary>
		public bool TaskChoosen(Int32 TaskId)
		{
			LastTask = TaskId;

			PropertiesPane.New = false;
			for (Int32 i = 0; i < PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
				PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
			PropertiesPane.MainGrid.ColumnDefinitions[3].Width = new GridLength(1, GridUnitType.Star);
			
			// The task row is expected to exist; a missing row makes Rows[0] throw.
			DataTable dt = db.Query("SELECT * FROM \"Task\" WHERE \"id\"="+TaskId);
			
			PropertiesPane.TaskShowName.Content = "Задача: "+dt.Rows[0]["Comment"].ToString();
			PropertiesPane.TaskActivationCombo.SelectedIndex = Int32.Parse (dt.Rows[0]["Activation"].ToString());

			// Stored types at 10 or above map to combo indices by subtracting 10. Example: 12
			// gives index 2 and 11 gives index 1, while 1 stays 1.
			Int32 TargetType = Int32.Parse(dt.Rows[0]["TargetType"].ToString());
			
			if (TargetType >= 10)
				TargetType -= 10;

			PropertiesPane.TaskTargetTypeCombo.SelectedIndex = TargetType;
			
			// Index 0 targets a controller: the edit shows its serial and keeps its id in Tag.
			// Otherwise the Tag is set to 0 and the text is cleared.
			if (PropertiesPane.TaskTargetTypeCombo.SelectedIndex == 0)
			{
				DataTable dt2 = db.Query ("SELECT \"id\", \"Serial\" FROM \"Controller\" WHERE \"id\"="+dt.Rows[0]["Controller_id"]);
				
				PropertiesPane.TaskControllerEdt.Tag = Int32.Parse(dt2.Rows[0][0].ToString());
				PropertiesPane.TaskControllerEdt.Text = dt2.Rows[0][1].ToString();
			}
			else
			{
				PropertiesPane.TaskControllerEdt.Tag = 0;
				PropertiesPane.TaskControllerEdt.Text = "";
			}
			
			// Index 1 targets a group: the Tag gets the group id and the text gets the
			// comma-separated path from the top ancestor down to the group.
			if (PropertiesPane.TaskTargetTypeCombo.SelectedIndex == 1)
			{
				DataTable dt2 = db.Query ("SELECT * FROM \"Group\" WHERE \"id\"="+dt.Rows[0]["ControllerGroup_id"]);
				
				String Groups = dt2.Rows[0]["Name"].ToString();
				
				Int32 Group = Int32.Parse(dt.Rows[0]["ControllerGroup_id"].ToString());
				
				PropertiesPane.TaskGroupEdt.Tag = Group;
				
				DataTable dt3 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"="+Group+" and \"Relation\"=0");
				
				while (dt3.Rows.Count != 0)
				{
					Groups = dt3.Rows[0]["Name"].ToString() + ", " + Groups;
					Group = Int32.Parse (dt3.Rows[0]["SuperGroup_id"].ToString());
					dt3 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"="+Group+" and \"Relation\"=0");
				}
				
				PropertiesPane.TaskGroupEdt.Text = Groups;	
			}
			else
			{
				PropertiesPane.TaskGroupEdt.Tag = 0;
				PropertiesPane.TaskGroupEdt.Text = "";
			}
			
			PropertiesPane.TaskCommentEdt.Text = dt.Rows[0]["Comment"].ToString();
			
			
			// Selects the measure whose Tag equals MeasureName and calls the pane's change handler
			// directly, so its dependent view updates. If nothing matches, the old selection
			// stays, but the Tag below still records the stored name.
			for (Int32 i = 0; i < PropertiesPane.TaskMeasureEdt.Items.Count; i++)
			{
				if (((ComboBoxItem)PropertiesPane.TaskMeasureEdt.Items[i]).Tag.ToString() == dt.Rows[0]["MeasureName"].ToString())
				{
				 PropertiesPane.TaskMeasureEdt.SelectedIndex = i;
				 PropertiesPane.TaskMeasureEdt_SelectionChanged(null, null);
				 break;
				}
			}
			
			PropertiesPane.TaskMeasureEdt.Tag = dt.Rows[0]["MeasureName"].ToString();
			
			if (dt.Rows [0] ["Active"].ToString () == "1")
			{
				PropertiesPane.TaskActiveCheck.IsChecked = true;
			}
			else
			{
				PropertiesPane.TaskActiveCheck.IsChecked = false;
			}
			
			// A firmware update task needs its UpdateFirmwareTask row and Firmware row. If either
			// is missing, a message is shown and false is returned before the other blocks are
			// filled.
			if (dt.Rows [0] ["MeasureName"].ToString () == "UpdateFirmware")
			{
				DataTable dt2 = db.Query("select * from \"UpdateFirmwareTask\" where \"id\"="+LastTask);
				
				if (dt2 == null)
				{
				    System.Windows.MessageBox.Show ("Не предвиденная ошибка (нет информации об обновлении ПО)");
					return false;
				}
			
				if (dt2.Rows.Count == 0)
				{
				    System.Windows.MessageBox.Show ("Не предвиденная ошибка (нет информации об обновлении ПО)");
					return false;
				}
				
				// Each comparison checkbox is checked only when its column is "1".
				PropertiesPane.LessChk.IsChecked = (dt2.Rows[0]["Less"].ToString()=="1") ? true : false;
				PropertiesPane.EqualChk.IsChecked = (dt2.Rows[0]["Equal"].ToString()=="1") ? true : false;
				PropertiesPane.GreaterChk.IsChecked = (dt2.Rows[0]["Greater"].ToString()=="1") ? true : false;
				
				UInt32 Firmware_id = UInt32.Parse (dt2.Rows[0]["Firmware_id"].ToString());
				
				PropertiesPane.SelectFirmwareBtn.Tag = Firmware_id;
				
				DataTable dtc = db.Query("select * from \"Firmware\" where \"id\"="+Firmware_id);
				
				if (dtc == null)
				{
				    System.Windows.MessageBox.Show ("ПО не найдено");
					return false;
				}
				
				if (dtc.Rows.Count == 0)
				{
				    System.Windows.MessageBox.Show ("ПО не найдено");
					return false;
				}
				
				PropertiesPane.UnitTypeEdt.Text = (String)new DraneNex.DeviceTypeConverter().Convert (dtc.Rows[0]["UnitType"], null, null, null);
				
				// Version text is shown as Major.Minor.Letter(Base).
				PropertiesPane.FirmwareVersionEdt.Text = dtc.Rows[0]["MajorVersion"].ToString()+"."+dtc.Rows[0]["MinorVersion"].ToString()+"."+dtc.Rows[0]["Letter"].ToString()+"("+dtc.Rows[0]["Base"].ToString()+")";
				
				PropertiesPane.BuildDateEdt.Text = (String)new DraneNex.MyDateConverter().Convert (dtc.Rows[0]["BuildDate"], null, null, null);
				
				PropertiesPane.CommentEdt.Text = dtc.Rows[0]["Comment"].ToString();
			}
			
			
			//данные для отображения задачи записи конфигурации 
			if (dt.Rows [0] ["MeasureName"].ToString () == "WriteConfig")
			{
				// Every config table follows one pattern. An empty result is set to null, so a
				// missing or empty row falls into the same branch, which clears the flags and
				// writes the unknown text into each field.
				DataTable dtSD1DATA=db.Query("select * from \"SD1_DATA_WriteConfig\" where \"id\"="+LastTask);
			
				if (dtSD1DATA != null)
				{
					if (dtSD1DATA.Rows.Count!=0)
					{
						PropertiesPane.SD1_WriteConfig_ChannelsListDATAFlag.IsChecked = (dtSD1DATA.Rows[0]["c_flag"].ToString()=="1");
						PropertiesPane.bSD1_WriteConfig_ChannelsListDATAFlag.IsChecked = (dtSD1DATA.Rows[0]["b_flag"].ToString()=="1");
	
						PropertiesPane.SD1DATAprops.phone1=PropertiesPane.WTDBToString(dtSD1DATA.Rows[0]["c_tel1g"], dtSD1DATA.Rows[0]["b_tel1g"]);
						PropertiesPane.SD1DATAprops.phone2=PropertiesPane.WTDBToString(dtSD1DATA.Rows[0]["c_tel2g"], dtSD1DATA.Rows[0]["b_tel2g"]);
						PropertiesPane.SD1DATAprops.phone3=PropertiesPane.WTDBToString(dtSD1DATA.Rows[0]["c_tel1r"], dtSD1DATA.Rows[0]["b_tel1r"]);
						PropertiesPane.SD1DATAprops.phone4=PropertiesPane.WTDBToString(dtSD1DATA.Rows[0]["c_tel2r"], dtSD1DATA.Rows[0]["b_tel2r"]);
					}
					else
						dtSD1DATA = null;
				}
				
				if (dtSD1DATA == null)
				{
					PropertiesPane.SD1_WriteConfig_ChannelsListDATAFlag.IsChecked = false;
					PropertiesPane.bSD1_WriteConfig_ChannelsListDATAFlag.IsChecked = false;
						
					PropertiesPane.SD1DATAprops.phone1="не известно";
					PropertiesPane.SD1DATAprops.phone2="не известно";
					PropertiesPane.SD1DATAprops.phone3="не известно";
					PropertiesPane.SD1DATAprops.phone4="не известно";
				}
				
				DataTable dtSD1MI=db.Query("select * from \"SD1_MI_WriteConfig\" where \"id\"="+LastTask);
			
				if (dtSD1MI != null)
				{
					if (dtSD1MI.Rows.Count!=0)
					{
						PropertiesPane.SD1_WriteConfig_ChannelsListMIFlag.IsChecked = (dtSD1MI.Rows[0]["c_flag"].ToString()=="1");
						PropertiesPane.bSD1_WriteConfig_ChannelsListMIFlag.IsChecked = (dtSD1MI.Rows[0]["b_flag"].ToString()=="1");
	
						PropertiesPane.SD1MIprops.ip1=PropertiesPane.WTDBToString(dtSD1MI.Rows[0]["c_ip1"], dtSD1MI.Rows[0]["b_ip1"]);
						PropertiesPane.SD1MIprops.ip2=PropertiesPane.WTDBToString(dtSD1MI.Rows[0]["c_ip2"], dtSD1MI.Rows[0]["b_ip2"]);
						PropertiesPane.SD1MIprops.port=PropertiesPane.WTDBToString(dtSD1MI.Rows[0]["c_port"], dtSD1MI.Rows[0]["b_port"]);
						// The derived port comes from WTDBDeltaToString, which is given the port
						// and delta values together with their b_ columns.
						PropertiesPane.SD1MIprops.dport=PropertiesPane.WTDBDeltaToString(dtSD1MI.Rows[0]["c_port"], dtSD1MI.Rows[0]["b_port"], dtSD1MI.Rows[0]["c_dport"], dtSD1MI.Rows[0]["b_dport"]);
						PropertiesPane.SD1MIprops.loging=PropertiesPane.WTDBToString(dtSD1MI.Rows[0]["c_loging"], dtSD1MI.Rows[0]["b_loging"]);
						PropertiesPane.SD1MIprops.passg=PropertiesPane.WTDBToString(dtSD1MI.Rows[0]["c_passg"], dtSD1MI.Rows[0]["b_passg"]);
						PropertiesPane.SD1MIprops.apng=PropertiesPane.WTDBToString(dtSD1MI.Rows[0]["c_apng"], dtSD1MI.Rows[0]["b_apng"]);
						PropertiesPane.SD1MIprops.loginr=PropertiesPane.WTDBToString(dtSD1MI.Rows[0]["c_loginr"], dtSD1MI.Rows[0]["b_loginr"]);
						PropertiesPane.SD1MIprops.passr=PropertiesPane.WTDBToString(dtSD1MI.Rows[0]["c_passr"], dtSD1MI.Rows[0]["b_passr"]);
						PropertiesPane.SD1MIprops.apnr=PropertiesPane.WTDBToString(dtSD1MI.Rows[0]["c_apnr"], dtSD1MI.Rows[0]["b_apnr"]);
						PropertiesPane.SD1MIprops.time = PropertiesPane.WTDBToString(dtSD1MI.Rows[0]["c_testtime"], dtSD1MI.Rows[0]["b_testtime"]);
					}
					else
						dtSD1MI = null;
				}
				
				if (dtSD1MI == null)
				{
					PropertiesPane.SD1_WriteConfig_ChannelsListMIFlag.IsChecked = false;
					PropertiesPane.bSD1_WriteConfig_ChannelsListMIFlag.IsChecked = false;
						
					PropertiesPane.SD1MIprops.ip1="не известно";
						PropertiesPane.SD1MIprops.ip2="не известно";
						PropertiesPane.SD1MIprops.port="не известно";
						PropertiesPane.SD1MIprops.dport="не известно";
						PropertiesPane.SD1MIprops.loging="не известно";
						PropertiesPane.SD1MIprops.passg="не известно";
						PropertiesPane.SD1MIprops.apng="не известно";
						PropertiesPane.SD1MIprops.loginr="не известно";
						PropertiesPane.SD1MIprops.passr="не известно";
						PropertiesPane.SD1MIprops.apnr="не известно";
						PropertiesPane.SD1MIprops.time = "не известно";
				}
				
				DataTable dtSD1SMS=db.Query("select * from \"SD1_SMS_WriteConfig\" where \"id\"="+LastTask);
			
				if (dtSD1SMS != null)
				{
					if (dtSD1SMS.Rows.Count!=0)
					{
						PropertiesPane.SD1_WriteConfig_ChannelsListSMSFlag.IsChecked = (dtSD1SMS.Rows[0]["c_flag"].ToString()=="1");
						PropertiesPane.bSD1_WriteConfig_ChannelsListSMSFlag.IsChecked = (dtSD1SMS.Rows[0]["b_flag"].ToString()=="1");
	
						PropertiesPane.SD1SMSprops.phone1=PropertiesPane.WTDBToString(dtSD1SMS.Rows[0]["c_tel1"], dtSD1SMS.Rows[0]["b_tel1"]);
						PropertiesPane.SD1SMSprops.phone2=PropertiesPane.WTDBToString(dtSD1SMS.Rows[0]["c_tel2"], dtSD1SMS.Rows[0]["b_tel2"]);
					}
					else
						dtSD1SMS = null;
				}
				
				if (dtSD1SMS == null)
				{
					PropertiesPane.SD1_WriteConfig_ChannelsListSMSFlag.IsChecked = false;
					PropertiesPane.bSD1_WriteConfig_ChannelsListSMSFlag.IsChecked = false;
						
					PropertiesPane.SD1SMSprops.phone1="не известно";
					PropertiesPane.SD1SMSprops.phone2="не известно";
				}
				
				DataTable dtSD1TS=db.Query("select * from \"SD1_TCONNECTION_WriteConfig\" where \"id\"="+LastTask);
			
				if (dtSD1TS != null)
				{
					if (dtSD1TS.Rows.Count!=0)
					{
						PropertiesPane.SD1_WriteTCONNECTION_time.Text=PropertiesPane.WTDBToString(dtSD1TS.Rows[0]["c_time"], dtSD1TS.Rows[0]["b_time"]);
						PropertiesPane.SD1_WriteTCONNECTION_period.Text=PropertiesPane.WTDBToString(dtSD1TS.Rows[0]["c_period"], dtSD1TS.Rows[0]["b_period"]);
					}
					else
						dtSD1TS = null;
				}
				
				if (dtSD1TS == null)
				{
					PropertiesPane.SD1_WriteTCONNECTION_time.Text="не известно";
					PropertiesPane.SD1_WriteTCONNECTION_period.Text="не известно";
				}
				
				DataTable dtSD1USART=db.Query("select * from \"SD1_USART_WriteConfig\" where \"id\"="+LastTask);
			
				if (dtSD1USART != null)
				{
					if (dtSD1USART.Rows.Count!=0)
					{
						PropertiesPane.SD1USARTprops.speed=PropertiesPane.WTDBToString(dtSD1USART.Rows[0]["c_speed"], dtSD1USART.Rows[0]["b_speed"]);
						
						// A b_ value of "0" shows parity or stop bits as unknown; any other value
						// converts the stored setting.
						if (dtSD1USART.Rows[0]["b_parity"].ToString()=="0")
							PropertiesPane.SD1USARTprops.parity="не известно";
						else
							PropertiesPane.SD1USARTprops.parity=PropertiesPane.USARTParityToString(dtSD1USART.Rows[0]["c_parity"].ToString());
							
						if (dtSD1USART.Rows[0]["b_stopbits"].ToString()=="0")
							PropertiesPane.SD1USARTprops.stopbits="не известно";
						else
						    PropertiesPane.SD1USARTprops.stopbits=PropertiesPane.USARStopbitsToString(dtSD1USART.Rows[0]["c_stopbits"].ToString());
							
						PropertiesPane.SD1USARTprops.databits=PropertiesPane.WTDBToString(dtSD1USART.Rows[0]["c_databits"], dtSD1USART.Rows[0]["b_databits"]);
					}
					else
						dtSD1USART = null;
				}
				
				if (dtSD1USART == null)
				{
					PropertiesPane.SD1USARTprops.speed="не известно";
					PropertiesPane.SD1USARTprops.parity="не известно";
					PropertiesPane.SD1USARTprops.stopbits="не известно";
					PropertiesPane.SD1USARTprops.databits="не известно";
				}
				
				DataTable dtSD2DATA=db.Query("select * from \"SD2_DATA_WriteConfig\" where \"id\"="+LastTask);
			
				if (dtSD2DATA != null)
				{
					if (dtSD2DATA.Rows.Count!=0)
					{
						PropertiesPane.SD2_WriteConfig_ChannelsListDATAFlag.IsChecked = (dtSD2DATA.Rows[0]["c_flag"].ToString()=="1");
						PropertiesPane.bSD2_WriteConfig_ChannelsListDATAFlag.IsChecked = (dtSD2DATA.Rows[0]["b_flag"].ToString()=="1");
	
						PropertiesPane.SD2DATAprops.phone1=PropertiesPane.WTDBToString(dtSD2DATA.Rows[0]["c_phone1"], dtSD2DATA.Rows[0]["b_phone1"]);
						PropertiesPane.SD2DATAprops.phone2=PropertiesPane.WTDBToString(dtSD2DATA.Rows[0]["c_phone2"], dtSD2DATA.Rows[0]["b_phone2"]);
						PropertiesPane.SD2DATAprops.phone3=PropertiesPane.WTDBToString(dtSD2DATA.Rows[0]["c_phone3"], dtSD2DATA.Rows[0]["b_phone3"]);
						PropertiesPane.SD2DATAprops.phone4=PropertiesPane.WTDBToString(dtSD2DATA.Rows[0]["c_phone4"], dtSD2DATA.Rows[0]["b_phone4"]);
					}
					else
						dtSD2DATA = null;
				}
				
				if (dtSD2DATA == null)
				{
					PropertiesPane.SD2_WriteConfig_ChannelsListDATAFlag.IsChecked = false;
					PropertiesPane.bSD2_WriteConfig_ChannelsListDATAFlag.IsChecked = false;
						
					PropertiesPane.SD2DATAprops.phone1="не известно";
					PropertiesPane.SD2DATAprops.phone2="не известно";
					PropertiesPane.SD2DATAprops.phone3="не известно";
					PropertiesPane.SD2DATAprops.phone4="не известно";
				}
				
				DataTable dtSD2MI=db.Query("select * from \"SD2_MI_WriteConfig\" where \"id\"="+LastTask);
			
				if (dtSD2MI != null)
				{
					if (dtSD2MI.Rows.Count!=0)
					{
						PropertiesPane.SD2_WriteConfig_ChannelsListMIFlag.IsChecked = (dtSD2MI.Rows[0]["c_flag"].ToString()=="1");
						PropertiesPane.bSD2_WriteConfig_ChannelsListMIFlag.IsChecked = (dtSD2MI.Rows[0]["b_flag"].ToString()=="1");
	
						PropertiesPane.SD2MIprops.ip1=PropertiesPane.WTDBToString(dtSD2MI.Rows[0]["c_ip1"], dtSD2MI.Rows[0]["b_ip1"]);
						PropertiesPane.SD2MIprops.port1=PropertiesPane.WTDBToString(dtSD2MI.Rows[0]["c_port1"], dtSD2MI.Rows[0]["b_port1"]);
						PropertiesPane.SD2MIprops.dport1=PropertiesPane.WTDBDeltaToString(dtSD2MI.Rows[0]["c_port1"], dtSD2MI.Rows[0]["b_port1"], dtSD2MI.Rows[0]["c_delta1"], dtSD2MI.Rows[0]["b_delta1"]);
						
						PropertiesPane.SD2MIprops.ip2=PropertiesPane.WTDBToString(dtSD2MI.Rows[0]["c_ip2"], dtSD2MI.Rows[0]["b_ip2"]);
						PropertiesPane.SD2MIprops.port2=PropertiesPane.WTDBToString(dtSD2MI.Rows[0]["c_port2"], dtSD2MI.Rows[0]["b_port2"]);
						PropertiesPane.SD2MIprops.dport2=PropertiesPane.WTDBDeltaToString(dtSD2MI.Rows[0]["c_port2"], dtSD2MI.Rows[0]["b_port2"], dtSD2MI.Rows[0]["c_delta2"], dtSD2MI.Rows[0]["b_delta2"]);
						
						PropertiesPane.SD2MIprops.login1=PropertiesPane.WTDBToString(dtSD2MI.Rows[0]["c_login1"], dtSD2MI.Rows[0]["b_login1"]);
						PropertiesPane.SD2MIprops.pass1=PropertiesPane.WTDBToString(dtSD2MI.Rows[0]["c_pass1"], dtSD2MI.Rows[0]["b_pass1"]);
						PropertiesPane.SD2MIprops.apn1=PropertiesPane.WTDBToString(dtSD2MI.Rows[0]["c_apn1"], dtSD2MI.Rows[0]["b_apn1"]);
						PropertiesPane.SD2MIprops.login2=PropertiesPane.WTDBToString(dtSD2MI.Rows[0]["c_login2"], dtSD2MI.Rows[0]["b_login2"]);
						PropertiesPane.SD2MIprops.pass2=PropertiesPane.WTDBToString(dtSD2MI.Rows[0]["c_pass2"], dtSD2MI.Rows[0]["b_pass2"]);
						PropertiesPane.SD2MIprops.apn2=PropertiesPane.WTDBToString(dtSD2MI.Rows[0]["c_apn2"], dtSD2MI.Rows[0]["b_apn2"]);
						PropertiesPane.SD2MIprops.time=PropertiesPane.WTDBToString(dtSD2MI.Rows[0]["c_time"], dtSD2MI.Rows[0]["b_time"]);
					}
					else
						dtSD2MI = null;
				}
				
				if (dtSD2MI == null)
				{
					PropertiesPane.SD2_WriteConfig_ChannelsListMIFlag.IsChecked = false;
					PropertiesPane.bSD2_WriteConfig_ChannelsListMIFlag.IsChecked = false;
						
					PropertiesPane.SD2MIprops.ip1="не известно";
						PropertiesPane.SD2MIprops.port1="не известно";
						PropertiesPane.SD2MIprops.dport1="не известно";
						
						PropertiesPane.SD2MIprops.ip2="не известно";
						PropertiesPane.SD2MIprops.port2="не известно";
						PropertiesPane.SD2MIprops.dport2="не известно";
						
						PropertiesPane.SD2MIprops.login1="не известно";
						PropertiesPane.SD2MIprops.pass1="не известно";
						PropertiesPane.SD2MIprops.apn1="не известно";
						PropertiesPane.SD2MIprops.login2="не известно";
						PropertiesPane.SD2MIprops.pass2="не известно";
						PropertiesPane.SD2MIprops.apn2="не известно";
						PropertiesPane.SD2MIprops.time="не известно";
				}
				
				DataTable dtSD2SMS=db.Query("select * from \"SD2_SMS_WriteConfig\" where \"id\"="+LastTask);
			
				if (dtSD2SMS != null)
				{
					if (dtSD2SMS.Rows.Count!=0)
					{
						PropertiesPane.SD2_WriteConfig_ChannelsListSMSFlag.IsChecked = (dtSD2SMS.Rows[0]["c_flag"].ToString()=="1");
						PropertiesPane.bSD2_WriteConfig_ChannelsListSMSFlag.IsChecked = (dtSD2SMS.Rows[0]["b_flag"].ToString()=="1");
	
						PropertiesPane.SD2SMSprops.phone1=PropertiesPane.WTDBToString(dtSD2SMS.Rows[0]["c_phone1"], dtSD2SMS.Rows[0]["b_phone1"]);
						PropertiesPane.SD2SMSprops.phone2=PropertiesPane.WTDBToString(dtSD2SMS.Rows[0]["c_phone2"], dtSD2SMS.Rows[0]["b_phone2"]);
					}
					else
						dtSD2SMS = null;
				}
				
				if (dtSD2SMS == null)
				{
					PropertiesPane.SD2_WriteConfig_ChannelsListSMSFlag.IsChecked = false;
					PropertiesPane.bSD2_WriteConfig_ChannelsListSMSFlag.IsChecked = false;
						
					PropertiesPane.SD2SMSprops.phone1="не известно";
					PropertiesPane.SD2SMSprops.phone2="не известно";
				}
				
				DataTable dtSD2TRANSIT=db.Query("select * from \"SD2_TRANSIT_WriteConfig\" where \"id\"="+LastTask);
			
				if (dtSD2TRANSIT != null)
				{
					if (dtSD2TRANSIT.Rows.Count!=0)
					{
						PropertiesPane.SD2_WriteConfig_ChannelsListTRANSITFlag.IsChecked = (dtSD2TRANSIT.Rows[0]["c_flag"].ToString()=="1");
						PropertiesPane.bSD2_WriteConfig_ChannelsListTRANSITFlag.IsChecked = (dtSD2TRANSIT.Rows[0]["b_flag"].ToString()=="1");
	
						PropertiesPane.SD2TRANSITprops.ip1=PropertiesPane.WTDBToString(dtSD2TRANSIT.Rows[0]["c_ip1"], dtSD2TRANSIT.Rows[0]["b_ip1"]);
						PropertiesPane.SD2TRANSITprops.port1=PropertiesPane.WTDBToString(dtSD2TRANSIT.Rows[0]["c_port1"], dtSD2TRANSIT.Rows[0]["b_port1"]);
						PropertiesPane.SD2TRANSITprops.dport1=PropertiesPane.WTDBDeltaToString(dtSD2TRANSIT.Rows[0]["c_port1"], dtSD2TRANSIT.Rows[0]["b_port1"], dtSD2TRANSIT.Rows[0]["c_delta1"], dtSD2TRANSIT.Rows[0]["b_delta1"]);
						
						PropertiesPane.SD2TRANSITprops.ip2=PropertiesPane.WTDBToString(dtSD2TRANSIT.Rows[0]["c_ip2"], dtSD2TRANSIT.Rows[0]["b_ip2"]);
						PropertiesPane.SD2TRANSITprops.port2=PropertiesPane.WTDBToString(dtSD2TRANSIT.Rows[0]["c_port2"], dtSD2TRANSIT.Rows[0]["b_port2"]);
						PropertiesPane.SD2TRANSITprops.dport2=PropertiesPane.WTDBDeltaToString(dtSD2TRANSIT.Rows[0]["c_port2"], dtSD2TRANSIT.Rows[0]["b_port2"], dtSD2TRANSIT.Rows[0]["c_delta2"], dtSD2TRANSIT.Rows[0]["b_delta2"]);

						PropertiesPane.SD2TRANSITprops.connperiod=PropertiesPane.WTDBToString(dtSD2TRANSIT.Rows[0]["c_connperiod"], dtSD2TRANSIT.Rows[0]["b_connperiod"]);
					}
					else
						dtSD2TRANSIT = null;
				}
				
				if (dtSD2TRANSIT == null)
				{
					PropertiesPane.SD2_WriteConfig_ChannelsListTRANSITFlag.IsChecked = false;
					PropertiesPane.bSD2_WriteConfig_ChannelsListTRANSITFlag.IsChecked = false;
						
					PropertiesPane.SD2TRANSITprops.ip1="не известно";
						PropertiesPane.SD2TRANSITprops.port1="не известно";
						PropertiesPane.SD2TRANSITprops.dport1="не известно";
						
						PropertiesPane.SD2TRANSITprops.ip2="не известно";
						PropertiesPane.SD2TRANSITprops.port2="не известно";
						PropertiesPane.SD2TRANSITprops.dport2="не известно";
						
						PropertiesPane.SD2TRANSITprops.connperiod="не известно";
				}
			}
			
			// Clears the CRU address first, so a task with no config row shows an empty field and
			// not the previous task's address.
			if (dt.Rows [0] ["MeasureName"].ToString () == "ReadCRUCables")
			{
				DataTable dtSD1CRU=db.Query("select * from \"SD1_CRU_ReadConfig\" where \"id\"="+LastTask);
			
				PropertiesPane.ReadCRUnCables_CRUAddressEdt.Text = "";
				
				if (dtSD1CRU != null)
				{
					if (dtSD1CRU.Rows.Count!=0)
					{
						PropertiesPane.ReadCRUnCables_CRUAddressEdt.Text = dtSD1CRU.Rows[0]["addr"].ToString();
					}
				}
			}
			
			return true;
		}
		
		
		/// <summary>
		/// Reconnect. It stops notifications, releases the old server and router handles, disposes
		/// the RMI object and creates a new one, then repeats the Window_Loaded login, router and
		/// database steps. The view menu checks and the results date are not reset.
		/// </summary>
		public void MainMenu_Connection_Click(object sender, RoutedEventArgs e)
		{
			// Notifications are turned off before teardown.
			RMIServer.AcceptNotification = false;
			RMIServer.SetNotifications(false);
			RMIServer.SetEventNotifications(false);

			System.Diagnostics.FileVersionInfo fvi;
			
			System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			
			fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(executingAssembly.Location);

			Version v = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart);

			// The database is disconnected only when ServerLost is false; the flag is then cleared
			// either way.
			if (!ServerLost)
				db.Disconnect();
			
			ServerLost = false;

			// Each live handle is destroyed through SLib before the reference is dropped; a handle
			// id of 0 is skipped.
			if (RMIServer.PGClient != null)
			{
				UInt32 id = 0;
				
				RMIServer.PGClient._GetHandle(out id);

				if (id != 0)
					RMIServer.SLib._DestroyDevice (id, 0);
				
				RMIServer.PGClient = null;
			}
			
			if (RMIServer.Server != null)
			{
				UInt32 id = 0;
				
				RMIServer.Server._GetHandle(out id);

				if (id != 0)
					RMIServer.SLib._DestroyDevice (id, 0);
				
				RMIServer.Server = null;
			}
			
			// The old instance is disposed and the code waits one second before a fresh instance
			// is created.
			RMIServer.Dispose();
			RMIServer = null;
			
			Thread.Sleep(1000);
			
			RMIServer = new ActivityMonitor01.ServerRMIDefs();
			
			String DBSource = "";
			String DBUser = "";
			String DBPassword = "";
			
			while (true)
			{
				ServerPropsWnd PropsWindow = new ServerPropsWnd();

				// An exception from the settings dialog is discarded, and the attempt goes ahead
				// with the saved settings.
				try
				{
				if (PropsWindow.ShowDialog() == false)
				{
					System.Diagnostics.Process tp = System.Diagnostics.Process.GetCurrentProcess();
					tp.Kill();
					InServerLost--;
					return;
				}
				}
				catch (Exception exc) {  }
				
				Properties.Settings.Default.Save();
				
				RMIServer.Main = this;
				ProcessNotifyWnd not = new ProcessNotifyWnd();
				not.Message.Text = "Подключение к серверу ...";
				bool cnt = false;
				// Same connect step as in Window_Loaded. A failure also decrements InServerLost
				// before the loop shows the dialog again.
				Thread t = new Thread(delegate() { Thread.Sleep(100); Dispatcher.Invoke(new MethodInvoker(delegate() {if (!RMIServer.Init(this)) {not.Close();cnt = true;InServerLost--;return;}if (!RMIServer.ConnectServer(Properties.Settings.Default.ServerAddress, Properties.Settings.Default.ServerPort, "RMI_SERVER_PASSWORD_PLACEHOLDER")) {not.Close();cnt = true;InServerLost--;return;}not.Close(); })); });
				t.Start();
				not.ShowDialog();
				
				if (cnt)
					continue;
				
			    not = new ProcessNotifyWnd();
				not.Message.Text = "Авторизация пользователя ...";
				cnt = false;
				t = new Thread(delegate() { Thread.Sleep(100); Dispatcher.Invoke(new MethodInvoker(delegate() { RMIServer.GetVersion();int i = RMIServer.Authorize(Client_Type, v.Major, v.Minor, v.Build, Properties.Settings.Default.ServerUserName, Properties.Settings.Default.ServerUserPsw);if (i != 0) {if (i == -2)System.Windows.MessageBox.Show("Отказано в доступе");else System.Windows.MessageBox.Show("Ошибка авторизации");not.Close();cnt = true;InServerLost--;return;}if (DemoMode)Title = "Монитор сервисного инженера АСКУЭ \"Мираж\" (Демо) " + v.Major + "." + v.Minor + " (" + Properties.Settings.Default.ServerUserName + ")";else Title = "Монитор сервисного инженера АСКУЭ \"Мираж\" " + v.Major + "." + v.Minor + " (" + Properties.Settings.Default.ServerUserName + ")";not.Close(); })); });
				t.Start();
				not.ShowDialog();
				
				if (cnt)
					continue;
				
				not = new ProcessNotifyWnd();
				not.Message.Text = "Запрос параметров сервера ...";
				cnt = false;
				t = new Thread(delegate() { Thread.Sleep(100); Dispatcher.Invoke(new MethodInvoker(delegate() { int i = RMIServer.GetPostgre(ref DBSource, ref DBUser, ref DBPassword);if (i != 0) {if (i == -2)System.Windows.MessageBox.Show("Отказано в доступе");else System.Windows.MessageBox.Show("Ошибка запроса параметров сервера");not.Close();cnt = true;InServerLost--;return;}not.Close(); })); });
				t.Start();
				not.ShowDialog();
				
				if (cnt)
					continue;
				
				break;
			}

			// Same port scan and decrement as in Window_Loaded. If no port works, the process is
			// killed without decrementing InServerLost.
			Boolean RouterInit = false;
			 Int32 CurrentPort = 10000;
			
			 while (CurrentPort < 20000 && !RouterInit)
			 {
				 RouterInit = RMIServer.InitPGRouter(CurrentPort);
					 
				 CurrentPort++;
			 }
			 
			 if (!RouterInit)
			 {
				System.Windows.MessageBox.Show ("Не удается создать транзитное соединение с сервером", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);

				Process tp = Process.GetCurrentProcess();
				tp.Kill();
				
				return;
			 }
			 
			 CurrentPort--;
			
			 Thread thr = new Thread
					(
						delegate()
						{
							// The database thread waits 0.5 s here, instead of the 1.5 s used at
							// startup, before connecting through the new router port.
							Thread.Sleep(500);

						   	if (db.Connect("127.0.0.1", CurrentPort.ToString(), DBSource, DBUser, DBPassword))
							{
								DataTable ds;
								
								ds = db.Query("SET client_encoding = 'WIN1251';");
								
								ds = db.Query("select * from \"User\" where \"Login\"='"+Properties.Settings.Default.ServerUserName.Replace("'", "''")+"'");
								
								MyUserId = int.Parse(ds.Rows[0]["id"].ToString());
								MyUserRoleId = int.Parse(ds.Rows[0]["Role_id"].ToString());
							}
							else
							{
								System.Windows.MessageBox.Show("Не удалось подключиться к базе данных");
								
								Process tp = Process.GetCurrentProcess();
								tp.Kill();
							}
						}
					);

				 thr.Start();
				 thr.Join();

				// Trees, notifications, the tasks pane and g_gnc are rebound as at startup. The
				// final decrement marks the reconnect as finished.
				RefreshTrees();
				RMIServer.OnNotification = new ActivityMonitor01.ServerRMIDefs._OnNotification(OnNotification);
				RMIServer.SetNotifications(true);
				RMIServer.SetEventNotifications(true);
				TasksPane.ShowType_SelectionChanged(null, null);
				g_gnc.db = db;

				InServerLost--;
		}
		
		
		private void MainMenu_Exit_Click(object sender, RoutedEventArgs e)
		{
        	Close();
		}

		/// <summary>
		/// The controllers pane is toggled by its actual visibility; the other panes use their menu
		/// item's checked state.
		/// </summary>
		private void MainMenu_View_Controllers(object sender, RoutedEventArgs e)
		{
			if (ControllersList.IsVisible)
				ControllersList.Hide();
			else
				ControllersList.Show();
		}

		/// <summary>
		/// The menu check and the pane visibility are flipped together, so they stay in step only
		/// if nothing else hides the pane.
		/// </summary>
		private void MainMenu_View_Properties(object sender, RoutedEventArgs e)
		{
			if (View_Properties.IsChecked)
			{
				View_Properties.IsChecked = false;
				PropertiesPane.Hide();
			}
			else
			{
				View_Properties.IsChecked = true;
				PropertiesPane.Show();
			}
		}
		
		private void MainMenu_View_Tasks(object sender, RoutedEventArgs e)
		{
			if (View_Tasks.IsChecked)
			{
				View_Tasks.IsChecked = false;
				TasksPane.Hide();
			}
			else
			{
				View_Tasks.IsChecked = true;
				TasksPane.Show();
			}
		}
		
		private void MainMenu_View_Messages(object sender, RoutedEventArgs e)
		{
			if (View_Messages.IsChecked)
			{
				View_Messages.IsChecked = false;
				MessagesPane.Hide();
			}
			else
			{
				View_Messages.IsChecked = true;
				MessagesPane.Show();
			}
		}
		
		/// <summary>
		/// Reuses one search window. A visible one is brought to the front, and a hidden one is
		/// shown again.
		/// </summary>
		private void MainMenu_Tools_Search(object sender, RoutedEventArgs e)
		{
			if (SearchWin == null)
          {
				SearchWin = new SearchWnd();
				SearchWin.Main = this;
			}
			
			if (SearchWin.IsVisible)
				SearchWin.Activate();
      	    else
			  	SearchWin.Show();
		}
		
		private void MainMenu_About(object sender, RoutedEventArgs e)
		{
			AboutWnd aw = new AboutWnd();
			
			aw.ShowDialog();
		}
		
		/// <summary>
		/// Writes an audit row for the user, naming them as "Login (Name)" with quotes doubled and
		/// a null Event stored as empty text. Returns false when the user row is missing.
		/// </summary>
		public bool UserEvent(Int32 User_id, String Event)
		{
			DataTable dt2 = db.Query ("select * from \"User\" where \"id\"="+User_id);
			
			if (dt2 == null) return false;
			if (dt2.Rows.Count == 0) return false;
			
			db.Query ("INSERT INTO \"UserEvent\"(\"User_id\", \"UserName\", \"Event\", \"Date\") VALUES ("+User_id+", '"+dt2.Rows[0]["Login"].ToString().Replace("'", "''")+" ("+dt2.Rows[0]["Name"].ToString().Replace("'", "''")+")', '"+(Event ?? "").Replace("'", "''")+"',current_timestamp)");
			
			return true;
		}

		/// <summary>
		/// The firmware browser gets this window's current RMI object, db, user ids and Main, and
		/// opens as a modal child owned by this window.
		/// </summary>
		private void MainMenu_Tools_FirmwareList(object sender, RoutedEventArgs e)
		{
			FirmwareBrowserWnd f = new FirmwareBrowserWnd();
			
			f.RMIServer = this.RMIServer;
			f.db = this.db;
			f.MyUserId = MyUserId;
			f.MyUserRoleId = MyUserRoleId;
			f.Main = this;
			
			f.Owner = this;
			
			f.ShowDialog();
		}
    }
}
