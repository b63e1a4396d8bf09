/*
 * Entry point: sets TLS 1.2 as the process security protocol, configures Windows Forms rendering,
 * and runs the main window until it closes.
 */
using System;
using System.Windows.Forms;

namespace Privotro.Win32;

static class Program
{
    [STAThread]
    static void Main()
    {
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
