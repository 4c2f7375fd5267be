/*
 * Checks, without the window, the rules that the pane's jobs rely on. These are how AppSession
 * reads loosely typed replies and reports server errors, and how pictures are scaled and encoded.
 * They also cover how SseClient splits stream frames and how TtServer.ParseLine reads recognised
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>The rules that the jobs rest on: reading replies, errors, pictures, stream frames, recognition.</summary>
public class RuleTests
{
    [Fact]
    public void RepliesReadAsNullEmptyOrInvariantText()
    {
        // JavaScriptSerializer gives a bool, an int and nested dictionaries and arrays, the shapes
        // the readers expect.
        Dictionary<string, object> d = AppSession.AsDict(new JavaScriptSerializer().DeserializeObject("{\"muted\":true,\"day\":1,\"tt\":{\"courses\":[{}]}}"));
        Assert.Equal("True", AppSession.Str(d["muted"]));
        Assert.Equal("1", AppSession.GetStr(d, "day"));
        Assert.Equal("", AppSession.GetStr(d, "none"));
        Assert.Null(AppSession.GetDict(d, "none"));
        Assert.Empty(AppSession.GetArr(d, "none"));
        Assert.Single(AppSession.GetArr(AppSession.GetDict(d, "tt"), "courses"));
    }

    [Fact]
    public void FailedRequestThrowsTheServersError()
    {
        Assert.NotNull(Ui.Server);
        Dictionary<string, object> p = new Dictionary<string, object>();
        p["courseId"] = "404";
        // No course has id 404, so the server replies 404, and the exception carries the server's
        // text rather than the transport message.
        Exception ex = Assert.ThrowsAny<Exception>(delegate { AppSession.StudentPost("/tt/mute", p, 15000); });
        Assert.Equal("没有这门课：404", ex.Message);
    }

    [Fact]
    public void PicturesAreScaledDownOnlyAndSentAsJpeg()
    {
        // 3000×1000 scales by 1280/3000 to 1280×427; 100×50 is already small enough and keeps its
        // size.
        Assert.Equal(new Size(1280, 427), Decode(AppSession.ImageToDataUrl(new Bitmap(3000, 1000), 1280, 85L)));
        Assert.Equal(new Size(100, 50), Decode(AppSession.ImageToDataUrl(new Bitmap(100, 50), 1280, 85L)));
    }

    [Fact]
    public void StreamFramesJoinDataLinesAndDropThoseWithout()
    {
        List<string> got = new List<string>();
        SseClient sse = new SseClient(AppSession.TtStreamUrl, delegate(string evt, string data) { got.Add(evt + "=" + data); });
        // ParseFrame is private, so it is reached by reflection.
        MethodInfo parse = typeof(SseClient).GetMethod("ParseFrame", BindingFlags.Instance | BindingFlags.NonPublic);
        foreach (string frame in new[] { "event: tt\ndata: a\ndata:b\n\n", ": open\n\n", "data: x\n\n" }) parse.Invoke(sse, new object[] { frame });
        // Two data lines join with "\n". The comment frame has no data and is dropped. A frame
        // with no event line is named "message".
        Assert.Equal(new[] { "tt=a\nb", "message=x" }, got);
    }

    [Fact]
    public void RecognisedLinesFollowTheLineRules()
    {
        // 周天 sits at index 7, and Math.Min keeps it at 7 like 周日. The full-width colon becomes
        // ":".
        Assert.Equal("day=7 period=第3-4节 start=14:00 end=15:40 title=体育 place=操场", Line("周天 第3-4节 14：00-15:40 体育 操场"));
        // A single time gives an empty end, and the three words left fill title, place and
        // teacher.
        Assert.Equal("day=5 start=18:30 end= title=晚自习 place=A1 teacher=李", Line("周五 18:30 晚自习 A1 李"));
        Assert.Equal("period=第1节 title=化学", Line("化学 第1节"));
        // No day, period or time, so the line is not a course.
        Assert.Null(TtServer.ParseLine("高等数学 A101"));
        // Nothing is left for a title once the day and time are taken out.
        Assert.Null(TtServer.ParseLine("周一 08:00"));
    }

    private static Size Decode(string url)
    {
        Assert.StartsWith("data:image/jpeg;base64,", url);
        // 23 is the length of the "data:image/jpeg;base64," prefix.
        using (Image img = Image.FromStream(new MemoryStream(Convert.FromBase64String(url.Substring(23))))) return img.Size;
    }

    private static string Line(string line)
    {
        List<string> parts = new List<string>();
        foreach (KeyValuePair<string, object> kv in TtServer.ParseLine(line)) parts.Add(kv.Key + "=" + kv.Value);
        return string.Join(" ", parts.ToArray());
    }
}
