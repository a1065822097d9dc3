/*
 * Loads a cash account's uncleared receipts from an XML export made through the accounting API,
 * then finds groups of receipts whose amounts add up to a dollar amount the user types, as when
 * matching one bank deposit. Main logs in and opens MForm, which holds the shared state: the
 * receipts list, sorted by date then amount, and a ListView whose rows stay in that same order.
 * BeginExport can export the last 90 days to a temp XML file, and then read_in_file fills both
 * lists. do_search splits the starting indices across one search_thread_class per processor, joins
 * the workers and shows each group found. Choosing a group selects its rows.
 */
using System;
using System.Collections.Generic;
/// <summary>
/// Holds one receipt, with its amount in cents and its date as FILETIME ticks; its ordering drives
/// read_in_file's Sort and the day-window checks in search.
/// </summary>
public class receipts_class : IComparable
{
	public int amount;
	public long date;
	public receipts_class(int a, long d)
	{
		amount = a;
		date = d;
	}
	/// <summary>
	/// Sorts by date ascending, then by amount ascending, and an object of another type compares as
	/// equal; so (500, day 1) comes before (300, day 2), which comes before (800, day 2).
	/// </summary>
	public int CompareTo(object o1)
	{
		if (!(o1 is receipts_class))
			return 0;
		else if (((receipts_class)o1).date > date)
			return -1;
		else if (((receipts_class)o1).date < date)
			return 1;
		else if (((receipts_class)o1).amount > amount)
			return -1;
		else if (((receipts_class)o1).amount < amount)
			return 1;
		else
			return 0;
	}
}
class MApplication {
	public static void Main() {
		PeachtreeAccounting.Application peachApp;
		PeachtreeAccounting.Login peachLogin = new PeachtreeAccounting.LoginClass();

		peachApp = 
			(PeachtreeAccounting.Application)(peachLogin.GetApplication("JALVORO INC", "YOUR_PEACHTREE_APP_KEY"));

		// The form is not shown if the login returns no application, no company is open or no user
		// is signed in.
		if ((peachApp == null) || (!(peachApp.CompanyIsOpen) || (peachApp.CurrentUserID == "")))
		{
			return;
		}
		System.Windows.Forms.Application.Run(new MForm(peachApp));
	}
}
/// <summary>
/// Keeps receipts and the rows of list aligned by index: row n shows receipts[n], and each nonzero
/// value in found_list is n+1 for such a row.
/// </summary>
class MForm : System.Windows.Forms.Form
{
	System.Windows.Forms.Label loading;
	System.Windows.Forms.TextBox accountbox;
	System.Windows.Forms.TextBox amountbox;
	System.Windows.Forms.TextBox daybox;
	System.Windows.Forms.ListView list;
	System.Windows.Forms.ListBox solutions;
	PeachtreeAccounting.Application peachApp;
	string FILENAME;
	System.Xml.XmlNodeList allnodes;
	/// <summary>
	/// Static, so the nested search_thread_class can read it directly; the worker threads only read
	/// it while do_search waits on them.
	/// </summary>
	static List<receipts_class> receipts;
	/// <summary>
	/// Each entry is one matching group: an array of Window slots holding 1-based receipt indices
	/// in ascending order, with 0 in the unused slots, which sort to the front.
	/// </summary>
	List<int[]> found_list;

	/// <summary>
	/// Mirrors the checkbox; when false, BeginExport reads whatever file the last export left.
	/// </summary>
	bool do_export = true;
	/// <summary>
	/// Set to false while one selection handler changes the other control's selection, so the event
	/// raised by that change does not undo it.
	/// </summary>
	bool handle_select = true;

