using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace OfficeHost
{
    /// <summary>Office's custom task pane factory (ICTPFactory), handed to the add-in in CTPFactoryAvailable.</summary>
    public sealed class TaskPaneFactory
    {
        public List<CustomTaskPane> Panes { get; } = new List<CustomTaskPane>();

        public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow)
        {
            var content = (Control)Activator.CreateInstance(Program.CreatableType(CTPAxID));
            // An ActiveX control gets its window when Office sites it.
            content.CreateControl();
            var pane = new CustomTaskPane(this, content, CTPTitle, CTPParentWindow == Type.Missing ? null : CTPParentWindow);
            Panes.Add(pane);
            Console.Error.WriteLine("officehost: pane created " + CTPAxID + " panes=" + Panes.Count);
            return pane;
        }
    }

    /// <summary>One custom task pane; the page of its WebView2 is this program's standard input and output.</summary>
    public sealed class CustomTaskPane
    {
        private readonly TaskPaneFactory _factory;
        private CoreWebView2 _page;

        internal CustomTaskPane(TaskPaneFactory factory, Control content, string title, object window)
        {
            _factory = factory;
            ContentControl = content;
            Title = title;
            Window = window;
            ConnectPage();
        }

        public Control ContentControl { get; private set; }

        public string Title { get; }

        public object Window { get; }

        /// <summary>msoCTPDockPositionRight.</summary>
        public int DockPosition { get; set; } = 2;

        public int Width { get; set; } = 200;

        public int Height { get; set; } = 200;

        public bool Visible { get; set; }

        public void Delete()
        {
            _factory.Panes.Remove(this);
            ContentControl?.Dispose();
            ContentControl = null;
            Console.Error.WriteLine("officehost: pane deleted panes=" + _factory.Panes.Count);
        }

        internal void ReceiveWebMessage(string json)
        {
            if (ConnectPage())
                _page.ReceiveWebMessage(json);
        }

        /// <summary>The browser may still be starting; messages are only seen once it is there.</summary>
        internal bool ConnectPage()
        {
            if (_page != null)
                return true;

            var browser = ContentControl?.Controls.OfType<WebView2>().FirstOrDefault();
            if (browser?.CoreWebView2 == null)
                return false;

            _page = browser.CoreWebView2;
            _page.WebMessagePosted += json => Console.Out.WriteLine(json);
            return true;
        }
    }

    /// <summary>The ribbon handed to the customUI onLoad callback.</summary>
    public sealed class RibbonUI
    {
        public void InvalidateControl(string ControlID) => Console.Error.WriteLine("officehost: ribbon invalidated " + ControlID);

        public void Invalidate() => Console.Error.WriteLine("officehost: ribbon invalidated");
    }

    /// <summary>IRibbonControl, passed to the button's callbacks.</summary>
    public sealed class RibbonControl
    {
        public RibbonControl(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public object Context => null;

        public string Tag => "";
    }
}
