// REPLACEMENT SERVER, not the real backend, which can't be had here: a small in-memory timetable
// server written from what src/PaneTt.cs, src/AppSession.cs and src/SseClient.cs send. Courses are
// kept per student token; recognition of uploaded pictures is handed to tesseract (chi_sim).
// Start: mono TtServer.exe [port]   (listens on 127.0.0.1, port 8765 unless given)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public class TtServer
{
    private class Student
    {
        public readonly List<Dictionary<string, object>> Courses = new List<Dictionary<string, object>>();
        /// <summary>Open event streams and the client id each was opened with.</summary>
        public readonly Dictionary<HttpListenerResponse, string> Streams = new Dictionary<HttpListenerResponse, string>();
        public int NextId = 1;
    }

    private static readonly string[] Fields = { "period", "start", "end", "title", "place", "teacher" };
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, Student> students = new Dictionary<string, Student>();

    /// <summary>A new serializer each use, since requests are handled on several threads.</summary>
    private static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

    public TtServer(int port)
    {
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
        new TtServer(port).Start();
        Console.WriteLine("timetable server (replacement) on http://127.0.0.1:" + port + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        Thread t = new Thread(delegate()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
            }
        });
        t.IsBackground = true;
        t.Start();
    }

    /// <summary>Stops listening and drops every open event stream.</summary>
    public void Stop()
    {
        listener.Stop();
        lock (students)
        {
            foreach (Student st in students.Values)
            {
                lock (st)
                {
                    foreach (HttpListenerResponse r in st.Streams.Keys) r.Abort();
                    st.Streams.Clear();
                }
            }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        HttpListenerRequest req = ctx.Request;
        string auth = req.Headers["Authorization"] ?? "";
        string token = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : req.QueryString["token"];
        try
        {
            if (string.IsNullOrEmpty(token)) throw new HttpError(401, "未登录");
            Student st;
            lock (students)
            {
                if (!students.TryGetValue(token, out st)) students[token] = st = new Student();
            }
            string route = req.HttpMethod + " " + req.Url.AbsolutePath;
            if (route == "GET /tt/stream")
            {
                OpenStream(ctx.Response, st, req.QueryString["client"]);
                return;
            }
            Dictionary<string, object> body = new Dictionary<string, object>();
            if (req.HttpMethod == "POST")
            {
                using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8))
                {
                    body = Json().DeserializeObject(r.ReadToEnd()) as Dictionary<string, object> ?? body;
                }
            }
            Reply(ctx.Response, 200, Route(route, body, st, req.Headers["X-Client"]));
        }
        catch (HttpError ex)
        {
            Reply(ctx.Response, ex.Status, Error(ex.Message));
        }
        catch (Exception ex)
        {
            Reply(ctx.Response, 400, Error(ex.Message));
        }
    }

    /// <summary>The reply's JSON, written under the student's lock.</summary>
    private static string Route(string route, Dictionary<string, object> body, Student st, string client)
    {
        // Recognition is slow, so it runs before the student's lock is taken.
        List<Dictionary<string, object>> found = route == "POST /tt/upload" ? Recognise(body) : null;
        Dictionary<string, object> reply = new Dictionary<string, object>();
        lock (st)
        {
            switch (route)
            {
                case "GET /tt/mine":
                    Dictionary<string, object> tt = new Dictionary<string, object>();
                    tt["courses"] = st.Courses;
                    reply["timetable"] = tt;
                    return Json().Serialize(reply);
                case "POST /tt/course/add":
                    st.Courses.Add(Fill(NewCourse(st), body));
                    break;
                case "POST /tt/course/update":
                    Fill(Find(st, body), body);
                    break;
                case "POST /tt/course/delete":
                    st.Courses.Remove(Find(st, body));
                    break;
                case "POST /tt/mute":
                case "POST /tt/unmute":
                    Find(st, body)["muted"] = route == "POST /tt/mute";
                    break;
                case "POST /tt/clear":
                    st.Courses.Clear();
                    break;
                case "POST /tt/upload":
                    reply["courses"] = st.Courses;
                    if (found.Count == 0)
                    {
                        reply["error"] = "未识别到课程";
                        return Json().Serialize(reply);
                    }
                    foreach (Dictionary<string, object> c in found) st.Courses.Add(Fill(NewCourse(st), c));
                    break;
                default:
                    throw new HttpError(404, "没有这个接口：" + route);
            }
            Notify(st, client);
            reply["ok"] = true;
            return Json().Serialize(reply);
        }
    }

    private static Dictionary<string, object> NewCourse(Student st)
    {
        Dictionary<string, object> c = new Dictionary<string, object>();
        c["id"] = st.NextId++;
        c["muted"] = false;
        return c;
    }

    /// <summary>Sets every field from the request; a request without a day clears it.</summary>
    private static Dictionary<string, object> Fill(Dictionary<string, object> c, Dictionary<string, object> body)
    {
        c.Remove("day");
        if (body.ContainsKey("day")) c["day"] = Convert.ToInt32(body["day"]);
        foreach (string k in Fields) c[k] = body.ContainsKey(k) ? Convert.ToString(body[k]) : "";
        return c;
    }

    private static Dictionary<string, object> Find(Student st, Dictionary<string, object> body)
    {
        string id = body.ContainsKey("courseId") ? Convert.ToString(body["courseId"]) : "";
        Dictionary<string, object> c = st.Courses.Find(delegate(Dictionary<string, object> x) { return Convert.ToString(x["id"]) == id; });
        if (c == null) throw new HttpError(404, "没有这门课：" + id);
        return c;
    }

    // ───────────────────────── event stream ─────────────────────────

    private static void OpenStream(HttpListenerResponse resp, Student st, string client)
    {
        resp.ContentType = "text/event-stream; charset=utf-8";
        resp.SendChunked = true;
        lock (st)
        {
            // A comment frame sends the headers at once; the client drops frames without data.
            if (Write(resp, ": open\n\n")) st.Streams[resp] = client ?? "";
        }
    }

    /// <summary>Tells every stream but those of the client that made the change.</summary>
    private static void Notify(Student st, string client)
    {
        string frame = "event: tt\ndata: {\"count\":" + st.Courses.Count + "}\n\n";
        foreach (KeyValuePair<HttpListenerResponse, string> s in new List<KeyValuePair<HttpListenerResponse, string>>(st.Streams))
        {
            if (s.Value != "" && s.Value == client) continue;
            if (!Write(s.Key, frame)) st.Streams.Remove(s.Key);
        }
    }

    private static bool Write(HttpListenerResponse resp, string text)
    {
        try
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            resp.OutputStream.Write(b, 0, b.Length);
            resp.OutputStream.Flush();
            return true;
        }
        catch (Exception)
        {
            resp.Abort();
            return false;
        }
    }

    // ───────────────────────── recognition ─────────────────────────

    private static List<Dictionary<string, object>> Recognise(Dictionary<string, object> body)
    {
        List<Dictionary<string, object>> found = new List<Dictionary<string, object>>();
        object[] images = (body.ContainsKey("images") ? body["images"] as object[] : null) ?? new object[0];
        foreach (object o in images)
        {
            string url = Convert.ToString(o);
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, Convert.FromBase64String(url.Substring(url.IndexOf(',') + 1)));
                foreach (string line in Ocr(file).Split('\n'))
                {
                    Dictionary<string, object> c = ParseLine(line);
                    if (c != null) found.Add(c);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
        return found;
    }

    private static string Ocr(string file)
    {
        ProcessStartInfo psi = new ProcessStartInfo("tesseract", "\"" + file + "\" stdout -l chi_sim --psm 4");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        using (Process p = Process.Start(psi))
        {
            string text = p.StandardOutput.ReadToEnd();
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new HttpError(500, "tesseract: " + err.Trim());
            return text;
        }
    }

    /// <summary>
    /// One text line as an add request: 周一…周日 (or 周天) the day, a 第…节 word the period,
    /// HH:MM-HH:MM (or one HH:MM) the time, the remaining words title, place and teacher. Null
    /// for a line with no title, or with none of day, period and time.
    /// </summary>
    public static Dictionary<string, object> ParseLine(string line)
    {
        Dictionary<string, object> c = new Dictionary<string, object>();
        Match day = Regex.Match(line, "周([一二三四五六日天])");
        if (day.Success)
        {
            c["day"] = Math.Min("一二三四五六日天".IndexOf(day.Groups[1].Value) + 1, 7);
            line = line.Remove(day.Index, day.Length).Insert(day.Index, " ");
        }
        Match per = Regex.Match(line, @"第\S*?节");
        if (per.Success)
        {
            c["period"] = per.Value;
            line = line.Remove(per.Index, per.Length).Insert(per.Index, " ");
        }
        Match time = Regex.Match(line, @"(\d{1,2}[:：]\d{2})(?:\s*[-~～—–]\s*(\d{1,2}[:：]\d{2}))?");
        if (time.Success)
        {
            c["start"] = time.Groups[1].Value.Replace('：', ':');
            c["end"] = time.Groups[2].Value.Replace('：', ':');
            line = line.Remove(time.Index, time.Length).Insert(time.Index, " ");
        }
        string[] words = line.Split(new[] { ' ', '\t', '\r', '　' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || c.Count == 0) return null;
        string[] names = { "title", "place", "teacher" };
        for (int i = 0; i < names.Length && i < words.Length; i++) c[names[i]] = words[i];
        return c;
    }

    private static void Reply(HttpListenerResponse resp, int status, string body)
    {
        try
        {
            byte[] b = Encoding.UTF8.GetBytes(body);
            resp.StatusCode = status;
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = b.Length;
            resp.OutputStream.Write(b, 0, b.Length);
            resp.Close();
        }
        catch (Exception)
        {
            resp.Abort();
        }
    }

    private static string Error(string message)
    {
        Dictionary<string, object> e = new Dictionary<string, object>();
        e["error"] = message;
        return Json().Serialize(e);
    }

    private class HttpError : Exception
    {
        public readonly int Status;

        public HttpError(int status, string message) : base(message)
        {
            Status = status;
        }
    }
}
