// STAND-IN for the browser provider plug-in (no renderer is rebuilt). On load it publishes the two
// AppDomain slots the wizard reads. Its "browser" is a read-only text box showing the page URL, the
// initial values as the page reads them (window.rcuiInit) and each script pushed to it; it keeps the
// bridge object it was handed so a driver can play the page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Rhino.PlugIns;

namespace VeldetixCefHost
{
    public class CefHostPlugIn : PlugIn
    {
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            AppDomain.CurrentDomain.SetData("Veldetix.Suite.CefBrowserFactory2",
                new Func<string, object, string, IDictionary<string, object>, Control>(
                    (url, bridge, name, objects) => new StandInBrowser(url, bridge, name, objects)));
            AppDomain.CurrentDomain.SetData("Veldetix.Suite.CefExecuteScript",
                new Action<Control, string>((browser, script) => ((StandInBrowser)browser).Execute(script)));
            return LoadReturnCode.Success;
        }
    }

    public class StandInBrowser : TextBox
    {
        public StandInBrowser(string url, object bridge, string bridgeName, IDictionary<string, object> objects)
        {
            Url = url;
            Bridge = bridge;
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Vertical;
            Text = "page: " + url + "\r\nwindow." + bridgeName + " = " + bridge.GetType().FullName +
                   "\r\nwindow.rcuiInit = {" + string.Join(", ", objects.Select(kv => kv.Key + ": " + Js(kv.Value))) + "}\r\n";
        }

        public string Url { get; }
        public object Bridge { get; }

        static string Js(object v) =>
            v is bool b ? (b ? "true" : "false") : "'" + (v ?? "").ToString().Replace("\\", "\\\\").Replace("'", "\\'") + "'";

        // Called from any thread, like the provider's own executor.
        public void Execute(string script)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => Execute(script))); return; }
            AppendText(script + "\r\n");
        }
    }
}
