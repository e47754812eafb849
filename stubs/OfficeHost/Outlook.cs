using System;
using System.IO;
using System.Linq;

namespace OfficeHost
{
    /// <summary>Outlook's main window (an explorer) on the Inbox with one received mail selected; no inspector open
    /// until an item is displayed. The session holds one mailbox with Outlook's default folders (Outlook*.cs).</summary>
    public sealed class OutlookApplication
    {
        public OutlookApplication()
        {
            Session = new OutlookNamespace(this);
            var inbox = Session.GetDefaultFolder(OutlookNamespace.FolderInbox);
            var mail = inbox.Items.Add(new OutlookMailItem
            {
                SenderName = "Anna Berg",
                SenderEmailAddress = "anna.berg@example.com",
                To = "you@example.com",
                Subject = "Project kickoff",
                HTMLBody = "<html><body><p>Hi,</p><p>the kickoff is on Monday at 10:00.</p><p>Anna</p></body></html>",
                ReceivedTime = DateTime.Today.AddHours(-15),
                Sent = true,
            });
            mail.Attachments.Add(new OutlookAttachment("agenda.txt", System.Text.Encoding.UTF8.GetBytes("10:00 welcome\n10:30 plan\n")));
            var explorer = Explorers.Add(new OutlookExplorer(inbox));
            explorer.Selection.Add(mail);
            _writeSignature();
        }

        public string Name => "Outlook";

        public OutlookNamespace Session { get; }

        public OfficeCollection<OutlookExplorer> Explorers { get; } = new OfficeCollection<OutlookExplorer>();

        public OfficeCollection<OutlookInspector> Inspectors { get; } = new OfficeCollection<OutlookInspector>();

        public OutlookExplorer ActiveExplorer() => Explorers.Count > 0 ? Explorers[1] : null;

        /// <summary>The inspector displayed last is the one in front.</summary>
        public OutlookInspector ActiveInspector() => Inspectors.Count > 0 ? Inspectors[Inspectors.Count] : null;

        public OutlookNamespace GetNamespace(string type) => Session;

        /// <summary>A new unsaved item (olMailItem 0, olAppointmentItem 1, olTaskItem 3); Save puts it into its
        /// default folder (Drafts, Calendar, Tasks).</summary>
        public OutlookItem CreateItem(int type)
        {
            switch (type)
            {
                case 0: return new OutlookMailItem { Home = Session.GetDefaultFolder(OutlookNamespace.FolderDrafts) };
                case 1: return new OutlookAppointmentItem { Home = Session.GetDefaultFolder(OutlookNamespace.FolderCalendar) };
                case 3: return new OutlookTaskItem { Home = Session.GetDefaultFolder(OutlookNamespace.FolderTasks) };
                default: throw new ArgumentException("item type " + type + " is not in this stand-in");
            }
        }

        /// <summary>Opens an inspector on the item unless one is open on it.</summary>
        internal void Display(OutlookItem item)
        {
            if (!Inspectors.Cast<OutlookInspector>().Any(i => i.CurrentItem == item))
                Inspectors.Add(new OutlookInspector { CurrentItem = item });
        }

        /// <summary>Outlook keeps signatures as .htm files in %APPDATA%\Microsoft\Signatures (under Mono
        /// $XDG_CONFIG_HOME/Microsoft/Signatures); a profile with no such folder gets its one signature there.</summary>
        private static void _writeSignature()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");
            if (Directory.Exists(folder))
                return;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Work.htm"), "<html><body><p>Best regards<br>You</p></body></html>");
        }
    }

    /// <summary>Outlook's explorer has no window handle member (the add-in keys it by object).</summary>
    public sealed class OutlookExplorer
    {
        public OutlookExplorer(OutlookFolder folder)
        {
            CurrentFolder = folder;
        }

        public string Caption => CurrentFolder.Name;

        public OutlookFolder CurrentFolder { get; set; }

        public OfficeCollection<object> Selection { get; } = new OfficeCollection<object>();

        public object ActiveInlineResponse => null;
    }

    public sealed class OutlookInspector
    {
        public object CurrentItem { get; set; }
    }
}
