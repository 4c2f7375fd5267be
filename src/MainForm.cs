using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// 主窗口：课表面板占满窗口；课表事件流上的 tt 事件让面板重新加载。
/// </summary>
public class MainForm : Form
{
    private readonly PaneTt pane;
    private readonly SseClient sse;

    public MainForm()
    {
        Text = "校园墙";
        BackColor = Theme.Bg;
        ClientSize = new Size(800, 600);
        StartPosition = FormStartPosition.CenterScreen;
        pane = new PaneTt();
        Controls.Add(pane);
        // Frames arrive on the reader thread; LoadMine hands its result to the UI thread itself.
        sse = new SseClient(AppSession.TtStreamUrl, delegate(string evt, string data)
        {
            if (evt == "tt") pane.LoadMine();
        });
        Shown += delegate
        {
            pane.LoadMine();
            sse.Start();
        };
        FormClosed += delegate { sse.Stop(); };
    }
}
