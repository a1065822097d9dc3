// A plain stand-in for the accounting program's COM library, which can't be had on these machines.
// It holds only the members that src/reconcile.cs uses. The company data file is the XML file named
// by the environment variable PEACHTREE_COMPANY: its root holds one element per cash receipt, with
// the child elements Date (yyyy-MM-dd), Cash_Account, Total_Paid_On_Invoices and, on a cleared
// receipt, ARDateClearedInBankRec. Sign-in is the host's own: the key is not checked here.
using System;
namespace PeachtreeAccounting
{
	public enum PeachwIEObj { peachCashReceipts }
	public enum PeachwIEDateFilterOperation { peachIEDateRangeOld }
	public enum PeachwIEFileType { peachIEFileTypeXML }

	public interface Login
	{
		object GetApplication(string company, string key);
	}

	public class LoginClass : Login
	{
		public object GetApplication(string company, string key)
		{
			return new ApplicationClass();
		}
	}

	public interface Application
	{
		bool CompanyIsOpen { get; }
		string CurrentUserID { get; }
		object CreateExporter(PeachwIEObj obj);
	}

	public class ApplicationClass : Application
	{
		public bool CompanyIsOpen {
			get { return System.IO.File.Exists(Environment.GetEnvironmentVariable("PEACHTREE_COMPANY")); }
		}
		public string CurrentUserID {
			get { return Environment.UserName; }
		}
		public object CreateExporter(PeachwIEObj obj)
		{
			return new ExportClass();
		}
	}

	public interface Export
	{
		void ClearExportFieldList();
		void SetIncludeHeadersFlag(int flag);
		void SetDateFilterValue(PeachwIEDateFilterOperation operation, DateTime from, DateTime to);
		void SetSortField(int field);
		void AddToExportFieldList(int field);
		void SetFilename(string filename);
		void SetFileType(PeachwIEFileType type);
		void Export();
	}

	public class ExportClass : Export
	{
		DateTime from = DateTime.MinValue;
		DateTime to = DateTime.MaxValue;
		string filename;

		public void ClearExportFieldList() {}
		public void SetIncludeHeadersFlag(int flag) {}
		public void SetSortField(int field) {}
		public void AddToExportFieldList(int field) {}
		public void SetFileType(PeachwIEFileType type) {}

		public void SetDateFilterValue(PeachwIEDateFilterOperation operation, DateTime f, DateTime t)
		{
			from = f.Date;
			to = t.Date;
		}

		public void SetFilename(string f)
		{
			filename = f;
		}

		/// <summary>
		/// Writes the company's receipts dated from the first filter day to the last, both
		/// included, under the company file's own root element.
		/// </summary>
		public void Export()
		{
			System.Xml.XmlDocument d = new System.Xml.XmlDocument();
			d.Load(Environment.GetEnvironmentVariable("PEACHTREE_COMPANY"));
			System.Xml.XmlElement root = d.DocumentElement;
			for (int i = root.ChildNodes.Count-1; i >= 0; i--) {
				System.Xml.XmlNode node = root.ChildNodes[i];
				if (node["Date"] == null) {
					root.RemoveChild(node);
					continue;
				}
				DateTime dt = DateTime.ParseExact(node["Date"].InnerText, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
				if (dt < from || dt > to)
					root.RemoveChild(node);
			}
			d.Save(filename);
		}
	}
}