	public MForm(PeachtreeAccounting.Application pApp)
	{
		peachApp = pApp;
		FILENAME = System.IO.Path.GetTempPath()+"peachtree_cash_receipts.xml";

		Text = "Peachtree Reconcile";
		Size = new System.Drawing.Size(350,500);
		MaximizeBox = false;
		FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;

		System.Windows.Forms.Label label1 = new System.Windows.Forms.Label();
		label1.Parent = this;
		label1.Text = "Account";
		label1.Location = new System.Drawing.Point(2,6);
		label1.AutoSize = true;

		loading = new System.Windows.Forms.Label();
		loading.Parent = this;
		loading.Location = new System.Drawing.Point(210,100);
		loading.AutoSize = true;
		loading.Font = new System.Drawing.Font("MS Sans Serif",16);
		loading.ForeColor = System.Drawing.Color.Red;
		loading.Visible = false;

		accountbox = new System.Windows.Forms.TextBox();
		accountbox.Parent = this;
	    accountbox.Location = new System.Drawing.Point(50,3);
	    accountbox.KeyPress += new System.Windows.Forms.KeyPressEventHandler (Account_KeyPress);
		accountbox.Multiline = false;
		accountbox.Height = 23;
		accountbox.Width = 60;
		accountbox.Text = "";

		mybutton button_go = new mybutton();
		button_go.Location = new System.Drawing.Point(125,3);
		button_go.Text = "LOAD";
	    button_go.Size = new System.Drawing.Size(40,20);
		button_go.Font = new System.Drawing.Font("MS Sans Serif",7);
		button_go.Click += new System.EventHandler(button_go_click);
		this.Controls.Add(button_go);

		System.Windows.Forms.CheckBox cb_export = new System.Windows.Forms.CheckBox();
		cb_export.Location = new System.Drawing.Point(180,3);
		cb_export.Text = "Export from Peachtree";
		cb_export.Width = 150;
		cb_export.Checked = true;
		cb_export.Click += new System.EventHandler(export_click);
		this.Controls.Add(cb_export);

		mybutton button_del = new mybutton();
		button_del.Location = new System.Drawing.Point(220,30);
		button_del.Text = "Delete Selected";
	    button_del.Size = new System.Drawing.Size(90,20);
		button_del.Font = new System.Drawing.Font("MS Sans Serif",7);
		button_del.Click += new System.EventHandler(button_del_click);
		this.Controls.Add(button_del);

		list = new System.Windows.Forms.ListView();
		list.View = System.Windows.Forms.View.Details;
		list.FullRowSelect = true;
		list.Location = new System.Drawing.Point(5,30);
		list.Size = new System.Drawing.Size(200,300);
		list.MultiSelect = true;
		list.HideSelection = false;
	    list.SelectedIndexChanged += new EventHandler(list_select);
		list.Columns.Add("amount", 80 , System.Windows.Forms.HorizontalAlignment.Left);
		list.Columns.Add("date", 90 , System.Windows.Forms.HorizontalAlignment.Left);
		Controls.Add(list);

		System.Windows.Forms.Label label2 = new System.Windows.Forms.Label();
		label2.Parent = this;
		label2.Text = "Day Window";
		label2.AutoSize = true;
		label2.Location = new System.Drawing.Point(217,150);

		daybox = new System.Windows.Forms.TextBox();
		daybox.Parent = this;
	    daybox.Location = new System.Drawing.Point(286,148);
		daybox.Text = "2";
		daybox.Height = 23;
		daybox.Width = 30;
	
	    System.Windows.Forms.Label label = new System.Windows.Forms.Label();
	    label.Parent = this;
	    label.Text = "Enter dollar amount to search on.";
		label.Width = 120;
		label.Height = 30;
	   	label.Location = new System.Drawing.Point(217,278);
	   	label.AutoSize = false;

		amountbox = new System.Windows.Forms.TextBox();
		amountbox.Parent = this;
	    amountbox.Location = new System.Drawing.Point(215,310);
	    amountbox.KeyPress += new System.Windows.Forms.KeyPressEventHandler (Amount_KeyPress);
		amountbox.Multiline = false;
		amountbox.Height = 23;
		amountbox.Width = 60;
		amountbox.Text = "";

		mybutton button_search = new mybutton();
		button_search.Location = new System.Drawing.Point(285,310);
		button_search.Text = "Search";
	    button_search.Size = new System.Drawing.Size(50,20);
		button_search.Font = new System.Drawing.Font("MS Sans Serif",7);
		button_search.Click += new System.EventHandler(button_search_click);
		this.Controls.Add(button_search);

		solutions = new System.Windows.Forms.ListBox();
		solutions.Location = new System.Drawing.Point(5,340);
		solutions.Size = new System.Drawing.Size(330,132);
	    solutions.SelectedIndexChanged += new EventHandler(solutions_select);
		this.Controls.Add(solutions);

		CenterToScreen();
		accountbox.Focus();

		receipts = new List<receipts_class>();
		found_list = new List<int[]>();
	}

