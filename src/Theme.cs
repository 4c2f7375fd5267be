using System.Drawing;

/// <summary>
/// 界面配色与字体（Microsoft YaHei），以 .NET System.Drawing 的字号/颜色实现。
/// </summary>
public static class Theme
{
    public const string FontFamily = "Microsoft YaHei";

    // 颜色
    public static readonly Color Bg = Color.FromArgb(0x11, 0x11, 0x11);
    public static readonly Color Card = Color.FromArgb(0x1E, 0x1E, 0x1E);       // 卡片
    public static readonly Color Card2 = Color.FromArgb(0x2A, 0x2A, 0x2A);      // 卡片次级
    public static readonly Color Blue = Color.FromArgb(0x25, 0x63, 0xEB);
    public static readonly Color Text = Color.FromArgb(0xEE, 0xEE, 0xEE);       // 主文字
    public static readonly Color Sub = Color.FromArgb(0x99, 0x99, 0x99);        // 副文字
    public static readonly Color Line = Color.FromArgb(0x33, 0x33, 0x33);       // 分割线
    public static readonly Color White = Color.White;
    public static readonly Color Danger = Color.FromArgb(0xE5, 0x73, 0x73);

    // 字号
    // Every read of these three getters creates a new Font the caller owns.
    public static Font FontText { get { return new Font(FontFamily, 9.5f); } }
    public static Font FontTitle { get { return new Font(FontFamily, 12, FontStyle.Bold); } }
    public static Font FontSub { get { return new Font(FontFamily, 8.5f); } }

    // 气泡颜色
    // Static initialisers run in declaration order, so Blue and Card2 must stay declared above
    // these.
    public static readonly Color BubbleMe = Blue;
    public static readonly Color BubbleOther = Card2;
}
