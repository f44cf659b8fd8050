/*
 * Declares plain data holders with public fields and no methods: one for an account's settings,
 * kept next to an XML element and its inner XML text, and two serializable history types, one
 * holding a ListDictionary of folders and one holding per-folder collections.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Xml;


namespace IMAPAgent
{
	#region User
	public class User
	{
		public string Name;
		public bool bUseFile;
		public string FilePath;
		public string Logon;
		public string pwd;
		public bool bRun;
        public string Extra;
		public string MailServerID;
		
		/// <summary>
		/// Both start as null, so readers must handle the unset case.
		/// </summary>
		public string SMTB = null;
		public string SMWA = null;

		public string  InnerXML;
		public XmlElement XMLElem;
	}
	#endregion

	#region UserHistory
	[Serializable()]
	public class UserHistory
	{
		public ListDictionary MailFolders = new ListDictionary();
	}
	#endregion

	#region MBFolderHistory
	[Serializable()]
	public class MBFolderHistory
	{
		public string FolderName;
		/// <summary>
		/// Hashtable and ArrayList are untyped, so entries need casts when read.
		/// </summary>
		public System.Collections.Hashtable UIDs = new System.Collections.Hashtable();
		public System.Collections.ArrayList Filters = new System.Collections.ArrayList();
		public string UIDValidity  = "";
		public bool bRemove  = false;

	}
	#endregion
}
