/*
 * Edits a controller, a group or a task, one at a time, depending on which column of MainGrid the
 * main window opens, and saves each change through Main.db queries. The handlers read the selected
 * record from Main.LastController, Main.LastGroup and Main.LastTask, log through Main.UserEvent
 * and refresh the lists in the main window. Applying a task first inserts or updates its Task row,
 * then writes the action's parameter rows keyed by the task id through WriteRow. Channel settings
 * live in PropsBag objects, which PropertyPanel rows edit through two-way bindings, and ConfigRow
 * turns them into c_/b_ column pairs. Main must be set before any button is used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SelteTor.Dialogs;

namespace SelteTor
{
	/// <summary>
	/// Properties pane. MainGrid columns: 0 - controller, 1 - group, 3 - task; the main window
	/// opens the one it needs and narrows the others to zero.
	/// </summary>
	public partial class PropertiesWnd : AvalonDock.DockableContent
	{
		/// <summary>
		/// Every handler dereferences Main; only MyStateChanged tolerates it being null.
		/// </summary>
		public MainWindow Main;
		// The task is new: "Применить" adds it instead of changing Main.LastTask
		public bool New = false;

		// Channel parameters: the controller's current configuration or the configuration of a write task
		public DATAProps SD1DATAprops = new DATAProps();
		/// <summary>
		/// Each bag is attached to its PropertyPanel in the constructor and stays the same object,
		/// so values typed in the panels land here and TaskApplyBtn_Click reads them back.
		/// </summary>
		public SD1MIProps SD1MIprops = new SD1MIProps();
		public SMSProps SD1SMSprops = new SMSProps();
		public USARTProps SD1USARTprops = new USARTProps();
		public DATAProps SD2DATAprops = new DATAProps();
		public SD2MIProps SD2MIprops = new SD2MIProps();
		public SMSProps SD2SMSprops = new SMSProps();
		public TRANSITProps SD2TRANSITprops = new TRANSITProps();

		// RS-485 parity and stop bit codes are indexes into these lists
		static readonly String[] Parity = { "нет", "нечет", "чет" };
		/// <summary>
		/// Index 1 means "1.5", so StringToCode turns "1.5" into code "1" and "2" into code "2".
		/// </summary>
		static readonly String[] Stopbits = { "1", "1.5", "2" };
		/// <summary>
		/// Used both as display text and as a marker: ConfigRow writes a value equal to it as
		/// unknown (b_ = 0), and StringToCode and Delta return it when they fail.
		/// </summary>
		const String Unknown = "не известно";

		public PropertiesWnd()
		{
			// Must run first: it creates CtrModelCombo and the property panels that the lines
			// below use.
			InitializeComponent();
			// Keeps the View menu check mark in step with whether the pane is hidden.
			this.StateChanged += new RoutedEventHandler(MyStateChanged);

			// Controller models: all known device types, Tag is the type code
			DraneNex.DeviceTypeConverter dtc = new DraneNex.DeviceTypeConverter();
			// Tries every type code from 0 to 101 and keeps only the codes the converter names, so
			// the combo can have gaps in its Tag values.
			for (Int32 i = 0; i <= 101; i++)
			{
				String name = (String)dtc.Convert(i, null, null, null);
				if (name != "Неизвестно")
					CtrModelCombo.Items.Add(new ComboBoxItem() { Content = name, Tag = i });
			}

			// Each assignment makes the panel build one bound text box per property of the bag.
			SD1MIPP.SelectedObject = SD1MIprops;
			SD1DATAPP.SelectedObject = SD1DATAprops;
			SD1SMSPP.SelectedObject = SD1SMSprops;
			SD1USARTPP.SelectedObject = SD1USARTprops;
			SD2MIPP.SelectedObject = SD2MIprops;
			SD2DATAPP.SelectedObject = SD2DATAprops;
			SD2SMSPP.SelectedObject = SD2SMSprops;
			SD2TRANSITPP.SelectedObject = SD2TRANSITprops;
		}

		public void MyStateChanged(Object sender, RoutedEventArgs e)
		{
			// Main is null until the main window assigns it, and state changes can arrive before
			// that.
			if (Main == null)
				return;

			Main.View_Properties.IsChecked = (State != AvalonDock.DockableContentState.Hidden);
		}

		/// <summary>
		/// For example, "1" gives "нечет"; a code that is not a number, or is out of range like
		/// "3", gives the unknown text.
		/// </summary>
		public String USARTParityToString(String Code)
		{
			return CodeToString(Parity, Code);
		}

		public String USARStopbitsToString(String Code)
		{
			return CodeToString(Stopbits, Code);
		}

		/// <summary>
		/// TryParse rejects non-numeric text, and the range check keeps the index inside Names.
		/// </summary>
		private static String CodeToString(String[] Names, String Code)
		{
			Int32 i;
			return (Int32.TryParse(Code, out i) && i >= 0 && i < Names.Length) ? Names[i] : Unknown;
		}

		/// <summary>
		/// Needs an exact match with a list entry; for example, "чет" gives "2", while any other
		/// text gives the unknown text, which ConfigRow then stores as b_ = 0.
		/// </summary>
		private static String StringToCode(String[] Names, String Text)
		{
			Int32 i = Array.IndexOf(Names, Text);
			return (i < 0) ? Unknown : i.ToString();
		}

		/// <summary>
		/// A value from a configuration write table: when its b_ flag is 0 the value is unknown.
		/// </summary>
		public String WTDBToString(Object Value, Object Flag)
		{
			// Flag and Value must not be null, because both are turned into strings.
			return (Flag.ToString() == "0") ? Unknown : Value.ToString();
		}

		/// <summary>
		/// The second port is stored as an offset from the first and shown as a port: 5000 and 2 give "5002".
		/// </summary>
		public String WTDBDeltaToString(Object Port, Object PortFlag, Object Delta, Object DeltaFlag)
		{
			// The result is unknown if either part is unknown.
			if (PortFlag.ToString() == "0" || DeltaFlag.ToString() == "0")
				return Unknown;

			// The two UInt16 values add as Int32, so 65535 and 1 give "65536" rather than
			// wrapping.
			return (UInt16.Parse(Port.ToString()) + UInt16.Parse(Delta.ToString())).ToString();
		}

		/// <summary>
		/// Does the reverse of WTDBDeltaToString for saving: port "5000" with dport "5002" gives
		/// "2", and dport "4990" gives "-10". Non-numeric input gives the unknown text, so the
		/// field is stored as b_ = 0.
		/// </summary>
		private static String Delta(String Port, String DPort)
		{
			Int32 p, d;
			if (!Int32.TryParse(Port, out p) || !Int32.TryParse(DPort, out d))
				return Unknown;

			return (d - p).ToString();
		}

		// A number written without extra characters goes into the query as a number, anything else as a string
		private static Object SqlValue(String Text)
		{
			Int32 n;
			// The round-trip check keeps text with leading zeros or signs as a string: "42"
			// becomes 42, but "042" and "+7" stay text, so a leading zero survives. Numbers
			// outside Int32 also stay text.
			return (Int32.TryParse(Text, out n) && n.ToString() == Text) ? n : Text;
		}

		private Dictionary<String, Object> Args(params Object[] NameValue)
		{
			Dictionary<String, Object> args = new Dictionary<String, Object>();
			// Reads name/value pairs, so callers must pass an even count. A repeated name keeps
			// its last value.
			for (Int32 i = 0; i < NameValue.Length; i += 2)
				args[(String)NameValue[i]] = NameValue[i + 1];
			return args;
		}

		/// <summary>
		/// Replaces the row of task Main.LastTask (column id) in table Table.
		/// </summary>
		private bool WriteRow(String Table, Dictionary<String, Object> Row)
		{
			// Overwrites any id in Row, so the method must run only after Main.LastTask holds the
			// id of the saved task.
			Row["id"] = Main.LastTask;
			// Deletes and inserts in one query, so each task keeps at most one row per table.
			// Row.Keys supplies both the column list and the parameter names from a single
			// enumeration order, so each column pairs with its value. Table and key names go into
			// the SQL text, while values travel as parameters. A null result from Query means
			// failure.
			return Main.db.Query("DELETE FROM \"" + Table + "\" WHERE \"id\"=:id; INSERT INTO \"" + Table + "\"(\"" + String.Join("\", \"", Row.Keys) + "\") VALUES (:" + String.Join(", :", Row.Keys) + ")", Row) != null;
		}

		/// <summary>
		/// A row of a configuration write table: the channel flags c_flag/b_flag (if any) and for each
		/// field c_name = value, b_name = 1; an empty value and "не известно" are written as b_name = 0.
		/// </summary>
		private Dictionary<String, Object> ConfigRow(CheckBox Flag, CheckBox bFlag, params String[] NameValue)
		{
			// Tables without channel flags get Flag = null. When Flag is given, bFlag must also be
			// given.
			Dictionary<String, Object> row = new Dictionary<String, Object>();
			if (Flag != null)
			{
				// An indeterminate check box counts as unchecked.
				row["c_flag"] = (Flag.IsChecked == true) ? 1 : 0;
				row["b_flag"] = (bFlag.IsChecked == true) ? 1 : 0;
			}
			for (Int32 i = 0; i < NameValue.Length; i += 2)
			{
				// For example, "port", "5000" gives c_port = 5000 and b_port = 1, while "port", ""
				// gives c_port = DBNull and b_port = 0.
				bool known = !String.IsNullOrEmpty(NameValue[i + 1]) && NameValue[i + 1] != Unknown;
				row["c_" + NameValue[i]] = known ? SqlValue(NameValue[i + 1]) : DBNull.Value;
				row["b_" + NameValue[i]] = known ? 1 : 0;
			}
			return row;
		}

		private void CtrApplyBtn_Click(object sender, RoutedEventArgs e)
		{
			// The form is checked before the rights check, so an incomplete form never reaches the
			// permission test.
			if (CtrSerialEdt.Text == "") { MessageBox.Show("Не заполнено поле серийного номера", "Внимание"); return; }
			if (CtrAddressEdt.Text == "") { MessageBox.Show("Не указан телефон", "Внимание"); return; }
			// Object type 3 is the controller type, the same code used for controller elements.
			if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 3, Main.LastController, true))
				return;

			// Silent is on only for this query. A null result is then reported by this method's
			// own message.
			Main.db.Silent = true;
			// The serial goes through SqlValue, so a plain digit string is stored as a number.
			// Type comes from the selected model's Tag, so a model must be selected.
			DataTable dt = Main.db.Query("UPDATE \"Controller\" SET \"Serial\"=:Serial, \"Password\"=:Password, \"Type\"=:Type, \"Address\"=:Address, \"Comment\"=:Comment WHERE \"id\"=:id",
				Args("id", Main.LastController, "Serial", SqlValue(CtrSerialEdt.Text), "Password", CtrPasswordEdt.Text, "Type", ((ComboBoxItem)CtrModelCombo.SelectedItem).Tag, "Address", CtrAddressEdt.Text, "Comment", CtrCommentEdt.Text));
			Main.db.Silent = false;
			if (dt == null)
			{
				MessageBox.Show("Не удалось применить новые параметры", "Ошибка");
				return;
			}

			Main.UserEvent(Main.MyUserId, "Изменение параметров контроллера " + CtrSerialEdt.Text);
			ShowName.Content = "Контроллер: " + CtrSerialEdt.Text;
			// Calls the list's selection handler directly, with null arguments, to make it reload.
			Main.ControllersList.ShowType_SelectionChanged(null, null);
		}

		/// <summary>
		/// Adds the controller to the group (Relation 0) and to all its supergroups (Relation 1).
		/// </summary>
		private void CtrAddGroupBtn_Click(object sender, RoutedEventArgs e)
		{
			// The same edit right on the controller is needed to join and to leave groups.
			if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 3, Main.LastController, true))
				return;

			// The controller's element (type 3) is created when it first joins a group
			DataTable dt = Main.db.Query("SELECT \"id\" FROM \"Element\" WHERE \"Type\"=3 AND \"Object_id\"=:c", Args("c", Main.LastController));
			// A null result means the lookup failed and stops here; an empty result means the
			// element does not exist yet, and RETURNING gives the new id in the same shape as the
			// SELECT.
			if (dt != null && dt.Rows.Count == 0)
				dt = Main.db.Query("INSERT INTO \"Element\"(\"Type\", \"Object_id\") VALUES (3, :c) RETURNING \"id\"", Args("c", Main.LastController));
			if (dt == null)
				return;

			AddGroupMemberWnd w = new AddGroupMemberWnd();
			w.Main = Main;
			w.Owner = Main;
			// The dialog gets the controller's element id and sets Group_id when it closes with
			// OK.
			w.Element_id = Int32.Parse(dt.Rows[0][0].ToString());
			if (w.ShowDialog() != true)
				return;

			// For each Group_Group row whose SubGroup_id is the chosen group, the supergroup gets
			// a Relation 1 row, and the group itself gets a Relation 0 row. For example, group 5
			// with Group_Group rows (2, 5) and (1, 5) gives rows for groups 2 and 1 with Relation
			// 1, then 5 with Relation 0.
			if (Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\") SELECT \"SuperGroup_id\", :e, 1 FROM \"Group_Group\" WHERE \"SubGroup_id\"=:g; INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\") VALUES (:g, :e, 0)",
				Args("e", w.Element_id, "g", w.Group_id)) == null)
				return;

			ListBoxItem li = new ListBoxItem();
			li.Content = Main.g_gnc.Convert(w.Group_id, null, null, null);
			// The Tag holds the group id as Int32, which CtrDelGroupBtn_Click unboxes with an
			// (Int32) cast.
			li.Tag = w.Group_id;
			CtrGroupList.Items.Add(li);

			Main.UserEvent(Main.MyUserId, "Добавление контроллера " + CtrSerialEdt.Text + " в группу " + li.Content);
			Main.ControllersList.ShowType_SelectionChanged(null, null);
		}

		private void CtrDelGroupBtn_Click(object sender, RoutedEventArgs e)
		{
			if (CtrGroupList.SelectedItem == null)
			{
				MessageBox.Show("Группа не выбрана");
				return;
			}

			ListBoxItem li = (ListBoxItem)CtrGroupList.SelectedItem;
			// Two rights are needed: editing the controller and deleting on the group.
			if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 3, Main.LastController, true))
				return;
			if (!Main.HaveARightOnGroup("rDelete", Main.MyUserId, Main.MyUserRoleId, (Int32)li.Tag, true))
				return;

			// The controller leaves the group and its supergroups
			if (Main.db.Query("DELETE FROM \"Group_Element\" WHERE \"Element_id\" IN (SELECT \"id\" FROM \"Element\" WHERE \"Type\"=3 AND \"Object_id\"=:c) AND (\"Group_id\"=:g OR \"Group_id\" IN (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"SubGroup_id\"=:g))",
				Args("c", Main.LastController, "g", li.Tag)) == null)
				return;

			// The list changes only after the database delete has succeeded.
			CtrGroupList.Items.Remove(li);
			Main.UserEvent(Main.MyUserId, "Удаление контроллера " + CtrSerialEdt.Text + " из группы " + li.Content);
			Main.ControllersList.ShowType_SelectionChanged(null, null);
		}

		private void GroupApplyBtn_Click(object sender, RoutedEventArgs e)
		{
			// An empty name is allowed once the user confirms it.
			if (GroupName.Text == "" && MessageBox.Show("Вы хотите оставить поле имени группы пустым?", "Внимание", MessageBoxButton.YesNo) == MessageBoxResult.No)
				return;
			if (!Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, Main.LastGroup, true))
				return;

			// The old name is read before the update so the log can show both names.
			String oldname = (String)Main.g_gnc.Convert(Main.LastGroup, null, null, null);
			Main.db.Silent = true;
			DataTable dt = Main.db.Query("UPDATE \"Group\" SET \"Name\"=:Name WHERE \"id\"=:id", Args("id", Main.LastGroup, "Name", GroupName.Text));
			Main.db.Silent = false;
			if (dt == null)
			{
				MessageBox.Show("Не удалось применить новые параметры", "Ошибка");
				return;
			}

			Main.UserEvent(Main.MyUserId, "Изменение названия группы \"" + oldname + "\" на \"" + GroupName.Text + "\"");

			// The new name goes into the tree of the group's category too ("Категория: " is 11 characters)
			if (Main.dockingManager.Content is AvalonDock.ResizingPanel)
			{
				// GroupCategoryName.Content must hold the prefix plus the category name, because
				// Remove throws if the text is shorter than 11 characters.
				CategoryTreeWnd ctw = Main.FindCategoryWnd(((String)GroupCategoryName.Content).Remove(0, 11), (AvalonDock.ResizingPanel)Main.dockingManager.Content);
				TreeViewItem ti = (ctw == null) ? null : (TreeViewItem)ctw.GroupTree.SelectedItem;
				// The tree item's Tag is an Object[] with the group id at index 0. Only the
				// selected item is renamed, and only when it is this group.
				if (ti != null && (Int32)((Object[])ti.Tag)[0] == Main.LastGroup)
					ti.Header = GroupName.Text;
			}
		}

		public void TaskMeasureEdt_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// With nothing selected, m is empty and all three parameter panels are hidden.
			String m = (TaskMeasureEdt.SelectedItem == null) ? "" : ((ComboBoxItem)TaskMeasureEdt.SelectedItem).Tag.ToString();

			UpdateFirmwarePanel.Visibility = (m == "UpdateFirmware") ? Visibility.Visible : Visibility.Collapsed;
			WriteConfigPanel.Visibility = (m == "WriteConfig") ? Visibility.Visible : Visibility.Collapsed;
			ReadCRUCablesPanel.Visibility = (m == "ReadCRUCables") ? Visibility.Visible : Visibility.Collapsed;
		}

		private void TaskControllerBrowse_Click(object sender, RoutedEventArgs e)
		{
			ControllerBrowseWnd w = new ControllerBrowseWnd();
			w.Main = Main;
			w.Owner = Main;
			if (w.ShowDialog() != true)
				return;

			// Index 0 is the controller target. The Tag holds the id that TaskApplyBtn_Click
			// reads.
			TaskTargetTypeCombo.SelectedIndex = 0;
			TaskControllerEdt.Tag = w.SelectedId;
			TaskControllerEdt.Text = w.SelectedController;
		}

		private void TaskGroupBrowse_Click(object sender, RoutedEventArgs e)
		{
			AddGroupMemberWnd w = new AddGroupMemberWnd();
			w.Title = "Выбор группы";
			w.Main = Main;
			w.Owner = Main;
			if (w.ShowDialog() != true)
				return;

			// Index 1 is the group target.
			TaskTargetTypeCombo.SelectedIndex = 1;
			TaskGroupEdt.Tag = w.Group_id;
			TaskGroupEdt.Text = (String)Main.g_gnc.Convert(w.Group_id, null, null, null);
		}

		private void SelectFirmwareBtn_Click(object sender, RoutedEventArgs e)
		{
			FirmwareBrowserWnd f = new FirmwareBrowserWnd();
			// In select mode the browser returns a choice in Selected_id and works through Main's
			// server and database connections.
			f.SelectMode = true;
			f.RMIServer = Main.RMIServer;
			f.db = Main.db;
			f.MyUserId = Main.MyUserId;
			f.MyUserRoleId = Main.MyUserRoleId;
			f.Main = Main;
			f.Owner = Main;
			if (f.ShowDialog() != true)
				return;

			// The Tag is set before the details query, so the firmware counts as chosen even if
			// that query fails. TaskApplyBtn_Click checks only this Tag.
			SelectFirmwareBtn.Tag = f.Selected_id;

			DataTable dt = Main.db.Query("SELECT * FROM \"Firmware\" WHERE \"id\"=:id", Args("id", (Int32)f.Selected_id));
			if (dt == null || dt.Rows.Count == 0)
				return;

			UnitTypeEdt.Text = (String)new DraneNex.DeviceTypeConverter().Convert(dt.Rows[0]["UnitType"], null, null, null);
			// For example, Major 2, Minor 1, Letter "a" and Base 5 show as "2.1.a(5)".
			FirmwareVersionEdt.Text = dt.Rows[0]["MajorVersion"] + "." + dt.Rows[0]["MinorVersion"] + "." + dt.Rows[0]["Letter"] + "(" + dt.Rows[0]["Base"] + ")";
			BuildDateEdt.Text = (String)new DraneNex.MyDateConverter().Convert(dt.Rows[0]["BuildDate"], null, null, null);
			CommentEdt.Text = dt.Rows[0]["Comment"].ToString();
		}

		/// <summary>
		/// Saves the task: the Task row (TargetType 10 - controller, 11 - group, 12 - global;
		/// Controller_id 0 and an empty ControllerGroup_id mean not set) and its action's parameters.
		/// </summary>
		private void TaskApplyBtn_Click(object sender, RoutedEventArgs e)
		{
			Int32 target = TaskTargetTypeCombo.SelectedIndex;
			// Convert.ToInt32 of a null Tag gives 0, so a target that was never browsed counts as
			// not set.
			Int32 controller = Convert.ToInt32(TaskControllerEdt.Tag);
			Int32 group = Convert.ToInt32(TaskGroupEdt.Tag);

			if (TaskMeasureEdt.SelectedItem == null) { MessageBox.Show("Не выбрано действие", "Внимание"); return; }
			String measure = ((ComboBoxItem)TaskMeasureEdt.SelectedItem).Tag.ToString();
			if (target == 0 && controller == 0) { MessageBox.Show("Не задан контроллер", "Внимание"); return; }
			if (target == 1 && group == 0) { MessageBox.Show("Не задана группа", "Внимание"); return; }
			if (measure == "UpdateFirmware" && SelectFirmwareBtn.Tag == null) { MessageBox.Show("Не выбрано ПО", "Внимание"); return; }

			// A global task (index 2) gets no rights check here.
			if (target == 0 && !Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 3, controller, true))
				return;
			if (target == 1 && !Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, group, true))
				return;

			Int32 active = (TaskActiveCheck.IsChecked == true) ? 1 : 0;
			// TargetType is the combo index plus 10: 0 gives 10, 1 gives 11 and 2 gives 12. The
			// unused target is stored as Controller_id 0 or ControllerGroup_id NULL. "id" is in
			// args even for an INSERT, which does not use it.
			Dictionary<String, Object> args = Args("id", Main.LastTask, "Activation", TaskActivationCombo.SelectedIndex, "TargetType", target + 10,
				"Controller_id", (target == 0) ? controller : 0, "ControllerGroup_id", (target == 1) ? group : DBNull.Value,
				"Comment", TaskCommentEdt.Text, "MeasureName", measure, "Active", active);

			// Copied because New is reset below, while the later steps still need to know the task
			// was new.
			bool created = New;
			// Stays "" for a new task or a failed read; "" never equals "0", so the activation
			// check below cannot fire for it.
			String wasActive = "";
			if (!created)
			{
				DataTable old = Main.db.Query("SELECT \"Active\" FROM \"Task\" WHERE \"id\"=:id", args);
				if (old != null && old.Rows.Count != 0)
					wasActive = old.Rows[0][0].ToString();
			}

			Main.db.Silent = true;
			// An INSERT returns the new id through RETURNING; an UPDATE keeps Main.LastTask.
			DataTable dt = created
				? Main.db.Query("INSERT INTO \"Task\"(\"Activation\", \"TargetType\", \"Controller_id\", \"ControllerGroup_id\", \"Comment\", \"MeasureName\", \"Active\") VALUES (:Activation, :TargetType, :Controller_id, :ControllerGroup_id, :Comment, :MeasureName, :Active) RETURNING \"id\"", args)
				: Main.db.Query("UPDATE \"Task\" SET \"Activation\"=:Activation, \"TargetType\"=:TargetType, \"Controller_id\"=:Controller_id, \"ControllerGroup_id\"=:ControllerGroup_id, \"Comment\"=:Comment, \"MeasureName\"=:MeasureName, \"Active\"=:Active WHERE \"id\"=:id", args);
			Main.db.Silent = false;
			// An insert that returns no row also counts as a failure.
			if (dt == null || (created && dt.Rows.Count == 0))
			{
				MessageBox.Show(created ? "Не удалось добавить задание" : "Не удалось применить новые параметры", "Ошибка");
				return;
			}

			// From here on the pane edits the saved task
			if (created)
				Main.LastTask = Int32.Parse(dt.Rows[0][0].ToString());
			// After this, the next Apply updates this task instead of adding another one.
			New = false;
			TaskShowName.Content = "Задача: " + TaskCommentEdt.Text;
			Main.UserEvent(Main.MyUserId, (created ? "Создание задания " : "Изменение параметров задания ") + TaskCommentEdt.Text);

			// Stays true for actions with no parameter table. For WriteConfig, the chained &&
			// stops at the first failing WriteRow, and tables already written keep their new rows.
			// That chain stores port fields as offsets through Delta and RS-485 parity and stop
			// bits as codes through StringToCode.
			bool ok = true;
			if (measure == "UpdateFirmware")
				ok = WriteRow("UpdateFirmwareTask", Args("Less", (LessChk.IsChecked == true) ? 1 : 0, "Equal", (EqualChk.IsChecked == true) ? 1 : 0,
					"Greater", (GreaterChk.IsChecked == true) ? 1 : 0, "Firmware_id", Convert.ToInt32(SelectFirmwareBtn.Tag)));

			// Runs after Main.LastTask is set, so a new task's parameter row gets its new id.
			if (measure == "ReadCRUCables")
				ok = WriteRow("SD1_CRU_ReadConfig", Args("addr", SqlValue(ReadCRUnCables_CRUAddressEdt.Text)));

			// Channels: the outer check box (b_flag) - whether to write the channel, the inner one (c_flag) - its value
			if (measure == "WriteConfig")
				ok = WriteRow("SD1_DATA_WriteConfig", ConfigRow(SD1_WriteConfig_ChannelsListDATAFlag, bSD1_WriteConfig_ChannelsListDATAFlag,
						"tel1g", SD1DATAprops.phone1, "tel2g", SD1DATAprops.phone2, "tel1r", SD1DATAprops.phone3, "tel2r", SD1DATAprops.phone4))
					&& WriteRow("SD1_MI_WriteConfig", ConfigRow(SD1_WriteConfig_ChannelsListMIFlag, bSD1_WriteConfig_ChannelsListMIFlag,
						"ip1", SD1MIprops.ip1, "ip2", SD1MIprops.ip2, "port", SD1MIprops.port, "dport", Delta(SD1MIprops.port, SD1MIprops.dport),
						"loging", SD1MIprops.loging, "passg", SD1MIprops.passg, "apng", SD1MIprops.apng,
						"loginr", SD1MIprops.loginr, "passr", SD1MIprops.passr, "apnr", SD1MIprops.apnr, "testtime", SD1MIprops.time))
					&& WriteRow("SD1_SMS_WriteConfig", ConfigRow(SD1_WriteConfig_ChannelsListSMSFlag, bSD1_WriteConfig_ChannelsListSMSFlag,
						"tel1", SD1SMSprops.phone1, "tel2", SD1SMSprops.phone2))
					&& WriteRow("SD1_TCONNECTION_WriteConfig", ConfigRow(null, null,
						"time", SD1_WriteTCONNECTION_time.Text, "period", SD1_WriteTCONNECTION_period.Text))
					&& WriteRow("SD1_USART_WriteConfig", ConfigRow(null, null, "speed", SD1USARTprops.speed,
						"parity", StringToCode(Parity, SD1USARTprops.parity), "stopbits", StringToCode(Stopbits, SD1USARTprops.stopbits), "databits", SD1USARTprops.databits))
					&& WriteRow("SD2_DATA_WriteConfig", ConfigRow(SD2_WriteConfig_ChannelsListDATAFlag, bSD2_WriteConfig_ChannelsListDATAFlag,
						"phone1", SD2DATAprops.phone1, "phone2", SD2DATAprops.phone2, "phone3", SD2DATAprops.phone3, "phone4", SD2DATAprops.phone4))
					&& WriteRow("SD2_MI_WriteConfig", ConfigRow(SD2_WriteConfig_ChannelsListMIFlag, bSD2_WriteConfig_ChannelsListMIFlag,
						"ip1", SD2MIprops.ip1, "port1", SD2MIprops.port1, "delta1", Delta(SD2MIprops.port1, SD2MIprops.dport1),
						"ip2", SD2MIprops.ip2, "port2", SD2MIprops.port2, "delta2", Delta(SD2MIprops.port2, SD2MIprops.dport2),
						"login1", SD2MIprops.login1, "pass1", SD2MIprops.pass1, "apn1", SD2MIprops.apn1,
						"login2", SD2MIprops.login2, "pass2", SD2MIprops.pass2, "apn2", SD2MIprops.apn2, "time", SD2MIprops.time))
					&& WriteRow("SD2_SMS_WriteConfig", ConfigRow(SD2_WriteConfig_ChannelsListSMSFlag, bSD2_WriteConfig_ChannelsListSMSFlag,
						"phone1", SD2SMSprops.phone1, "phone2", SD2SMSprops.phone2))
					&& WriteRow("SD2_TRANSIT_WriteConfig", ConfigRow(SD2_WriteConfig_ChannelsListTRANSITFlag, bSD2_WriteConfig_ChannelsListTRANSITFlag,
						"ip1", SD2TRANSITprops.ip1, "port1", SD2TRANSITprops.port1, "delta1", Delta(SD2TRANSITprops.port1, SD2TRANSITprops.dport1),
						"ip2", SD2TRANSITprops.ip2, "port2", SD2TRANSITprops.port2, "delta2", Delta(SD2TRANSITprops.port2, SD2TRANSITprops.dport2),
						"connperiod", SD2TRANSITprops.connperiod));

			// The task list is refreshed even when a parameter write failed, because the Task row
			// is already saved.
			Main.TasksPane.ShowType_SelectionChanged(null, null);
			// The server is notified only when all parameter writes succeeded. For an existing
			// task, Active must go from "0" to 1 with activation index 0; for example, the same
			// change with index 1 sends nothing.
			if (!ok)
				return;

			// The server is told about every new task, and about an existing one when an immediate
			// task becomes active
			if (created || (wasActive == "0" && active == 1 && TaskActivationCombo.SelectedIndex == 0))
				Main.RMIServer.NewImmediateTask((UInt32)Main.LastTask);
		}

		/// <summary>
		/// Current RS-485 parameters of the Мираж-SD-01 controller (SD1_USART_Config).
		/// </summary>
		public class SD1_USART_RDProperties
		{
			/// <summary>
			/// A typed form of the RS-485 settings: speed and data bits are numbers, while parity
			/// and stop bits stay as text.
			/// </summary>
			public UInt16 speed { get; set; }
			public UInt16 databits { get; set; }
			public String parity { get; set; }
			public String stopbits { get; set; }
		}

		/// <summary>
		/// String properties that report their changes; PropertyPanel shows them.
		/// </summary>
		public class PropsBag : INotifyPropertyChanged
		{
			/// <summary>
			/// Keyed by property name; a name that was never set reads as null.
			/// </summary>
			private Dictionary<String, String> Values = new Dictionary<String, String>();
			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// CallerMemberName fills Name with the calling property's name, so the phone1 getter
			/// reads Values["phone1"]. TryGetValue leaves v null when the key is missing.
			/// </summary>
			protected String Get([CallerMemberName] String Name = null)
			{
				String v;
				Values.TryGetValue(Name, out v);
				return v;
			}

			/// <summary>
			/// Raises PropertyChanged on every assignment, even when the value is unchanged, so the
			/// bound text boxes show values set in code.
			/// </summary>
			protected void Set(String Value, [CallerMemberName] String Name = null)
			{
				Values[Name] = Value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs(Name));
			}
		}

		public class DATAProps : PropsBag
		{
			/// <summary>
			/// Each property stores its value under its own name. PropertyPanel lists the
			/// properties by reflection, so these names are also the row labels in the panel.
			/// </summary>
			public String phone1 { get { return Get(); } set { Set(value); } }
			public String phone2 { get { return Get(); } set { Set(value); } }
			public String phone3 { get { return Get(); } set { Set(value); } }
			public String phone4 { get { return Get(); } set { Set(value); } }
		}

		public class SMSProps : PropsBag
		{
			public String phone1 { get { return Get(); } set { Set(value); } }
			public String phone2 { get { return Get(); } set { Set(value); } }
		}

		public class USARTProps : PropsBag
		{
			/// <summary>
			/// parity and stopbits hold display text such as "чет" or "1.5", which
			/// TaskApplyBtn_Click turns into codes with StringToCode.
			/// </summary>
			public String speed { get { return Get(); } set { Set(value); } }
			public String databits { get { return Get(); } set { Set(value); } }
			public String parity { get { return Get(); } set { Set(value); } }
			public String stopbits { get { return Get(); } set { Set(value); } }
		}

		public class SD1MIProps : PropsBag
		{
			public String ip1 { get { return Get(); } set { Set(value); } }
			public String ip2 { get { return Get(); } set { Set(value); } }
			public String port { get { return Get(); } set { Set(value); } }
			/// <summary>
			/// Holds the full second port; TaskApplyBtn_Click stores it as its offset from port
			/// through Delta.
			/// </summary>
			public String dport { get { return Get(); } set { Set(value); } }
			public String loging { get { return Get(); } set { Set(value); } }
			public String passg { get { return Get(); } set { Set(value); } }
			public String apng { get { return Get(); } set { Set(value); } }
			public String loginr { get { return Get(); } set { Set(value); } }
			public String passr { get { return Get(); } set { Set(value); } }
			public String apnr { get { return Get(); } set { Set(value); } }
			public String time { get { return Get(); } set { Set(value); } }
		}

		public class SD2MIProps : PropsBag
		{
			public String ip1 { get { return Get(); } set { Set(value); } }
			public String port1 { get { return Get(); } set { Set(value); } }
			/// <summary>
			/// dport1 and dport2 hold full ports and are saved as offsets from port1 and port2.
			/// </summary>
			public String dport1 { get { return Get(); } set { Set(value); } }
			public String ip2 { get { return Get(); } set { Set(value); } }
			public String port2 { get { return Get(); } set { Set(value); } }
			public String dport2 { get { return Get(); } set { Set(value); } }
			public String login1 { get { return Get(); } set { Set(value); } }
			public String pass1 { get { return Get(); } set { Set(value); } }
			public String apn1 { get { return Get(); } set { Set(value); } }
			public String login2 { get { return Get(); } set { Set(value); } }
			public String pass2 { get { return Get(); } set { Set(value); } }
			public String apn2 { get { return Get(); } set { Set(value); } }
			public String time { get { return Get(); } set { Set(value); } }
		}

		public class TRANSITProps : PropsBag
		{
			public String ip1 { get { return Get(); } set { Set(value); } }
			public String port1 { get { return Get(); } set { Set(value); } }
			/// <summary>
			/// dport1 and dport2 hold full ports and are saved as offsets from port1 and port2.
			/// </summary>
			public String dport1 { get { return Get(); } set { Set(value); } }
			public String ip2 { get { return Get(); } set { Set(value); } }
			public String port2 { get { return Get(); } set { Set(value); } }
			public String dport2 { get { return Get(); } set { Set(value); } }
			public String connperiod { get { return Get(); } set { Set(value); } }
		}
	}

	/// <summary>
	/// The simplest property grid: the SelectedObjectName caption and a "name - edit box" row for
	/// each public property of SelectedObject; the boxes are bound to the properties both ways.
	/// </summary>
	public class PropertyPanel : StackPanel
	{
		/// <summary>
		/// Always the first child, which the SelectedObject setter relies on when it clears the
		/// rows.
		/// </summary>
		private Label NameLbl = new Label();
		private Object Obj;

		public PropertyPanel()
		{
			NameLbl.FontWeight = FontWeights.Bold;
			Children.Add(NameLbl);
		}

		public String SelectedObjectName
		{
			get { return (String)NameLbl.Content; }
			set { NameLbl.Content = value; }
		}

		public Object SelectedObject
		{
			get { return Obj; }
			set
			{
				Obj = value;
				// Removes every child after the caption; Count - 1 is 0 when only the caption is
				// left.
				Children.RemoveRange(1, Children.Count - 1);
				if (Obj == null)
					return;

				// GetProperties returns public properties, including inherited ones. PropsBag adds
				// none, so a bag shows only its own strings.
				foreach (System.Reflection.PropertyInfo pi in Obj.GetType().GetProperties())
				{
					DockPanel row = new DockPanel();
					// The fixed label width lines up the edit boxes in every row.
					row.Children.Add(new Label() { Content = pi.Name, Width = 100 });
					TextBox tb = new TextBox();
					// TextBox.Text binds two-way by default and updates its source when the box
					// loses focus, so an edit reaches the bag only after focus leaves the box.
					tb.SetBinding(TextBox.TextProperty, new Binding(pi.Name) { Source = Obj });
					row.Children.Add(tb);
					Children.Add(row);
				}
			}
		}
	}
}
