// Stand-in for Microsoft Office (Word, Excel, PowerPoint, Outlook), which is not rebuilt here. It does the host's part
// and no more: a plain in-memory application object with one open document, the add-in's connect class created by its
// ProgId and called in Office's order, task panes created by ProgId when the add-in asks, and the WinForms message loop.
// It is also the pane's page: each JSON line on standard input goes to every pane's WebView2 as a web message, and each
// message a pane posts is printed as one JSON line on standard output. Lines starting with ':' act on Office itself:
// :toggle presses the ribbon button, :pressed prints its pressed state, :quit closes Office (end of input does too).
// What Office itself would show goes to standard error.
//
//   OfficeHost.exe word|excel|powerpoint|outlook
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using MelnoRia.AddIn.Common;

namespace OfficeHost
{
    public static class Program
    {
        /// <summary>Per host: the add-in ProgId registered under Office\&lt;Host&gt;\Addins, the ribbon id Office asks
        /// for, and the application object.</summary>
        private static readonly Dictionary<string, (string ProgId, string RibbonId, Func<object> NewApplication)> Hosts =
            new Dictionary<string, (string, string, Func<object>)>
            {
                ["word"] = ("MelnoRia.WordAddIn", "Microsoft.Word.Document", () => new WordApplication()),
                ["excel"] = ("MelnoRia.ExcelAddIn", "Microsoft.Excel.Workbook", () => new ExcelApplication()),
                ["powerpoint"] = ("MelnoRia.PowerPointAddIn", "Microsoft.PowerPoint.Presentation", () => new PowerPointApplication()),
                ["outlook"] = ("MelnoRia.OutlookAddIn", "Microsoft.Outlook.Explorer", () => new OutlookApplication()),
            };

        /// <summary>No COM here: ProgIds are looked up in the add-in assembly the installer registers.</summary>
        internal static readonly Assembly AddIn = typeof(IDTExtensibility2).Assembly;

        private static readonly ConcurrentQueue<string> Input = new ConcurrentQueue<string>();
        private static object _connect;
        private static RibbonControl _toggle;
        private static string _getPressed;
        private static string _onAction;
        private static TaskPaneFactory _panes;

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Hosts.TryGetValue(args[0].ToLowerInvariant(), out var host))
            {
                Console.Error.WriteLine("usage: OfficeHost.exe word|excel|powerpoint|outlook");
                return 2;
            }

            var application = host.NewApplication();
            _connect = Activator.CreateInstance(CreatableType(host.ProgId));
            var addIn = (IDTExtensibility2)_connect;
            Array custom = new object[0];
            // The add-in does not use its COMAddIn object, so none is passed.
            addIn.OnConnection(application, ExtConnectMode.ext_cm_Startup, null, ref custom);
            Console.Error.WriteLine("officehost: connected " + host.ProgId);

            _loadRibbon(((IRibbonExtensibility)_connect).GetCustomUI(host.RibbonId));
            _panes = new TaskPaneFactory();
            ((ICustomTaskPaneConsumer)_connect).CTPFactoryAvailable(_panes);
            addIn.OnStartupComplete(ref custom);

            new Thread(_readInput) { IsBackground = true }.Start();
            var pump = new System.Windows.Forms.Timer { Interval = 20 };
            pump.Tick += (_, _) => _drainInput();
            pump.Start();
            Application.Run();
            return 0;
        }

        internal static Type CreatableType(string progId)
        {
            foreach (var type in AddIn.GetTypes())
            {
                var attribute = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
                if (attribute != null && attribute.Value == progId)
                    return type;
            }

            throw new COMException("Class not registered: " + progId, unchecked((int)0x80040154));
        }

        /// <summary>Office reads the ribbon XML and calls its callbacks by name.</summary>
        private static void _loadRibbon(string xml)
        {
            var root = XDocument.Parse(xml).Root;
            var toggle = root.Descendants(root.Name.Namespace + "toggleButton").Single();
            _toggle = new RibbonControl((string)toggle.Attribute("id"));
            _getPressed = (string)toggle.Attribute("getPressed");
            _onAction = (string)toggle.Attribute("onAction");
            Console.Error.WriteLine("officehost: ribbon button " + _toggle.Id + " label=" + (string)toggle.Attribute("label"));
            _callback((string)root.Attribute("onLoad"), new RibbonUI());
        }

        private static object _callback(string name, params object[] args) =>
            _connect.GetType().GetMethod(name).Invoke(_connect, args);

        private static void _readInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                Input.Enqueue(line);
            Input.Enqueue(":quit");
        }

        private static void _drainInput()
        {
            foreach (var pane in _panes.Panes)
                pane.ConnectPage();

            while (Input.TryDequeue(out var line))
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;

                if (line == ":toggle")
                {
                    bool pressed = (bool)_callback(_getPressed, _toggle);
                    _callback(_onAction, _toggle, !pressed);
                }
                else if (line == ":pressed")
                {
                    Console.Out.WriteLine("{\"pressed\":" + ((bool)_callback(_getPressed, _toggle) ? "true" : "false") + "}");
                }
                else if (line == ":quit")
                {
                    _quit();
                    return;
                }
                else if (line.StartsWith(":"))
                {
                    Console.Error.WriteLine("officehost: unknown command " + line);
                }
                else if (_panes.Panes.Count == 0)
                {
                    Console.Error.WriteLine("officehost: no pane open, message dropped");
                }
                else
                {
                    foreach (var pane in _panes.Panes.ToList())
                        pane.ReceiveWebMessage(line);
                }
            }
        }

        private static void _quit()
        {
            var addIn = (IDTExtensibility2)_connect;
            Array custom = new object[0];
            addIn.OnBeginShutdown(ref custom);
            addIn.OnDisconnection(ExtDisconnectMode.ext_dm_HostShutdown, ref custom);
            Console.Error.WriteLine("officehost: closed, panes left=" + _panes.Panes.Count);
            Application.ExitThread();
        }
    }
}
