/*
 * Tests drive the reconcile window the way a user would, checking what it shows after each step.
 * Company writes an XML company file and sets PEACHTREE_COMPANY to it; Open builds and shows the
 * form from LoginClass's application. The helpers then set its private text boxes through
 * reflection, click buttons by caption and read back the private list and solutions controls. The
 * export classes read PEACHTREE_COMPANY only when they run, so a test can rewrite the company
 * between loads. xUnit makes a new instance for each test, so each test gets its own company file,
 * which Dispose deletes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The temp export file and the receipts list are shared by every form.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ReconcileTests : IDisposable
{
	/// <summary>
	/// Lets reflection reach the form's private fields and the protected OnKeyPress, OnClick and
	/// ProcessDialogKey methods.
	/// </summary>
	const System.Reflection.BindingFlags Hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
	/// <summary>
	/// The load-without-export test deletes and corrupts this path and expects the form to fail on
	/// it, so it must be the file the form exports to and reads.
	/// </summary>
	static readonly string ExportFile = System.IO.Path.GetTempPath()+"peachtree_cash_receipts.xml";
	string company = System.IO.Path.GetTempFileName();
	MForm form;

	public void Dispose()
	{
		if (form != null)
			form.Dispose();
		System.IO.File.Delete(company);
	}

	/// <summary>
	/// Writes a company data file and points the stand-in at it. Each receipt is
	/// "days ago, cash account, exported total" with ", cleared" behind a cleared one.
	/// </summary>
	void Company(params string[] receipts)
	{
		string xml = "<Cash_Receipts>";
		foreach (string r in receipts) {
			string[] f = r.Split(',');
			// For example "3, 10200, -20.00" becomes a receipt dated three days before today, on
			// account 10200, with total -20.00. Any fourth field, whatever its text, marks the
			// receipt cleared today.
			xml += "<Receipt><Date>" + DateTime.Today.AddDays(-Convert.ToInt32(f[0])).ToString("yyyy-MM-dd") + "</Date>"
				+ "<Cash_Account>" + f[1].Trim() + "</Cash_Account><Total_Paid_On_Invoices>" + f[2].Trim() + "</Total_Paid_On_Invoices>"
				+ (f.Length > 3 ? "<ARDateClearedInBankRec>" + DateTime.Today.ToString("yyyy-MM-dd") + "</ARDateClearedInBankRec>" : "")
				+ "</Receipt>";
		}
		System.IO.File.WriteAllText(company, xml + "</Cash_Receipts>");
		Environment.SetEnvironmentVariable("PEACHTREE_COMPANY", company);
	}

	void Open()
	{
		// GetApplication ignores both arguments and returns a new ApplicationClass.
		form = new MForm((PeachtreeAccounting.Application)new PeachtreeAccounting.LoginClass().GetApplication("", ""));
		form.Show();
		// Handles the messages left by Show before the test touches any control.
		Application.DoEvents();
	}

	T Field<T>(string name)
	{
		return (T)typeof(MForm).GetField(name, Hidden).GetValue(form);
	}

	void Click(string text)
	{
		// Searches only the form's own Controls, not nested ones, and throws if no button has this
		// caption.
		form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
	}

	static void Enter(TextBox box)
	{
		// Raises KeyPress with a carriage return, as pressing Enter in the box would.
		typeof(Control).GetMethod("OnKeyPress", Hidden)
			.Invoke(box, new object[] { new KeyPressEventArgs('\r') });
	}

	void Load(string account)
	{
		Field<TextBox>("accountbox").Text = account;
		Click("LOAD");
	}

	void Search(string amount)
	{
		Field<TextBox>("amountbox").Text = amount;
		Click("Search");
	}

	string[] Rows()
	{
		return Field<ListView>("list").Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).ToArray();
	}

	string[] Solutions()
	{
		return Field<ListBox>("solutions").Items.Cast<object>().Select(o => o.ToString()).ToArray();
	}

	int[] Selected()
	{
		return Field<ListView>("list").SelectedIndices.Cast<int>().OrderBy(i => i).ToArray();
	}

	static string Day(int ago)
	{
		// Uses the current culture's short date pattern, so the row assertions expect the list's
		// date column in that same format.
		return DateTime.Today.AddDays(-ago).ToString("d");
	}

	// Start

	/// <summary>
	/// Runs Main, closing the main window once it shows; returns that window's title, or null
	/// when none showed.
	/// </summary>
	static string RunMain()
	{
		string shown = null;
		// Runs once the message loop goes idle. Closing the first MForm ends Main's loop, so a
		// test that opens a window can't hang.
		EventHandler idle = (s, e) => {
			Form f = Application.OpenForms.OfType<MForm>().FirstOrDefault();
			if (f == null)
				return;
			shown = f.Text;
			f.Close();
		};
		Application.Idle += idle;
		MApplication.Main();
		// Application.Idle is static, so the handler is removed before a later test runs.
		Application.Idle -= idle;
		return shown;
	}

	[Fact]
	public void Main_runs_the_window_when_a_company_is_open()
	{
		Company("1, 10200, -5.00");
		Assert.Equal("Peachtree Reconcile", RunMain());
	}

	[Fact]
	public void Main_returns_without_a_window_when_no_company_is_open()
	{
		// No file exists at this path, so CompanyIsOpen is false.
		Environment.SetEnvironmentVariable("PEACHTREE_COMPANY", company + ".missing");
		Assert.Null(RunMain());
	}

	// Load an account's receipts

	[Fact]
	public void Load_lists_the_accounts_uncleared_receipts_of_90_days_by_date_and_amount()
	{
		Company("3, 10200, -20.00", "5, 10200, -12.34", "3, 10200, -10.00", "4, 10200, -7.00, cleared",
			"2, 10200, 3.00", "100, 10200, -8.00", "2, 10300, -9.00");
		Open();
		Field<TextBox>("accountbox").Text = "10200";
		Enter(Field<TextBox>("accountbox"));
		// Left out are the cleared receipt, the positive 3.00, the one from 100 days ago and the
		// one on account 10300. The rows are ordered by date, then by amount, so 10.00 comes
		// before 20.00 on day 3.
		Assert.Equal(new[] { "12.34 " + Day(5), "10.00 " + Day(3), "20.00 " + Day(3) }, Rows());
	}

	[Fact]
	public void Load_rejects_an_account_that_is_not_a_number()
	{
		Company("1, 10200, -5.00");
		Open();
		Load("abc");
		Assert.Equal(new[] { "bad account number." }, Solutions());
	}

	// Load with "Export from" unchecked

	[Fact]
	public void Load_without_export_reads_the_file_already_there()
	{
		Company("1, 10200, -5.00");
		Open();
		Load("10200");
		Company("1, 10200, -6.00");
		CheckBox export = form.Controls.OfType<CheckBox>().First();
		// CheckBox has no PerformClick, so OnClick is invoked to toggle Checked.
		typeof(Control).GetMethod("OnClick", Hidden)
			.Invoke(export, new object[] { EventArgs.Empty });
		Assert.False(export.Checked);
		Load("10200");
		// The export file from the first load still holds -5.00, so the new -6.00 receipt isn't
		// seen.
		Assert.Equal(new[] { "5.00 " + Day(1) }, Rows());

		System.IO.File.Delete(ExportFile);
		Load("10200");
		Assert.Equal(new[] { "cannot read input file." }, Solutions());

		System.IO.File.WriteAllText(ExportFile, "<Cash_Receipts><Receipt>");
		// A broken export file raises an XmlException out of Load instead of showing a message.
		Assert.ThrowsAny<System.Xml.XmlException>(() => Load("10200"));
		typeof(Control).GetMethod("OnClick", Hidden)
			.Invoke(export, new object[] { EventArgs.Empty });
		Load("10200");
		Assert.Empty(Solutions());
		Assert.Equal(new[] { "6.00 " + Day(1) }, Rows());
	}

	// Search for a deposit

	[Fact]
	public void Search_lists_each_group_in_order_and_selects_the_first()
	{
		Company("6, 10200, -2.34", "5, 10200, -10.00", "2, 10200, -12.34", "3, 10200, -10.00");
		Open();
		Load("10200");
		Search("12.34");
		// The rows sort to 2.34, 10.00 (day 5), 10.00 (day 3) and 12.34. The first group selects
		// rows 0 and 1.
		Assert.Equal(new[] { "2.34, 10.00", "12.34" }, Solutions());
		Assert.Equal(new[] { 0, 1 }, Selected());
		Assert.Equal(0, Field<ListBox>("solutions").SelectedIndex);
	}

	[Fact]
	public void Search_says_nothing_found()
	{
		Company("1, 10200, -5.00");
		Open();
		Load("10200");
		Field<TextBox>("amountbox").Text = "4.00";
		Enter(Field<TextBox>("amountbox"));
		Assert.Equal(new[] { "nothing found" }, Solutions());
	}

	[Fact]
	public void Search_rejects_bad_amounts_and_day_windows()
	{
		Company("1, 10200, -5.00");
		Open();
		Load("10200");
		Search("abc");
		Assert.Equal(new[] { "bad number in amount box." }, Solutions());
		Search("-5");
		Assert.Equal(new[] { "bad number in amount box." }, Solutions());
		Field<TextBox>("daybox").Text = "x";
		Search("5");
		Assert.Equal(new[] { "bad number in day window box." }, Solutions());
		Field<TextBox>("daybox").Text = "-1";
		Search("5");
		Assert.Equal(new[] { "bad number in day window box." }, Solutions());
	}

	[Fact]
	public void Search_takes_a_receipt_on_the_day_window_edge_and_not_one_a_day_later()
	{
		Company("10, 10200, -1.00", "8, 10200, -2.00", "7, 10200, -4.00");
		Open();
		Load("10200");
		Search("3.00");
		// 1.00 and 2.00 lie two days apart and are found; 1.00 and 4.00 lie three days apart and
		// are not.
		Assert.Equal(new[] { "1.00, 2.00" }, Solutions());
		Search("5.00");
		Assert.Equal(new[] { "nothing found" }, Solutions());
	}

	[Fact]
	public void Search_takes_the_amount_as_whole_cents()
	{
		Company("1, 10200, -12.34", "1, 10200, -12.35");
		Open();
		Load("10200");
		Search("12.349");
		// 12.349 is cut to 12.34, not rounded to 12.35, so only the 12.34 receipt matches.
		Assert.Equal("12.34", Field<TextBox>("amountbox").Text);
		Assert.Equal(new[] { "12.34" }, Solutions());
	}

	// Choose a found group

	[Fact]
	public void Choosing_a_group_selects_its_rows_and_selecting_rows_clears_the_choice()
	{
		Company("6, 10200, -2.34", "5, 10200, -10.00", "2, 10200, -12.34");
		Open();
		Load("10200");
		Search("12.34");
		ListBox solutions = Field<ListBox>("solutions");
		solutions.SelectedIndex = 1;
		// Group 1 is "12.34", which is row 2.
		Assert.Equal(new[] { 2 }, Selected());
		Field<ListView>("list").Items[0].Selected = true;
		Assert.Equal(-1, solutions.SelectedIndex);
	}

	// Delete Selected

	[Fact]
	public void Delete_removes_the_selected_rows_and_their_receipts()
	{
		Company("6, 10200, -12.34", "5, 10200, -2.34", "4, 10200, -10.00");
		Open();
		Load("10200");
		Search("12.34");
		ListView list = Field<ListView>("list");
		// Clears the rows that Search selected for its first group, so only rows 1 and 2 are
		// deleted.
		list.SelectedItems.Clear();
		list.Items[2].Selected = true;
		list.Items[1].Selected = true;
		Click("Delete Selected");
		Assert.Equal(new[] { "12.34 " + Day(6) }, Rows());
		Assert.Empty(Solutions());
		Search("12.34");
		// The deleted 2.34 and 10.00 receipts can't form a group any more.
		Assert.Equal(new[] { "12.34" }, Solutions());
	}

	// Alt+Q

	[Fact]
	public void Alt_Q_closes_the_window()
	{
		Company("1, 10200, -5.00");
		Open();
		// Sends Alt+Q down the dialog-key path without needing keyboard focus. Closing a shown
		// modeless form disposes it.
		typeof(MForm).GetMethod("ProcessDialogKey", Hidden)
			.Invoke(form, new object[] { Keys.Q | Keys.Alt });
		Assert.True(form.IsDisposed);
	}
}
