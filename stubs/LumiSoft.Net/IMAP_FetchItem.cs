// Stand-in for LumiSoft.Net's IMAP fetch item, written for IMAPAgent: one message as
// IMAP_Client.FetchMessages returns it.
namespace LumiSoft.Net.IMAP.Client
{
    public class IMAP_FetchItem
    {
        public int UID;
        /// <summary>The message size, RFC822.SIZE.</summary>
        public int Size;
        /// <summary>The header block with its closing blank line when HeadersOnly, else the whole raw message.</summary>
        public byte[] Data;
        public bool HeadersOnly;
        /// <summary>True when the message has no \Seen flag.</summary>
        public bool IsNewMessage;
    }
}
