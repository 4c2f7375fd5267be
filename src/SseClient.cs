/*
 * Keeps a GET to the given address open on a background thread and turns the text/event-stream
 * body into (event, data) callbacks. Start launches Run, which calls Listen repeatedly, pausing 3
 * seconds after each connection ends or fails, until Stop. Listen buffers lines up to a blank
 * line, then ParseFrame extracts the event name and data.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

/// <summary>
/// 长连接 SSE 客户端：GET 给定地址，按 event: 与 data: 文本行解析后回调。
/// </summary>
public class SseClient
{
    private readonly string _url;
    private readonly Action<string, string> _onFrame;
    private volatile Thread _thread;
    private volatile bool _stop;
    private volatile HttpWebRequest _req;

    public SseClient(string url, Action<string, string> onFrame)
    {
        _url = url;
        _onFrame = onFrame;
    }

    public void Start()
    {
        _stop = false;
        // Each Start overwrites _thread, so an older reader sees Stopped turn true and exits at
        // its next check.
        _thread = new Thread(Run) { IsBackground = true };
        _thread.Start();
    }

    public void Stop()
    {
        _stop = true;
        // Aborting the open request ends a read that would otherwise wait on an idle stream.
        HttpWebRequest req = _req;
        if (req != null) req.Abort();
    }

    /// <summary>True after Stop, and for a reader thread that a later Start has replaced.</summary>
    private bool Stopped { get { return _stop || _thread != Thread.CurrentThread; } }

    private void Run()
    {
        while (!Stopped)
        {
            Listen();
            if (Stopped) return;
            try { Thread.Sleep(3000); }
            catch { }
        }
    }

    private bool Listen()
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_url);
        _req = req;
        req.Method = "GET";
        req.Accept = "text/event-stream";
        req.Timeout = 10000;
        // -1 lets an idle stream wait until Stop aborts it; Timeout covers only getting the
        // response.
        req.ReadWriteTimeout = -1;
        try
        {
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                StringBuilder buf = new StringBuilder();
                while (!Stopped)
                {
                    string line = r.ReadLine();
                    if (line == null) break;
                    buf.Append(line).Append('\n');
                    // A blank line ends a frame. Lines still buffered when the stream ends are
                    // dropped.
                    if (line.Trim() == "")
                    {
                        ParseFrame(buf.ToString());
                        buf.Length = 0;
                    }
                }
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void ParseFrame(string text)
    {
        string evt = "message";
        StringBuilder data = new StringBuilder();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd();
            // A later event: line replaces an earlier one. Data lines are joined with newlines,
            // e.g. "data: a" then "data: b" gives "a\nb".
            if (line.StartsWith("event:")) evt = line.Substring(6).Trim();
            else if (line.StartsWith("data:"))
            {
                if (data.Length > 0) data.Append('\n');
                data.Append(line.Substring(5).Trim());
            }
        }
        // A frame with no data text, such as an event-only block, gives no callback.
        if (data.Length == 0) return;
        // Exceptions from the callback are swallowed so they cannot end the read loop.
        try { _onFrame(evt, data.ToString()); }
        catch { }
    }
}
