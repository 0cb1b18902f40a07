/*
 * Drives the main window and its tray menu through ProgramRun. The tests check the page the
 * embedded browser opens and the script that fills in the email, the status and restart menu
 * items, hiding to the tray, exit and a declined logout.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace PrinterBridge.Tests
{
    public class WindowTests
    {
        [Fact]
        public void MainWindow_OpensTheBillingSiteAndFillsInTheEmail()
        {
            // An apostrophe in the email tests how it is quoted inside the injected script.
            using var run = new ProgramRun("o'neil@cafe.test").Start();
            var webView = run.Field<WebView2>("webView");

            // Navigate puts the address into the control's Text, so this is the site the window
            // opened.
            Assert.Equal("https://billing.privelin.example", run.OnUi(() => webView.Text));
            string script = run.OnUi(() => webView.CoreWebView2.ExecutedScript);
            Assert.Contains("field.value = 'o\\u0027neil@cafe.test';", script);
            Assert.DoesNotContain("o'neil", script);
            Assert.True(run.OnUi(() => run.Window.Visible));
        }

        [Fact]
        public void CheckPrinterStatus_ShowsTheStatus()
        {
            using var run = new ProgramRun("owner@cafe.test").Start();
            run.Health();

            run.Click("Check Printer Status");

            string status = Assert.Single(run.Dialogs);
            Assert.StartsWith("Printer Status: Printer Status:\n• Email: owner@cafe.test\n• Current IP: " + run.Field<string>("currentIP") + "\n", status);
            // The 2inch type reports a 203 px paper width and 32 characters per line.
            Assert.Contains("• Printer Type: 2inch\n• Paper Width: 203px\n• Characters per line: 32\n• Server Running: True\n", status);
        }

        [Fact]
        public void RestartServer_ServesAgain()
        {
            using var run = new ProgramRun("owner@cafe.test").Start();
            run.Health();
            var before = run.Field<object>("httpListener");

            run.Click("Restart Server");

            Assert.Equal("Server Restarted: HTTP Server restarted successfully on port 5090!", Assert.Single(run.Dialogs));
            Assert.Contains("healthy", run.Health());
            // Restart must create a new listener object, not reuse the old one.
            Assert.NotSame(before, run.Field<object>("httpListener"));
        }

        [Fact]
        public void Window_HidesToTheTrayUntilExit()
        {
            ProgramRun.Sql("REPLACE INTO user_printer (user_email, printer_network_ip, connection_status) VALUES ('owner@cafe.test', 'x', 'connected')");
            using var run = new ProgramRun("owner@cafe.test").Start();
            var window = run.Window;

            // Closing the window only hides it; the program keeps running until Exit.
            window.Invoke((MethodInvoker)window.Close);
            Assert.False(run.OnUi(() => window.Visible));
            run.Click("Show Window");
            Assert.True(run.OnUi(() => window.Visible));
            window.Invoke((MethodInvoker)(() => window.WindowState = FormWindowState.Minimized));
            Assert.True(run.Becomes(() => !window.Visible)); // the window manager minimizes it
            Assert.Contains("healthy", run.Health());

            run.Click("Exit");

            Assert.True(run.Ended());
            // Exit marks the account disconnected in user_printer, replacing the seeded connected.
            Assert.Equal("disconnected", ProgramRun.Sql("SELECT connection_status FROM user_printer WHERE user_email = 'owner@cafe.test'"));
        }

        [Fact]
        public void Logout_AnsweredNo_KeepsTheAccount()
        {
            // Yes ends the process (Application.Restart, Environment.Exit), which would end the test run too
            using var run = new ProgramRun("owner@cafe.test").Answer("Confirm Logout", form => form.DialogResult = DialogResult.No).Start();
            run.Health();

            run.Click("Logout / Remove Account");

            Assert.StartsWith("Confirm Logout: Are you sure", Assert.Single(run.Dialogs));
            Assert.Equal("owner@cafe.test", File.ReadAllText(ProgramRun.ConfigFile));
            // Ended(0) only checks, so this confirms the program is still running right after the
            // No.
            Assert.False(run.Ended(0));
        }
    }
}
