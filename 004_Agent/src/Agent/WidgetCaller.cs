using System;
using System.Collections.Generic;
using System.Threading;
using BribeMex;

namespace Agent
{
    /// <summary>An open widget window, seen without its WPF types.</summary>
    interface IWidget
    {
        void BringForward();
        void RunScript(string script);
    }

    /// <summary>
    /// Runs agent calls for payloads, command files and widget pages (the RpcHandler method named by a
    /// JsonRequest, as the HTTP server does), and opens the widget windows.
    /// </summary>
    public class WidgetCaller
    {
        static readonly Dictionary<string, IWidget> Widgets = new Dictionary<string, IWidget>();

        readonly RpcHandler Handler = new RpcHandler();

        /// <summary>Calls the method of a JsonRequest and answers its result as JSON; the method's exception comes wrapped in a TargetInvocationException.</summary>
        public string Rpc(string json)
        {
            var req = Json.Decode<JsonRequest>(json);
            var method = typeof(RpcHandler).GetMethod(req.method);
            if (method == null)
            {
                throw new MissingMethodException("RpcHandler", req.method);
            }
            return Json.Encode(method.Invoke(Handler, req.args));
        }

        /// <summary>Dispatches an event with its data in the page of every open widget.</summary>
        public static void BroadcastToAll(string eventName, string data)
        {
            var script = "window.dispatchEvent(new CustomEvent(" + Json.Encode(eventName) + ", { detail: " + Json.Encode(data) + " }));";
            lock (Widgets)
            {
                foreach (var widget in Widgets.Values)
                {
                    widget?.RunScript(script);
                }
            }
        }

        /// <summary>Opens a widget window on the session's web app, or brings forward the one open with this id.</summary>
        public void OpenNew(string config, string title, double width, double height, string widgetId)
        {
            lock (Widgets)
            {
                if (widgetId != null && Widgets.TryGetValue(widgetId, out var open))
                {
                    open?.BringForward();
                    return;
                }
                if (widgetId != null) Widgets[widgetId] = null; // taken until its window registers
            }
            var url = Scan.OpenWebUrl.Build(new object[] { Program.Session.OrgId, Program.Session.Token }, Program.Session.BaseUrl) + "&widget=" + Uri.EscapeDataString(config);
            var thread = new Thread(() => WidgetWindow.Run(this, url, title, width, height, widget => Register(widgetId, widget)));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        static void Register(string widgetId, IWidget widget)
        {
            if (widgetId == null) return;
            lock (Widgets)
            {
                if (widget == null) Widgets.Remove(widgetId);
                else Widgets[widgetId] = widget;
            }
        }
    }
}
