/*
 * Runs the program end to end through ProgramRun and checks the HTTP bill-printing service on port
 * 5090 from outside. Each test starts a run, waits for /health, sends requests and then inspects
 * the raw ESC/POS bytes captured by ProgramRun.Printed(). The tests cover bill layout with and
 * without tax, discounts and a logo, concurrent bills kept in separate jobs, a client that drops
 * its connection, refused requests and CORS, the health report, a taken network port and the
 * startup log. One test starts the program as a separate mono process so that a crash cannot take
 * down the test host.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrinterBridge.Tests
{
    public class PrintServerTests
    {
        /// <summary>
        /// Items, quantities, prices and tax rates are parallel comma-separated strings matched by
        /// position; Paneer Tikka, for example, is qty 2, price 150, tax 5%.
        /// </summary>
        const string Bill = @"{""restaurant_name"": ""Spice Garden"", ""restaurant_address"": ""12 Market Road, Pune"",
            ""item_name"": ""Paneer Tikka,Masala Dosa,Lassi"", ""qty"": ""2,1,3"", ""prices_details"": ""150,90,40"", ""taxes"": ""5,12,0"",
            ""invoice_no"": ""1042"", ""sales_type"": ""customer"", ""show_header"": ""true"", ""payment_type"": ""UPI"",
            ""discount_type"": ""percentage"", ""discount_value"": ""10"", ""printQr"": true, ""upi_id"": ""spice@upi""}";

        [Fact]
        public void PrintBill_SendsTheBillAsEscPosToThePrinter()
        {
            using var run = new ProgramRun("owner@cafe.test").Start();
            run.Health();

            // This Origin is the one the preflight test sees allowed, so the request passes the
            // check that answers 403 to other sites.
            var (status, body, _) = run.Send(HttpMethod.Post, "/print-bill", Bill, "https://billing.privelin.example");

            Assert.Equal(200, status);
            Assert.True((bool)JObject.Parse(body)["success"]);
            string printed = ProgramRun.Printed();
            // ESC @ resets the printer and ESC a 1 centres text, so the job opens with a centred
            // copy label.
            Assert.StartsWith("\x1B@\x1B" + "a\x01" + "CUSTOMER COPY", printed);
            Assert.Contains("TAX INVOICE", printed);
            Assert.Contains("SPICE GARDEN", printed);
            // A 32-dash rule matches the 32 characters per line that WindowTests reports for the
            // 2inch printer type.
            Assert.Contains("\n" + new string('-', 32) + "\n", printed);
            // Worked row: 2 × 150 = 300, plus 5% tax of 15, gives 315.00. The name is cut to nine
            // letters and a dot and padded to 13 columns, and a 0% rate prints as -%.
            Assert.Contains("Paneer Ti.   2   5% 150.00 315.00\n", printed);
            Assert.Contains("Masala Do.   1  12% 90.00 100.80\n", printed);
            Assert.Contains("Lassi        3   -% 40.00 120.00\n", printed);
            // The sub-total is before tax: 300 + 90 + 120 = 510. The 12% row adds 90 × 0.12 =
            // 10.80.
            Assert.Contains("Sub-Total               510.00\n", printed);
            Assert.Contains("Tax Summary:", printed);
            Assert.Contains("  5% Tax                 15.00\n  12% Tax                10.80\n", printed);
            // The 10% discount comes off the sub-total: 510 × 0.10 = 51. The total is then 510 +
            // 15 + 10.80 − 51 = 484.80.
            Assert.Contains("Discount                -51.00\n", printed);
            Assert.Contains("TOTAL                   484.80\n", printed);
            // GS v 0 starts a raster image, here the payment QR code asked for by printQr.
            Assert.Contains("\x1Dv0\x00", printed);
            Assert.Contains("Scan to Pay via UPI", printed);
            // GS V B 0 feeds and cuts the paper, and it must be the very last bytes of the job.
            Assert.EndsWith("\x1DVB\x00", printed);
        }

        /// <summary>
        /// Builds a solid black PNG of the given size as a data URL, the form in which the bill's
        /// base64 field carries a logo.
        /// </summary>
        static string BlackLogo(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var png = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.Black);
                bitmap.Save(png, ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
            }
        }

        [Fact]
        public void PrintBill_WithoutTaxWithAmountDiscountAndLogo()
        {
            string logo = BlackLogo(40, 20);
            using var run = new ProgramRun("owner@cafe.test").Start();
            run.Health();

            var (status, _, _) = run.Send(HttpMethod.Post, "/print-bill", new JObject
            {
                ["restaurant_name"] = "Cafe", ["item_name"] = "Tea,Bun", ["qty"] = "2,1", ["prices_details"] = "20,30",
                ["taxes"] = "0,0", ["discount_type"] = "amt", ["discount_value"] = "15", ["show_logo"] = "true", ["base64"] = logo
            }.ToString());

            Assert.Equal(200, status);
            string printed = ProgramRun.Printed();
            // The 40×20 logo becomes GS v 0 with mode 0, 5 bytes per row (40 / 8) and 20 rows
            // (0x14). It is followed by 5 × 20 = 100 bytes of 0xFF because every pixel is black.
            Assert.Contains("\x1Dv0\x00\x05\x00\x14\x00" + new string('\xFF', 5 * 20), printed);
            // The logo must be printed before the restaurant name.
            Assert.True(printed.IndexOf("\x1Dv0") < printed.IndexOf("CAFE"));
            // With no tax rate above zero, the header drops the tax column and the item column
            // narrows.
            Assert.Contains("Item         QtyPrice  Amt\n", printed);
            Assert.Contains("Tea            2 20.00 40.00\n", printed);
            Assert.DoesNotContain("Tax Summary", printed);
            Assert.Contains("Discount                -15.00\n", printed);
            // The sub-total is 2 × 20 + 30 = 70; less the fixed amount of 15, that gives 55.00.
            Assert.Contains("TOTAL                    55.00\n", printed);
        }

        [Fact]
        public async Task PrintBill_BillsSentAtOnceStayApart()
        {
            // A 150×150 logo makes the even-numbered jobs far longer than the odd ones.
            string logo = BlackLogo(150, 150);
            string BillNo(int n)
            {
                // Even numbers print Spice Garden: 2 × 150 + 5% = 315 and 3 × 40 = 120, total 435.
                // Odd numbers print one Tea at 20 with 5 off, total 15.
                var bill = n % 2 == 0
                    ? new JObject { ["restaurant_name"] = "Spice Garden", ["item_name"] = "Paneer Tikka,Lassi", ["qty"] = "2,3",
                        ["prices_details"] = "150,40", ["taxes"] = "5,0", ["show_logo"] = "true", ["base64"] = logo }
                    : new JObject { ["restaurant_name"] = "Cafe", ["item_name"] = "Tea", ["prices_details"] = "20",
                        ["discount_type"] = "amt", ["discount_value"] = "5" };
                bill["invoice_no"] = n.ToString();
                return bill.ToString();
            }
            using var run = new ProgramRun("owner@cafe.test").Start();
            run.Health();

            // Twelve requests are fired at once on pool threads, and WhenAll keeps the answers in
            // request order.
            var answers = await Task.WhenAll(Enumerable.Range(1, 12).Select(n => Task.Run(() => run.Send(HttpMethod.Post, "/print-bill", BillNo(n)))));

            for (int n = 1; n <= 12; n++)
                Assert.Equal(n.ToString(), (string)JObject.Parse(answers[n - 1].Body)["invoice"]);
            // Every job begins with ESC @, so splitting on it yields one piece per job. Getting
            // exactly 12 pieces means no job was merged with or broken into by another.
            var jobs = ProgramRun.Printed().Split(new[] { "\x1B@" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(12, jobs.Length);
            foreach (string job in jobs)
            {
                bool spice = job.Contains("SPICE GARDEN");
                // Each piece must be wholly one bill, with its name, items and total all from the
                // same request.
                Assert.Equal(spice, job.Contains("Paneer Ti.") && job.Contains("TOTAL                   435.00\n"));
                Assert.Equal(!spice, job.Contains("CAFE") && job.Contains("TOTAL                    15.00\n"));
            }
        }

        [Fact]
        public void PrintBill_ClientGoneBeforeTheAnswer_ProgramGoesOn()
        {
            // In a process of its own: the test host lives on through exceptions that end the program
            Directory.CreateDirectory(Path.GetDirectoryName(ProgramRun.ConfigFile));
            // A saved email skips registration. The old printer output is removed so only this
            // bill is read back.
            File.WriteAllText(ProgramRun.ConfigFile, "owner@cafe.test");
            File.Delete(ProgramRun.PrinterFile);
            using var program = Process.Start(new ProcessStartInfo("mono", "PrinterBridge.exe") { UseShellExecute = false });
            try
            {
                string bill = @"{""restaurant_name"": ""Cafe"", ""item_name"": ""Tea"", ""prices_details"": ""20""}";
                // A hand-built HTTP/1.1 request lets the test decide exactly when the socket
                // closes.
                byte[] request = Encoding.ASCII.GetBytes($"POST /print-bill HTTP/1.1\r\nHost: localhost\r\nContent-Length: {bill.Length}\r\n\r\n{bill}");
                TcpClient client = null;
                // Retries every 100 ms for up to 300 tries, about 30 s, while the server is not
                // yet listening.
                for (int i = 0; i < 300 && client == null; i++)
                {
                    // Linger on with a timeout of 0 makes closing the socket abort it with a
                    // reset, so the program's answer finds the client gone.
                    try { client = new TcpClient("127.0.0.1", 5090) { LingerState = new LingerOption(true, 0) }; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                using (client) client.GetStream().Write(request, 0, request.Length);
                // Waits up to 5 s for the bill's footer text to reach the printer output, then 0.5
                // s more in case writing the answer ends the process.
                for (int i = 0; i < 50 && !ProgramRun.Printed().Contains("Powered By"); i++) Thread.Sleep(100);
                Thread.Sleep(500);

                Assert.Contains("CAFE", ProgramRun.Printed());
                // The bill must have printed and the process must have survived answering a
                // dropped connection.
                Assert.False(program.HasExited);
            }
            finally
            {
                // The program runs until killed, so it is stopped here whatever the outcome.
                if (!program.HasExited) program.Kill();
                program.WaitForExit();
            }
        }

        [Fact]
        public void Requests_OutsideAPrintableBillAreRefused()
        {
            using var run = new ProgramRun("owner@cafe.test").Start();
            run.Health();

            // A bill with no items gives 500 and a generic message.
            var noItems = run.Send(HttpMethod.Post, "/print-bill", @"{""restaurant_name"": ""Cafe""}");
            Assert.Equal(500, noItems.Status);
            Assert.Equal("Print failed", (string)JObject.Parse(noItems.Body)["message"]);
            // An unknown Origin is refused with 403.
            var otherSite = run.Send(HttpMethod.Post, "/print-bill", @"{""restaurant_name"": ""Cafe"", ""item_name"": ""Tea""}", "https://shop.example");
            Assert.Equal(403, otherSite.Status);
            // Neither refused request wrote anything to the printer output.
            Assert.Equal("", ProgramRun.Printed());

            // A GET to /print-bill gives 405; an unknown path gives 404.
            Assert.Equal(405, run.Send(HttpMethod.Get, "/print-bill").Status);
            Assert.Equal(404, run.Send(HttpMethod.Get, "/print").Status);

            // The preflight is sent with no Origin, yet still answers 200 and names the one
            // allowed site and the allowed methods.
            var preflight = run.Send(HttpMethod.Options, "/print-bill");
            Assert.Equal(200, preflight.Status);
            Assert.Equal("https://billing.privelin.example", preflight.Response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("GET, POST, OPTIONS", preflight.Response.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        [Fact]
        public void Health_TellsTheServiceState()
        {
            using var run = new ProgramRun("owner@cafe.test").Start();

            var health = JObject.Parse(run.Health());

            Assert.Equal("healthy", (string)health["status"]);
            Assert.Equal("owner@cafe.test", (string)health["email"]);
            // The reported ip must equal the window's private currentIP field, read by reflection.
            Assert.Equal(run.Field<string>("currentIP"), (string)health["ip"]);
            Assert.Equal(5090, (int)health["port"]);
            Assert.Equal("2inch", (string)health["printerType"]);
            // time only has to parse as a date, not match any particular clock.
            Assert.True(DateTime.TryParse((string)health["time"], out _));
        }

        [Fact]
        public void Health_AnswersOnLocalhostWhenTheNetworkPortIsTaken()
        {
            var otherProgram = new TcpListener(IPAddress.Parse("127.0.0.2"), 5090);
            otherProgram.Start();
            try
            {
                using var run = new ProgramRun("owner@cafe.test").Start();
                Assert.Contains("healthy", run.Health());
            }
            finally
            {
                otherProgram.Stop();
            }
        }

        [Fact]
        public void Start_TriesTheFirewallPortAndGoesOn()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Program threads log at the same time, so the capture writer is synchronized. The old
            // Console.Out is put back in finally so later tests log normally.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using var run = new ProgramRun("owner@cafe.test").Start();
                run.Health();
            }
            finally
            {
                Console.SetOut(console);
            }
            string log = output.ToString();
            // Either outcome of the firewall attempt is accepted, as long as the server starts
            // afterwards.
            Assert.Matches("Firewall error|Not running as administrator", log);
            Assert.Contains("HTTP Server started on port 5090", log);
        }
    }
}
