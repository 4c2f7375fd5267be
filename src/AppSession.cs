/*
 * Keeps the student's link to the server. The server address, token and name come from the
 * application settings. Every request goes through Send as JSON, carrying the bearer token and
 * this run's client id. Replies come back as loosely typed dictionaries, read through GetDict,
 * GetArr and GetStr. A failed request becomes an exception whose message is the server's "error"
 * text. Pictures, from a file or from a capture of the primary screen, are shrunk and sent as JPEG
 * data URLs inside request bodies.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// 当前学生的会话：服务器地址与令牌来自设置，HTTP + JSON 请求，以及图片编码。
/// </summary>
public static class AppSession
{
    public static readonly string ServerUrl = ConfigurationManager.AppSettings["ServerUrl"].TrimEnd('/');
    private static readonly string Token = ConfigurationManager.AppSettings["StudentToken"];
    /// <summary>
    /// This program's own id: the server tells every other client of a change this one made, so an
    /// upload's status line is not overwritten by the reload that its own change would cause.
    /// </summary>
    private static readonly string ClientId = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Read from the settings on every access rather than once.
    /// </summary>
    public static string MeName { get { return ConfigurationManager.AppSettings["StudentName"]; } }

    /// <summary>课表事件流；SseClient 不发请求头，令牌放在查询串里。</summary>
    public static string TtStreamUrl { get { return ServerUrl + "/tt/stream?token=" + Uri.EscapeDataString(Token) + "&client=" + ClientId; } }

    // ───────────────────────── HTTP ─────────────────────────

    public static Dictionary<string, object> StudentGet(string path)
    {
        // Reads have a fixed 15-second limit; posts choose their own, since an upload with
        // pictures can take much longer.
        return Send("GET", path, null, 15000);
    }

    public static Dictionary<string, object> StudentPost(string path, Dictionary<string, object> body, int timeoutMs)
    {
        return Send("POST", path, body, timeoutMs);
    }

    private static JavaScriptSerializer Json()
    {
        // An upload carries several pictures as data URLs, far over the 2 MB default.
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

    private static Dictionary<string, object> Send(string method, string path, Dictionary<string, object> body, int timeoutMs)
    {
        // The path is appended as is, so it must start with "/".
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ServerUrl + path);
        req.Method = method;
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.Accept = "application/json";
        req.Headers["Authorization"] = "Bearer " + Token;
        req.Headers["X-Client"] = ClientId;
        // Only posts carry a body; a GET passes null and sends no content.
        if (body != null)
        {
            byte[] data = Encoding.UTF8.GetBytes(Json().Serialize(body));
            req.ContentType = "application/json; charset=utf-8";
            req.ContentLength = data.Length;
            // The body is written before the try, so a failure while connecting here reaches the
            // caller as a plain WebException.
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        }
        try
        {
            using (WebResponse resp = req.GetResponse())
            {
                // A reply that is not a JSON object, such as an array, gives an empty dictionary,
                // so callers always get a dictionary back.
                return AsDict(Json().DeserializeObject(ReadAll(resp))) ?? new Dictionary<string, object>();
            }
        }
        catch (WebException ex)
        {
            // A non-2xx reply still has a body; its "error" text is what the pane shows.
            if (ex.Response == null) throw;
            string text;
            using (ex.Response) text = ReadAll(ex.Response);
            // JavaScriptSerializer throws ArgumentException for text that is not JSON. The error
            // text then stays empty, and the transport's own message is used instead. Example: a
            // 404 with {"error":"没有这门课：404"} throws with exactly that text.
            string err = "";
            try { err = GetStr(AsDict(Json().DeserializeObject(text)), "error"); }
            catch (ArgumentException) { }
            throw new Exception(err != "" ? err : ex.Message, ex);
        }
    }

    private static string ReadAll(WebResponse resp)
    {
        using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
    }

    // ───────────────────────── JSON ─────────────────────────

    public static Dictionary<string, object> GetDict(Dictionary<string, object> d, string key)
    {
        object o;
        // Null for a null dictionary, a missing key, or a value that is not a JSON object.
        return d != null && d.TryGetValue(key, out o) ? AsDict(o) : null;
    }

    public static object[] GetArr(Dictionary<string, object> d, string key)
    {
        object o;
        // Never null: a missing key or a value that is not an array gives an empty array, so
        // callers can loop without checks.
        return (d != null && d.TryGetValue(key, out o) ? o as object[] : null) ?? new object[0];
    }

    public static string GetStr(Dictionary<string, object> d, string key)
    {
        object o;
        // A missing key reads as "", the same as a null value.
        return d != null && d.TryGetValue(key, out o) ? Str(o) : "";
    }

    /// <summary>null 为 ""；true 为 "True"（IsMuted 以此比较）。</summary>
    public static string Str(object o)
    {
        // Invariant culture keeps numbers free of local separators; a JSON 1 reads "1".
        return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
    }

    public static Dictionary<string, object> AsDict(object o)
    {
        return o as Dictionary<string, object>;
    }

    // ───────────────────────── 图片 ─────────────────────────

    public static Bitmap CapturePrimaryScreen()
    {
        // Only the primary screen is captured; the caller owns and must dispose the bitmap.
        Rectangle b = Screen.PrimaryScreen.Bounds;
        Bitmap bmp = new Bitmap(b.Width, b.Height);
        using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
        return bmp;
    }

    /// <summary>缩小到长边不超过 maxSide（不放大），编码为 JPEG data URL。</summary>
    public static string ImageToDataUrl(Image img, int maxSide, long quality)
    {
        // Worked example: a 3000×1000 picture with maxSide 1280 gives a scale of 0.4267 and a size
        // of 1280×427. A 100×50 picture keeps a scale of 1.0. Math.Max(1, …) stops a very thin
        // side from rounding to 0 pixels.
        double scale = Math.Min(1.0, (double)maxSide / Math.Max(img.Width, img.Height));
        int w = Math.Max(1, (int)Math.Round(img.Width * scale));
        int h = Math.Max(1, (int)Math.Round(img.Height * scale));
        using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
        using (MemoryStream ms = new MemoryStream())
        {
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // JPEG has no alpha: transparent parts become white, not black.
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, 0, 0, w, h);
            }
            // Picks the JPEG encoder by its format GUID, so that the quality parameter can be
            // passed.
            ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), delegate(ImageCodecInfo c) { return c.FormatID == ImageFormat.Jpeg.Guid; });
            EncoderParameters ps = new EncoderParameters(1);
            // Encoder.Quality takes a long, on a scale of 0 to 100.
            ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            bmp.Save(ms, jpeg, ps);
            return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
        }
    }

    public static string FileToDataUrl(string path, int maxSide, long quality)
    {
        // The using block disposes the image, which also releases the file that Image.FromFile
        // holds open.
        using (Image img = Image.FromFile(path)) return ImageToDataUrl(img, maxSide, quality);
    }
}
