/*
 * Shows a consumer list bound to a DataTable and lets the user sort it, hide columns, search it by
 * typing, add or delete consumers, print it and export it to Excel. Main must be assigned before
 * Init or any user action. Init links AddressConverter to Main.db and applies the first sort.
 * Picking a row passes the consumer id to Main.ConsumerChoosen, and the Add button fills
 * Main.PropertiesPane for a new entry. Printing and the Excel export both rebuild a report from
 * the visible columns, in on-screen order, under a header block chosen by the ShowType index (0
 * group, 1 consumers without a group, 2 all consumers).
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Data;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Documents;
using System.Linq;
using Loya.Dameer;

namespace RenvaTec
{
	/// <summary>
	/// Логика взаимодействия для ConsumersWnd.xaml
	/// </summary>
	public partial class ConsumersWnd : AvalonDock.DocumentContent
	{
		private const int xlDiagonalDown = 5;
		private const int xlDiagonalUp = 6;
		private const int xlEdgeLeft = 7;
		private const int xlContinuous = 1;
		private const int xlThin = 2;
		private const int xlEdgeTop = 8;
		private const int xlEdgeBottom = 9;
		private const int xlEdgeRight = 10;
		private const int xlInsideVertical = 11;
		private const int xlInsideHorizontal = 12;

		/// <summary>
		/// Owning main window. Only ShowType_SelectionChanged checks it for null; every other
		/// handler dereferences it directly.
		/// </summary>
		public MainWindow Main;
		public MyAddressConverter AddressConverter = new MyAddressConverter();
		/// <summary>
		/// Header currently sorted and its arrow adorner. Both are null until the first sort, and
		/// GridViewColumnHeader_Click always sets them together.
		/// </summary>
		GridViewColumnHeader _CurSortCol = null;
		SortAdorner _CurAdorner = null;

		// функции возможности поиска при печати списка потребителей
		string SearchString="";
		long LastKey = DateTime.Now.Ticks;
		DataRowView SearchTarget=null;

		public ConsumersWnd()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Passes the first column's header to the click handler so the list starts sorted
		/// ascending by that column's Tag field. The header must be a GridViewColumnHeader with a
		/// string Tag. It always returns true.
		/// </summary>
		public bool Init()
		{
			GridView gv = (GridView)ConsumersList.View;
			AddressConverter.db = Main.db;
			this.GridViewColumnHeader_Click(gv.Columns[0].Header, null);
			return true;
		}
		private void DocumentContent_Loaded(object sender, RoutedEventArgs e)
		{

		}

		/// <summary>
		/// A -1 index (cleared selection) and a null Main are ignored; the second covers events
		/// raised before the owner assigns Main. Index 0 reloads whatever Main.LastGroup holds.
		/// </summary>
		public void ShowType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (ShowType.SelectedIndex == -1)
				return;

			if (Main == null)
				return;

			switch (ShowType.SelectedIndex)
			{
				case 0:
					Main.ShowGroupConsumers(Main.LastGroup);
					break;
				case 1: // группа - без группы
					Main.ShowNoGroupConsumers();
					break;
				case 2: // группа - все
					Main.ShowAllConsumers();
					break;
			}
		}

        // обработка даблклика или энтера при выборе потребителя в списке
        private void ConsumersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// ConsumersList_PreviewMouseLeftButtonUp also calls this with null arguments, so
			// clicking an already selected row notifies Main again. The "id" column is read as
			// text and parsed to int.
			if (ConsumersList.SelectedItem == null)
				return;

            if (ConsumersList.DataContext == null)// в некоторой ситуации список выбирается, потом сразу происходит сброс выбора
                return;

			DataRow dr = ((DataRowView)ConsumersList.SelectedItem).Row;
			Main.ConsumerChoosen(Int32.Parse(dr["id"].ToString()));
		}

		// сортирует по заголовку, по которому был клик
		private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
		{
			// Sender must be a GridViewColumnHeader whose Tag names the field to sort by. Clicking
			// the same header toggles the direction: first click ascending, second descending,
			// third ascending again. Clicking a different header always starts at ascending.
			GridViewColumnHeader column = sender as GridViewColumnHeader;
			string field = column.Tag as string;
			if (_CurSortCol != null)
			{
				// The previous arrow and sort are removed first, so at most one SortDescription
				// and one arrow exist at any time.
				AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
				ConsumersList.Items.SortDescriptions.Clear();
			}

			ListSortDirection newDir = ListSortDirection.Ascending;
			if (_CurSortCol == column && _CurAdorner.Direction == newDir)
				newDir = ListSortDirection.Descending;

			_CurSortCol = column;
			_CurAdorner = new SortAdorner(_CurSortCol, newDir);
			// The adorner layer is null while the header is not yet in a visual tree. The arrow is
			// then skipped, but the sort below still applies.
			System.Windows.Documents.AdornerLayer myLayer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(_CurSortCol);
			if (myLayer != null)
				myLayer.Add(_CurAdorner);

			ConsumersList.Items.SortDescriptions.Add(new SortDescription(field, newDir));
		}

		/// <summary>
		/// Switches the properties pane to new-consumer mode. LastConsumer becomes 0 and New is
		/// set. Every column of MainGrid is collapsed and only column 4 is shown at star width, so
		/// the grid needs at least five column definitions. The text fields are cleared and the
		/// address Tag is set to 0.
		/// </summary>
		private void AddBtn_Click(object sender, RoutedEventArgs e)
		{
			Main.LastConsumer = 0;
			Main.PropertiesPane.New = true;
			for (int i = 0; i < Main.PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
				Main.PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
			Main.PropertiesPane.MainGrid.ColumnDefinitions[4].Width = new GridLength(1, GridUnitType.Star);
			Main.PropertiesPane.ConsumerShowName.Content = "Новый потребитель";
			Main.PropertiesPane.ConsmerNameEdt.Text = "";
			Main.PropertiesPane.ConsumerAddressEdt.Text = "";
			Main.PropertiesPane.ConsumerAddressEdt.Tag = 0;
			Main.PropertiesPane.ConsumerAddressCommentEdt.Text = "";
			Main.PropertiesPane.ConsmerContactEdt.Text = "";
			Main.PropertiesPane.ConsmerAccountEdt.Text = "";
			Main.PropertiesPane.ConsmerPhoneEdt.Text = "";
			Main.PropertiesPane.ConsmerEMailEdt.Text = "";
			Main.PropertiesPane.ConsmerFaxEdt.Text = "";
				
			Main.PropertiesPane.PlusGroups.Clear();
			Main.PropertiesPane.MinusGroups.Clear();

			// все пересечения групп по умолчанию выбираем
			for (int i = 0; i < Main.PropertiesPane.ConsumerGroupList.Items.Count; i++)
			{
				// Each item's Tag must hold a boxed int, or the cast throws InvalidCastException.
				ListBoxItem lbi = (ListBoxItem)Main.PropertiesPane.ConsumerGroupList.Items[i];
				int GrId = (int)lbi.Tag;
				Main.PropertiesPane.PlusGroups.Add(GrId);
			}
		}

		/// <summary>
		/// Steps run in this order: require a selection, read the Consumer row to get its
		/// Address_id, check the object and group delete rights, confirm, log the event, delete the
		/// Consumer row, and only if that succeeds remove its Element links. The local row is
		/// dropped last.
		/// </summary>
		private void DelBtn_Click(object sender, RoutedEventArgs e)
		{
			if (ConsumersList.SelectedItem == null)
			{
				MessageBox.Show("Не выбран удаляемый элемент", "Внимание");
				return;
			}

			DataRow dr = ((DataRowView)ConsumersList.SelectedItem).Row;

			// The Consumer row is fetched only to get Address_id for the group-rights check that
			// follows.
			DataTable dt = Main.db.Query("select * from \"Consumer\" where \"id\"=" + dr["id"]);

			if (!Main.HaveARightOnObject("rDelete", Main.MyUserId, Main.MyUserRoleId, 0, Int32.Parse(dr["id"].ToString()), true))
				return;
			if (!Main.HaveARightOnGroup("rDelete", Main.MyUserId, Main.MyUserRoleId, Int32.Parse(dt.Rows[0]["Address_id"].ToString()), true))
				return;

			if (MessageBox.Show("Вы действительно хотите удалить потребителя " + dr["Name"] + "?", "Удаление",
				MessageBoxButton.YesNo) == MessageBoxResult.Yes)
			{
				Main.UserEvent(Main.MyUserId, "Удаление потребителя " + dr["Name"]);// пишем события
				// Silent is on only for the Consumer delete. A non-empty Errors collection
				// afterwards counts as failure: a message is shown and no Element, Group_Element
				// or ACE rows are touched. Silent is reset on both paths.
				Main.db.Silent = true;
				Main.db.Query("DELETE FROM \"Consumer\" WHERE \"id\"=" + dr["id"]);
				if (Main.db.Errors.Count != 0)
				{
					Main.db.Silent = false;
					MessageBox.Show("Не удалось удалить выбранного потребителя, возможно с ним связаны счетчики",
						"Внимание", MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}
				Main.db.Silent = false;
				// достаем ID элемента, нужно его удалить из всех дочерних таблиц
				DataTable dtELementsID = Main.db.Query("SELECT * FROM \"Element\" WHERE \"Type\"=0 AND \"Object_id\"=" + dr["id"]);
				if (dtELementsID != null)
				{
					// Only the first Element row with Type 0 for this consumer is handled. Its
					// Group_Element and ACE rows are deleted before the Element row itself.
					if (dtELementsID.Rows.Count > 0)
					{
						Main.db.Query("DELETE FROM \"Group_Element\" WHERE \"Element_id\"=" + dtELementsID.Rows[0]["id"]);
						Main.db.Query("DELETE FROM \"ACE\" WHERE \"Element_id\"=" + dtELementsID.Rows[0]["id"]);
						Main.db.Query("DELETE FROM \"Element\" WHERE \"id\"=" + dtELementsID.Rows[0]["id"]);
					}
				}
				// Removing the row from the bound DataTable updates the list without another
				// query. DataContext must be that DataTable.
				DataTable dtConsumers = (DataTable)ConsumersList.DataContext;
				dtConsumers.Rows.Remove(dr);
				// Collapses every pane column so the deleted consumer's properties are no longer
				// shown.
				for (int i = 0; i < Main.PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
					Main.PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
			}
		}


		/// <summary>
		/// Finds the column whose header text equals the menu item text; only the first match is
		/// changed. Checked gives the column width 100 and a visible header, unchecked gives width
		/// 0 and a hidden header. A column shown again always gets width 100, not its earlier
		/// width.
		/// </summary>
		private void Header_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Controls.MenuItem mi = (System.Windows.Controls.MenuItem)sender;
			GridView gv = (GridView)ConsumersList.View;
			for (int i = 0; i < gv.Columns.Count; i++)
				if (((GridViewColumnHeader)gv.Columns[i].Header).Content.ToString() == mi.Header.ToString())
				{
					GridViewColumn gvc= gv.Columns[i];
					if (mi.IsChecked)
					{
						gvc.Width = 100;
						((GridViewColumnHeader)gv.Columns[i].Header).Visibility = Visibility.Visible;
					}
					else
					{
						gvc.Width = 0;
						((GridViewColumnHeader)gv.Columns[i].Header).Visibility = Visibility.Hidden;
					}
					break;
				}
		}

		// показывает контекстное меню при щелчке на заголовоке таблицы
		protected void ItemRightClick(object sender, MouseButtonEventArgs e)
		{
			// The menu is rebuilt on every click. Both items reuse the toolbar button handlers,
			// and Delete is disabled when nothing is selected.
			ContextMenu cm = new ContextMenu();
			System.Windows.Controls.MenuItem mi = new System.Windows.Controls.MenuItem();
			mi.Header = "Добавить потребителя";
			mi.Click += AddBtn_Click;
			cm.Items.Add(mi);
			mi = new System.Windows.Controls.MenuItem();
			mi.Header = "Удалить потребителя";
			mi.Click += DelBtn_Click;
			if (ConsumersList.SelectedItem == null)
				mi.IsEnabled = false;
			cm.Items.Add(mi);

			cm.PlacementTarget = this;
			cm.IsOpen = true;
		}
		private void GridViewColumnHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Adds one checkable item per column, checked when that header is currently visible.
			// Header_Click later matches items back to columns by comparing header text.
			ContextMenu cm = new ContextMenu();
			GridView gv = (GridView)ConsumersList.View;
			for (int i = 0; i < gv.Columns.Count; i++)
			{
				System.Windows.Controls.MenuItem mi = new System.Windows.Controls.MenuItem();
				mi.Header = ((GridViewColumnHeader)gv.Columns[i].Header).Content;
				mi.IsCheckable = true;
				mi.Click += Header_Click;
				if(((GridViewColumnHeader)gv.Columns[i].Header).IsVisible)
					mi.IsChecked = true;
				cm.Items.Add(mi);
			}
			cm.PlacementTarget = this;
			cm.IsOpen = true;
		}

		/// <summary>
		/// Appends a cell holding one paragraph with one Run to row Row of the first row group. The
		/// row must already exist or the index throws. The cell is returned so callers can style it
		/// through Blocks.FirstBlock.
		/// </summary>
		TableCell AddCell(Table table, int Row, string Text)
		{
			Paragraph PStyle;

			TableCell TCell = new TableCell();
			PStyle = new Paragraph();
			Run Title = new Run(Text);
			PStyle.Inlines.Add(Title);
			TCell.Blocks.Add(PStyle);
			table.RowGroups[0].Rows[Row].Cells.Add(TCell);
			return TCell;
		}
		private void PrintBtn_Click(object sender, RoutedEventArgs e)
		{
			// Builds a FlowDocument with a borderless two-column info table and a bordered data
			// table, sizes it to the printer's printable area, and shows it modally in
			// TablePrintWnd.
			TablePrintWnd tpWnd = new TablePrintWnd();
			FlowDocument myFD = new FlowDocument();
			tpWnd.DocReader.Document = myFD;
			tpWnd.DocReader.IsPrintEnabled = true;
			Table ReportTable, MainTable;
			TableColumn tc1, tc2;
			Paragraph p;
			TableCell cell;
			Run myr;
			int TableRow;
			DateTime MyTime;
			StringBuilder MyStr;

			int iShType = ShowType.SelectedIndex;
			// Group mode with LastGroup 0 means no group is chosen, so no report is made.
			// ExcelBtn_Click applies the same check.
			if (iShType == 0 && Main.LastGroup ==0)
			{
                MessageBox.Show("Группа не выбрана");
				return;
			}
			
			ReportTable = new Table();
			ReportTable.FontSize = 12;
			ReportTable.FontFamily = new System.Windows.Media.FontFamily("Seqoe UI");
			ReportTable.CellSpacing = 5;
			ReportTable.BorderThickness = new Thickness(0);
			ReportTable.TextAlignment = TextAlignment.Left;

			tc1 = new TableColumn();
			tc1.Width = new GridLength(200, GridUnitType.Pixel);
			ReportTable.Columns.Add(tc1);
			tc2 = new TableColumn();
			tc2.Width = new GridLength(500, GridUnitType.Pixel);
			ReportTable.Columns.Add(tc2);

			ReportTable.RowGroups.Add(new TableRowGroup());
			// Each row is added before AddCell writes into it. Trace: row 0 holds the title and
			// row 1 stays blank. The mode line goes in row 2, the time in row 3 and the user in
			// row 4, and rows 5 and 6 stay empty as spacing.
			ReportTable.RowGroups[0].Rows.Add(new TableRow());

			// добавляем заголовок
			cell = new TableCell();
			p = new Paragraph();
			myr = new Run("Список потребителей");
			myr.FontSize = 14;
			myr.FontWeight = FontWeights.Bold;
			p.Inlines.Add(myr);
			cell.Blocks.Add(p);
			ReportTable.RowGroups[0].Rows[0].Cells.Add(cell);
			TableRow = 2;

			ReportTable.RowGroups[0].Rows.Add(new TableRow());
			ReportTable.RowGroups[0].Rows.Add(new TableRow());
			// информация из главного окна
			switch (iShType)
			{	// группа
				case 0:
					AddCell(ReportTable, TableRow, "Группа:");
					// Main.g_gnc.Convert is called like an IValueConverter with the group id, and
					// the text of its result is printed.
					AddCell(ReportTable, TableRow, Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString());
					TableRow++;
					ReportTable.RowGroups[0].Rows.Add(new TableRow());
					break;
				// Потребители не входящие в группы
				case 1: 
					AddCell(ReportTable, TableRow, "Потребители, не входящие ни в одну группу");
					TableRow++;
					ReportTable.RowGroups[0].Rows.Add(new TableRow());
					break;
				// Все потребители
				case 2: 
					AddCell(ReportTable, TableRow, "Все потребители");
					TableRow++;
					ReportTable.RowGroups[0].Rows.Add(new TableRow());
					break;
			}
			// Формирование даты времени и пользователя
			MyTime = DateTime.Now;
			MyStr = new StringBuilder();
			MyTime = DateTime.Now;
			MyStr = new StringBuilder();
			// Produces day.month.year hours:minutes:seconds with two-digit fields and a 24-hour
			// clock.
			MyStr.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", MyTime);

			AddCell(ReportTable, TableRow, "Время формирования:");
			AddCell(ReportTable, TableRow, MyStr.ToString());
			TableRow++;
			ReportTable.RowGroups[0].Rows.Add(new TableRow());
			AddCell(ReportTable, TableRow, "Пользователь:");
			// The user shown is the ServerUserName application setting, not Main.MyUserId.
			AddCell(ReportTable, TableRow, RenvaTec.Properties.Settings.Default.ServerUserName);
			TableRow++;
			TableRow++;
			ReportTable.RowGroups[0].Rows.Add(new TableRow());
			ReportTable.RowGroups[0].Rows.Add(new TableRow());

			myFD.Blocks.Add(ReportTable);

			// основная таблица-таблица печати
			MainTable = new Table();
			MainTable.FontSize = 12;
			MainTable.FontFamily = new System.Windows.Media.FontFamily("Seqoe UI");
			MainTable.CellSpacing = 0;
			MainTable.BorderThickness = new Thickness(1);
			MainTable.BorderBrush = Brushes.Black;
			MainTable.RowGroups.Add(new TableRowGroup());

			StringBuilder strb = new StringBuilder();
			GridView gv = null;
			double Total = 0.0;
			int ColumnCount = 0;

			gv = (GridView)ConsumersList.View;
			ColumnCount = gv.Columns.Count;
			int ItemsCount = ConsumersList.Items.Count;
			int iCols = gv.Columns.Count;
			// Builds the table column by column. Each visible column gets a TableColumn 2 px wider
			// than its header's ActualWidth, a header cell in row 0, and one cell per list item in
			// rows 1 to N. Example with 3 items, A visible, B hidden and C visible: row 0 holds A
			// and C, and rows 1 to 3 hold their values.
			for (int i = 0; i < iCols; i++)
			{
				string ColumnName = "";
				bool isvisible = false;
				int ItemsCount2 = 0;
				string FieldName = "";
				double Widht = 100;
				ColumnName = ((GridViewColumnHeader)gv.Columns[i].Header).Content.ToString();
				// Visibility comes from the header's IsVisible, which Header_Click drives by
				// hiding or showing the header.
				isvisible = ((GridViewColumnHeader)gv.Columns[i].Header).IsVisible;
				Widht = ((GridViewColumnHeader)gv.Columns[i].Header).ActualWidth;
				ItemsCount2 = ConsumersList.Items.Count;
				// The field to print is the DisplayMemberBinding path. Columns without one keep
				// FieldName empty.
				if (gv.Columns[i].DisplayMemberBinding != null)
					FieldName = ((Binding)gv.Columns[i].DisplayMemberBinding).Path.Path;
				if (isvisible)
				{

					TableColumn tc = new TableColumn();
					tc.Width = new GridLength(Widht+2, GridUnitType.Pixel);
					MainTable.Columns.Add(tc);
					if (MainTable.RowGroups[0].Rows.Count == 0)
						MainTable.RowGroups[0].Rows.Add(new TableRow());

					cell = AddCell(MainTable, 0, ColumnName);
					cell.BorderThickness = new Thickness(1);
					cell.BorderBrush = Brushes.Black;
					cell.Background = Brushes.LightGray;
					cell.TextAlignment = TextAlignment.Center;
					((Paragraph)cell.Blocks.FirstBlock).Padding = new Thickness(1);

					for (int j = 0; j < ItemsCount2; j++)
					{
						// только что добавилась ячейка из заголовка
						if (MainTable.RowGroups[0].Rows.Count <= j + 1)
							MainTable.RowGroups[0].Rows.Add(new TableRow());

						string ss = "";
						// Items are read in the view's current sort order, so the printout matches
						// the screen.
						ss = ((DataRowView)ConsumersList.Items[j])[FieldName].ToString();
						cell = AddCell(MainTable, j + 1, ss);
						cell.BorderBrush = Brushes.Black;
						cell.BorderThickness = new Thickness(1);
						cell.TextAlignment = TextAlignment.Right;
						((Paragraph)cell.Blocks.FirstBlock).Padding = new Thickness(1);
						Total++;
					}
				}
			}


			myFD.Blocks.Add(MainTable);

			// The PrintDialog is never shown; it only supplies the default printer's printable
			// area. One fixed column of page width makes the viewer lay the content out as printed
			// pages.
			PrintDialog pd = new PrintDialog();
			myFD.PageHeight = pd.PrintableAreaHeight;
			myFD.PageWidth = pd.PrintableAreaWidth;
			myFD.ColumnWidth = pd.PrintableAreaWidth;
			myFD.IsColumnWidthFlexible = false;

			tpWnd.ShowDialog();
		}

		/// <summary>
		/// Runs on the worker thread started by ExcelBtn_Click, with the progress window as its
		/// argument. Every read of a WPF control goes through Dispatcher.Invoke, while epw is
		/// called directly. On cancel or an exception Excel is made visible without saving.
		/// Otherwise the workbook is formatted, saved under ReportsDir and then shown.
		/// </summary>
		private void ExcelExport(object obj)
		{
			ExportProgressWnd epw = (ExportProgressWnd)obj;

			// Create a instance of Excel.
			Microsoft.Office.Interop.Excel.Application excelApp = null;
			try
			{
				excelApp = new Microsoft.Office.Interop.Excel.Application();
			}
			catch(Exception)
			{
				excelApp = null;
			}
			// If Excel cannot be created, the error goes to the progress window and the thread
			// ends.
			if (excelApp == null)
			{
				epw.SetError("Не удалось создать экземпляр Excel, возможно это приложение не установлено.");
				return;
			}

			Workbook excelWorkbook = null;
			try
			{
				// Cteate a new bookof excel.
				excelApp.SheetsInNewWorkbook = 3;
				excelWorkbook = excelApp.Workbooks.Add(Type.Missing);
				Microsoft.Office.Interop.Excel.Worksheet excelWorksheet = excelWorkbook.Worksheets[1];

				// осуществляем заголовок
				Microsoft.Office.Interop.Excel.Range aRange = excelWorksheet.Range["B2", "B2"];
				aRange.Value2 = "Список потребителей";
				aRange.Font.Size = 14;
				aRange.Font.Bold = true;
				// Row 2 holds the title and row 3 stays blank, so the mode line goes in row 4.
				int TableRow= 4;

				int ShowType_SelectedIndex=0;
				// The ShowType index is copied on the UI thread because the worker cannot read the
				// control itself.
				Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate(){ShowType_SelectedIndex = ShowType.SelectedIndex;}));
				switch (ShowType_SelectedIndex)
				{	// группа
					case 0:
						aRange = excelWorksheet.Range["B" + TableRow, "B" + TableRow];
						aRange.Value2 = "Группа:";

						aRange = excelWorksheet.Range["C" + TableRow, "C" + TableRow];
						aRange.Value2 = Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString();
						TableRow++;
						break;
					// Потребители не входящие в группы
					case 1:
						aRange = excelWorksheet.Range["B" + TableRow, "B" + TableRow];
						aRange.Value2 = "Потребители, не входящие ни в одну группу";
						TableRow++;
						break;
					// Все потребители
					case 2:
						aRange = excelWorksheet.Range["B" + TableRow, "B" + TableRow];
						aRange.Value2 = "Все потребители";
						TableRow++;
						break;
				}

				// Формирование даты времени и пользователя
				DateTime MyTime = DateTime.Now;
				StringBuilder MyStr = new StringBuilder();
				MyTime = DateTime.Now;
				MyStr = new StringBuilder();
				MyStr.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", MyTime);

				aRange = excelWorksheet.Range["B" + TableRow, "B" + TableRow];
				aRange.Value2 = "Время формирования:";
				aRange = excelWorksheet.Range["C" + TableRow, "C" + TableRow];
				aRange.Value2 = MyStr.ToString();
				TableRow++;
				aRange = excelWorksheet.Range["B" + TableRow, "B" + TableRow];
				aRange.Value2 = "Пользователь:";
				aRange = excelWorksheet.Range["C" + TableRow, "C" + TableRow];
				aRange.Value2 = RenvaTec.Properties.Settings.Default.ServerUserName;

				TableRow++;
				// The double increment leaves a blank row. With the mode line in row 4, the time
				// goes in row 5, the user in row 6 and the column headers in row 8.
				TableRow++;
				StringBuilder strb = new StringBuilder();
				GridView gv = null;
				double Total = 0.0;
				int ColumnCount = 0;
				int RowsCount = 0;
				double j1 = 0;

				// Total is the number of columns times the number of items, and serves as the
				// progress denominator. Example: 5 columns and 40 items give 200, so after 50
				// cells written the bar shows 25.
				Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate() {
					gv = (GridView)ConsumersList.View;
					Total = gv.Columns.Count * ConsumersList.Items.Count;
					ColumnCount = gv.Columns.Count;
					RowsCount = ConsumersList.Items.Count;
				}));
				int i = 0;
				int j2 = 0;
				// Cancel is checked per column and per cell, so the export stops within one cell
				// of a cancel.
				while (i < ColumnCount && !epw.IsCanceled)
				{
					string ColumnName = "";
					bool isvisible=false;
					int ItemsCount = 0;
					string FieldName = "";
					// Invoke is synchronous, so the delegate reads the current i and the locals
					// are set before the code below uses them.
					Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate() {
						ColumnName = ((GridViewColumnHeader)gv.Columns[i].Header).Content.ToString();
						isvisible = ((GridViewColumnHeader)gv.Columns[i].Header).IsVisible;
						ItemsCount = ConsumersList.Items.Count;
						if (gv.Columns[i].DisplayMemberBinding!=null)
							FieldName = ((Binding)gv.Columns[i].DisplayMemberBinding).Path.Path;
					});
					if (isvisible)
					{
						// выводим название колонки
						strb.Clear();
						// j2 counts only the columns already written, so (char)(66 + j2) gives B,
						// C, D and so on, with no gaps for hidden columns. Example: j2=2 and
						// TableRow 8 give "D8".
						strb.AppendFormat("{0}{1:D}", (char)(66 + j2), TableRow);
						aRange = excelWorksheet.Range[strb.ToString(), strb.ToString()];
						aRange.HorizontalAlignment = Constants.xlCenter;
						aRange.VerticalAlignment = Constants.xlCenter;
						aRange.Value2 = ColumnName;

						int j = 0;
						while (j < ItemsCount && !epw.IsCanceled)
						{
							string Value = "";
							Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate() {
								Value = ((DataRowView)ConsumersList.Items[j])[FieldName].ToString();
							});

							strb.Clear();
							// Item j goes in row TableRow + j + 1, directly below its header.
							strb.AppendFormat("{0}{1:D}", (char)(66 + j2), TableRow + j + 1);
							aRange = excelWorksheet.Range[strb.ToString(), strb.ToString()];
							// Text format is set before the value, so strings such as 007 stay
							// text and are not converted to numbers.
							aRange.NumberFormat = "@";
							aRange.HorizontalAlignment = Constants.xlRight;
							aRange.VerticalAlignment = Constants.xlCenter;
							aRange.Value2 = Value;
							j1++;
							epw.SetValue((int)(j1 / Total * 100.0));
							j++;
						}
						aRange.EntireColumn.AutoFit();
						j2++;
					}
					i++;
				}

				// обработка отмены формирования отчета
				if (epw.IsCanceled)
				{
					// On cancel the window is completed and Excel is shown with the partial sheet.
					// It is not saved and ReportsCount is unchanged.
					epw.SetOK();
					excelApp.Visible = true;
					return;
				}

				strb.Clear();
				// The last written column is 66 + j2 - 1. Example: three visible columns give "D",
				// so B8:D8 gets the solid header fill.
				strb.AppendFormat("{0}{1:D}", (char)(66 + j2 - 1), TableRow);
				aRange = excelWorksheet.Range["B" + TableRow, strb.ToString()];
				aRange.Interior.Pattern = XlPattern.xlPatternSolid;
				aRange.Interior.PatternColorIndex = Constants.xlAutomatic;
				aRange.Interior.Color = 14211288;
				// оформяем рамками
				strb.Clear();
				// The bordered range covers the header row plus RowsCount data rows. With 40 items
				// and headers in row 8 it is B8:D48, and every edge and inside line is thin and
				// continuous.
				strb.AppendFormat("{0}{1:D}", (char)(66 + j2 - 1), TableRow + RowsCount);
				aRange = excelWorksheet.Range["B" + TableRow, strb.ToString()];
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlDiagonalDown].LineStyle = Microsoft.Office.Interop.Excel.Constants.xlNone;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlDiagonalUp].LineStyle = Microsoft.Office.Interop.Excel.Constants.xlNone;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].LineStyle = xlContinuous;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].ColorIndex = 0;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].LineStyle = xlContinuous;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].ColorIndex = 0;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].LineStyle = xlContinuous;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].ColorIndex = 0;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].LineStyle = xlContinuous;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].ColorIndex = 0;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].LineStyle = xlContinuous;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].ColorIndex = 0;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].LineStyle = xlContinuous;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].ColorIndex = 0;
				aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
			}
			catch (Exception error)
			{
				// Any COM or other error is reported in the progress window, and Excel is shown as
				// it stands without saving.
				epw.SetError(error.Message);
				excelApp.Visible = true;
				return;
			}
			// The progress window completes before saving, so a failed save does not affect it.
			epw.SetOK();
			// После того как мы вывели данные на лист
			// пытаемся сохранить книжку excel.
			StringBuilder timestr = new StringBuilder();
			// A backslash is added only if ReportsDir lacks one. The name is then
			// day_month_year_report_N with N = ReportsCount, and the counter grows once per export
			// that reaches this point.
			if (Main.ReportsDir[Main.ReportsDir.Length-1] == '\\')
				timestr.AppendFormat("{0:S}{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
			else
				timestr.AppendFormat("{0:S}\\{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
			Main.ReportsCount++;

			// Сохраняем нашу книгу
			try
			{
				// Save errors are ignored; Excel is still made visible, so the user can save the
				// book by hand.
				excelWorkbook.SaveAs(timestr.ToString(), // Имя файла полное
									Missing.Value, // В Перечне не указано
									Missing.Value, // Пароль
									Missing.Value, // Также пароль
									Missing.Value, // Использовать обычновенно
									Missing.Value, // Чаще игнорить
									XlSaveAsAccessMode.xlNoChange, // В новом файле не добавлять в список последнего
									Missing.Value, // Не требуется
									Missing.Value, // Не требуется
									Missing.Value, // Не требуется
									Missing.Value, // Не требуется
									Missing.Value); // Не требуется
			}
			catch(Exception)
			{
			}
			excelApp.Visible = true;
		}

		/// <summary>
		/// Repeats the group check, then starts the export thread with epw as its argument.
		/// ShowDialog keeps the UI dispatcher pumping, which lets the worker's Dispatcher.Invoke
		/// calls run while the dialog is open.
		/// </summary>
		private void ExcelBtn_Click(object sender, RoutedEventArgs e)
		{
			int iShType = ShowType.SelectedIndex;
			if (iShType == 0 && Main.LastGroup == 0)
			{
				MessageBox.Show("Группа не выбрана");
				return;
			}
			ExportProgressWnd epw = new ExportProgressWnd();
			epw.Owner = Main;
			Thread formThread = new Thread(ExcelExport);
			formThread.Start(epw);
			epw.ShowDialog();
		}

		private void ConsumersList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Null arguments are fine because ConsumersList_SelectionChanged never reads them.
			ConsumersList_SelectionChanged(null, null);
		}
		private void ConsumersList_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// A gap of at least 20000000 ticks (2 seconds) starts a new search string; a shorter
			// gap appends to it. Example: typing "a" then "b" within 2 seconds searches "ab", but
			// a 3-second pause before "c" searches "c".
			DateTime time1 = DateTime.Now;
			if ((time1.Ticks - LastKey) >= 20000000)
				SearchString = e.Text;
			else
				SearchString += e.Text;
			for (int i = 0; i < ConsumersList.Items.Count; i++)
			{
				DataRowView drv = (DataRowView)ConsumersList.Items[i];
				// Matching is a case-sensitive substring test on Name, and the first match in view
				// order wins. Setting SelectedItem raises SelectionChanged, which also notifies
				// Main of the consumer.
				if (drv["Name"].ToString().Contains(SearchString))
				{
					ConsumersList.SelectedItem= ConsumersList.Items[i];
					ConsumersList.ScrollIntoView(ConsumersList.Items[i]);
					this.SearchTarget = drv;
					break;
				}
			}
			LastKey = DateTime.Now.Ticks;
		}

		/// <summary>
		/// F3 selects the next row after SearchTarget whose Name contains SearchString, or the
		/// first such row when there is no target. It does not wrap, so nothing changes past the
		/// last match. An empty SearchString matches every name, so F3 then moves to the next row.
		/// </summary>
		private void ConsumersList_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.F3)
			{
				e.Handled = true;
				bool FindFlag = false;
				if (SearchTarget == null)
					FindFlag = true;
				for (int i = 0; i < ConsumersList.Items.Count; i++)
				{
					DataRowView drv = (DataRowView)ConsumersList.Items[i];
					if (FindFlag && drv["Name"].ToString().Contains(SearchString))
					{
						ConsumersList.SelectedItem = ConsumersList.Items[i];
						ConsumersList.ScrollIntoView(ConsumersList.Items[i]);
						this.SearchTarget = drv;
						break;
					}
					// This test comes after the match test, so the current target is not matched
					// again and the search resumes with the row after it.
					if (drv ==this.SearchTarget)
						FindFlag = true;
				}
			}
		}

		private void Grid_Loaded(object sender, RoutedEventArgs e)
		{
		}

        private void DocumentContent_Loaded_1(object sender, RoutedEventArgs e)
        {

        }
    }
}
