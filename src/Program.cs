/*
 * Entry point: enables TLS 1.0 through 1.2 for outgoing HTTPS, sets WinForms visual styles, then
 * runs MainForm on an STA thread until it closes.
 */
using System;
using System.Net;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ServicePointManager.SecurityProtocol =
            SecurityProtocolType.Tls |
            SecurityProtocolType.Tls11 |
            SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
