/*
 * Drives the timetable pane against the server. Each test starts from the courses it names and
 * acts through buttons, dialogs and pane methods. It then waits for the status line or the course
 * cards to match. A card reads "title|details", with the details joined by " · " and empty parts
 * left out; a muted card gains a 🔕 prefix. A handler for each dialog is set before the call that
 * opens it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Xunit;

/// <summary>One test a job of shared/JOBS.md, through the main window and the replacement server.</summary>
public class JobTests
{
    /// <summary>
    /// Maths fills every field. Physics has no end, place or teacher, so its card shows only "第3节 ·
    /// 10:00" after the title.
    /// </summary>
    private const string Maths = "{\"day\":1,\"period\":\"第1-2节\",\"start\":\"08:00\",\"end\":\"09:40\",\"title\":\"高数\",\"place\":\"A101\",\"teacher\":\"王老师\"}";
    private const string Physics = "{\"day\":2,\"period\":\"第3节\",\"start\":\"10:00\",\"title\":\"物理\"}";
    /// <summary>
    /// Each line holds a day or a time, so the parser makes one course from each. The second line
    /// has no period and no teacher.
    /// </summary>
    private const string Lines = "周一 第1-2节 08:00-09:40 高等数学 A101 王老师\n周三 10:00-11:40 大学英语 B203";

    [Fact]
    public void StartShowsCoursesByDayThenStart()
    {
        // The expected order shows the sort: by day, then by start, so 晨读 07:00 comes before 高数
        // 08:00 on 周一. 自习, which has no day, comes last with empty details.
        using (Ui ui = Ui.Open("{\"title\":\"自习\"}", "{\"day\":3,\"start\":\"10:00\",\"title\":\"英语\"}", Maths, "{\"day\":1,\"start\":\"07:00\",\"title\":\"晨读\"}"))
        {
            Assert.Equal("测试 · 共 4 门课", ui.State);
            Assert.Equal(new[] { "晨读|周一 · 07:00", "高数|周一 · 第1-2节 · 08:00-09:40 · A101 · 王老师", "英语|周三 · 10:00", "自习|" }, ui.Cards());
        }
    }

    [Fact]
    public void AddSavesTheDialogAndBlankTitleSendsNothing()
    {
        using (Ui ui = Ui.Open())
        {
            // The weekday list's index is the weekday number: 2 gives 周二, and 0 means no day.
            Ui.OnModal(delegate(Form d) { Fill(d, 2, "线性代数", "C305"); });
            Ui.Get<Button>(ui.Pane, "btnAdd").PerformClick();
            ui.WaitState("测试 · 共 1 门课");
            Assert.Equal(new[] { "线性代数|周二 · C305" }, ui.Cards());

            string caption = null;
            Ui.OnModal(delegate(Form d)
            {
                // The inner handler answers the message box that the blank title raises on save. A
                // title of spaces counts as blank.
                Ui.OnModal(delegate(Form box) { caption = box.Text; Ui.Click(box, "OK"); });
                Fill(d, 0, "  ", "");
            });
            Ui.Get<Button>(ui.Pane, "btnAdd").PerformClick();
            Assert.Equal("校园墙", caption);
            // The server still holds only 线性代数, so the blank title sent nothing.
            Assert.Single(AppSession.GetArr(AppSession.GetDict(AppSession.StudentGet("/tt/mine"), "timetable"), "courses"));
        }
    }

    [Fact]
    public void EditFillsTheDialogAndNoDayClearsTheDay()
    {
        using (Ui ui = Ui.Open(Physics))
        {
            Ui.OnModal(delegate(Form d)
            {
                Assert.Equal("物理", Ui.Get<TextBox>(d, "txtTitle").Text);
                // Physics has day 2, so the dialog opens on index 2.
                Assert.Equal(2, Ui.Get<ComboBox>(d, "cmbDay").SelectedIndex);
                // Saving with no day sends no "day". The server then drops the day, so the card
                // loses 周二 and gains the place D1.
                Fill(d, 0, "物理", "D1");
            });
            ui.Call("ShowCourseDialog", ui.Course(0));
            Ui.Pump(delegate { return ui.Cards()[0] == "物理|第3节 · 10:00 · D1"; }, 10000);
        }
    }

    [Fact]
    public void MuteGreysTheCardAndUnmuteRestoresIt()
    {
        using (Ui ui = Ui.Open(Physics))
        {
            Control card = Ui.Get<Panel>(ui.Pane, "scrollPanel").Controls[0];
            ui.Call("ToggleMute", ui.Course(0), true);
            Ui.Pump(delegate { return ui.Cards()[0].StartsWith("🔕 物理|"); }, 10000);
            // The card taken before muting is disposed, which shows that the list is rebuilt
            // rather than changed in place.
            Assert.True(card.IsDisposed);
            Assert.Equal(Theme.Sub, Ui.Get<Panel>(ui.Pane, "scrollPanel").Controls[0].Controls[0].ForeColor);
            ui.Call("ToggleMute", ui.Course(0), false);
            Ui.Pump(delegate { return ui.Cards()[0].StartsWith("物理|"); }, 10000);
        }
    }

    [Fact]
    public void DeleteAsksFirstAndCancelSendsNothing()
    {
        using (Ui ui = Ui.Open(Physics, Maths))
        {
            Ui.OnModal(delegate(Form box) { Ui.Click(box, "Cancel"); });
            // The first course is 高数, because 周一 sorts before Physics on 周二; the final check
            // confirms that 物理 is left.
            ui.Call("ConfirmDelete", ui.Course(0));
            // Gives any stray request time to land before the server's list is checked.
            Ui.Idle(500);
            Assert.Contains("高数", Ui.Outside("/tt/mine", null));
            Ui.OnModal(delegate(Form box) { Ui.Click(box, "OK"); });
            ui.Call("ConfirmDelete", ui.Course(0));
            ui.WaitState("测试 · 共 1 门课");
            Assert.Equal("物理", ui.Cards()[0].Split('|')[0]);
        }
    }

    [Fact]
    public void ClearEmptiesTheList()
    {
        using (Ui ui = Ui.Open(Physics, Maths))
        {
            Ui.OnModal(delegate(Form box) { Ui.Click(box, "OK"); });
            Ui.Get<Button>(ui.Pane, "btnClear").PerformClick();
            ui.WaitState("测试 · 共 0 门课");
            Assert.Empty(ui.Cards());
        }
    }

    [Fact]
    public void UploadAppendsRecognisedCoursesAndReportsFailures()
    {
        string timetable = Picture(Lines);
        string blank = Picture("");
        string text = Path.GetTempFileName();
        using (Ui ui = Ui.Open(Physics))
        {
            Pick(ui, timetable);
            // The count 3 is Physics plus the two recognised lines, because the server replies
            // with every course of the student.
            ui.WaitState("已识别 3 门课（1 张截图）", 60000);
            Ui.Idle(1000);
            // A second later the status is unchanged. The stream event for this upload is not sent
            // back to this client, so no reload overwrites it.
            Assert.Equal("已识别 3 门课（1 张截图）", ui.State);
            Assert.Contains("高等数学|周一 · 第1-2节 · 08:00-09:40 · A101 · 王老师", ui.Cards());
            Assert.Contains("大学英语|周三 · 10:00-11:40 · B203", ui.Cards());
            Pick(ui, blank);
            ui.WaitState("识别失败：未识别到课程", 60000);
            // A picture with no recognised line adds nothing.
            Assert.Equal(3, ui.Cards().Count);
            Pick(ui, blank, text);
            // A file that is not a picture gives a read failure, even when a real picture is
            // picked with it.
            ui.WaitState("图片读取失败：");
        }
    }

    [Fact]
    public void ScreenCaptureCountsDownThenRecognisesTheScreen()
    {
        using (Ui ui = Ui.Open())
        using (Form shown = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.White, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(0, 0, 1200, 200), TopMost = true })
        {
            // A white, borderless, topmost form at the screen's corner shows the two lines, so the
            // primary-screen capture contains them. The font needs Chinese glyphs for the text to
            // be read.
            shown.Controls.Add(new Label { Text = Lines, Font = new Font("WenQuanYi Zen Hei", 28), ForeColor = Color.Black, Dock = DockStyle.Fill });
            shown.Show();
            Button shot = Ui.Get<Button>(ui.Pane, "btnShot");
            shot.PerformClick();
            // The button stays disabled until the capture has been recognised.
            Assert.False(shot.Enabled);
            ui.WaitState("已识别 2 门课（1 张截图）", 60000);
            Assert.True(shot.Enabled);
        }
    }

    [Fact]
    public void OutsideChangesReloadAndTheStreamReconnects()
    {
        using (Ui ui = Ui.Open())
        {
            Ui.Outside("/tt/course/add", Physics);
            ui.WaitState("测试 · 共 1 门课");
            Ui.Server.Stop();
            ui.Pane.LoadMine();
            // With the server stopped, the reload fails and the status shows the load error.
            ui.WaitState("课表加载：");
            Ui.Server = Ui.StartServer();
            // Waits so that the event stream can reconnect to the new server.
            Ui.Idle(4000);
            Ui.Outside("/tt/course/add", Maths);
            ui.WaitState("测试 · 共 1 门课");
            // The restarted server begins empty, so only 高数 is listed and the count is 1, not 2.
            Assert.Equal("高数", ui.Cards()[0].Split('|')[0]);

            // Stopped and started again on an idle stream, a client reads each frame once.
            int frames = 0;
            SseClient again = new SseClient(AppSession.TtStreamUrl, delegate { frames++; });
            // The window's own stream is stopped before the second client is tried.
            Ui.Get<SseClient>(ui.Form, "sse").Stop();
            again.Start();
            Ui.Idle(1000);
            again.Stop();
            again.Start();
            Ui.Idle(4000);
            Ui.Outside("/tt/clear", "{}");
            Ui.Idle(1000);
            again.Stop();
            // The ": open" frame carries no data and is dropped. Exactly one frame means the
            // clear's event arrived once, even though the client was started twice.
            Assert.Equal(1, frames);
        }
    }

    /// <summary>Sets the course dialog's weekday, title and place, then saves.</summary>
    private static void Fill(Form d, int day, string title, string place)
    {
        Ui.Get<ComboBox>(d, "cmbDay").SelectedIndex = day;
        Ui.Get<TextBox>(d, "txtTitle").Text = title;
        Ui.Get<TextBox>(d, "txtPlace").Text = place;
        ((Button)d.AcceptButton).PerformClick();
    }

    /// <summary>Clicks 上传课表图 and picks the files in the file dialog.</summary>
    private static void Pick(Ui ui, params string[] files)
    {
        Ui.OnModal(delegate(Form f)
        {
            foreach (Control c in Ui.All(f))
            {
                // The file dialog's editable name box takes several names, each in quotes: two
                // files give "\"a.png\" \"b.tmp\"".
                if (c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown) c.Text = "\"" + string.Join("\" \"", files) + "\"";
            }
            Ui.Click(f, "Open");
        });
        Ui.Get<Button>(ui.Pane, "btnUpload").PerformClick();
    }

    private static string Picture(string lines)
    {
        // The name ends in .png, matching the format saved below.
        string file = Path.GetTempFileName() + ".png";
        using (Bitmap bmp = new Bitmap(1200, 240))
        using (Graphics g = Graphics.FromImage(bmp))
        using (Font font = new Font("WenQuanYi Zen Hei", 28))
        {
            g.Clear(Color.White);
            // Black 28-point text on white, large enough for the recogniser to read.
            g.DrawString(lines, font, Brushes.Black, 30, 30);
            bmp.Save(file, ImageFormat.Png);
        }
        return file;
    }
}
