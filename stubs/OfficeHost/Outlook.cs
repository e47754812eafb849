namespace OfficeHost
{
    /// <summary>Outlook's main window (an explorer) with one received mail selected; no inspector open.</summary>
    public sealed class OutlookApplication
    {
        public OutlookApplication()
        {
            var inbox = new OutlookFolder("Inbox");
            var mail = inbox.Items.Add(new OutlookMailItem
            {
                EntryID = "00000000MELNORIA0001",
                SenderName = "Anna Berg",
                To = "you@example.com",
                Subject = "Project kickoff",
                Body = "Hi,\r\n\r\nthe kickoff is on Monday at 10:00.\r\n\r\nAnna",
                HTMLBody = "<html><body><p>Hi,</p><p>the kickoff is on Monday at 10:00.</p><p>Anna</p></body></html>",
                Sent = true,
            });
            var explorer = Explorers.Add(new OutlookExplorer(inbox));
            explorer.Selection.Add(mail);
        }

        public string Name => "Outlook";

        public OfficeCollection<OutlookExplorer> Explorers { get; } = new OfficeCollection<OutlookExplorer>();

        public OfficeCollection<OutlookInspector> Inspectors { get; } = new OfficeCollection<OutlookInspector>();

        public OutlookExplorer ActiveExplorer() => Explorers.Count > 0 ? Explorers[1] : null;

        public OutlookInspector ActiveInspector() => Inspectors.Count > 0 ? Inspectors[1] : null;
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

    public sealed class OutlookFolder
    {
        public OutlookFolder(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public OfficeCollection<object> Items { get; } = new OfficeCollection<object>();
    }

    public sealed class OutlookMailItem
    {
        /// <summary>olMail.</summary>
        public int Class => 43;

        public string EntryID { get; set; }

        public string SenderName { get; set; }

        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public string HTMLBody { get; set; }

        public bool Sent { get; set; }

        public string Categories { get; set; } = "";

        public OfficeCollection<OutlookAttachment> Attachments { get; } = new OfficeCollection<OutlookAttachment>();
    }

    public sealed class OutlookAttachment
    {
        public string FileName { get; set; }
    }
}
