/*
 * Sweeps a user's IMAP folders and applies the rule patterns configured for each one.
 * ManageFolders connects and loads the user's history file. For each folder in m_Dict it selects
 * the folder, compares UIDVALIDITY and collects UIDs not yet processed, then hands each one to
 * ProcessMsg. ProcessMsg fetches the header, reads any X-IMAP-Agent stamp to skip messages already
 * handled from this folder, and runs the patterns through RunRule (regex) or RunCustomRule
 * (plugin). On a match these call MoveMsg, CopyMsg or DeleteMsg, and the history is saved after
 * each folder. ProcessMsg sets m_curFolder-dependent state, m_MsgHeader, m_SplitHeader,
 * m_SplitAgentHeader and m_bSeen, and AssembleNewMessage reads them, so it must run inside
 * ProcessMsg's flow.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using LumiSoft.Net.IMAP.Client;
using LumiSoft.Net.Mime;
using LogThis;   // namespace for simple logging library


namespace IMAPAgent
{
	#region class RunRules
	/// <summary>
	/// This is the main class of the IMAP Sweeper.  You are running for each user.
	/// </summary>
	public class RunRules
	{
		#region Class Members

		/// <summary>
		/// Maps each IMAP folder name to the RulePatterns for that folder. ManageFolders walks it
		/// in order, and history entries whose folder is not a key here are dropped.
		/// </summary>
		public System.Collections.Specialized.ListDictionary m_Dict = null;
		public System.Collections.Hashtable  h = new Hashtable();		
		/// <summary>
		/// Supplies Host and Port for the connection.
		/// </summary>
		public IMAPServer	m_Server = null;
		/// <summary>
		/// Supplies Logon, pwd and bRun. Name keys the history file "&lt;Name&gt;.dat" and is the
		/// first token written into the X-IMAP-Agent stamp.
		/// </summary>
		public User m_User = null;
		
		/// <summary>
		/// The single IMAP session shared by every method; SelectedFolder and m_response are read
		/// back after calls to learn what the server did.
		/// </summary>
		private IMAP_Client m_Conn = new IMAP_Client();
		/// <summary>
		/// Rebuilt by LookForRegexChanges on each folder and stored back into that folder's history
		/// as its filter list.
		/// </summary>
		private System.Collections.ArrayList m_CurFilters = null;
		/// <summary>
		/// Server folder names with backslashes and quotes trimmed. MoveMsg and CopyMsg check it to
		/// decide whether the destination must be created, and add to it after creating one.
		/// </summary>
		private ListDictionary m_IMAPfolders = null;
		/// <summary>
		/// The folder being swept; it is written uppercased and quoted into the X-IMAP-Agent stamp.
		/// </summary>
		private string m_curFolder = null;
		/// <summary>
		/// Set to the last index of the header data, which is its length minus one.
		/// </summary>
		private int m_HeaderLength = 0;
		private byte m_Headers;
		/// <summary>
		/// Raw header bytes of the message in hand; its length marks where the body starts inside a
		/// full fetch.
		/// </summary>
		private byte[] m_MsgHeader = null;
		/// <summary>
		/// The message headers with the X-IMAP-Agent line and its continuation lines removed.
		/// </summary>
		private byte[] m_SplitHeader = null;
		/// <summary>
		/// The X-IMAP-Agent line with its continuations, or empty when there is none or when it
		/// names another user.
		/// </summary>
		private byte[] m_SplitAgentHeader = null;
		/// <summary>
		/// Seen state captured before any rule runs, so MoveMsg can store the new copy with the
		/// same flag.
		/// </summary>
		private bool m_bSeen = false;
		
		#endregion

		#region constructor and destructor
		/// <summary>
		/// Sets nothing, so the caller must assign m_Dict, m_Server and m_User before calling
		/// ManageFolders.
		/// </summary>
		public RunRules()
		{
		}
		
		~RunRules()
		{
			// Runs when the object is collected and closes whatever session is still open.
			m_Conn.Disconnect();
		}
		#endregion

		#region Public Methods
		// String to ByteArray
		public static byte[] StrToByteArray(string str)
		{
			// ASCII maps each character to one byte; characters outside 7-bit ASCII become '?'.
			System.Text.ASCIIEncoding encoding=new System.Text.ASCIIEncoding();
			return  encoding.GetBytes(str);
		}
		
		//Byte Array To Str
		public static string ByteArrayToStr(byte[] barr)
		{
			// Bytes above 127 decode to '?', so a header with 8-bit bytes does not round-trip
			// through this and StrToByteArray.
			System.Text.ASCIIEncoding encoding=new System.Text.ASCIIEncoding();
			return encoding.GetString(barr);
		}

		/// <summary>
		/// Copies nLength bytes from Bsource[nStart] into Btarget[nOffset]. An nLength of zero
		/// means "to the end of the source": with a 10-byte source and nStart 4, six bytes are
		/// copied. Copying stops silently when the target is full.
		/// </summary>
		public void Bcopy(byte[] Bsource, int nStart, int nLength, byte[] Btarget, int nOffset)
		{
			if (nLength==0)
			{
				nLength = Bsource.Length - nStart;
			}
			for(int i=nStart; i < (nStart+nLength); i++)
			{
				// prevent out of bounds array error, return data copied so far
				if (nOffset >= Btarget.Length) return;
				Btarget[nOffset] = Bsource[i];
				nOffset++;
			}
		}

		/// <summary>
		/// Marks each configured pattern IsNew unless the folder history holds one equal in all
		/// eight compared fields. It then replaces the stored filter list with the current patterns
		/// and returns true when any pattern is new. Example: the history holds patterns A and B,
		/// and the config has A, B and C, where C differs only in MoveTo. C is flagged new and the
		/// result is true.
		/// </summary>
		private bool LookForRegexChanges(RulePatterns oPatterns, MBFolderHistory oFolderHistory)
		{
			bool retVal = false;
			m_CurFilters = new System.Collections.ArrayList();
			RulePatterns MBPs = new RulePatterns();
			foreach (RulePattern MBfilter in oPatterns)
			{
				m_CurFilters.Add(MBfilter);
				ArrayList FilterList = oFolderHistory.Filters;
				MBfilter.IsNew = true;

				if (FilterList.Count > 0)				
				{
					foreach(RulePattern usrfilter in FilterList)
					{
						// The non-short-circuit & evaluates all eight comparisons; for bool
						// operands the result is the same as with &&.
						if(
						(MBfilter.Regex == usrfilter.Regex)
						&(MBfilter.MoveTo == usrfilter.MoveTo) 
						&(MBfilter.Action == usrfilter.Action) 
						&(MBfilter.SMTB == usrfilter.SMTB) 
						&(MBfilter.SMWA == usrfilter.SMWA) 
						&(MBfilter.SearchScope == usrfilter.SearchScope) 
						&(MBfilter.SourceFolder == usrfilter.SourceFolder) 
						&(MBfilter.TestType == usrfilter.TestType) 
						)
						{
							MBfilter.IsNew = false;
							break;
						}
					}
				}
			}
			// The stored list now holds the same pattern objects as oPatterns, with their IsNew
			// flags set above.
			oFolderHistory.Filters = m_CurFilters;
			
			//now check for and set <retVal>accordingly

			foreach (RulePattern MBfilter in oPatterns)
			{
				if (MBfilter.IsNew)
				{
					retVal = true;
					break;
				}
			}
			
			return retVal;
		}

		public void DisconnectIMAP()
		{
			m_Conn.Disconnect();
		}
		
		/// <summary>
		/// Never throws. A missing, unreadable or undeserializable file is logged and a new empty
		/// UserHistory is returned, so a first run starts with no remembered UIDs or filters.
		/// </summary>
		public UserHistory GetUserHistory(User oUser)
		{
			UserHistory retUserHistory = new UserHistory() ;
			
			try
			{
				// The path is relative to the process's working directory.
				retUserHistory = RunRules.Deserialize(oUser.Name + ".dat");
			}
			catch (Exception e)
			{
				LogThis.Log.LogThis("GetUserHistory: Could not open history file for user: " + oUser.Name, eloglevel.error);
				LogThis.Log.LogThis("GetUserHistory: " + e.Message, eloglevel.error);
			}
			return retUserHistory;
		}

		public void ManageFolders()
		{
			try
			{		
				RulePatterns RPs;
				System.Collections.Hashtable NewUIDs;
				System.Text.RegularExpressions.Regex r; 
				System.Text.RegularExpressions.Match m;
				System.Collections.ArrayList dList = new System.Collections.ArrayList();
				System.Text.RegularExpressions.MatchCollection matches;
				UserHistory oUserHistory; 

				MBFolderHistory oFolderHistory;
				string sCurFolderUIDValidity;
				string strServerHeirarchy = "";    
				string myReply;

				//log this
				LogThis.Log.LogHeader(elogprofile.primary,"ManageFolders: Connecting to mailserver: (" + m_Server.Host + "), User: ( " + m_User.Logon + ").", elogheaderlevel.Level_2);
				
				// Closes any earlier session first, so a user with bRun false ends this call with
				// no open connection.
				m_Conn.Disconnect();

				if (!m_User.bRun) return;

				m_Conn.Connect(m_Server.Host,m_Server.Port);
				
				m_Conn.Authenticate(m_User.Logon,m_User.pwd);
				
				m_Conn.GetFolderSeparator();
	
				oUserHistory = GetUserHistory(m_User);

				ArrayList RemoveArr = new ArrayList();
				// Keys are collected first and removed in a second loop, because removing from a
				// collection while enumerating it throws.
				foreach(DictionaryEntry MBHistDictEntry in oUserHistory.MailFolders )
				{
					if (m_Dict[MBHistDictEntry.Key] == null)
					{
						((MBFolderHistory)MBHistDictEntry.Value).bRemove = true;
						RemoveArr.Add(MBHistDictEntry.Key);
					}
				}
				
				foreach(String s in RemoveArr)
					oUserHistory.MailFolders.Remove(s);
				RemoveArr = null;

				foreach(DictionaryEntry MBDictEntry in m_Dict )
				{
					LogThis.Log.LogHeader(elogprofile.primary,"ManageFolders: IMAP Folder: " + MBDictEntry.Key, elogheaderlevel.Level_3);
					// A folder with no history yet gets a fresh entry, so all its UIDs count as
					// new below.
					if (oUserHistory.MailFolders[MBDictEntry.Key] == null)
					{
						//this can happen if this is the first time the agent has run or if the mail admin
						//has added another mail folder that needs to be sweeped based upon the user's filters and rules
		
						oUserHistory.MailFolders.Add(MBDictEntry.Key, new MBFolderHistory());
					}

					oFolderHistory = (MBFolderHistory)oUserHistory.MailFolders[MBDictEntry.Key];
					oFolderHistory.FolderName = (string)MBDictEntry.Key;
								
					RPs = (RulePatterns)MBDictEntry.Value;

					//skip folder if no regex test or action...
					if(!RPs.bRun)
					{
						LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: Skipping folder: " + MBDictEntry.Key, eloglevel.warn);
						continue;
					}
					
					if(RPs.Count > 0)
					{				
						LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: Selecting IMAP folder: " + MBDictEntry.Key, eloglevel.verbose);
						// SELECT is sent only when another folder is selected; the UIDVALIDITY
						// regex below reads m_response, whatever the last command left there.
						if (m_Conn.SelectedFolder != MBDictEntry.Key)
						{
							try
							{
								m_Conn.SelectFolder((string)MBDictEntry.Key);
								LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: SelectFolder: " + m_Conn.m_response, eloglevel.verbose);
								if (Log.GetProfile(elogprofile.primary).LogLevel == eloglevel.verbose)
								{
									int iTotalSize = m_Conn.GetMessagesTotalSize();
									LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: GetMessagesTotalSize: " + iTotalSize, eloglevel.verbose);
								}
							}
							catch (Exception e)
							{
								LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: SelectFolder - folder does not exist: " + m_Conn.m_response, eloglevel.verbose);
								// A folder that cannot be selected is skipped; the remaining
								// folders still run.
								continue;
							}
						}
						m_curFolder = m_Conn.SelectedFolder;

						// Guards against a SELECT that returned without switching folders.
						if (m_curFolder != MBDictEntry.Key)
						{
							LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: Wasn't able to select IMAP mailbox folder: " + MBDictEntry.Key, eloglevel.error);
							continue;
						}
						
						// Example: a response containing "UIDVALIDITY 4711" matches "UIDVALIDITY
						// 4711", and splitting on the space yields "4711". With no match the value
						// is empty and indexing [1] throws, which the outer catch turns into the
						// end of this user's run.
						r = new System.Text.RegularExpressions.Regex(@"UIDVALIDITY.(\d+)");
						m = r.Match(m_Conn.m_response);
						sCurFolderUIDValidity =  m.Value.Split(' ')[1];

						bool UIDValidityMatch =  true;
						// A changed UIDVALIDITY means the server renumbered the folder, so the
						// stored UIDs are discarded with a fresh history and every current UID is
						// treated as new.
						if (oFolderHistory.UIDValidity != sCurFolderUIDValidity)
						{
							oFolderHistory = new MBFolderHistory();
							UIDValidityMatch = false;
						}
						LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: UIDValidity match = " + UIDValidityMatch, eloglevel.verbose);

						bool AreThereNewRegexFilters;
						AreThereNewRegexFilters = LookForRegexChanges(RPs,oFolderHistory);
						if( AreThereNewRegexFilters )
						{
							LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: New Regex filters were found", eloglevel.verbose);
						}

						/* 
						* At this point we are using the UIDValidity as the point of control to push uids
						* onto the lIst of uids to test against the ruleset. You might think it would be better
						* to only collect the UIDs whose uid doesn't match a previously processed uid 
						*/
						try
						{
							// The server folder list is reread for each rule folder. Each name has
							// surrounding backslashes and then quotes trimmed: "\"Junk\"" becomes
							// Junk. A failure here is only logged, and the folder is still
							// processed.
							string[] astrFolders = m_Conn.GetFolders();
							m_IMAPfolders = new ListDictionary();
							foreach (string individualFolder in astrFolders)
							{
								string s =  individualFolder.Trim(new Char[]{'\\'});
								s = s.Trim(new Char[]{'"'});
								strServerHeirarchy = strServerHeirarchy + s + "; ";
								try
								{
									// ListDictionary.Add throws on a duplicate key, so a name the
									// server lists twice is logged and kept once.
									m_IMAPfolders.Add(s, s);
								}
								catch (Exception exe)
								{
									LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: Mailserver reports multiple instances of this folder name: " + individualFolder, eloglevel.info );
								}
							}
							LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: Mailserver folder list: " + strServerHeirarchy , eloglevel.info );
						}
						catch( Exception e)
						{
							LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: An exception occured getting or processing folder list from mailserver: " + e.Message, eloglevel.warn );
							LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: m_Conn.GetFolders: " + m_Conn.m_response, eloglevel.verbose );
						}

						// The raw UID reply is scanned with "UID.(\d+)": "UID 42" yields key and
						// value "42". Hashtable.Add throws on a repeated UID, ending the user's
						// run through the outer catch.
						myReply = m_Conn.GetUIDs();

						NewUIDs = new Hashtable();
						r = new System.Text.RegularExpressions.Regex(@"UID.(\d+)");
						 matches = r.Matches(myReply);
						
						foreach (System.Text.RegularExpressions.Match match in matches)
						{
							if (match.Success)
								NewUIDs.Add(match.Value.Split(' ')[1], match.Value.Split(' ')[1]);
						}
						
						// dList is shared across folders, so it is cleared before each folder's
						// UIDs are collected.
						dList.Clear();
						// With a matching UIDVALIDITY only UIDs absent from the stored set are
						// new; otherwise every UID on the server is.
						if( UIDValidityMatch )
						{
							foreach( string s in NewUIDs.Values) 
							{
								if(oFolderHistory.UIDs[s] == null)
									dList.Add(s);
							}
						}
						else
						{
							foreach(string s in NewUIDs.Values)
							{ 
								dList.Add(s);
							}
						}
						
						LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: Total new messages: " + dList.Count, eloglevel.info );
						
						// Nothing is fetched or saved for a folder with no new UIDs and no new
						// patterns.
						if( dList.Count != 0 || AreThereNewRegexFilters)
						{
							// True only when every pattern's scope is header-only; a single body
							// or message pattern makes ProcessMsg fetch each full message up
							// front.
							bool bHeaderOnly = true;
							foreach (RulePattern RP in RPs)
							{
								if ( AgentParams.isSearchScopeHeaderOnly(RP.SearchScope) == false)
								{
									bHeaderOnly = false;
									break;
								}
							}


							// After a UIDVALIDITY change each message runs with bUseNewFiltersOnly
							// true, so only patterns flagged IsNew are applied.
							if(!UIDValidityMatch)
							{
								foreach( string UID in dList )
								{
									ProcessMsg(RPs,UID,bHeaderOnly,AreThereNewRegexFilters,true);
								}
							}
							else
							{
								foreach( string UID in dList )
								{
									ProcessMsg(RPs,UID,bHeaderOnly,AreThereNewRegexFilters,false);
								}
								
								// Messages seen in earlier runs are rerun with only the new
								// patterns. Example: the server has UIDs 10, 11 and 12, and 12 is
								// new. 12 gets every pattern, and 10 and 11 get only the new ones.
								if (AreThereNewRegexFilters)
								{
									foreach( string UID in NewUIDs.Values)
									{
										if (isNewMessage(UID,ref dList) == false)
										{
											ProcessMsg(RPs,UID,bHeaderOnly,AreThereNewRegexFilters,true);
										}
									}
								}
							}

							// The stored UID set becomes the one read before processing. A message
							// that failed to fetch or match is therefore recorded as seen and is
							// not retried on a later run.
							oFolderHistory.UIDs = NewUIDs;
							oFolderHistory.Filters = m_CurFilters;
							oFolderHistory.UIDValidity = sCurFolderUIDValidity;

							oUserHistory.MailFolders[MBDictEntry.Key] = oFolderHistory;
							
							try
							{
								LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: Serializing user history for (" + m_User.Name + ")", eloglevel.verbose );
								// History is written after each folder that had work, so progress
								// on earlier folders survives a failure in a later one.
								Serialize(oUserHistory,m_User.Name + ".dat");
							}
							catch(Exception e)
							{
								LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: Serialization problem: " + e.Message, eloglevel.error );
							}
						}
					}
				}

				m_Conn.Disconnect();

			}
			catch (Exception ex)
			{
				// Any exception not caught inside the loop ends processing of the remaining
				// folders for this user and is logged at info level.
				LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: User(" + m_User.Logon + ") " + ex.Message, eloglevel.info);
			}
			// Runs on both the normal and the exception path.
			m_Conn.Disconnect();
		}
		
		/// <summary>
		/// Returns true when sUID is in the list.
		/// </summary>
		private bool isNewMessage(string sUID, ref ArrayList NewUIDs)
		{
			// Linear scan by string equality, so the rerun loop in ManageFolders costs one pass
			// over dList per server UID.
			foreach(string s in NewUIDs)
			{
				if(s == sUID) return true;
			}
			return false;
		}
		
		/// <summary>
		/// this routine fetches the message and tests it against all regexs for the given folder
		/// </summary>
		/// <param name="oFolderRules">oFolderRules represents the Arraylist containing all of the filters for a given folder</param>
		/// <param name="sUID">sUID represents the message uid</param>
		public void ProcessMsg(RulePatterns oFolderRules, string sUID, bool bHeaderOnly, bool bNewfilters, bool bUseNewFiltersOnly )
		{
			LumiSoft.Net.IMAP.Client.IMAP_FetchItem[] oMsg = null;
			LumiSoft.Net.Mime.MimeParser oParser = null;
			int iMsgLength;
			bool bHasMimeTypeAsAttachment;
			
			LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Preparing to process message.", eloglevel.verbose);

			try
			{
				//request headers only from mail server
				LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Fetching message", eloglevel.verbose);
				// This is the header-only form of the fetch; the later checks of HeadersOnly
				// depend on that.
				oMsg = m_Conn.FetchMessages(Convert.ToInt32(sUID),Convert.ToInt32(sUID),true,true,false);
				
				if (oMsg.Length == 0) // get out immediately if we didn't fetch a message
				{
					LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Msg.Length = zero, message won't be processed.", eloglevel.warn);
					return;
				}
				
				// mark current Seen value to maintain when moving the message
				m_bSeen = !oMsg[0].IsNewMessage;
				LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Message Seen Flag: " + m_bSeen.ToString(), eloglevel.verbose);
				
				//get header data and prepare to process message...
				
				m_MsgHeader = new byte[oMsg[0].Data.Length];
				oMsg[0].Data.CopyTo(m_MsgHeader,0);
				// SplitHeader fills m_SplitHeader and m_SplitAgentHeader, which both the stamp
				// check here and AssembleNewMessage depend on.
				SplitHeader(m_MsgHeader,out m_SplitHeader,out m_SplitAgentHeader); //required to not process a mail twice
				if (m_SplitAgentHeader.Length > 0) 
				{
					// Example: "X-IMAP-Agent: user1 \"INBOX\"" splits on ':' and then on spaces
					// into user1 and "\"INBOX\"". A folder name containing ':' would shift these
					// parts.
					string mysplitheader=ByteArrayToStr(m_SplitAgentHeader);
					string[] myStrArray = mysplitheader.Split(':');
					string[] strHeaderList= myStrArray[1].Trim().Split(' ');
					if (strHeaderList.Length > 0)
					{
						// Only this user's stamp can cause a skip; the quoted, uppercased folder
						// is searched as a substring of the whole stamp.
						if (strHeaderList[0] == m_User.Name)
						{
							bool ImAlone = false;
							if (mysplitheader.IndexOf(Q(m_curFolder.ToUpper())) > 0) 
							{
								// Without new patterns the message is skipped; with them only the
								// new patterns run on it.
								if (!bNewfilters)
								{
									ImAlone=true;
									LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Skipping message previously processed from this folder.", eloglevel.verbose);
								}
								else
								{
									bUseNewFiltersOnly = true;
									LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Found message previously processed from this folder - will process with new filters only.", eloglevel.verbose);
								}
							}
							if(ImAlone == true)
							{
								return;
							}
						}
						else
						{
							// Another user's stamp is cleared, so AssembleNewMessage writes a
							// fresh stamp for this user. m_SplitHeader already lacks the old line.
							m_SplitAgentHeader = StrToByteArray("");
						}
					}
				}
				oParser = new LumiSoft.Net.Mime.MimeParser(m_MsgHeader); 

				LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Message Subject line: " + oParser.Subject, eloglevel.verbose);
			
				//get size of message - used in filter that determines whether msg 
				//should be filtered
				iMsgLength = oMsg[0].Size;
				// True when "BOUNDARY" appears after the first character of the uppercased
				// headers, which marks a multipart message for the SMWA check.
				bHasMimeTypeAsAttachment = oParser.Headers.ToUpper().IndexOf("BOUNDARY") > 0;
				m_HeaderLength = oMsg[0].Data.GetUpperBound(0);
				
				//go get entire message if the rule-set contains rules that need the message body or the entire message
				if (! bHeaderOnly)
				{
					LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Fetching entire message now.", eloglevel.error);
					oMsg = m_Conn.FetchMessages(Convert.ToInt32(sUID),Convert.ToInt32(sUID),true,false,false);
					if (oMsg.Length == 0) // get out immediately if we didn't fetch a message
					{
						LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Fetched message length = 0.", eloglevel.warn);
						return;
					}
					oParser = new LumiSoft.Net.Mime.MimeParser(oMsg[0].Data); 
				}
				
			}
			catch (Exception e)
			{
				// A fetch or parse failure leaves the message untouched for this run; the log text
				// carries the ManageFolders tag.
				LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: Message not fetched: " + e.Message, eloglevel.error);
				LogThis.Log.LogThis(elogprofile.primary,"ManageFolders: m_Conn.m_response: " + m_Conn.m_response, eloglevel.verbose);
				return;
			}

			foreach (RulePattern RP in oFolderRules)
			{
				// Patterns already applied to this message in an earlier run are skipped.
				if((bUseNewFiltersOnly && !(RP.IsNew)))
				{
					//message already seen by agent
				}
				else
				{
					// && binds tighter than ||. A pattern is skipped when SMTB is positive and the
					// size in whole KB exceeds it, or when the message is multipart and SMWA is
					// nonzero. Example: with SMTB "100", 150000 bytes gives 146, so the pattern is
					// skipped; 102400 bytes gives exactly 100, so it is tested.
					if((Convert.ToInt32(RP.SMTB)>0 && iMsgLength/1024 > Convert.ToInt32(RP.SMTB)) || bHasMimeTypeAsAttachment && Convert.ToBoolean(Convert.ToInt32(RP.SMWA)))
					{
					}
					else
					{
						LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Preparing to process Pattern: " + RP.Regex, eloglevel.verbose);
						// Any test type other than "regex" goes to the plugin, with the Regex
						// field passed as the plugin's first argument.
						if (RP.TestType == "regex") 
						{	//used regex
							LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Processing Pattern: " + RP.Regex, eloglevel.verbose);
							// oMsg goes by ref, so a full fetch inside RunRule carries over to
							// later patterns; oParser does not.
							if (RunRule (RP, ref oMsg, oParser, sUID, bHeaderOnly, RP.SearchScope) == 1)
							{
								LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: RunRule == 1", eloglevel.verbose);
								break;
							}
							else 
							{
								LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: RunRule != 1", eloglevel.verbose);
							}
						}
						else
						{
							//use a program or script for test
							LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: Preparing to run custom rule", eloglevel.verbose);
							int iRC = RunCustomRule(RP, oMsg, oParser, sUID, bHeaderOnly);
							LogThis.Log.LogThis(elogprofile.primary,"ProcessMsg: RunCustomRule == " + iRC, eloglevel.verbose);
							//move/copy/stop = 1 and 2...  in case you are toying with delete, return 0/1
							if (iRC == 1 || iRC == 2)
							{
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the space-separated tokens after the first colon, so "X-IMAP-Agent: user1
		/// \"INBOX\"" gives user1 and "\"INBOX\"". A stamp with no colon throws
		/// IndexOutOfRangeException.
		/// </summary>
		private string[] GetXHeaderParts(ref byte[] aXHeader)
		{
			string mysplitheader=ByteArrayToStr(aXHeader);
			string[] myStrArray = mysplitheader.Split(':');
			return myStrArray[1].Trim().Split(' ');
		}
		
		/// <summary>
		/// Compares only the first token, ignoring case.
		/// </summary>
		private bool isUserNameInXHeader(ref byte[] aXHeader, string sUserName)
		{
			string[] astrFolders = GetXHeaderParts(ref aXHeader);
			
			if (astrFolders.Length > 0) 
			{
				if (astrFolders[0].ToUpper() == sUserName.ToUpper()) 
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Compares the tokens after the first, ignoring case. Tokens keep any quotes around them,
		/// so the name passed in must match that form.
		/// </summary>
		private bool isFolderNameInXHeader(byte[] aXHeader, string sFolderName)
		{
			string[] astrFolders = GetXHeaderParts(ref aXHeader);
			
			if (astrFolders.Length > 0) 
			{
				for (int i = 1; i < astrFolders.Length; i++)
				{
					if (astrFolders[i].ToUpper() == sFolderName.ToUpper()) 
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// FileMode.Create truncates an existing file. A SerializationException is logged and
		/// rethrown, the stream is closed in every case, and ManageFolders logs what it receives.
		/// </summary>
		public void Serialize(UserHistory oUserHistory, string sFilePath)
		{
			FileStream fstream  = null;

			fstream = new FileStream(sFilePath, FileMode.Create);

			try
			{
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf =
					new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				bf.Serialize(fstream, oUserHistory);
			}
			catch (System.Runtime.Serialization.SerializationException e)
			{
				LogThis.Log.LogThis(elogprofile.primary,"Serialize: Exception occured: " + e.Message, eloglevel.verbose );
				throw;
			}
			finally
			{
				fstream.Close();
			}
		}

		/// <summary>
		/// Returns the plugin's code. On 1 it also performs the pattern's action and returns 1 if
		/// that action succeeds; when the action fails the plugin's 1 is still returned. A plugin
		/// exception counts as 0.
		/// </summary>
		private int RunCustomRule(	RulePattern oPat, 
			LumiSoft.Net.IMAP.Client.IMAP_FetchItem[] oMsg, 
			LumiSoft.Net.Mime.MimeParser oParser, 
			string sUID, bool bHeaderOnly )
		{
			int iRetCode = 0;
			string myDirectory="";

			//stream message to the plugin's folder in case script or whatever you are calling needs access to the full
			//message.  We need to know the full path to the plugin (like "c:\\program files\stuff.exe")
			//otherwise the plugin best not depend on the current working directory - that could also change
			//from instantiation to instantiation...

			switch (oPat.SearchScope)
			{
				// For body and message scopes the full message is written to CustomRule.msg beside
				// the plugin path, so the plugin can read it, and the file is removed afterwards.
				case RuleSearchScope.body:  
				case RuleSearchScope.message:  

					//go get entire message if the rule-set contains rules that need the message body or the entire message
					if (oMsg[0].HeadersOnly)
					{
						// oMsg is a value parameter here, so this full fetch does not replace
						// ProcessMsg's array.
						oMsg = m_Conn.FetchMessages(Convert.ToInt32(sUID),Convert.ToInt32(sUID),true,false,false);
						if (oMsg.Length == 0) // get out immediately if we didn't fetch a message
						{
							LogThis.Log.LogThis(elogprofile.primary,"RunCustomRule: Fetching message body failed.  Rule aborted. ", eloglevel.error);
							LogThis.Log.LogThis(elogprofile.primary,"RunCustomRule: Mailserver results: " + m_Conn.m_response , eloglevel.verbose);
							return 0;
						}
						oParser = new LumiSoft.Net.Mime.MimeParser(oMsg[0].Data);
					}

					/*
					 * Just wanted to have a simple way to ensure the CustomRule.msg file is created in the same folder as the .exe...
					 */ 

					myDirectory = System.IO.Path.GetDirectoryName(oPat.Regex);
					if (myDirectory.Length > 0)
					{
						myDirectory += System.IO.Path.DirectorySeparatorChar;
					}

					//delete it if it exists
					System.IO.File.Delete(myDirectory + "CustomRule.msg");

					FileStream fs = new System.IO.FileStream(myDirectory + "CustomRule.msg" ,FileMode.CreateNew);
					BinaryWriter bw = new BinaryWriter(fs);
					bw.Write( oMsg[0].Data ); 
					bw.Close();
					fs.Close();

					try
					{
						// The plugin receives the parser built on the full message.
						iRetCode = Plugin.CustomRule (oPat.Regex, m_User, oPat, oParser);
					}
					catch (Exception oEX)
					{
						iRetCode = 0;
						LogThis.Log.LogThis(elogprofile.primary,"RunCustomRule: Plugin Exception: " + oEX.Message, eloglevel.verbose );
					}
					finally
					{
						// The temporary file is removed even when the plugin throws.
						System.IO.File.Delete(myDirectory + "CustomRule.msg");
					}
					break;

				// Other scopes get only the parser built so far, with no file written.
				default:
					try
					{
						iRetCode = Plugin.CustomRule (oPat.Regex, m_User, oPat, oParser);
					}
					catch (Exception oEX)
					{
						iRetCode = 0;
						LogThis.Log.LogThis(elogprofile.primary,"RunCustomRule: Plugin Exception: " + oEX.Message, eloglevel.verbose );
					}
					break;
			}

			// A result of 2 skips the action and is returned unchanged; ProcessMsg treats it as a
			// stop.
			if(iRetCode == 1	)
			{
				// The helper may have set a move or copy on a header-only fetch, so the whole
				// message is fetched before it is appended.
				if ((oPat.Action == RuleAction.move | oPat.Action == RuleAction.copy) && oMsg[0].HeadersOnly)
				{
					oMsg = m_Conn.FetchMessages(Convert.ToInt32(sUID),Convert.ToInt32(sUID),true,false,false);
					if (oMsg.Length == 0) // get out immediately if we didn't fetch a message
					{
						LogThis.Log.LogThis(elogprofile.primary,"RunCustomRule: Rule matched, but fetching message failed.  Rule aborted. ", eloglevel.error);
						return 0;
					}
				}
				switch (oPat.Action)
				{
					case RuleAction.move:
						if (MoveMsg(oPat, oMsg, oParser, sUID ))
						{
							return 1;
						}
						break;
					case RuleAction.copy:
						if (CopyMsg(oPat, oMsg, oParser, sUID ))
						{
							return 1;
						}
						break;
					case RuleAction.delete:
						if (DeleteMsg(oPat, oMsg, oParser, sUID ))
						{
							return 1;
						}
						break;
				}
			}
			return iRetCode;
		}

		/// <summary>
		/// Tests the pattern against the text chosen by SearchScope and returns 1 only when the
		/// action succeeds. No match, a failed fetch or a failed action gives 0. An invalid regex
		/// throws ArgumentException, which is not caught on the way up and ends the user's run in
		/// ManageFolders.
		/// </summary>
		private int RunRule(RulePattern oPat, ref LumiSoft.Net.IMAP.Client.IMAP_FetchItem[] oMsg, 
			LumiSoft.Net.Mime.MimeParser oParser, 
			string sUID, bool bHeaderOnly, 
			RuleSearchScope SearchScope ) 
			/* process message, in case you want to select where you would like the rules tested, 
			* then you can call RunRule via recursion.  MB, Subject, Header, Message, Body.
			*/
		{
			LogThis.Log.LogThis(elogprofile.primary,"RunRule: Preparing to run rule pattern: (" + oPat.Regex + ")" , eloglevel.verbose);

			switch (SearchScope)
			{
				case RuleSearchScope.from:
					LogThis.Log.LogThis(elogprofile.primary,"RunRule: RuleSearchScope.from" , eloglevel.verbose);
					System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(oPat.Regex);
					System.Text.RegularExpressions.Match ma = re.Match(oParser.From);

					if (ma.Success)
					{
						LogThis.Log.LogThis(elogprofile.primary,"RunRule: Found match at position " + ma.Index, eloglevel.verbose);

						//only modify code if the action requested needs the message to be in memory...
						if ((oPat.Action == RuleAction.move | oPat.Action == RuleAction.copy) && oMsg[0].HeadersOnly)
						{
							oMsg = m_Conn.FetchMessages(Convert.ToInt32(sUID),Convert.ToInt32(sUID),true,false,false);
							if (oMsg.Length == 0) // get out immediately if we didn't fetch a message
							{
								LogThis.Log.LogThis(elogprofile.primary,"RunRule: Regex found, but fetching message failed.  Rule aborted. ", eloglevel.error);
								LogThis.Log.LogThis(elogprofile.primary,"RunRule: Mailserver results: " + m_Conn.m_response , eloglevel.verbose);
								return 0;
							}
							// The rebuilt parser is local to this call; ProcessMsg keeps its own.
							oParser = new LumiSoft.Net.Mime.MimeParser(oMsg[0].Data); 
						}

						switch (oPat.Action)
						{
							case RuleAction.move:
								if (MoveMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
							case RuleAction.copy:
								if (CopyMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
							case RuleAction.delete:
								if (DeleteMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
						}
					} //if regex object found a match
					break;

				case RuleSearchScope.subject:
					LogThis.Log.LogThis(elogprofile.primary,"RunRule: RuleSearchScope.subject" , eloglevel.verbose);
					re = new System.Text.RegularExpressions.Regex(oPat.Regex);
					ma = re.Match(oParser.Subject);
					if (ma.Success)
					{
						LogThis.Log.LogThis(elogprofile.primary,"RunRule: Found match at position " + ma.Index, eloglevel.verbose);

						//only modify code if the action requested needs the message to be in memory...
						if ((oPat.Action == RuleAction.move | oPat.Action == RuleAction.copy) && oMsg[0].HeadersOnly)
						{
							oMsg = m_Conn.FetchMessages(Convert.ToInt32(sUID),Convert.ToInt32(sUID),true,false,false);
							if (oMsg.Length == 0) // get out immediately if we didn't fetch a message
							{
								LogThis.Log.LogThis(elogprofile.primary,"RunRule: Regex found, but fetching message failed.  Rule aborted. ", eloglevel.error);
								LogThis.Log.LogThis(elogprofile.primary,"RunRule: Mailserver results: " + m_Conn.m_response , eloglevel.verbose);
								return 0;
							}
							oParser = new LumiSoft.Net.Mime.MimeParser(oMsg[0].Data); 
						}

						switch (oPat.Action)
						{
							case RuleAction.move:
								if (MoveMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
							case RuleAction.copy:
								if (CopyMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
							case RuleAction.delete:
								if (DeleteMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
						}
					} //if regex object found a match
					break;
					
				case RuleSearchScope.header:
					LogThis.Log.LogThis(elogprofile.primary,"RunRule: RuleSearchScope.header" , eloglevel.verbose);
					re = new System.Text.RegularExpressions.Regex(oPat.Regex);
					// Headers is the whole header block as text, so the pattern can match any
					// header line.
					ma = re.Match(oParser.Headers);
					if (ma.Success)
					{
						LogThis.Log.LogThis(elogprofile.primary,"RunRule: Found match at position " + ma.Index, eloglevel.verbose);

						//only modify code if the action requested needs the message to be in memory...
						if ((oPat.Action == RuleAction.move | oPat.Action == RuleAction.copy) && oMsg[0].HeadersOnly)
						{
							oMsg = m_Conn.FetchMessages(Convert.ToInt32(sUID),Convert.ToInt32(sUID),true,false,false);
							if (oMsg.Length == 0) // get out immediately if we didn't fetch a message
							{
								LogThis.Log.LogThis(elogprofile.primary,"RunRule: Regex found, but fetching message failed.  Rule aborted. ", eloglevel.error);
								LogThis.Log.LogThis(elogprofile.primary,"RunRule: Mailserver results: " + m_Conn.m_response , eloglevel.verbose);
								return 0;
							}
							oParser = new LumiSoft.Net.Mime.MimeParser(oMsg[0].Data); 
						}

						switch (oPat.Action)
						{
							case RuleAction.move:
								if (MoveMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
							case RuleAction.copy:
								if (CopyMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
							case RuleAction.delete:
								if (DeleteMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
						}
					} //if regex object found a match
					break;

				case RuleSearchScope.body:
					LogThis.Log.LogThis(elogprofile.primary,"RunRule: RuleSearchScope.body" , eloglevel.verbose);
					// BodyText needs the body, so a header-only fetch is always replaced here,
					// whatever the action.
					if (oMsg[0].HeadersOnly)
					{
						oMsg = m_Conn.FetchMessages(Convert.ToInt32(sUID),Convert.ToInt32(sUID),true,false,false);
						if (oMsg.Length == 0) // get out immediately if we didn't fetch a message
						{
							LogThis.Log.LogThis(elogprofile.primary,"RunRule: Fetching message body failed.  Rule aborted. ", eloglevel.error);
							LogThis.Log.LogThis(elogprofile.primary,"RunRule: Mailserver results: " + m_Conn.m_response , eloglevel.verbose);
							return 0;
						}
						oParser = new LumiSoft.Net.Mime.MimeParser(oMsg[0].Data);
					}
					re = new System.Text.RegularExpressions.Regex(oPat.Regex);
					ma = re.Match(oParser.BodyText);
					if (ma.Success)
					{
						LogThis.Log.LogThis(elogprofile.primary,"RunRule: Found match at position " + ma.Index, eloglevel.verbose);
						switch (oPat.Action)
						{
							case RuleAction.move:
								if (MoveMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
							case RuleAction.copy:
								if (CopyMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
							case RuleAction.delete:
								if (DeleteMsg(oPat, oMsg, oParser, sUID))
								{
									return 1;
								}
								break;
						}
					}
					break;

				// Runs the same pattern against the headers and then the body, stopping at the
				// first pass whose action succeeds. A full fetch in the first pass reaches the
				// second through the ref array.
				case RuleSearchScope.message:
					LogThis.Log.LogThis(elogprofile.primary,"RunRule: RuleSearchScope.message" , eloglevel.verbose);
					LogThis.Log.LogThis(elogprofile.primary,"RunRule: RuleSearchScope.message: feature not implemented yet!" , eloglevel.error); 
					int iRC;
					iRC = RunRule(oPat,ref oMsg,oParser,sUID,bHeaderOnly,RuleSearchScope.header);
					if (iRC == 1) 
					{
						return 1;
					}

					iRC = RunRule(oPat,ref oMsg,oParser,sUID,bHeaderOnly,RuleSearchScope.body);
					if (iRC == 1) 
					{
						return 1;
					}
					break;
			}// end switch
				
			return 0;
		}

		/// <summary>
		/// Creates and subscribes the destination if needed, appends a stamped copy with the saved
		/// Seen flag, reselects the source folder and deletes the original by UID. It returns false
		/// before anything changes on the server if creating or appending fails.
		/// </summary>
		private bool MoveMsg (	RulePattern oPat, 
			LumiSoft.Net.IMAP.Client.IMAP_FetchItem[] oMsg, 
			LumiSoft.Net.Mime.MimeParser oParser,
			string sUID )
		{
			LogThis.Log.LogThis(elogprofile.primary,"MoveMsg: Preparing to move message", eloglevel.verbose);
			
			#region Attempt to create destination folder first - fail gracefully and return false if unsuccessful
			try
			{
				// The lookup is by exact string, against names trimmed from the server list or
				// added here.
				if (m_IMAPfolders.Contains(oPat.MoveTo) == false)
				{
					m_Conn.CreateFolder(oPat.MoveTo);
					m_Conn.SubscribeFolder(oPat.MoveTo);
					m_IMAPfolders.Add(oPat.MoveTo, oPat.MoveTo);
				}
			}
			catch(Exception ex)
			{
				LogThis.Log.LogThis(elogprofile.primary,"MoveMsg: Message not moved - Failed to create folder (" + oPat.MoveTo + ")", eloglevel.error);
				LogThis.Log.LogThis(elogprofile.primary,"MoveMsg: Mailserver returned: " + m_Conn.m_response, eloglevel.verbose);
				return false;
			}
			#endregion

			// Builds the copy from the header state ProcessMsg set for this message plus the body
			// bytes of oMsg.
			byte[] oNewMsg = AssembleNewMessage(oMsg);

			#region Append - fail gracefully and return false if unsuccessful
			try
			{
				LogThis.Log.LogThis(elogprofile.primary,"MoveMsg: Setting message Seen Flag to: " + m_bSeen.ToString() , eloglevel.verbose);
				m_Conn.StoreMessage(oPat.MoveTo, oNewMsg, m_bSeen);
			}
			catch(Exception ex)
			{
				LogThis.Log.LogThis(elogprofile.primary,"MoveMsg: Message not moved - Failed to append message (" + oPat.MoveTo + "):" + ex.Message, eloglevel.error);
				LogThis.Log.LogThis(elogprofile.primary,"MoveMsg: Mailserver returned: " + m_Conn.m_response, eloglevel.verbose);
				return false;
			}
			#endregion
			
			#region select folder where original message lived- in case we moved a message from filter in one folder to another folder...
			// Creating or appending can leave the session pointed elsewhere, so the source is
			// reselected before deleting. A failure here is not caught and propagates to the
			// caller.
			if (m_Conn.SelectedFolder != oPat.SourceFolder)
			{
				m_Conn.SelectFolder(oPat.SourceFolder);
			}
			#endregion
			
			#region Delete - return true if message appended but fails to delete so we don't process message twice...
			try
			{
				m_Conn.DeleteMessages(Convert.ToInt32(sUID),Convert.ToInt32(sUID), true);
			}
			catch(Exception ex)
			{
				LogThis.Log.LogThis(elogprofile.primary,"MoveMsg: Message move partially sucessful - Append worked but delete failed (" + oPat.MoveTo + ")", eloglevel.error);
				LogThis.Log.LogThis(elogprofile.primary,"MoveMsg: Mailserver returned: " + m_Conn.m_response, eloglevel.verbose);
				return true;
			}
			#endregion
			
			return true;
		}

		/// <summary>
		/// Works like MoveMsg without subscribing, without the Seen flag and without removing the
		/// original.
		/// </summary>
		private bool CopyMsg (	RulePattern oPat, 
			LumiSoft.Net.IMAP.Client.IMAP_FetchItem[] oMsg, 
			LumiSoft.Net.Mime.MimeParser oParser, 
			string sUID )
		{
			#region Attempt to create destination folder first - fail gracefully and return false if unsuccessful
			try
			{
				if (m_IMAPfolders.Contains(oPat.MoveTo) == false)
				{
					m_Conn.CreateFolder(oPat.MoveTo);
					m_IMAPfolders.Add(oPat.MoveTo, oPat.MoveTo);
				}
			}
			catch(Exception ex)
			{
				LogThis.Log.LogThis(elogprofile.primary,"CopyMsg: Message not copied - Failed to create folder (" + oPat.MoveTo + ")", eloglevel.verbose);
				LogThis.Log.LogThis(elogprofile.primary,"CopyMsg: Mailserver returned: " + m_Conn.m_response, eloglevel.verbose);
				return false;
			}
			#endregion

			byte[] oNewMsg = AssembleNewMessage(oMsg);
			try
			{
				m_Conn.AppendMessage(oPat.MoveTo, oNewMsg);
			}
			catch(Exception ex)
			{
				LogThis.Log.LogThis(elogprofile.primary,"CopyMsg: Message not copied - Failed to append message (" + oPat.MoveTo + "):" + ex.Message, eloglevel.error);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Deletes by UID in whichever folder is currently selected; oMsg is used only for the log
		/// line.
		/// </summary>
		private bool DeleteMsg (	RulePattern oPat, 
			LumiSoft.Net.IMAP.Client.IMAP_FetchItem[] oMsg, 
			LumiSoft.Net.Mime.MimeParser oParser, 
			string sUID )
		{
			#region Delete - return false if not deleted
			try
			{
				m_Conn.DeleteMessages(Convert.ToInt32(sUID),Convert.ToInt32(sUID), true);
			}
			catch (Exception ex)
			{
				LogThis.Log.LogThis(elogprofile.primary,"DeleteMsg: Failed to delete message: UID=" + oMsg[0].UID, eloglevel.error);
				LogThis.Log.LogThis(elogprofile.primary,"DeleteMsg: Mailserver returned: " + m_Conn.m_response, eloglevel.verbose);
				return false;
			}
			#endregion
			return true;
		}

		//Add Quotes - used for X-IMAP-Agent header folder lists so they can be
		//processed by the "ProcessMsg" routine
		private string Q(string sText)
		{
			// Example: INBOX becomes "\"INBOX\"", the form stored in the stamp and searched for in
			// ProcessMsg and AssembleNewMessage.
			return "\""  + sText + "\"" ;
		}

		/// <summary>
		/// Rebuilds the message as the stripped headers, a stamp line, a blank line, and then the
		/// bytes of oMsg[0].Data that follow the original header. oMsg must hold the full message,
		/// whose data starts with the same bytes as m_MsgHeader.
		/// </summary>
		private byte[] AssembleNewMessage(LumiSoft.Net.IMAP.Client.IMAP_FetchItem[] oMsg)
		{
			byte[] newHeaderBit;
			string sHeader;

			if (m_SplitAgentHeader.Length == 0) 
			{
				// Example: user user1 in folder Inbox gives "X-IMAP-Agent: user1 \"INBOX\"", which
				// is 27 characters.
				sHeader = "X-IMAP-Agent: " + m_User.Name + " " + Q(m_curFolder.ToUpper());
			}
			else
			{
				sHeader = ByteArrayToStr(this.m_SplitAgentHeader);
				// Example: a stamp "X-IMAP-Agent: user1 \"INBOX\"" written while sweeping Junk
				// becomes "X-IMAP-Agent: user1 \"INBOX\" \"JUNK\"". A folder already listed is not
				// added twice.
				if (sHeader.IndexOf(Q(m_curFolder.ToUpper())) < 0) 
				{
					sHeader = sHeader + " " + Q(m_curFolder.ToUpper());
				}
			}
			
			// The two CRLF pairs end the stamp line and then the header block before the body
			// bytes.
			newHeaderBit = StrToByteArray(sHeader + "\r\n\r\n");
			
			// Example: 500 stripped header bytes, a 27-character stamp plus 4 bytes of CRLF, 2000
			// bytes of full data and a 540-byte original header give 500 + 31 + 1460 = 1991 bytes.
			byte[] newmsg = new byte[m_SplitHeader.Length +  newHeaderBit.Length + oMsg[0].Data.Length - m_MsgHeader.Length];
			
			m_SplitHeader.CopyTo(newmsg,0);
			newHeaderBit.CopyTo(newmsg, m_SplitHeader.Length);
			
			// The length of 0 makes Bcopy copy everything from the end of the original header to
			// the end of the data.
			Bcopy(	oMsg[0].Data,
					m_MsgHeader.Length,
					0,
					newmsg,
					m_SplitHeader.Length + newHeaderBit.Length);

			return newmsg;			
		}

		/// <summary>
		/// Builds a message from headers re-split from m_MsgHeader, an X-IMAP-Agent line with the
		/// unquoted uppercased folder, and the body bytes that follow m_MsgHeader. It does not read
		/// m_SplitHeader or m_SplitAgentHeader.
		/// </summary>
		private byte[] MarkMessageHeader(LumiSoft.Net.IMAP.Client.IMAP_FetchItem[] oMsg)
		{
			//assemble actual message header minus X-IMAP-Agent (definately causes delimiting problem with append)
			string sHeader = "";
			byte[] newHeaderBit, splitHeader, splitmyHeader;

			this.SplitHeader(this.m_MsgHeader, out splitHeader, out splitmyHeader);

			if (splitmyHeader.Length > 0) 
			{
				string mysplitheader=ByteArrayToStr(splitmyHeader);
				
				string[] myStrArray = mysplitheader.Split(' ');
				if (myStrArray[0] == m_User.Name)
				{
					//user name matches, so we just have to add new folder to the list if it doesn't already exist
					bool bUpdateheader = false;
					for (int i = 1; i < myStrArray.Length; i++) 
					{
						if (myStrArray[i].ToUpper() == this.m_curFolder.ToUpper()) 
						{
							bUpdateheader=true;
						}
					}
					if (!bUpdateheader)
					{
						sHeader = sHeader + " " + m_curFolder;
					}
				}
				else
				{
					sHeader = "X-IMAP-Agent: " + m_User.Name + " " + m_curFolder.ToUpper() + "\r\n"; 
				}
			}
			else
			{
				sHeader = "X-IMAP-Agent: " + m_User.Name + " " + m_curFolder.ToUpper() + "\r\n"; 
			}
			
			newHeaderBit = StrToByteArray(sHeader + "\r\n");
						
			byte[] newmsg = new byte[sHeader.Length + oMsg[0].Data.Length];
			
			splitHeader.CopyTo(newmsg,0);
			newHeaderBit.CopyTo(newmsg, splitHeader.Length);
			
			Bcopy(	oMsg[0].Data,
					this.m_MsgHeader.Length,
					0,
					newmsg,
					splitHeader.Length + newHeaderBit.Length);

			return newmsg;			
		}
		
		/// <summary>
		/// Keeps every line that does not start with "X-PMFLAGS"; a line containing it further in
		/// is kept.
		/// </summary>
		private ArrayList StripOutCrap(string[] aHeader)
		{
			System.Collections.ArrayList oWash = new System.Collections.ArrayList();
			for ( int i = 0 ; i < aHeader.Length ; i++ )
			{
				if (aHeader[i].IndexOf("X-PMFLAGS") != 0) 
				{
					oWash.Add(aHeader[i]);
				}
			}
			return oWash;
		}

		/// <summary>
		/// Splits the header text at CRLF. A line starting with "X-IMAP-Agent:" and its folded
		/// continuation lines go to MyHeader, joined without line breaks; every other line is
		/// rejoined with CRLF into HeaderToUse. A later stamp line replaces an earlier one.
		/// </summary>
		private void SplitHeader(byte[] MsgHeader, out byte[] HeaderToUse, out byte[] MyHeader) 
		{
			HeaderToUse = new byte[MsgHeader.Length];
			MyHeader = new byte[1];
			
			string mystr = ByteArrayToStr(MsgHeader);
			System.Text.RegularExpressions.Regex lineSplitter = new System.Text.RegularExpressions.Regex("\r\n");
			string[] header = lineSplitter.Split(mystr);

			System.Collections.ArrayList singleHeaderString = new System.Collections.ArrayList();

			string strHeaderToUse = "";
			bool bFollowOn = false;
			string sMyHeader = "";
			string sPrevChr = "";
			
			// The element after the last CRLF is never visited. For header bytes ending in CRLF
			// CRLF, that is the empty string after the final break, and HeaderToUse then ends with
			// one CRLF.
			for (int i=0; i < header.Length-1; i++) 
			{
				if (bFollowOn) 
				{
					// A continuation line starts with a space or tab. An empty line or any other
					// line ends the stamp and is kept with the regular headers.
					if ((header[i].Length > 0) && isWhiteSpace(header[i][0])) 
					{
						sMyHeader = sMyHeader + header[i]; 
					}
					else
					{
						strHeaderToUse = strHeaderToUse + sPrevChr + header[i];
						bFollowOn = false;
					}
				}
				else
				{					
					// Matching is case-sensitive and only at the start of a line.
					if (header[i].IndexOf("X-IMAP-Agent:") == 0) 
					{
						bFollowOn = true;
						sMyHeader=header[i];
					}
					else
					{
						strHeaderToUse = strHeaderToUse + sPrevChr + header[i];
					}
				}
				// Set after the first line, so HeaderToUse never begins with a CRLF.
				sPrevChr = "\r\n";
			}
			
			HeaderToUse = StrToByteArray(strHeaderToUse);
			MyHeader = StrToByteArray(sMyHeader);
		}

		/// <summary>
		/// Only space and tab count, the two characters that mark a folded header line.
		/// </summary>
		private bool isWhiteSpace(char mychar) 
		{
			if (mychar == ' ' || mychar == '\t') 
			{
				return true;
			}
			return false;
		}

		#endregion

		#region Static Methods
		/// <summary>
		/// Opening happens before the try, so a missing file throws FileNotFoundException straight
		/// to the caller. A SerializationException is logged and rethrown. GetUserHistory catches
		/// both and falls back to an empty history.
		/// </summary>
		private static UserHistory Deserialize(string sFilePath)
		{
			UserHistory oUserHistory  = null;
			FileStream fs = new FileStream(sFilePath, FileMode.Open);
			try
			{
				//data as a stream
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf =
					new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				oUserHistory = (UserHistory)bf.Deserialize(fs);
			}
			catch (System.Runtime.Serialization.SerializationException e)
			{
				LogThis.Log.LogThis(elogprofile.primary,"Deserialize: Failed to deserialize: Reason: " + e.Message, eloglevel.error);
				throw;
			}
			finally
			{
				fs.Close();
			}

			return oUserHistory;
		}

		#endregion
	}
	#endregion

}