	/// <summary>
	/// The first footer string is drawn twice, one pixel apart, in dark gray and then near black,
	/// to give a shadow; each brush, font and graphics object made here is disposed.
	/// </summary>
	protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
	{
		base.OnPaint(e);
	    System.Drawing.Graphics g = this.CreateGraphics();
	    System.Drawing.Font print_font = new System.Drawing.Font("MS Sans Serif",7);
	    System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(47,47,47));
	    System.Drawing.SolidBrush shadow_brush = new System.Drawing.SolidBrush(System.Drawing.Color.DarkGray);
	    g.DrawString("pelmenix@gmail.com", print_font,shadow_brush,4,460+1);
	    g.DrawString("pelmenix@gmail.com", print_font,brush,5,460+2);
	    System.Drawing.SolidBrush shadow_brush2 = new System.Drawing.SolidBrush(System.Drawing.Color.DarkGray);
	    g.DrawString("05/11/2010", print_font,shadow_brush2,288,460+2);
	    brush.Dispose();
	    shadow_brush.Dispose();
	    shadow_brush2.Dispose();
	    print_font.Dispose();
	    g.Dispose();
	}

	/// <summary>
	/// Alt+Q closes the form, and the key is still handed on to the base handler afterward.
	/// </summary>
	protected override bool ProcessDialogKey(System.Windows.Forms.Keys keydata)
	{
	     if (keydata == (System.Windows.Forms.Keys.Q|System.Windows.Forms.Keys.Alt))
	     {
	         Close();
	     }
         return base.ProcessDialogKey(keydata);
	}

	/// <summary>
	/// Enter starts loading, as the LOAD button does; marking the key handled stops further
	/// processing of the keystroke.
	/// </summary>
	void Account_KeyPress (object sender, System.Windows.Forms.KeyPressEventArgs e) {
      if (e.KeyChar == '\r') 
	  {
	      e.Handled = true;
	      BeginExport();
      }
	}

	void Amount_KeyPress (object sender, System.Windows.Forms.KeyPressEventArgs e) {
      if (e.KeyChar == '\r') 
	  {
	      e.Handled = true;
	      do_search();
      }
	}

	class mybutton : System.Windows.Forms.Button {
		public int number = 0;
	}

	void button_go_click(Object sender, System.EventArgs e) {
		BeginExport();
	}

	void export_click(Object sender, System.EventArgs e) {
		System.Windows.Forms.CheckBox cb = (System.Windows.Forms.CheckBox)sender;
		do_export = cb.Checked;
		accountbox.Focus();
	}

	/// <summary>
	/// Each pass removes the last entry of the selection, taking the same position out of receipts
	/// and out of list so the two stay aligned. Found groups are cleared, because their indices
	/// would now point at shifted rows.
	/// </summary>
	void button_del_click(Object sender, System.EventArgs e) {
		while (list.SelectedItems.Count > 0) {
			receipts.RemoveAt(list.SelectedIndices[list.SelectedItems.Count-1]);
			list.SelectedItems[list.SelectedItems.Count-1].Remove();
		}
		found_list.Clear();
		solutions.Items.Clear();
		amountbox.Focus();
	}

	void button_search_click(Object sender, System.EventArgs e) {
		do_search();
	}

	/// <summary>
	/// Clicking in the list drops the solutions selection, unless solutions_select is the one
	/// changing the list.
	/// </summary>
	void list_select(Object sender, System.EventArgs e) {
		if (!handle_select)
			return;
		handle_select = false;
		solutions.SelectedItems.Clear();
		handle_select = true;
	}

	/// <summary>
	/// Selects in list the rows of the chosen group, mapping each nonzero index n to row n-1. The
	/// count check skips the case where the box holds only a message line such as nothing found.
	/// </summary>
	void solutions_select(Object sender, System.EventArgs e) {
		if (found_list.Count == 0)
			return;
		if (!handle_select)
			return;
		handle_select = false;
		list.SelectedItems.Clear();
		for (int j = 0; j < found_list[solutions.SelectedIndex].Length; j++) {
			if (found_list[solutions.SelectedIndex][j] > 0)
				list.Items[found_list[solutions.SelectedIndex][j]-1].Selected = true;
		}
		handle_select = true;
	}

	/// <summary>
	/// Runs on the UI thread and blocks it until every worker has joined; the Refresh calls paint
	/// the cleared controls and the SEARCHING label first.
	/// </summary>
	void do_search() {
		// The most receipts, counting the first, that one group can span; each result array has
		// this length.
		const int Window = 50;
		found_list.Clear();
		solutions.Items.Clear();
		list.SelectedItems.Clear();
		this.Refresh();
		int Target;
		// This is one day in FILETIME ticks, which are 100 ns each like TimeSpan ticks.
		// receipts_class.date is stored in the same unit.
		long DayWindow = TimeSpan.TicksPerDay;
		try {
			double d = Convert.ToDouble(amountbox.Text);
			// With 0.29, d*100 is 28.999999999999996 and would truncate to 28, while 0.2901*100
			// truncates to 29; extra digits are cut, so 12.345 becomes 12.34.
			d += 0.0001; // need this or F2 rounding won't work
			d = System.Math.Truncate(d*100.0)/100.0;
			if (d < 0) {
				solutions.Items.Add("bad number in amount box.");
				return;
			}
			// Target is in cents, the same unit as receipts_class.amount, so 12.34 gives 1234.
			Target = Convert.ToInt32(d*100);
			amountbox.Text = d.ToString("F2");
		} catch {
			solutions.Items.Add("bad number in amount box.");
			return;
		}
		try {
			int d = Convert.ToInt32(daybox.Text);
			if (d < 0) {
				solutions.Items.Add("bad number in day window box.");
				return;
			}
			daybox.Text = d.ToString();
			// A value of 2 lets a group take in receipts dated up to two days after its first,
			// earliest one.
			DayWindow *= d;
		} catch {
			solutions.Items.Add("bad number in day window box.");
			return;
		}

		loading.Text = "SEARCHING";
		loading.Visible = true;
		loading.Parent.Refresh();

		// Each worker gets count/pc starting indices, and the last one also takes the remainder:
		// 10 receipts on 4 processors give 0-2, 2-4, 4-6 and 6-10. Groups can still reach past a
		// slice's end, up to Window rows from their start.
		int pc = Environment.ProcessorCount;
		search_thread_class[] search_thread = new search_thread_class[pc];
		System.Threading.Thread[] thread = new System.Threading.Thread[pc];
		for (int i = 0; i < search_thread.Length; i++) {
			search_thread[i] = new search_thread_class();
			search_thread[i].Target = Target;
			search_thread[i].start = i * (receipts.Count/pc);
			search_thread[i].end = (i+1) * (receipts.Count/pc);
			if (search_thread[i].end > receipts.Count)
				search_thread[i].end = receipts.Count;
			if (i == search_thread.Length-1)
				search_thread[i].end = receipts.Count;
			search_thread[i].Window = Window;
			search_thread[i].DayWindow = DayWindow;
			thread[i] = new System.Threading.Thread(new System.Threading.ThreadStart(search_thread[i].search));
			thread[i].Priority = System.Threading.ThreadPriority.BelowNormal;
		}
		for (int i = 0; i < search_thread.Length; i++) {
			thread[i].Start();
		}
		// Appending in worker order keeps found_list ordered by each group's starting receipt.
		for (int i = 0; i < search_thread.Length; i++) {
			thread[i].Join();
			found_list.AddRange(search_thread[i].my_found_list);
		}

		loading.Visible = false;
		if (found_list.Count == 0) {
			solutions.Items.Add("nothing found");
			return;
		}
		for (int i = 0; i < found_list.Count; i++) {
			String s = "";
			for (int j = 0; j < found_list[i].Length; j++) {
				if (found_list[i][j] > 0) {
					double d = receipts[found_list[i][j]-1].amount;
					d /= 100;
					if (s.Length > 0)
						s += ", ";
					s += d.ToString("F2");
				}
			}
			solutions.Items.Add(s);
		}
		// Preselects the first group's rows; setting SelectedIndex then raises solutions_select,
		// which makes the same selection again.
		for (int j = 0; j < found_list[0].Length; j++) {
			if (found_list[0][j] > 0)
				list.Items[found_list[0][j]-1].Selected = true;
		}
		solutions.SelectedIndex = 0;
	}

	/// <summary>
	/// Holds one worker's inputs and its own result list, so workers write nothing shared.
	/// </summary>
	class search_thread_class {
		public int Target;
		public int start;
		public int end;
		public int Window;
		public long DayWindow;
		public List<int[]> my_found_list;
		public double elapsed_seconds;
		/// <summary>
		/// For each start i in the slice, receipt i is in the group through ib[0], and the flags
		/// for the next k-1 rows are stepped like a binary counter. The lowest clear flag whose
		/// amount still fits under Target is set, and the set flags below it are cleared as the
		/// loop passes them.
		/// </summary>
		public void search() {
			int i, j, k;
			bool[] ib = new bool[Window];
			DateTime st = DateTime.Now;
			my_found_list = new List<int[]>();
			for (i = start; i < end; i++) {
				ib[0] = true;
				for (j = 1; j < Window; j++)
					ib[j] = false;
				// k cuts the window at the end of the list, so i+j never passes the last receipt.
				if (receipts.Count >= i+Window)
					k = Window;
				else
					k = receipts.Count-i;
				int am = receipts[i].amount;
				// A single receipt equal to Target is recorded as a group of its own.
				if (am == Target) {
					my_found_list.Add(new int[Window]);
					my_found_list[my_found_list.Count-1][0] = i+1;
				}
				while (true) {
					// Example with Target 1500 and amounts 1000, 700, 500 from i: 700 would
					// overflow, so j=2 is set, am becomes 1500 and rows i, i+2 are recorded. On
					// the next pass 700 is skipped again, j=2 is cleared and j reaches k.
					for (j = 1; j < k; j++) {
						if (receipts[i+j].date > receipts[i].date+DayWindow)
							break;
						if (ib[j] == false) {
							// Skipping an amount that would pass Target relies on every stored
							// amount being positive, which read_in_file ensures.
							if (am+receipts[i+j].amount > Target)
								continue;
							ib[j] = true;
							am += receipts[i+j].amount;
							break;
						}
						ib[j] = false;
						am -= receipts[i+j].amount;
					}
					// j==k means the counter has carried past its last flag, so this start is
					// finished.
					if (j == k)
						break;
					// Rows are sorted by date, so once one lies past the day window every later
					// one does too, and this start ends.
					if (receipts[i+j].date > receipts[i].date+DayWindow)
						break;
					if (am != Target)
						continue;
					my_found_list.Add(new int[Window]);
					for (j = 0; j < k; j++) {
						if (ib[j] == true) {
							my_found_list[my_found_list.Count-1][j] = i+j+1;
						}
					}
					// Sorting moves the zero slots to the front and leaves the indices in
					// ascending order.
					Array.Sort(my_found_list[my_found_list.Count-1]);
				}
			}
			elapsed_seconds = DateTime.Now.Subtract(st).TotalSeconds;
		}
	}

	/// <summary>
	/// Old results are cleared first. Opening an existing temp file for writing only tests that it
	/// can be opened, and an error line is shown instead of exporting when it cannot.
	/// </summary>
	void BeginExport() {
		found_list.Clear();
		solutions.Items.Clear();
		list.SelectedItems.Clear();
		int account;
		try {
			account = Convert.ToInt32(accountbox.Text);
		} catch  {
			solutions.Items.Add("bad account number.");
			return;
		}
		if (System.IO.File.Exists(FILENAME)) {
			try {
				System.IO.FileStream fs = new System.IO.FileStream(FILENAME, System.IO.FileMode.Open, System.IO.FileAccess.Write);
				fs.Close();
			} catch  {
				solutions.Items.Add("cannot create output file, or in use.");
				return;
			}
		}
		if (do_export) {
			loading.Text = "EXPORTING";
			loading.Visible = true;
			loading.Parent.Refresh();
			// The export runs on another thread but is joined at once, so the UI waits until it
			// ends.
			System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(export));
			thread.Start();
			thread.Join();
			loading.Visible = false;
		}
		// The file is read whether or not it was just exported, so with export unchecked the last
		// exported file is used.
		if (!System.IO.File.Exists(FILENAME))	{
			solutions.Items.Add("cannot read input file.");
		} else {
			read_in_file(account);
			amountbox.Focus();
		}
	}

	/// <summary>
	/// Asks for cash receipts dated from 90 days ago to today, with the header flag set, the listed
	/// field numbers and sort field 0, written as XML to FILENAME for read_in_file to parse.
	/// </summary>
	void export() {
		PeachtreeAccounting.Export peachExport = (PeachtreeAccounting.Export)(peachApp.CreateExporter(PeachtreeAccounting.PeachwIEObj.peachCashReceipts));
		System.DateTime dtToday = System.DateTime.Now;
		System.DateTime dt = dtToday.AddDays(-90);
		peachExport.ClearExportFieldList();
		peachExport.SetIncludeHeadersFlag(1);
		peachExport.SetDateFilterValue(PeachtreeAccounting.PeachwIEDateFilterOperation.peachIEDateRangeOld, dt.Date, dtToday.Date);
		peachExport.SetSortField(0);
		peachExport.AddToExportFieldList(2);
		peachExport.AddToExportFieldList(4);
		peachExport.AddToExportFieldList(6);
		peachExport.AddToExportFieldList(10);
		peachExport.AddToExportFieldList(14);
		peachExport.SetFilename(FILENAME);
		peachExport.SetFileType(PeachtreeAccounting.PeachwIEFileType.peachIEFileTypeXML);
		peachExport.Export();
	}

	/// <summary>
	/// Rebuilds receipts and list for one cash account. A record is kept only if it has a paid
	/// total and a cash account, has no bank-reconciliation cleared date, names this account and
	/// has a total that is positive once negated.
	/// </summary>
	void read_in_file(int account) {
		System.IO.FileStream fs = new System.IO.FileStream(FILENAME, System.IO.FileMode.Open, System.IO.FileAccess.Read);
		// Decodes the file as ISO-8859-1; the null XmlResolver stops the reader from resolving
		// external resources.
		System.Xml.XmlParserContext xmlPC = new System.Xml.XmlParserContext(null, null, "", System.Xml.XmlSpace.Default, System.Text.Encoding.GetEncoding("ISO-8859-1"));
        System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(fs, System.Xml.XmlNodeType.Document, xmlPC);
		reader.XmlResolver = null;
		System.Xml.XmlDocument d = new System.Xml.XmlDocument();
		try {
			d.Load(reader);
		} finally {
			// The document is held in memory once loaded, so the file is closed here, also when
			// the load fails, and is never left locked for the next export or load.
			fs.Close();
		}
		allnodes = d.DocumentElement.ChildNodes;
		list.Items.Clear();
		receipts.Clear();
		foreach (System.Xml.XmlNode node1 in allnodes) {
			if (node1["Total_Paid_On_Invoices"] == null ||
				node1["Cash_Account"] == null ||
				node1["ARDateClearedInBankRec"] != null) {
			} else {
				if (Convert.ToInt32(node1["Cash_Account"].InnerText) != account)
					continue;
				// The sign is flipped, so a total of -12.50 is kept as 1250 cents, while 12.50 is
				// dropped.
				double amount = -Convert.ToDouble(node1["Total_Paid_On_Invoices"].InnerText);
				if (amount > 0) {
					receipts.Add(new receipts_class(Convert.ToInt32(amount*100), Convert.ToDateTime(node1["Date"].InnerText).ToFileTime()));
				}
			}
		}
		// Sorting before the rows are added keeps list row n showing receipts[n], and it lets
		// search stop at the first receipt past the day window.
		receipts.Sort();
		foreach (receipts_class r in receipts) {
			double amount = r.amount;
			amount /= 100;
			System.Windows.Forms.ListViewItem lvi = new System.Windows.Forms.ListViewItem(amount.ToString("F2"));
			lvi.SubItems.Add(DateTime.FromFileTime(r.date).ToString("d"));
			list.Items.Add(lvi);
		}
	}
}
