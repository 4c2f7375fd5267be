using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the real main window against the replacement server from stubs/ on the port that the
/// tests' App.config names.
/// </summary>
public sealed class Ui : IDisposable
{
    public static TtServer Server = StartServer();
    public readonly MainForm Form;
    public readonly PaneTt Pane;

    public static TtServer StartServer()
    {
        TtServer s = new TtServer(new Uri(AppSession.ServerUrl).Port);
        s.Start();
        return s;
    }

    /// <summary>Clears the student's courses, adds the given ones, opens the main window and waits for the load.</summary>
    public static Ui Open(params string[] courses)
    {
        Outside("/tt/clear", "{}");
        foreach (string c in courses) Outside("/tt/course/add", c);
        return new Ui();
    }

    private Ui()
    {
        Form = new MainForm();
        Form.Show();
        Pane = (PaneTt)Form.Controls[0];
        WaitState("测试 · 共 ");
    }

    public void Dispose()
    {
        Form.Close();
        Form.Dispose();
    }

    /// <summary>A request from another client: the main window hears of it on its event stream.</summary>
    public static string Outside(string path, string json)
    {
        using (WebClient w = new WebClient())
        {
            w.Encoding = Encoding.UTF8;
            w.Headers["Authorization"] = "Bearer student-test";
            return json == null ? w.DownloadString(AppSession.ServerUrl + path) : w.UploadString(AppSession.ServerUrl + path, json);
        }
    }

    public static void Pump(Func<bool> until, int ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!until())
        {
            if (sw.ElapsedMilliseconds > ms) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Lets the window handle what comes in for a while.</summary>
    public static void Idle(int ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        Pump(delegate { return sw.ElapsedMilliseconds >= ms; }, ms + 1000);
    }

    public string State { get { return Get<Label>(Pane, "lblState").Text; } }

    public void WaitState(string start, int ms = 10000)
    {
        Pump(delegate { return State.StartsWith(start); }, ms);
    }

    /// <summary>Each card as "title|sub-line", in the order shown.</summary>
    public List<string> Cards()
    {
        List<string> cards = new List<string>();
        foreach (Control row in Get<Panel>(Pane, "scrollPanel").Controls) cards.Add(row.Controls[0].Text + "|" + row.Controls[1].Text);
        return cards;
    }

    public Dictionary<string, object> Course(int i)
    {
        return Get<List<Dictionary<string, object>>>(Pane, "courses")[i];
    }

    public void Call(string method, params object[] args)
    {
        Pane.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Pane, args);
    }

    public static T Get<T>(object o, string field)
    {
        return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    }

    /// <summary>Answers the next modal window once it shows.</summary>
    public static void OnModal(Action<Form> act)
    {
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += delegate
        {
            Form modal = null;
            foreach (Form f in Application.OpenForms) if (f.Modal && f.Visible) modal = f;
            if (modal == null) return;
            t.Dispose();
            act(modal);
        };
        t.Start();
    }

    public static void Click(Control c, string text)
    {
        foreach (Control b in All(c)) if (b is Button && b.Text.Replace("&", "") == text) { ((Button)b).PerformClick(); return; }
        throw new ArgumentException("no button " + text);
    }

    public static IEnumerable<Control> All(Control c)
    {
        foreach (Control k in c.Controls)
        {
            yield return k;
            foreach (Control g in All(k)) yield return g;
        }
    }
}
