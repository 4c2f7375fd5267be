/*
 * Lists the signed-in student's courses as clickable cards and lets the user add, edit, mute,
 * delete or clear them, or upload timetable images or a screen capture for recognition. Server
 * calls run off the UI thread. Their results come back through Ui, which posts to the UI thread.
 * There the courses list is replaced, SortCourses orders it and Render rebuilds the cards. Every
 * change is posted to the server and then followed by LoadMine, so the list always reflects the
 * server's copy rather than being edited locally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

public class PaneTt : UserControl
{
    /// <summary>
    /// Toolbar height at the top and status-line height at the bottom; DoLayout gives the scroll
    /// panel whatever height is left between them.
    /// </summary>
    private const int BarH = 56;
    private const int StateH = 24;

    private Panel toolBar;
    private Panel scrollPanel;
    private Label lblBarTitle;
    private Label lblState;
    private Button btnUpload;
    private Button btnShot;
    private Button btnClear;
    private Button btnAdd;
    private System.Windows.Forms.Timer shotTimer;
    /// <summary>
    /// Replaced wholesale by each load or upload. Each card's handlers capture the dictionary it
    /// was rendered from, so menu actions use the data as it was at that render.
    /// </summary>
    private List<Dictionary<string, object>> courses;
    /// <summary>
    /// Holds Ui callbacks that arrive before the window handle exists, and doubles as the lock
    /// shared by Ui and FlushPending.
    /// </summary>
    private readonly Queue<Action> pending;
    /// <summary>
    /// Latest card context menu, kept only so ShowCourseMenu can dispose it when the next one
    /// opens.
    /// </summary>
    private ContextMenuStrip cardMenu;

    /// <summary>
    /// Index 0 means unscheduled and 1..7 are Monday to Sunday, so a server "day" number indexes
    /// this array directly and also equals the dialog combo box's SelectedIndex.
    /// </summary>
    private static readonly string[] DayNames = { "未排", "周一", "周二", "周三", "周四", "周五", "周六", "周日" };

    public PaneTt()
    {
        courses = new List<Dictionary<string, object>>();
        pending = new Queue<Action>();
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        // Subscribed in the constructor so that callbacks queued by Ui before the handle exists
        // are replayed as soon as it is created.
        HandleCreated += delegate { FlushPending(); };
        Resize += delegate { DoLayout(); };

        toolBar = new Panel { BackColor = Theme.Card, Height = BarH };
        lblBarTitle = new Label { Text = "我的课程", ForeColor = Theme.Text, Font = Theme.FontText, Location = new Point(16, 18), AutoSize = true };
        btnUpload = MkBarButton("上传课表图", Theme.Text, 96);
        btnUpload.Click += OnPick;
        btnShot = MkBarButton("截屏识课", Theme.Text, 88);
        btnShot.Click += OnShot;
        btnClear = MkBarButton("清空", Theme.Sub, 60);
        btnClear.Click += delegate { ConfirmClear(); };
        btnAdd = new Button { Text = "添加日程", FlatStyle = FlatStyle.Flat, BackColor = Theme.Blue, ForeColor = Theme.White, Height = 36, Width = 88, Font = Theme.FontText };
        btnAdd.FlatAppearance.BorderSize = 0;
        btnAdd.Click += delegate { ShowCourseDialog(null); };
        toolBar.Controls.Add(lblBarTitle);
        toolBar.Controls.Add(btnUpload);
        toolBar.Controls.Add(btnShot);
        toolBar.Controls.Add(btnClear);
        toolBar.Controls.Add(btnAdd);
        toolBar.Resize += delegate { DoToolBarLayout(); };

        scrollPanel = new Panel { BackColor = Theme.Bg, AutoScroll = true };
        lblState = new Label { ForeColor = Theme.Sub, Font = Theme.FontSub, BackColor = Theme.Bg };
        Controls.Add(scrollPanel);
        Controls.Add(toolBar);
        Controls.Add(lblState);
        // 截屏定时器：点“截屏识课”后先给用户切到课表的时间
        shotTimer = new System.Windows.Forms.Timer();
        shotTimer.Interval = 3000;
        // Stopping first makes the timer fire once per click; CaptureAndUpload then runs on the UI
        // thread.
        shotTimer.Tick += delegate { shotTimer.Stop(); CaptureAndUpload(); };
        DoLayout();
    }

    private static Button MkBarButton(string text, Color fore, int width)
    {
        Button b = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Card2,
            ForeColor = fore,
            Height = 36,
            Width = width,
            Font = Theme.FontText
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    private void DoLayout()
    {
        // Example: with Height 600, the status label sits at y 576 and the scroll panel spans y 56
        // to 576 (height 520). Math.Max keeps that height at 0 when the pane is shorter than 80.
        lblState.Bounds = new Rectangle(0, Height - StateH, Width, StateH);
        toolBar.Bounds = new Rectangle(0, 0, Width, BarH);
        scrollPanel.Bounds = new Rectangle(0, BarH, Width, Math.Max(0, Height - BarH - StateH));
        DoToolBarLayout();
    }

    private void DoToolBarLayout()
    {
        // Buttons are placed right to left with a 12 px right margin and 10 px gaps. At width 800:
        // btnAdd at 700, btnClear at 630, btnUpload at 524, btnShot at 426.
        int x = toolBar.Width - 12;
        btnAdd.Location = new Point(x - btnAdd.Width, 10);
        x = btnAdd.Left - 10;
        btnClear.Location = new Point(x - btnClear.Width, 10);
        x = btnClear.Left - 10;
        btnUpload.Location = new Point(x - btnUpload.Width, 10);
        x = btnUpload.Left - 10;
        btnShot.Location = new Point(x - btnShot.Width, 10);
    }

    // ───────────────────────── 数据加载 ─────────────────────────

    public void LoadMine()
    {
        // The request runs on a pool thread. On failure only the status text changes, and the
        // current cards stay as they are.
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                Dictionary<string, object> r = AppSession.StudentGet("/tt/mine");
                Dictionary<string, object> tt = AppSession.GetDict(r, "timetable");
                List<Dictionary<string, object>> got = ToList(tt, "courses");
                Ui(delegate
                {
                    // Sorting happens before Render so cards are laid out in day, then start-time
                    // order.
                    courses = got;
                    SortCourses();
                    Render();
                    lblState.Text = AppSession.MeName + " · 共 " + courses.Count + " 门课";
                });
            }
            catch (Exception ex)
            {
                Ui(delegate { lblState.Text = "课表加载：" + ex.Message; });
            }
        });
    }

    private void Render()
    {
        // Rebuilt from scratch on each load, so cards always match the current courses list. Old
        // cards are disposed with the fonts their labels own.
        while (scrollPanel.Controls.Count > 0)
        {
            Control old = scrollPanel.Controls[0];
            foreach (Control l in old.Controls) l.Font.Dispose();
            old.Dispose();
        }
        scrollPanel.Controls.Clear();
        // Cards start 12 px down, and each AddCard call returns a 72 px step (64 px card plus 8 px
        // gap).
        int y = 12;
        // Cards take the client width at render time; nothing resizes them afterwards.
        int width = scrollPanel.ClientSize.Width;
        foreach (Dictionary<string, object> c in courses)
        {
            y += AddCard(c, y, width);
        }
    }

    /// <summary>一门课一行；被静音的课灰显标注。</summary>
    private int AddCard(Dictionary<string, object> c, int y, int width)
    {
        // Builds one 64 px card and returns the vertical step to the next one. A muted course gets
        // a bell-off prefix and grey title text.
        bool muted = IsMuted(c);
        string title = (muted ? "🔕 " : "") + AppSession.GetStr(c, "title");
        string sub = BuildSub(c);
        Panel row = new Panel { BackColor = Theme.Card, Location = new Point(12, y), Width = width - 24, Height = 64 };
        Label lbl = new Label { Text = title, ForeColor = muted ? Theme.Sub : Theme.Text, Font = new Font(Theme.FontFamily, 10.5f), AutoSize = true, Location = new Point(14, 12), BackColor = Color.Transparent };
        Label lblSub = new Label { Text = sub, ForeColor = Theme.Sub, Font = Theme.FontSub, AutoSize = true, Location = new Point(14, 36), BackColor = Color.Transparent };
        row.Controls.Add(lbl);
        row.Controls.Add(lblSub);
        // The same handler goes on the panel and both labels, because a click on a label is raised
        // on the label and not on the panel under it.
        EventHandler menu = delegate { ShowCourseMenu(c); };
        row.Click += menu;
        lbl.Click += menu;
        lblSub.Click += menu;
        scrollPanel.Controls.Add(row);
        return 72;
    }

    /// <summary>
    /// Joins only the non-empty parts with " · ". Example: day "3", start "08:00", end "09:40",
    /// place "A101", no period or teacher gives "周三 · 08:00-09:40 · A101". An end without a start
    /// is dropped.
    /// </summary>
    private static string BuildSub(Dictionary<string, object> c)
    {
        List<string> parts = new List<string>();
        int d;
        // A missing or non-numeric day leaves d at 0, so no day name is added.
        int.TryParse(AppSession.GetStr(c, "day"), out d);
        if (d >= 1 && d <= 7) parts.Add(DayNames[d]);
        string per = AppSession.GetStr(c, "period");
        if (per != "") parts.Add(per);
        string st = AppSession.GetStr(c, "start");
        string en = AppSession.GetStr(c, "end");
        string time = st == "" ? "" : (en == "" ? st : st + "-" + en);
        if (time != "") parts.Add(time);
        string place = AppSession.GetStr(c, "place");
        if (place != "") parts.Add(place);
        string teacher = AppSession.GetStr(c, "teacher");
        if (teacher != "") parts.Add(teacher);
        return string.Join(" · ", parts.ToArray());
    }

    private static bool IsMuted(Dictionary<string, object> c)
    {
        // A course counts as muted only when AppSession.Str gives exactly "True". A missing key is
        // passed as the string "false".
        return AppSession.Str(c.ContainsKey("muted") ? c["muted"] : "false") == "True";
    }

    private void SortCourses()
    {
        // Orders by day number, with unscheduled or invalid days last, and then by the start
        // string. Zero-padded "HH:MM" values sort in time order, so "08:00" comes before "10:00".
        courses.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            int da = DayOrder(a);
            int db = DayOrder(b);
            if (da != db) return da.CompareTo(db);
            return AppSession.GetStr(a, "start").CompareTo(AppSession.GetStr(b, "start"));
        });
    }

    private static int DayOrder(Dictionary<string, object> c)
    {
        int d;
        int.TryParse(AppSession.GetStr(c, "day"), out d);
        // Example: "0", "8" or "abc" all map to 99, which puts them after Sunday (7).
        return d >= 1 && d <= 7 ? d : 99;
    }

    // ───────────────────────── 课程操作 ─────────────────────────

    private void ShowCourseMenu(Dictionary<string, object> c)
    {
        // Only the last card menu is kept; the one before it is closed by now and is disposed.
        if (cardMenu != null) cardMenu.Dispose();
        // The menu opens at the cursor, converted from screen coordinates to this pane's
        // coordinates.
        ContextMenuStrip menu = cardMenu = new ContextMenuStrip();
        menu.BackColor = Theme.Card2;
        bool muted = IsMuted(c);
        ToolStripMenuItem edit = new ToolStripMenuItem("编辑");
        ToolStripMenuItem mute = new ToolStripMenuItem(muted ? "取消静音" : "静音");
        ToolStripMenuItem del = new ToolStripMenuItem("删除");
        edit.Click += delegate { ShowCourseDialog(c); };
        // muted is captured when the menu is built, so the item always requests the opposite of
        // the state shown on the card.
        mute.Click += delegate { ToggleMute(c, !muted); };
        del.Click += delegate { ConfirmDelete(c); };
        menu.Items.AddRange(new ToolStripItem[] { edit, mute, del });
        menu.Show(this, PointToClient(Cursor.Position));
    }

    private void ConfirmDelete(Dictionary<string, object> c)
    {
        string name = AppSession.GetStr(c, "title");
        // The confirmation runs on the UI thread; only the request goes to a worker.
        DialogResult r = MessageBox.Show("删除 " + name + "？", "删除日程", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        if (r != DialogResult.OK) return;
        ThreadPool.QueueUserWorkItem(delegate
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            // The course is identified by the "id" value of the dictionary the card was rendered
            // from.
            p["courseId"] = AppSession.GetStr(c, "id");
            try
            {
                AppSession.StudentPost("/tt/course/delete", p, 15000);
                // On success the whole list is reloaded instead of removing the card locally.
                Ui(delegate { LoadMine(); });
            }
            catch (Exception ex)
            {
                Ui(delegate { MessageBox.Show("删除失败：" + ex.Message, "校园墙"); });
            }
        });
    }

    private void ToggleMute(Dictionary<string, object> c, bool muted)
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["courseId"] = AppSession.GetStr(c, "id");
            // true sends /tt/mute and false sends /tt/unmute.
            string path = muted ? "/tt/mute" : "/tt/unmute";
            try
            {
                AppSession.StudentPost(path, p, 15000);
                Ui(delegate { LoadMine(); });
            }
            catch (Exception ex)
            {
                Ui(delegate { MessageBox.Show("操作失败：" + ex.Message, "校园墙"); });
            }
        });
    }

    private void ConfirmClear()
    {
        DialogResult r = MessageBox.Show("清空你的全部日程与截图？", "清空日程", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        if (r != DialogResult.OK) return;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                // Sends an empty body; after success the reload shows whatever remains on the
                // server.
                AppSession.StudentPost("/tt/clear", new Dictionary<string, object>(), 15000);
                Ui(delegate { LoadMine(); });
            }
            catch (Exception ex)
            {
                Ui(delegate { MessageBox.Show("清空失败：" + ex.Message, "校园墙"); });
            }
        });
    }

    /// <summary>手动添加 / 编辑一条日程（existing 为 null 表示新增）</summary>
    private void ShowCourseDialog(Dictionary<string, object> existing)
    {
        Dictionary<string, object> p = new Dictionary<string, object>();
        // The dialog's fields are read here on the UI thread, and the dialog is disposed before
        // the request goes to a worker.
        using (CourseDialog dlg = new CourseDialog(existing))
        {
            dlg.BackColor = Theme.Bg;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // A blank title returns after the dialog has closed, so everything else the user typed
            // is discarded.
            if (dlg.Title.Trim() == "")
            {
                MessageBox.Show("请填写课程名称", "校园墙");
                return;
            }
            // Index 0 (unscheduled) leaves the "day" key out of the request entirely rather than
            // sending 0.
            if (dlg.Day >= 1 && dlg.Day <= 7) p["day"] = dlg.Day;
            p["period"] = dlg.Period.Trim();
            p["start"] = dlg.Start.Trim();
            p["end"] = dlg.End.Trim();
            p["title"] = dlg.Title.Trim();
            p["place"] = dlg.Place.Trim();
            p["teacher"] = dlg.Teacher.Trim();
        }
        ThreadPool.QueueUserWorkItem(delegate
        {
            string path;
            if (existing == null)
            {
                path = "/tt/course/add";
            }
            else
            {
                path = "/tt/course/update";
                // Only an edit adds courseId, taken from the card's own dictionary.
                p["courseId"] = AppSession.GetStr(existing, "id");
            }
            try
            {
                AppSession.StudentPost(path, p, 15000);
                Ui(delegate { LoadMine(); });
            }
            catch (Exception ex)
            {
                Ui(delegate { MessageBox.Show("保存失败：" + ex.Message, "校园墙"); });
            }
        });
    }

    // ───────────────────────── 上传 ─────────────────────────

    private void OnShot(object sender, EventArgs e)
    {
        // The button stays disabled until the timer tick, so a second click cannot restart the
        // countdown.
        lblState.Text = "3 秒后截取当前屏幕，请切换到课表页面…";
        btnShot.Enabled = false;
        shotTimer.Start();
    }

    private void CaptureAndUpload()
    {
        // The button is re-enabled before capture, so it comes back even when capture or encoding
        // throws.
        btnShot.Enabled = true;
        List<string> urls = new List<string>();
        try
        {
            using (Bitmap bmp = AppSession.CapturePrimaryScreen())
            {
                urls.Add(AppSession.ImageToDataUrl(bmp, 1280, 85L));
            }
            // The bitmap is disposed before upload; only the encoded string in urls is passed on.
            DoUpload(urls);
        }
        catch (Exception ex)
        {
            Ui(delegate { lblState.Text = "截图失败：" + ex.Message; });
        }
    }

    private void OnPick(object sender, EventArgs e)
    {
        using (OpenFileDialog dlg = new OpenFileDialog())
        {
            dlg.Multiselect = true;
            dlg.Filter = "图片|*.jpg;*.jpeg;*.png;*.webp";
            // Every selected file is encoded on the UI thread before anything is sent.
            if (dlg.ShowDialog() != DialogResult.OK) return;
            List<string> urls;
            try
            {
                urls = new List<string>();
                // One unreadable file throws out of the loop, so none of the batch is uploaded.
                foreach (string f in dlg.FileNames)
                {
                    urls.Add(AppSession.FileToDataUrl(f, 1280, 85L));
                }
                DoUpload(urls);
            }
            catch (Exception ex)
            {
                Ui(delegate { lblState.Text = "图片读取失败：" + ex.Message; });
            }
        }
    }

    /// <summary>
    /// An empty list only sets a status message. Otherwise the request runs on its own thread with
    /// a 90000 timeout argument, and the response replaces the course list.
    /// </summary>
    private void DoUpload(List<string> urls)
    {
        if (urls.Count == 0)
        {
            Ui(delegate { lblState.Text = "没有可上传的图片"; });
            return;
        }
        Ui(delegate { lblState.Text = "AI 识别中（最长约 90 秒），请稍候…"; });
        Thread t = new Thread(delegate()
        {
            try
            {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["images"] = urls.ToArray();
                // append is set to true on every upload, whether from files or a screen capture.
                p["append"] = true;
                Dictionary<string, object> r = AppSession.StudentPost("/tt/upload", p, 90000);
                // The returned courses replace the list even when an error string is also present.
                // In that case the cards show what came back and the status shows the error.
                List<Dictionary<string, object>> got = ToList(r, "courses");
                string err = AppSession.GetStr(r, "error");
                Ui(delegate
                {
                    courses = got;
                    SortCourses();
                    Render();
                    // Example: 5 courses from 2 images with no error gives "已识别 5 门课（2 张截图）".
                    lblState.Text = err != ""
                        ? "识别失败：" + err
                        : "已识别 " + courses.Count + " 门课（" + urls.Count + " 张截图）";
                });
            }
            catch (Exception ex)
            {
                Ui(delegate { lblState.Text = "上传失败：" + ex.Message; });
            }
        });
        // As a background thread it does not keep the process running once the UI exits.
        t.IsBackground = true;
        t.Start();
    }

    // ───────────────────────── 通用 ─────────────────────────

    private static List<Dictionary<string, object>> ToList(Dictionary<string, object> json, string key)
    {
        // A null response or any non-dictionary array element yields no entry, so callers always
        // get a list, possibly empty.
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        if (json == null) return list;
        foreach (object o in AppSession.GetArr(json, key))
        {
            Dictionary<string, object> d = AppSession.AsDict(o);
            if (d != null) list.Add(d);
        }
        return list;
    }

    private void Ui(Action a)
    {
        // BeginInvoke needs a window handle, so results that come back from worker threads before
        // the pane has a handle are queued here and replayed from HandleCreated. The check shares
        // FlushPending's lock, so nothing is queued after the replay has run.
        lock (pending)
        {
            if (IsHandleCreated) BeginInvoke(a);
            else pending.Enqueue(a);
        }
    }

    /// <summary>
    /// Replays queued callbacks in arrival order. Each is posted with BeginInvoke, so it runs after
    /// the handle-creation handler returns.
    /// </summary>
    private void FlushPending()
    {
        lock (pending)
        {
            while (pending.Count > 0) BeginInvoke(pending.Dequeue());
        }
    }

    /// <summary>手动添加 / 编辑日程的弹层</summary>
    private class CourseDialog : Form
    {
        /// <summary>
        /// The combo box index maps onto DayNames, so 0 means unscheduled and 1..7 is a weekday
        /// number.
        /// </summary>
        public int Day { get { return cmbDay.SelectedIndex; } }
        public string Period { get { return txtPeriod.Text; } }
        public string Start { get { return txtStart.Text; } }
        public string End { get { return txtEnd.Text; } }
        public string Title { get { return txtTitle.Text; } }
        public string Place { get { return txtPlace.Text; } }
        public string Teacher { get { return txtTeacher.Text; } }

        private ComboBox cmbDay;
        private TextBox txtPeriod;
        private TextBox txtStart;
        private TextBox txtEnd;
        private TextBox txtTitle;
        private TextBox txtPlace;
        private TextBox txtTeacher;

        public CourseDialog(Dictionary<string, object> existing)
        {
            // Controls are stacked 44 px apart from y 16, each with its caption 16 px above it.
            // For an edit, the fields start filled from the existing course.
            this.Text = existing == null ? "添加日程" : "编辑日程";
            this.Width = 380;
            this.Height = 420;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Theme.Bg;

            int y = 16;
            cmbDay = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(20, y), Width = 320, BackColor = Theme.Card2, ForeColor = Theme.Text };
            cmbDay.Items.AddRange(DayNames);
            // Defaults to unscheduled; for an edit the parsed day replaces this below.
            cmbDay.SelectedIndex = 0;
            this.Controls.Add(MkLabel("星期", y - 16));
            this.Controls.Add(cmbDay);
            y += 44;

            txtPeriod = MkField("节次（如 第1-2节）", existing == null ? "" : AppSession.GetStr(existing, "period"), ref y);
            txtStart = MkField("开始时间 HH:MM", existing == null ? "" : AppSession.GetStr(existing, "start"), ref y);
            txtEnd = MkField("结束时间 HH:MM", existing == null ? "" : AppSession.GetStr(existing, "end"), ref y);
            txtTitle = MkField("课程名称", existing == null ? "" : AppSession.GetStr(existing, "title"), ref y);
            txtPlace = MkField("教室 / 地点", existing == null ? "" : AppSession.GetStr(existing, "place"), ref y);
            txtTeacher = MkField("教师", existing == null ? "" : AppSession.GetStr(existing, "teacher"), ref y);

            if (existing != null)
            {
                int d;
                int.TryParse(AppSession.GetStr(existing, "day"), out d);
                // A missing or out-of-range day falls back to 0 (unscheduled).
                cmbDay.SelectedIndex = d >= 1 && d <= 7 ? d : 0;
            }

            // Setting DialogResult on the buttons makes ShowDialog return that result.
            // AcceptButton and CancelButton also map Enter and Esc to them.
            Button ok = new Button { Text = "保存", DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Theme.Blue, ForeColor = Theme.White, Location = new Point(20, y + 6), Width = 150, Height = 36 };
            ok.FlatAppearance.BorderSize = 0;
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card2, ForeColor = Theme.Text, Location = new Point(190, y + 6), Width = 150, Height = 36 };
            cancel.FlatAppearance.BorderSize = 0;
            this.Controls.Add(ok);
            this.Controls.Add(cancel);
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }

        private static Label MkLabel(string text, int y)
        {
            return new Label { Text = text, ForeColor = Theme.Sub, Font = Theme.FontSub, Location = new Point(20, y), AutoSize = true };
        }

        /// <summary>
        /// Adds a caption and a text box at y and advances y by 44 through ref. The six fields land
        /// at y 60, 104, 148, 192, 236 and 280, which leaves the buttons at 330.
        /// </summary>
        private TextBox MkField(string hint, string value, ref int y)
        {
            this.Controls.Add(MkLabel(hint, y - 16));
            TextBox t = new TextBox { Location = new Point(20, y), Width = 320, BackColor = Theme.Card2, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Text = value, Font = Theme.FontText };
            this.Controls.Add(t);
            y += 44;
            return t;
        }
    }
}
