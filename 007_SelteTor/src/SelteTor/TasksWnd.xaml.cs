/*
 * Dockable pane that lists tasks, running tasks and results, and hands user actions to the
 * MainWindow held in Main. It keeps the pane's dock state in step with a menu check item. Each
 * list can be sorted by clicking a column header, and its columns can be hidden from a right-click
 * menu. Adding and deleting tasks write through Main.db and prepare Main.PropertiesPane.
 * ShowType's index (0 to 3) picks both the scope of tasks loaded and which result rows cleaning
 * removes. Main must be set before Loaded fires, because DockableContent_Loaded uses it without a
 * null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Data;
using AvalonDock;

namespace SelteTor
    {
    public partial class TasksWnd : DockableContent
        {
		/// <summary>
		/// Owner window. MyStateChanged and ShowType_SelectionChanged return quietly while it is
		/// null, but the load, button and selection handlers use it directly.
		/// </summary>
		public MainWindow Main;
		/// <summary>
		/// Column and adorner of the current TaskList sort. Both are null until the first header
		/// click and are always assigned together after that.
		/// </summary>
		private GridViewColumnHeader _CurSortCol = null;
		private SortAdorner _CurAdorner = null;
		/// <summary>
		/// The same pair for ResultsList, kept apart so each list keeps its own sort.
		/// </summary>
		private GridViewColumnHeader _ResSortCol = null;
		private SortAdorner _ResAdorner = null;
		/// <summary>
		/// Shared converter that DockableContent_Loaded attaches to the group column of all three
		/// lists; its db is filled from Main.db at that point.
		/// </summary>
		public DraneNex.GroupNameConverter GroupConverter = new DraneNex.GroupNameConverter();


		public TasksWnd()
			{
			InitializeComponent();
			this.StateChanged += new RoutedEventHandler(MyStateChanged); 
			}

		/// <summary>
		/// A Hidden state unchecks the View_Tasks menu item and any other state checks it.
		/// </summary>
		public void MyStateChanged(Object sender, System.Windows.RoutedEventArgs e)
			{
			if(Main == null)
				return;

			if (this.State == DockableContentState.Hidden)         
				Main.View_Tasks.IsChecked = false;
			else
				Main.View_Tasks.IsChecked = true;
			}

		/// <summary>
		/// Index 0 loads global tasks, 1 the tasks of Main.LastGroup, 2 those of
		/// Main.LastController and 3 all tasks; -1 or any other value does nothing.
		/// ResultsDate_SelectedDateChanged calls this with null arguments so that a date change
		/// reloads the current scope.
		/// </summary>
		public void ShowType_SelectionChanged(object sender, SelectionChangedEventArgs e)
			{
			if (ShowType.SelectedIndex == -1)
				return;

			if (Main == null)
				return;
			switch (ShowType.SelectedIndex)
				{
				case 0:		Main.ShowGlobalTasks();
							break;
				case 1: 	Main.ShowGroupTasks(Main.LastGroup);
							break;
				case 2:		Main.ShowControllerTasks(Main.LastController);
							break;
				case 3:		Main.ShowAllTasks();
							break;
				}
			}

		/// <summary>
		/// A click on a new column sorts it ascending. A repeat click on the same column flips only
		/// an ascending sort, so the order cycles ascending, descending, ascending. The header's
		/// Tag names the property to sort on. The old adorner and sort descriptions are cleared
		/// first, so only one column is ever sorted and marked.
		/// </summary>
		private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
			{
			GridViewColumnHeader column = sender as GridViewColumnHeader;
			String sortBy = column.Tag as String;
			if (_CurSortCol != null)
				{
				AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
				TaskList.Items.SortDescriptions.Clear();
				}
			ListSortDirection newDir = ListSortDirection.Ascending;
			// _CurAdorner cannot be null when the column matches, because it is set together with
			// _CurSortCol.
			if (_CurSortCol == column && _CurAdorner.Direction == newDir)
				newDir = ListSortDirection.Descending;
			_CurSortCol = column;
			_CurAdorner = new SortAdorner(_CurSortCol, newDir);
			AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
			TaskList.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
			}

		/// <summary>
		/// Same toggle as GridViewColumnHeader_Click, applied to ResultsList with its own state.
		/// </summary>
		private void ResGridViewColumnHeader_Click(object sender, RoutedEventArgs e)
			{
			GridViewColumnHeader column = sender as GridViewColumnHeader;
			String sortBy = column.Tag as String;
			if (_ResSortCol != null)
				{
				AdornerLayer.GetAdornerLayer(_ResSortCol).Remove(_ResAdorner);
				ResultsList.Items.SortDescriptions.Clear();
				}
			ListSortDirection newDir = ListSortDirection.Ascending;
			if (_ResSortCol == column && _ResAdorner.Direction == newDir)
				newDir = ListSortDirection.Descending;
			_ResSortCol = column;
			_ResAdorner = new SortAdorner(_ResSortCol, newDir);
			AdornerLayer.GetAdornerLayer(_ResSortCol).Add(_ResAdorner);
			ResultsList.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
			}

		/// <summary>
		/// Sends the selected row's "id", parsed as an int, to Main.TaskChoosen. It returns early
		/// when nothing is selected or no table is bound.
		/// </summary>
		private void TaskList_SelectionChanged(object sender, SelectionChangedEventArgs e)
			{
			if (TaskList.SelectedItem == null)
				return;
			if (TaskList.DataContext == null)
				return;

			DataRow row = ((DataRowView)TaskList.SelectedItem).Row;
			Main.TaskChoosen(Int32.Parse(row["id"].ToString()));
			}

			/// <summary>
			/// Columns 2, 3 and 3 are the group columns of TaskList, RunningList and ResultsList,
			/// so reordering those columns in the markup moves this converter to the wrong field. A
			/// converter is set only when none exists, so a repeated Loaded event leaves it in
			/// place.
			/// </summary>
			private void DockableContent_Loaded(object sender, RoutedEventArgs e)
				{
				GroupConverter.db = Main.db;
				GridView gv = (GridView)TaskList.View;
				if (((Binding)gv.Columns[2].DisplayMemberBinding).Converter == null)
					((Binding)gv.Columns[2].DisplayMemberBinding).Converter = GroupConverter;
				gv = (GridView)RunningList.View;
				if (((Binding)gv.Columns[3].DisplayMemberBinding).Converter == null)
					((Binding)gv.Columns[3].DisplayMemberBinding).Converter = GroupConverter;
				gv = (GridView)ResultsList.View;
				if (((Binding)gv.Columns[3].DisplayMemberBinding).Converter == null)
					((Binding)gv.Columns[3].DisplayMemberBinding).Converter = GroupConverter;
				}

			/// <summary>
			/// Puts the properties pane in new-task mode. It sets LastTask to 0 and New to true,
			/// collapses every column to width 0 and lets column 3 alone fill the pane.
			/// </summary>
			private void AddBtn_Click(object sender, RoutedEventArgs e)
				{
				Main.LastTask = 0;
				Main.PropertiesPane.New = true;
				for (int ii = 0; ii < Main.PropertiesPane.MainGrid.ColumnDefinitions.Count; ii++)
					Main.PropertiesPane.MainGrid.ColumnDefinitions[ii].Width = new GridLength(0);
				Main.PropertiesPane.MainGrid.ColumnDefinitions[3].Width = new GridLength(1, GridUnitType.Star);
				Main.PropertiesPane.TaskShowName.Content = "Новая задача";
				// In the per-controller view with a controller chosen, that controller is
				// preselected: Tag gets its id and Text its serial.
				if (ShowType.SelectedIndex == 2 && Main.LastController != 0)
					{
					DataTable dt = Main.db.Query("SELECT \"id\", \"Serial\" FROM \"Controller\" WHERE \"id\"=" + Main.LastController);
					// Rows[0] expects the query to have found the controller.
					Main.PropertiesPane.TaskControllerEdt.Tag = Int32.Parse(dt.Rows[0][0].ToString());
					Main.PropertiesPane.TaskControllerEdt.Text = dt.Rows[0][1].ToString();
					}
				// Called with null arguments to refresh the fields that depend on the selected
				// measure.
				Main.PropertiesPane.TaskMeasureEdt_SelectionChanged(null, null);
				}

			/// <summary>
			/// Deletes the selected task only after rights checks, and either failed check returns
			/// before anything is deleted. A Controller_id of "0" skips the controller check;
			/// otherwise rAlter is checked on object type 3 for the task's controller. An empty
			/// ControllerGroup_id skips the group check.
			/// </summary>
			private void DelBtn_Click(object sender, RoutedEventArgs e)
				{
				if (TaskList.SelectedItem == null)
					{
					MessageBox.Show("Задание не выбрано");
					return;
					}
				DataRow row = ((DataRowView)TaskList.SelectedItem).Row;
				if (row["Controller_id"].ToString() != "0")
					{
					DataTable dt1 = Main.db.Query("select * from \"Controller\" where \"Controller\".\"id\" in (select \"Controller_id\" from \"Task\" where \"id\"=" + row["id"] + ")");
					if (dt1 != null && dt1.Rows.Count != 0)
						if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 3, Int32.Parse(dt1.Rows[0]["id"].ToString()), true))
							return;
					}
				if(row["ControllerGroup_id"].ToString() != "")
					if (!Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, Int32.Parse(row["ControllerGroup_id"].ToString()), true))
						return;
				// Dependent rows go before the Task row: its events, then, for UpdateFirmware
				// tasks, the UpdateFirmwareTask row that shares the task's id.
				Main.db.Query("DELETE FROM \"ServiceTaskEvent\" WHERE \"Task\"=" + row["id"]);
				if (row["MeasureName"].ToString() == "UpdateFirmware")
					Main.db.Query("delete from \"UpdateFirmwareTask\" where \"id\"=" + row["id"]);
				Main.db.Query("DELETE FROM \"Task\" WHERE \"id\"=" + row["id"]);
				Main.UserEvent(Main.MyUserId, "Удаление задания " + row["Comment"].ToString());

				// Removing the row from the bound table updates the list without a reload. All
				// property pane columns are then hidden, since the deleted task can no longer be
				// shown.
				DataTable dt = (DataTable)TaskList.DataContext;
				dt.Rows.Remove(row);

				for (int ii = 0; ii < Main.PropertiesPane.MainGrid.ColumnDefinitions.Count; ii++)
					Main.PropertiesPane.MainGrid.ColumnDefinitions[ii].Width = new GridLength(0);
				}

        private void ResultsDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
            {
            ShowType_SelectionChanged(null, null);
            }

        /// <summary>
        /// Deletes events with Status above 0, but only in the controller view (for LastController,
        /// skipped when 0) or the all-tasks view (every controller). The global and group views do
        /// nothing. The bound results table is cleared in full rather than queried again.
        /// </summary>
        private void ResultClean_Click(object sender, RoutedEventArgs e)
            {
			switch (ShowType.SelectedIndex)
				{
				case 0:		return;
				case 1: 	return;
				case 2:		if (Main.LastController == 0)
								return;
							Main.db.Query("DELETE FROM \"ServiceTaskEvent\" WHERE \"Controller_id\"=" + Main.LastController + " AND \"Status\">0");
							if (ResultsList.DataContext != null)
								((DataTable)ResultsList.DataContext).Clear();
							break;
				case 3:		Main.db.Query("DELETE FROM \"ServiceTaskEvent\" WHERE \"Status\">0");
							if (ResultsList.DataContext != null)
								((DataTable)ResultsList.DataContext).Clear();
							break;
				}
            }

		/// <summary>
		/// Finds the TaskList column whose header text matches the clicked item. Hiding sets width
		/// 0 and collapses the header; showing always restores a width of 100, not the earlier
		/// width. Only the first match is changed.
		/// </summary>
		private void Header_Click(object sender, RoutedEventArgs e)
			{
			MenuItem header = (MenuItem)sender;
			GridView gv = (GridView)TaskList.View;
			for (int ii = 0; ii < gv.Columns.Count; ii++)
				{
				if (((GridViewColumnHeader)gv.Columns[ii].Header).Content.ToString() == header.Header.ToString())
					{
					GridViewColumn col = gv.Columns[ii];
					if (header.IsChecked)
						{
						col.Width = 100;
						((GridViewColumnHeader)gv.Columns[ii].Header).Visibility = Visibility.Visible;
						}
					else
						{
						col.Width = 0;
						((GridViewColumnHeader)gv.Columns[ii].Header).Visibility = Visibility.Collapsed;
						}
					return;
					}
				}
			}

		/// <summary>
		/// Delete is disabled when no task is selected; both items reuse the button handlers.
		/// </summary>
		protected void ItemRightClick(object sender, MouseButtonEventArgs e)
			{
			ContextMenu ctx = new ContextMenu();
			MenuItem item = new MenuItem();
			item.Header = "Добавить задание";
			item.Click += new RoutedEventHandler(AddBtn_Click);
			ctx.Items.Add(item);
			item = new MenuItem();
			item.Header = "Удалить задание";
			item.Click += new RoutedEventHandler(DelBtn_Click);
			if (TaskList.SelectedItem == null)
				item.IsEnabled = false;
			ctx.Items.Add(item);
			ctx.PlacementTarget = this;
			ctx.IsOpen = true;
			}

		/// <summary>
		/// Builds a new checkable menu with one item per TaskList column, checked while the header
		/// IsVisible, so it reflects what Header_Click collapsed.
		/// </summary>
		void GridViewColumnHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
			{
			ContextMenu ctx = new ContextMenu();
			GridView gv = (GridView)TaskList.View;
			for (int ii = 0; ii < gv.Columns.Count; ii++)
				{
				MenuItem item = new MenuItem();
				item.Header = ((GridViewColumnHeader)gv.Columns[ii].Header).Content;
				item.IsCheckable = true;
				item.Click += new RoutedEventHandler(Header_Click);
				if (((GridViewColumnHeader)gv.Columns[ii].Header).IsVisible)
					item.IsChecked = true;
				ctx.Items.Add(item);
				}
			ctx.PlacementTarget = this;
			ctx.IsOpen = true;
			}

		/// <summary>
		/// Same as Header_Click, for RunningList.
		/// </summary>
		private void RunningsHeader_Click(object sender, RoutedEventArgs e)
			{
			MenuItem header = (MenuItem)sender;
			GridView gv = (GridView)RunningList.View;
			for (int ii = 0; ii < gv.Columns.Count; ii++)
				{
				if (((GridViewColumnHeader)gv.Columns[ii].Header).Content.ToString() == header.Header.ToString())
					{
					GridViewColumn col = gv.Columns[ii];
					if (header.IsChecked)
						{
						col.Width = 100;
						((GridViewColumnHeader)gv.Columns[ii].Header).Visibility = Visibility.Visible;
						}
					else
						{
						col.Width = 0;
						((GridViewColumnHeader)gv.Columns[ii].Header).Visibility = Visibility.Collapsed;
						}
					return;
					}
				}
			}

		/// <summary>
		/// Same column menu as for TaskList, built from RunningList.
		/// </summary>
		void RunningsHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
			{
			ContextMenu ctx = new ContextMenu();
			GridView gv = (GridView)RunningList.View;
			for (int ii = 0; ii < gv.Columns.Count; ii++)
				{
				MenuItem item = new MenuItem();
				item.Header = ((GridViewColumnHeader)gv.Columns[ii].Header).Content;
				item.IsCheckable = true;
				item.Click += new RoutedEventHandler(RunningsHeader_Click);
				if (((GridViewColumnHeader)gv.Columns[ii].Header).IsVisible)
					item.IsChecked = true;
				ctx.Items.Add(item);
				}
			ctx.PlacementTarget = this;
			ctx.IsOpen = true;
			}

		/// <summary>
		/// Same as Header_Click, for ResultsList.
		/// </summary>
		private void ResultsHeader_Click(object sender, RoutedEventArgs e)
			{
			MenuItem header = (MenuItem)sender;
			GridView gv = (GridView)ResultsList.View;
			for (int ii = 0; ii < gv.Columns.Count; ii++)
				{
				if (((GridViewColumnHeader)gv.Columns[ii].Header).Content.ToString() == header.Header.ToString())
					{
					GridViewColumn col = gv.Columns[ii];
					if (header.IsChecked)
						{
						col.Width = 100;
						((GridViewColumnHeader)gv.Columns[ii].Header).Visibility = Visibility.Visible;
						}
					else
						{
						col.Width = 0;
						((GridViewColumnHeader)gv.Columns[ii].Header).Visibility = Visibility.Collapsed;
						}
					return;
					}
				}
			}

		/// <summary>
		/// Same column menu as for TaskList, built from ResultsList.
		/// </summary>
		void ResultsHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
			{
			ContextMenu ctx = new ContextMenu();
			GridView gv = (GridView)ResultsList.View;
			for (int ii = 0; ii < gv.Columns.Count; ii++)
				{
				MenuItem item = new MenuItem();
				item.Header = ((GridViewColumnHeader)gv.Columns[ii].Header).Content;
				item.IsCheckable = true;
				item.Click += new RoutedEventHandler(ResultsHeader_Click);
				if (((GridViewColumnHeader)gv.Columns[ii].Header).IsVisible)
					item.IsChecked = true;
				ctx.Items.Add(item);
				}
			ctx.PlacementTarget = this;
			ctx.IsOpen = true;
			}

		/// <summary>
		/// Reports the selection again on mouse up, so clicking a row that is already selected
		/// still reaches Main.TaskChoosen.
		/// </summary>
		private void TasksList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
			{
			TaskList_SelectionChanged(null, null);
			}
		}
	}
