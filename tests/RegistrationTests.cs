/*
 * Checks first-run registration and startup work against a real MySQL database. A run with no
 * saved email answers the registration dialog, and the tests then read the config file, the
 * user_printer and restaurant_invoice_settings rows, and the dialogs shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrinterBridge.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void Registration_SavesTheEmailAndThePrinterRow_ThenOpensTheWindow()
        {
            // Removes any earlier row so the registration is checked as a new one.
            ProgramRun.Sql("DELETE FROM user_printer WHERE user_email = 'new@cafe.test'");
            using var run = new ProgramRun(null).Answer("Printer Registration", ProgramRun.Type("new@cafe.test")).Start();

            var health = JObject.Parse(run.Health());

            Assert.Equal("new@cafe.test", (string)health["email"]);
            Assert.Equal("new@cafe.test", File.ReadAllText(ProgramRun.ConfigFile));
            Assert.Equal("connected", ProgramRun.Sql("SELECT connection_status FROM user_printer WHERE user_email = 'new@cafe.test'"));
            string ip = (string)ProgramRun.Sql("SELECT printer_network_ip FROM user_printer WHERE user_email = 'new@cafe.test'");
            // The success dialog must quote the email and the IP the program stored, read back
            // from the database.
            Assert.Equal($"Success: Printer registered successfully!\n\nEmail: new@cafe.test\nIP: {ip}", run.Dialogs.Last());
        }

        [Fact]
        public void Registration_StopsWithoutInternetEmailOrDatabase()
        {
            // An address no ping can reach makes the program see no internet. The variable is
            // process-wide, so it is restored in finally.
            Environment.SetEnvironmentVariable("PRIVELIN_PING_HOST", "255.255.255.255");
            try
            {
                using var offline = new ProgramRun(null).Start();
                Assert.True(offline.Ended());
                Assert.Equal(new[] { "Error: No internet connection detected." }, offline.Dialogs);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PRIVELIN_PING_HOST", "127.0.0.1");
            }

            // A blank email ends the program without writing the config, and the recorded dialog
            // has nothing after its caption.
            using (var noEmail = new ProgramRun(null).Answer("Printer Registration", ProgramRun.Type("  ")).Start())
            {
                Assert.True(noEmail.Ended());
                Assert.Equal(new[] { "Printer Registration: " }, noEmail.Dialogs);
                Assert.False(File.Exists(ProgramRun.ConfigFile));
            }

            // MYSQL_CONN is a private static field, so it is swapped by reflection and put back in
            // finally to keep later runs in this process working.
            var connection = typeof(MainForm).GetField("MYSQL_CONN", BindingFlags.NonPublic | BindingFlags.Static);
            object database = connection.GetValue(null);
            // Port 1 on this machine is expected to refuse the connection, which the program
            // reports as a Database Error.
            connection.SetValue(null, "server=127.0.0.1;port=1;user=privelin;password=privelin;database=calnoro_kot;");
            try
            {
                using var noDatabase = new ProgramRun(null).Answer("Printer Registration", ProgramRun.Type("new@cafe.test")).Start();
                Assert.True(noDatabase.Ended());
                Assert.StartsWith("Database Error: ", noDatabase.Dialogs.Last());
            }
            finally
            {
                connection.SetValue(null, database);
            }
        }

        [Fact]
        public void PrinterSettings_PickTheAdminsPrinterType()
        {
            ProgramRun.Sql("DELETE FROM restaurant_invoice_settings WHERE settings_belongs_to = 'admin@cafe.test'");
            // The demo user takes its printer type from the admin account's settings row, and the
            // upper-case 3INCH is reported as 3inch.
            ProgramRun.Sql("INSERT INTO restaurant_invoice_settings (settings_belongs_to, printer_type) VALUES ('admin@cafe.test', '3INCH')");
            using (var run = new ProgramRun("demouser@cafe.test").Start())
            {
                Assert.Equal("3inch", (string)JObject.Parse(run.Health())["printerType"]);
                run.Send(HttpMethod.Post, "/print-bill", @"{""restaurant_name"": ""Cafe"", ""item_name"": ""Tea"", ""prices_details"": ""20""}");
                // A 3inch printer draws 48-dash rules instead of 32.
                Assert.Contains("\n" + new string('-', 48) + "\n", ProgramRun.Printed());
            }

            // An unknown type such as 5inch falls back to 2inch.
            ProgramRun.Sql("UPDATE restaurant_invoice_settings SET printer_type = '5inch' WHERE settings_belongs_to = 'admin@cafe.test'");
            using (var run = new ProgramRun("demouser@cafe.test").Start())
            {
                Assert.Equal("2inch", (string)JObject.Parse(run.Health())["printerType"]);
            }
        }

        [Fact]
        public void Start_WritesTheCurrentIP()
        {
            // Seeds a stale IP so the assertion shows that startup overwrote it.
            ProgramRun.Sql("REPLACE INTO user_printer (user_email, printer_network_ip, connection_status) VALUES ('owner@cafe.test', 'old', 'connected')");
            using var run = new ProgramRun("owner@cafe.test").Start();

            string ip = (string)JObject.Parse(run.Health())["ip"];

            Assert.False(string.IsNullOrEmpty(ip));
            Assert.Equal(ip, ProgramRun.Sql("SELECT printer_network_ip FROM user_printer WHERE user_email = 'owner@cafe.test'"));
        }
    }
}
