/*
 * Test harness shared by all test classes. The static constructor redirects the data folder,
 * printer output, ping host and MySQL connection before any run. Each instance clears the saved
 * email and printer output, then runs MainForm.Main by reflection on an STA thread, while a
 * background poller answers modal dialogs and records their text. Helpers read private fields,
 * marshal reads and clicks onto the UI thread, send HTTP requests and run SQL. All runs share
 * these files, port 5090 and the environment, so the assembly disables parallel tests, and Dispose
 * clicks Exit and waits before the next run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinterBridge.Tests
{
    // Starts the program as a user does (MainForm.Main on its own UI thread), answers its dialogs
    // and drives its tray menu and HTTP server. Settings point at this machine only.
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// Static is included so the same flags find the static Main and static fields as well as
        /// instance fields.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly string Home = Path.Combine(Path.GetTempPath(), "printerbridge-tests");
        public static readonly string ConfigFile = Path.Combine(Home, "PriveLin", "user.config");
        public static readonly string PrinterFile = Path.Combine(Home, "printer.out");
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        static ProgramRun()
        {
            // Set once, before any program code runs in this process; a test that changes one of
            // these must restore it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            Environment.SetEnvironmentVariable("WINSPOOL_OUT", PrinterFile);
            Environment.SetEnvironmentVariable("PRIVELIN_PING_HOST", "127.0.0.1");
            // An existing PRIVELIN_MYSQL value is kept; otherwise a local server is used.
            Environment.SetEnvironmentVariable("PRIVELIN_MYSQL", Environment.GetEnvironmentVariable("PRIVELIN_MYSQL")
                ?? "server=127.0.0.1;port=3306;user=privelin;password=privelin;database=calnoro_kot;");
        }

        // "caption: text" of each dialog the program showed, in order
        public readonly List<string> Dialogs = new List<string>();
        /// <summary>
        /// Keyed by the exact dialog caption.
        /// </summary>
        readonly Dictionary<string, Action<Form>> answers = new Dictionary<string, Action<Form>>();
        readonly Thread ui;
        /// <summary>
        /// Exception thrown out of Main on the UI thread, rethrown by Ended.
        /// </summary>
        Exception error;
        /// <summary>
        /// Volatile so the dialog thread sees Dispose setting it.
        /// </summary>
        volatile bool ended;

        public ProgramRun(string savedEmail)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // Deleting both files first keeps an earlier run's output and email out. A null
            // savedEmail leaves no config, which sends the program into registration.
            File.Delete(ConfigFile);
            File.Delete(PrinterFile);
            if (savedEmail != null) File.WriteAllText(ConfigFile, savedEmail);
            // The thread is only created here; Start runs it, so Answer calls can be chained in
            // before.
            ui = new Thread(() =>
            {
                // Reflection wraps anything Main throws in TargetInvocationException, so the inner
                // exception is the one kept.
                try { typeof(MainForm).GetMethod("Main", Private).Invoke(null, null); }
                catch (TargetInvocationException e) { error = e.InnerException; }
            });
            // WinForms needs a single-threaded apartment on its UI thread.
            ui.SetApartmentState(ApartmentState.STA);
        }

        // How to answer the dialog with this caption; any other is answered OK
        public ProgramRun Answer(string caption, Action<Form> answer)
        {
            answers[caption] = answer;
            return this;
        }

        public ProgramRun Start()
        {
            ui.Start();
            new Thread(AnswerDialogs) { IsBackground = true }.Start();
            return this;
        }

        void AnswerDialogs()
        {
            var handled = new HashSet<Form>();
            while (!ended)
            {
                Form[] open;
                // OpenForms can change while this thread enumerates it, which throws; the poll is
                // then retried at once, without sleeping.
                try { open = Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) { continue; }
                // handled.Add returns false for a form seen before, so each dialog is answered
                // only once.
                foreach (var form in open.Where(f => f.Modal && f.IsHandleCreated && handled.Add(f)))
                {
                    form.BeginInvoke((Action)(() =>
                    {
                        // The text comes from a private msgbox_text field when the form has one.
                        // Otherwise the entry ends in ": " with nothing after it.
                        string text = form.GetType().GetField("msgbox_text", Private)?.GetValue(form) as string;
                        lock (Dialogs) Dialogs.Add(form.Text + ": " + text);
                        // Setting DialogResult on a modal form closes it with that result.
                        if (answers.TryGetValue(form.Text, out var answer)) answer(form);
                        else form.DialogResult = DialogResult.OK;
                    }));
                }
                Thread.Sleep(50);
            }
        }

        public static Action<Form> Type(string email) => form =>
        {
            // The dialog must hold exactly one TextBox and one Button, or Single throws.
            form.Controls.OfType<TextBox>().Single().Text = email;
            form.Controls.OfType<Button>().Single().PerformClick();
        };

        public MainForm Window
        {
            get
            {
                // Polls every 100 ms for up to 300 tries, about 30 s, until a MainForm exists and
                // has a handle, so Invoke on it can work.
                for (int i = 0; i < 300; i++)
                {
                    var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    if (form != null && form.IsHandleCreated) return form;
                    Thread.Sleep(100);
                }
                throw new TimeoutException("no main window");
            }
        }

        /// <summary>
        /// Reads the field on the calling thread, not on the UI thread.
        /// </summary>
        public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, Private).GetValue(Window);

        public T OnUi<T>(Func<T> read) => (T)Window.Invoke(read);

        public bool Becomes(Func<bool> condition)
        {
            // Checks on the UI thread every 100 ms for about 10 s, then reports the final state.
            for (int i = 0; i < 100 && !OnUi(condition); i++) Thread.Sleep(100);
            return OnUi(condition);
        }

        // Clicks an item of the tray menu on the UI thread and waits for its handler
        public void Click(string item)
        {
            var menu = Field<ContextMenuStrip>("trayMenu");
            Window.Invoke((Action)(() => menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == item).PerformClick()));
        }

        // Waits until the program has ended by itself
        public bool Ended(int seconds = 30)
        {
            // With 0 seconds this only checks whether the UI thread has finished. An exception
            // from Main is rethrown either way.
            bool done = ui.Join(seconds * 1000);
            if (error != null) throw error;
            return done;
        }

        public (int Status, string Body, HttpResponseMessage Response) Send(HttpMethod method, string path, string json = null, string origin = null)
        {
            var request = new HttpRequestMessage(method, "http://localhost:5090" + path);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            if (origin != null) request.Headers.Add("Origin", origin);
            // Blocks on the result; a refused connection surfaces as AggregateException, which
            // Health catches.
            var response = Http.SendAsync(request).Result;
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result, response);
        }

        // Waits until the window has loaded and the HTTP server answers /health, and returns its body
        public string Health()
        {
            // Waits for the window and makes one round trip through the UI message loop before
            // polling the server.
            OnUi(() => Window.Created);
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    var (status, body, _) = Send(HttpMethod.Get, "/health");
                    if (status == 200) return body;
                }
                catch (AggregateException) { }
                // Stops waiting at once if the program has ended, rethrowing its exception if it
                // had one.
                if (Ended(0)) throw new InvalidOperationException("the program ended");
                Thread.Sleep(100);
            }
            throw new TimeoutException("the HTTP server does not answer");
        }

        /// <summary>
        /// Code page 28591 (ISO-8859-1) maps each byte to the char of the same value, so tests can
        /// compare ESC/POS bytes such as 0xFF as string characters. A missing file reads as empty.
        /// </summary>
        public static string Printed() => File.Exists(PrinterFile) ? Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(PrinterFile)) : "";

        public static object Sql(string sql)
        {
            using var conn = new MySqlConnection(Environment.GetEnvironmentVariable("PRIVELIN_MYSQL"));
            conn.Open();
            using var cmd = new MySqlCommand(sql, conn);
            // Returns the first column of the first row, or null when no row matches; each call
            // opens its own connection.
            return cmd.ExecuteScalar();
        }

        public void Dispose()
        {
            // Exit is clicked only while the program still runs with its window; a program that
            // already ended is just joined.
            if (ui.IsAlive && Application.OpenForms.OfType<MainForm>().Any()) Click("Exit");
            ui.Join(30000);
            // Set after the join, so the poller keeps answering dialogs raised during shutdown.
            ended = true;
        }
    }
}
