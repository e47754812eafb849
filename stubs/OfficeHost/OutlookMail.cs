using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace OfficeHost
{
    /// <summary>What mail, appointments and tasks share: a new item lives nowhere until Save puts it into the folder it
    /// was made for; Display opens an inspector on it; Move takes it to another folder.</summary>
    public abstract class OutlookItem
    {
        /// <summary>Where Save puts the item while it is in no folder.</summary>
        internal OutlookFolder Home;

        public abstract int Class { get; }

        /// <summary>Outlook's text properties read "" when unset, never null; the entry id is given on first save.</summary>
        public string EntryID { get; set; } = "";

        /// <summary>The folder the item is stored in.</summary>
        internal OutlookFolder Parent { get; set; }

        public string Subject { get; set; } = "";

        public string Body { get; set; } = "";

        public string Categories { get; set; } = "";

        public virtual void Save()
        {
            if (Parent == null)
                Home.Items.Add(this);
        }

        public void Display(bool modal = false) => (Parent ?? Home).Session.Application.Display(this);

        public OutlookItem Move(object folder)
        {
            Parent?.Contents.Remove(this);
            return ((OutlookFolder)folder).Items.Add(this);
        }

        internal static OutlookItem New(int type, OutlookFolder home)
        {
            switch (type)
            {
                case 0: return new OutlookMailItem { Home = home };
                case 1: return new OutlookAppointmentItem { Home = home };
                case 3: return new OutlookTaskItem { Home = home };
                default: throw new ArgumentException("item type " + type + " is not in this stand-in");
            }
        }
    }

    /// <summary>A mail: received (Sent) or a draft. Its Body is the text of its HTMLBody, as Outlook keeps them.</summary>
    public sealed class OutlookMailItem : OutlookItem
    {
        private string _html = "";

        /// <summary>olMail.</summary>
        public override int Class => 43;

        public string SenderName { get; set; } = "";

        public string SenderEmailAddress { get; set; } = "";

        public string To { get; set; } = "";

        public string CC { get; set; } = "";

        public string BCC { get; set; } = "";

        public string HTMLBody
        {
            get => _html;
            set
            {
                _html = value ?? "";
                var text = Regex.Replace(_html, @"(?is)<head\b.*?</head>", "");
                text = Regex.Replace(text, @"(?i)<br\s*/?>|</?(?:p|div)\b[^>]*>", "\n");
                Body = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Trim();
            }
        }

        public bool Sent { get; set; }

        /// <summary>Outlook's "none" date until the mail is received.</summary>
        public DateTime ReceivedTime { get; set; } = new DateTime(4501, 1, 1);

        public bool UnRead { get; set; }

        /// <summary>olNoFlag 0, olFlagComplete 1, olFlagMarked 2.</summary>
        public int FlagStatus { get; set; }

        /// <summary>olImportanceLow 0, Normal 1, High 2.</summary>
        public int Importance { get; set; } = 1;

        public OutlookAttachments Attachments { get; } = new OutlookAttachments();

        /// <summary>The mail this one answers; null for a conversation's first mail.</summary>
        internal OutlookMailItem Answers;

        internal OutlookConversation Conversation;

        public OutlookConversation GetConversation() => Conversation ?? new OutlookConversation(this);

        public OutlookMailItem Reply() => _response("RE: ", SenderName, "");

        public OutlookMailItem ReplyAll()
        {
            string me = _folder().Store.DisplayName;
            string Others(string list) => string.Join("; ", (list ?? "").Split(';').Select(a => a.Trim())
                .Where(a => a.Length > 0 && !string.Equals(a, me, StringComparison.OrdinalIgnoreCase)));
            return _response("RE: ", string.Join("; ", new[] { SenderName, Others(To) }.Where(a => a.Length > 0)), Others(CC));
        }

        public OutlookMailItem Forward()
        {
            var forward = _response("FW: ", "", "");
            foreach (OutlookAttachment attachment in Attachments)
                forward.Attachments.Add(new OutlookAttachment(attachment.FileName, attachment.Content) { Type = attachment.Type });
            return forward;
        }

        /// <summary>Not the compound file Outlook writes for olMSG: the mail's header fields and text.</summary>
        public void SaveAs(string path, int type = 3) =>
            File.WriteAllText(path, $"From: {SenderName} <{SenderEmailAddress}>\r\nTo: {To}\r\nCc: {CC}\r\nSubject: {Subject}\r\n\r\n{Body}");

        private OutlookFolder _folder() => Parent ?? Home;

        /// <summary>A new draft in Drafts, answering this mail in its conversation: an empty compose part above a header
        /// block (Outlook's grey-bordered div) and the original body.</summary>
        private OutlookMailItem _response(string prefix, string to, string cc)
        {
            var original = Regex.Match(_html, @"(?is)<body\b[^>]*>(.*?)</body>");
            string E(string s) => WebUtility.HtmlEncode(s ?? "");
            return GetConversation().Add(new OutlookMailItem
            {
                Answers = this,
                Home = _folder().Store.GetDefaultFolder(OutlookNamespace.FolderDrafts),
                Subject = prefix + Subject,
                To = to,
                CC = cc,
                HTMLBody = "<html><body><p></p><div style=\"border:none;border-top:solid #E1E1E1 1.0pt;padding:3.0pt 0cm 0cm 0cm\">"
                    + $"<p><b>From:</b> {E(SenderName)}<br><b>Sent:</b> {ReceivedTime:f}<br><b>To:</b> {E(To)}<br><b>Subject:</b> {E(Subject)}</p></div>"
                    + (original.Success ? original.Groups[1].Value : _html) + "</body></html>",
            });
        }
    }

    /// <summary>A mail's thread: each mail under the one it answers, the mails that answer none at the top. Its lists
    /// are Outlook's SimpleItems (Count, Item(i)).</summary>
    public sealed class OutlookConversation
    {
        private readonly List<OutlookMailItem> _mails = new List<OutlookMailItem>();

        internal OutlookConversation(OutlookMailItem first) => Add(first);

        /// <summary>Null for a mail at the top.</summary>
        public object GetParent(object item) => ((OutlookMailItem)item).Answers;

        public OutlookList<OutlookMailItem> GetRootItems() => _answering(null);

        public OutlookList<OutlookMailItem> GetChildren(object item) => _answering(item);

        internal OutlookMailItem Add(OutlookMailItem mail)
        {
            mail.Conversation = this;
            _mails.Add(mail);
            return mail;
        }

        private OutlookList<OutlookMailItem> _answering(object mail)
        {
            var list = new OutlookList<OutlookMailItem>();
            foreach (var answer in _mails.Where(m => m.Answers == mail))
                list.Add(answer);
            return list;
        }
    }

    public sealed class OutlookAttachments : OutlookList<OutlookAttachment>
    {
        /// <summary>Attaches a copy of the file (olByValue), shown under displayName when one is given.</summary>
        public OutlookAttachment Add(string source, object type = null, object position = null, object displayName = null) =>
            Add(new OutlookAttachment(displayName as string ?? Path.GetFileName(source), File.ReadAllBytes(source)));
    }

    public sealed class OutlookAttachment
    {
        public OutlookAttachment(string fileName, byte[] content)
        {
            FileName = fileName;
            Content = content;
        }

        internal byte[] Content { get; }

        public string FileName { get; }

        public int Size => Content.Length;

        /// <summary>olByValue 1, olEmbeddeditem 5, olOLE 6.</summary>
        public int Type { get; set; } = 1;

        public void SaveAsFile(string path) => File.WriteAllBytes(path, Content);
    }
}
