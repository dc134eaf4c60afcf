using System.ComponentModel;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// What the settings of every hosted HTTP application hold, as the admin console edits them: the
	/// application id, its password, and the type of the application they configure. Each setter tells
	/// the editor bound to them.
	/// </summary>
	public class HttpApplicationCommonSettings : INotifyPropertyChanged
	{
		private string m_Id;
		private string m_Password;

		public event PropertyChangedEventHandler PropertyChanged;

		public string Id
		{
			get { return m_Id; }
			set { m_Id = value; FirePropertyChanged("Id"); }
		}

		public string Password
		{
			get { return m_Password; }
			set { m_Password = value; FirePropertyChanged("Password"); }
		}

		public void FirePropertyChanged(string property)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
		}

		/// <summary>The assembly-qualified type name of the application these settings configure; null when they name none.</summary>
		public virtual string GetPluginType()
		{
			return null;
		}
	}
}
