/*
 * Runs a Windows tray application that shows a web billing page in an embedded browser and listens
 * on port 5090 for JSON bill requests, which it turns into ESC/POS byte streams for the default
 * printer. Main looks for an account email saved under local app data; without one it asks for it,
 * saves it and writes a MySQL row before opening the form. The form constructor reads the paper
 * width from MySQL, then builds the tray menu, starts WebView2, starts a timer that reports IP
 * changes, tries to add a firewall rule and starts the listener thread. Each print request copies
 * its fields into shared static strings, and GenerateEscPosCommands reads them back. Both steps
 * run inside one hold of printLock, so concurrent requests cannot mix bills.
 */
using System;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using QRCoder;

namespace PrinterBridge
{
    /// <summary>
    /// The main window plus all the bridge logic: tray handling, browser hosting, the HTTP
    /// listener, receipt layout and the MySQL status updates all live on this one form.
    /// </summary>
    public class MainForm : Form
    {
        private WebView2 webView;
        /// <summary>
        /// Stays null when user.config is missing or blank; every database, navigation and
        /// auto-fill step checks it first and is skipped while it is null.
        /// </summary>
        private string registeredEmail = null;
        /// <summary>
        /// Null until MainForm_Load runs; afterwards it only changes when CheckNetworkChange sees a
        /// different address that is not "UNKNOWN".
        /// </summary>
        private string currentIP;
        private System.Windows.Forms.Timer networkCheckTimer;
        /// <summary>
        /// Replaced on every StartHttpServer call, and again on the listener thread if binding to
        /// all interfaces fails, so RestartHttpServer and CleanupResources act on whichever
        /// instance was created last.
        /// </summary>
        private HttpListener httpListener;
        private Thread httpServerThread;
        /// <summary>
        /// Set true on the listener thread once Start succeeds and cleared from the UI thread, so
        /// the accept loop and its error handler can tell a deliberate stop from a real listener
        /// failure.
        /// </summary>
        private bool isHttpServerRunning = false;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        /// <summary>
        /// Set only by ExitApplication, so MainForm_FormClosing runs cleanup instead of hiding the
        /// window to the tray.
        /// </summary>
        private bool isClosing = false;
        /// <summary>
        /// Becomes true only after EnsureCoreWebView2Async completes without error; MainForm_Load
        /// and NavigateToBilling poll it before navigating.
        /// </summary>
        private bool isWebViewInitialized = false;

        // MySQL Config
        private static string MYSQL_CONN = Environment.GetEnvironmentVariable("PRIVELIN_MYSQL") ?? "server=203.0.113.10;user=root;password=<db-password>;database=calnoro_kot;";

        // Printer dimensions
        private static string printerType = "2inch";
        /// <summary>
        /// Layout table per paper width, keyed by the printer_type values that LoadPrinterSettings
        /// accepts. MaxChars sets the separator length and the address wrap width, and the Col*
        /// values are the fixed column widths of the item table. QrSize and LogoMaxWidth are pixel
        /// widths for the raster images.
        /// </summary>
        private static readonly Dictionary<string, PrinterDimensions> printerDimensions = new Dictionary<string, PrinterDimensions>()
        {
            {
                "2inch", new PrinterDimensions
                {
                    PageWidth = 203,
                    MaxChars = 32,
                    LogoMaxWidth = 150,
                    LogoMaxHeight = 40,
                    QrSize = 120,
                    ColItemWidth = 10,
                    ColQtyWidth = 4,
                    ColTaxWidth = 4,
                    ColPriceWidth = 5,
                    ColAmtWidth = 5,
                    ColItemWidthNoTax = 12,
                    ColPriceWidthNoTax = 5,
                    FontSizeSmall = 7f,
                    FontSizeMedium = 8f,
                    FontSizeLarge = 9f
                }
            },
            {
                "3inch", new PrinterDimensions
                {
                    PageWidth = 306,
                    MaxChars = 48,
                    LogoMaxWidth = 220,
                    LogoMaxHeight = 60,
                    QrSize = 280,
                    ColItemWidth = 14,
                    ColQtyWidth = 5,
                    ColTaxWidth = 5,
                    ColPriceWidth = 7,
                    ColAmtWidth = 7,
                    ColItemWidthNoTax = 18,
                    ColPriceWidthNoTax = 8,
                    FontSizeSmall = 8f,
                    FontSizeMedium = 9f,
                    FontSizeLarge = 10f
                }
            },
            {
                "4inch", new PrinterDimensions
                {
                    PageWidth = 408,
                    MaxChars = 56,
                    LogoMaxWidth = 300,
                    LogoMaxHeight = 80,
                    QrSize = 250,
                    ColItemWidth = 18,
                    ColQtyWidth = 5,
                    ColTaxWidth = 5,
                    ColPriceWidth = 8,
                    ColAmtWidth = 8,
                    ColItemWidthNoTax = 22,
                    ColPriceWidthNoTax = 9,
                    FontSizeSmall = 9f,
                    FontSizeMedium = 10f,
                    FontSizeLarge = 11f
                }
            }
        };

        /// <summary>
        /// Shared by all requests; it starts at the 2inch layout and is replaced only by
        /// LoadPrinterSettings, so a form that never loads settings prints 2-inch receipts.
        /// </summary>
        private static PrinterDimensions currentDimensions = printerDimensions["2inch"];

        // Print data variables (one bill at a time: printLock)
        private static readonly object printLock = new object();
        /// <summary>
        /// Per-bill fields below are static and overwritten on each print request:
        /// HandlePrintRequest fills them and GenerateEscPosCommands reads them, both under
        /// printLock. Flag fields hold lowercase "true"/"false" text, and the list fields hold
        /// comma-separated values that are matched up by position.
        /// </summary>
        private static string restaurantName = "";
        private static string restaurantLogoBase64 = "";
        private static string restaurantAddress = "";
        private static string itemName = "";
        private static string qty = "";
        private static string pricesDetails = "";
        private static string taxes = "";
        private static string invoiceNo = "";
        private static string currency = "";
        private static string taxesName = "";
        private static string tableNo = "";
        private static string salesType = "";
        private static string gstNo = "";
        private static string fassaiNo = "";
        private static string phoneNo = "";
        private static string web = "";
        private static string showFassai = "";
        private static string showGst = "";
        private static string showWeb = "";
        private static string fontSize = "";
        private static string kotNo = "";
        private static string printQr = "";
        private static string showTableNo = "";
        private static string paymentType = "";
        private static string discountType = "";
        private static string discountValue = "";
        private static string unit = "";
        private static string showHeader = "";
        private static string showLogo = "";
        private static string useItemDiscount = "";
        private static string showDuePerItem = "";
        private static string upiId = "";
        private static string upiName = "";

        /// <summary>
        /// Order matters: the email must be loaded before LoadPrinterSettings and before
        /// InitializeWebView, because both skip work when it is null. InitializeWebView is async
        /// void, so the constructor moves on to the timer, firewall and listener while the browser
        /// is still starting.
        /// </summary>
        public MainForm()
        {
            // Hooks Load and Resize here, so MainForm_Load runs only after the constructor has
            // finished all the steps below.
            InitializeComponent();
            
            // Loaded again even though Main has already read it, because the instance field is
            // separate from Main's local; if saving failed during registration this yields null
            // and the form runs without database updates.
            registeredEmail = LoadRegisteredEmail();
            
            if (!string.IsNullOrEmpty(registeredEmail))
            {
                // Only a registered email can be used to look up the invoice settings row;
                // otherwise the static default of 2inch stays in place.
                LoadPrinterSettings();
            }
            
            InitializeTrayIcon();
            InitializeWebView();
            StartNetworkMonitoring();
            // Runs synchronously before the listener starts; when the process is elevated it waits
            // for netsh to exit, which delays StartHttpServer by that long.
            OpenFirewallPort();
            StartHttpServer();
        }

        /// <summary>
        /// Builds the window in code with no designer: a maximized 1024x768 client area, plus the
        /// Resize and Load handlers that the rest of the form depends on.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new Size(1024, 768);
            this.Text = "PriveLin Billing";
            this.WindowState = FormWindowState.Maximized;
            this.Resize += new EventHandler(this.MainForm_Resize);
            this.Load += new EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Minimizing hides the window completely, so the tray icon's Show Window item or a
        /// double-click is the only way back to it.
        /// </summary>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Hide();
                if (trayIcon != null)
                {
                    // The 1000 ms timeout is only a hint to Windows, which may show the balloon
                    // for longer.
                    trayIcon.ShowBalloonTip(1000, "PriveLin", "Application is running in system tray", ToolTipIcon.Info);
                }
            }
        }

        /// <summary>
        /// Besides the tray menu, this method subscribes FormClosing, so the close-to-tray behavior
        /// exists only because it runs in the constructor.
        /// </summary>
        private void InitializeTrayIcon()
        {
            trayIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "PriveLin - Billing",
                Visible = true
            };

            trayMenu = new ContextMenuStrip();
            
            ToolStripMenuItem showWindowItem = new ToolStripMenuItem("Show Window");
            // Each menu item calls a form method from a lambda on the UI thread, so the message
            // boxes and restarts below run there too.
            showWindowItem.Click += (s, e) => ShowWindow();
            
            ToolStripMenuItem printerStatusItem = new ToolStripMenuItem("Check Printer Status");
            printerStatusItem.Click += (s, e) => CheckPrinterStatus();
            
            ToolStripMenuItem restartServerItem = new ToolStripMenuItem("Restart Server");
            restartServerItem.Click += (s, e) => RestartHttpServer();
            
            ToolStripMenuItem logoutItem = new ToolStripMenuItem("Logout / Remove Account");
            logoutItem.Click += (s, e) => LogoutAccount();
            
            ToolStripMenuItem exitItem = new ToolStripMenuItem("Exit");
            exitItem.Click += (s, e) => ExitApplication();

            trayMenu.Items.Add(showWindowItem);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(printerStatusItem);
            trayMenu.Items.Add(restartServerItem);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(logoutItem);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(exitItem);

            trayIcon.ContextMenuStrip = trayMenu;
            // Double-click does the same as the Show Window menu item.
            trayIcon.DoubleClick += (s, e) => ShowWindow();
            this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
        }

        /// <summary>
        /// Show comes first because the window was hidden; setting Normal then undoes the Minimized
        /// state that the close handler set.
        /// </summary>
        private void ShowWindow()
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.BringToFront();
        }

        /// <summary>
        /// Builds the text from the current field values; currentIP is still empty if the Load
        /// handler has not run, and the two health URLs are built from that same value.
        /// </summary>
        private void CheckPrinterStatus()
        {
            MessageBox.Show(
                $"Printer Status:\n" +
                $"• Email: {registeredEmail ?? "Not registered"}\n" +
                $"• Current IP: {currentIP}\n" +
                $"• Printer Type: {printerType}\n" +
                $"• Paper Width: {currentDimensions.PageWidth}px\n" +
                $"• Characters per line: {currentDimensions.MaxChars}\n" +
                $"• Server Running: {isHttpServerRunning}\n" +
                $"• Port 5090: OPEN\n\n" +
                $"Test URLs:\n" +
                $"• http://localhost:5090/health\n" +
                $"• http://{currentIP}:5090/health",
                "Printer Status",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }

        /// <summary>
        /// Closes the current listener only if it is still listening, then starts a new thread and
        /// listener. Clearing the flag makes the old accept loop end quietly when GetContext fails.
        /// </summary>
        private void RestartHttpServer()
        {
            try
            {
                if (httpListener != null && httpListener.IsListening)
                {
                    httpListener.Stop();
                    httpListener.Close();
                    isHttpServerRunning = false;
                }
                StartHttpServer();
                // StartHttpServer only launches the thread, so this message appears before the new
                // listener has tried to bind; a bind failure shows up only in the console log.
                MessageBox.Show("HTTP Server restarted successfully on port 5090!", "Server Restarted", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to restart server: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes user.config and then marks the row disconnected, using the email still held in
        /// memory, before relaunching. The new process finds no file and goes through
        /// PerformRegistration.
        /// </summary>
        private void LogoutAccount()
        {
            var result = MessageBox.Show(
                "Are you sure you want to logout and remove your account from this device?\n\n" +
                "• You will need to register again\n" +
                "• Application will restart\n\n" +
                "Click Yes to logout, No to cancel.",
                "Confirm Logout",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );
            
            if (result == DialogResult.Yes)
            {
                RemoveRegisteredEmail();
                if (!string.IsNullOrEmpty(registeredEmail))
                {
                    UpdateConnectionStatus(registeredEmail, "disconnected");
                }
                MessageBox.Show("Account removed successfully. Application will now restart for new registration.", "Logout Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Restart();
                // Application.Restart starts the new instance; Environment.Exit ends this one at
                // once, without waiting for the form to close normally.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Marks the row disconnected while the email is still known, then sets isClosing before
        /// Application.Exit so the FormClosing handler cannot cancel this close.
        /// </summary>
        private void ExitApplication()
        {
            isClosing = true;
            if (!string.IsNullOrEmpty(registeredEmail))
            {
                UpdateConnectionStatus(registeredEmail, "disconnected");
            }
            Application.Exit();
        }

        /// <summary>
        /// Only a user close without isClosing set is turned into hide-to-tray; any other close
        /// reason, such as Application.Exit or a Windows shutdown, goes to cleanup.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !isClosing)
            {
                // Cancelling keeps the process, the listener and the timers alive while the window
                // is hidden.
                e.Cancel = true;
                this.WindowState = FormWindowState.Minimized;
                this.Hide();
                
                if (trayIcon != null)
                {
                    trayIcon.ShowBalloonTip(1000, "PriveLin", "Application minimized to system tray", ToolTipIcon.Info);
                }
            }
            else
            {
                CleanupResources();
            }
        }

        /// <summary>
        /// Tears down the timer, listener and tray icon; the dynamically created load timer and the
        /// WebView are not handled here.
        /// </summary>
        private void CleanupResources()
        {
            if (networkCheckTimer != null)
            {
                networkCheckTimer.Stop();
                networkCheckTimer.Dispose();
            }
            
            // Cleared before Stop so that the GetContext exception Stop causes on the listener
            // thread is treated as shutdown and not logged as an error.
            isHttpServerRunning = false;
            
            if (httpListener != null && httpListener.IsListening)
            {
                httpListener.Stop();
                httpListener.Close();
            }
            
            if (trayIcon != null)
            {
                // Hidden before disposal so the icon leaves the notification area at once.
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
        }

        /// <summary>
        /// The profile folder sits under LocalApplicationData\PriveLin\WebView2, so cookies and
        /// logins persist between runs. The method is async void, so exceptions after the first
        /// await reach only the catch below, which reports them and opens the billing site in the
        /// default browser.
        /// </summary>
        private async void InitializeWebView()
        {
            webView = new WebView2
            {
                Dock = DockStyle.Fill,
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriveLin", "WebView2")
                }
            };
            
            this.Controls.Add(webView);
            
            try
            {
                // Passing null uses the default environment with the user data folder set in
                // CreationProperties above.
                await webView.EnsureCoreWebView2Async(null);
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;
                webView.CoreWebView2.Settings.IsScriptEnabled = true;
                webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                // Handlers are attached only after initialization has finished; from then on every
                // successful navigation triggers auto-fill.
                webView.NavigationStarting += WebView_NavigationStarting;
                webView.NavigationCompleted += WebView_NavigationCompleted;
                webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;
                // MainForm_Load may also see this flag and call NavigateToBilling, so the billing
                // page can be requested both here and from Load.
                isWebViewInitialized = true;
                
                if (!string.IsNullOrEmpty(registeredEmail))
                {
                    NavigateToBilling();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error initializing WebView2: {ex.Message}\n\nMake sure WebView2 Runtime is installed.", "WebView2 Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Process.Start("https://billing.privelin.example");
            }
        }

        /// <summary>
        /// Called when the runtime reports that core setup has finished; on success it injects the
        /// auto-fill script, otherwise it only logs the error.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                Console.WriteLine("✅ WebView2 initialized successfully");
                if (!string.IsNullOrEmpty(registeredEmail))
                {
                    InjectAutoFillScript();
                }
            }
            else
            {
                Console.WriteLine($"❌ WebView2 initialization failed: {e.InitializationException?.Message}");
            }
        }

        private void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Console.WriteLine($"🌐 Navigating to: {e.Uri}");
        }

        /// <summary>
        /// Reruns auto-fill after each successful page load, so redirects or a logout inside the
        /// site get the email filled in again.
        /// </summary>
        private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                Console.WriteLine("✅ Navigation completed successfully");
                if (!string.IsNullOrEmpty(registeredEmail))
                {
                    InjectAutoFillScript();
                }
            }
            else
            {
                Console.WriteLine($"❌ Navigation failed: {e.WebErrorStatus}");
            }
        }

        /// <summary>
        /// Fills every email-like input, and every text input whose name or id contains "username",
        /// with the saved email. The script waits 3 seconds so the page can render its form.
        /// ExecuteScriptAsync is not awaited, so script errors never reach this code.
        /// </summary>
        private void InjectAutoFillScript()
        {
            if (webView?.CoreWebView2 == null) return;
            
            // JavaScriptStringEncode escapes quotes and backslashes so the email cannot end the
            // single-quoted string literals it is placed into.
            string escapedEmail = System.Web.HttpUtility.JavaScriptStringEncode(registeredEmail);
            string script = $@"
                setTimeout(function() {{
                    console.log('Auto-filling email: {escapedEmail}');
                    
                    var emailFields = document.querySelectorAll('input[type=""email""], input[name*=""email""], input[id*=""email""]');
                    emailFields.forEach(function(field) {{
                        field.value = '{escapedEmail}';
                        console.log('Filled email field:', field.name || field.id);
                    }});
                    
                    var loginFields = document.querySelectorAll('input[type=""text""][name*=""username""], input[type=""text""][id*=""username""]');
                    loginFields.forEach(function(field) {{
                        field.value = '{escapedEmail}';
                        console.log('Filled username field:', field.name || field.id);
                    }});
                }}, 3000);
            ";
            
            webView.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Waits a single second when the browser is not ready yet and then checks CoreWebView2
        /// directly; if it is still null, the default browser is opened instead.
        /// </summary>
        private async void NavigateToBilling()
        {
            if (!isWebViewInitialized)
            {
                await Task.Delay(1000);
            }
            
            if (webView?.CoreWebView2 != null)
            {
                Console.WriteLine("🌐 Loading: https://billing.privelin.example");
                webView.CoreWebView2.Navigate("https://billing.privelin.example");
            }
            else
            {
                Process.Start("https://billing.privelin.example");
            }
        }

        /// <summary>
        /// STAThread is required by WinForms and the WebView2 control. A saved email skips
        /// registration; otherwise PerformRegistration decides whether the form is shown at all.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            string? registeredEmail = LoadRegisteredEmail();
            
            if (!string.IsNullOrEmpty(registeredEmail))
            {
                Application.Run(new MainForm());
            }
            else
            {
                PerformRegistration();
            }
        }

        /// <summary>
        /// Runs before any form exists, which is why its helpers are static. Returns without a
        /// window on no ping reply, a cancelled or blank prompt, or a database error.
        /// </summary>
        static void PerformRegistration()
        {
            if (!HasInternet())
            {
                MessageBox.Show("No internet connection detected.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string? email = PromptEmail();
            if (string.IsNullOrWhiteSpace(email))
                return;

            // Saved before the database call, so if SaveOrUpdatePrinter throws, the next launch
            // still finds user.config and goes straight to MainForm without registering again.
            SaveRegisteredEmail(email);
            string ip = GetLocalIPAddress();

            try
            {
                SaveOrUpdatePrinter(email, ip);
                MessageBox.Show($"Printer registered successfully!\n\nEmail: {email}\nIP: {ip}", 
                    "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Runs the form only after the database row was written; Application.Run blocks
                // here until the form closes.
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Records the first IP and writes it to the database, then navigates once the browser is
        /// ready. If it is not ready yet, a one-second WinForms timer polls the flag, navigates
        /// once and disposes itself.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(registeredEmail))
            {
                currentIP = GetLocalIPAddress();
                UpdatePrinterIP(registeredEmail, currentIP);
                
                if (isWebViewInitialized)
                {
                    NavigateToBilling();
                }
                else
                {
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                    timer.Interval = 1000;
                    timer.Tick += (s, args) =>
                    {
                        // The tick runs on the UI thread, so reading the flag and navigating need
                        // no locking.
                        if (isWebViewInitialized)
                        {
                            NavigateToBilling();
                            timer.Stop();
                            timer.Dispose();
                        }
                    };
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Reads only printer_type from the first matching restaurant_invoice_settings row,
        /// lowercases it, and accepts exactly 2inch, 3inch or 4inch. A missing row, any other
        /// value, or any connection or query error falls back to 2inch.
        /// </summary>
        private void LoadPrinterSettings()
        {
            try
            {
                // The lookup key is the registered email with every "demouser" replaced by
                // "admin"; any other email is used unchanged.
                string emailToQuery = registeredEmail.Replace("demouser", "admin");
                Console.WriteLine($"Loading printer settings for: {emailToQuery}");
                
                using var conn = new MySqlConnection(MYSQL_CONN);
                conn.Open();
                
                using var cmd = new MySqlCommand("SELECT printer_type FROM restaurant_invoice_settings WHERE settings_belongs_to = @settings_belongs_to", conn);
                cmd.Parameters.AddWithValue("@settings_belongs_to", emailToQuery);
                using var reader = cmd.ExecuteReader();
                
                if (reader.Read())
                {
                    // A NULL column value gives the string "" here (DBNull.ToString), not null, so
                    // it falls into the invalid-type branch and becomes 2inch.
                    string type = reader["printer_type"]?.ToString()?.ToLower() ?? "2inch";
                    
                    if (type == "2inch" || type == "3inch" || type == "4inch")
                    {
                        printerType = type;
                        Console.WriteLine($"✅ Loaded printer type: {printerType}");
                    }
                    else
                    {
                        printerType = "2inch";
                        Console.WriteLine($"⚠️ Invalid printer type, defaulting to 2inch");
                    }
                }
                else
                {
                    Console.WriteLine($"⚠️ No printer settings found, using default 2inch");
                    printerType = "2inch";
                }
                
                if (printerDimensions.ContainsKey(printerType))
                {
                    currentDimensions = printerDimensions[printerType];
                }
                else
                {
                    currentDimensions = printerDimensions["2inch"];
                }
                
                Console.WriteLine($"📏 Printer dimensions loaded: {printerType}, Width: {currentDimensions.PageWidth}px");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error loading printer settings: {ex.Message}");
                currentDimensions = printerDimensions["2inch"];
                printerType = "2inch";
            }
        }

        /// <summary>
        /// Interval 5090 ms, about five seconds. Ticks run on the UI thread, so each DNS lookup and
        /// any database update briefly blocks the window.
        /// </summary>
        private void StartNetworkMonitoring()
        {
            networkCheckTimer = new System.Windows.Forms.Timer();
            networkCheckTimer.Interval = 5090;
            networkCheckTimer.Tick += CheckNetworkChange;
            networkCheckTimer.Start();
        }

        /// <summary>
        /// Writes to the database only when the address actually changes; "UNKNOWN" is ignored so
        /// that a failed lookup does not overwrite the stored IP.
        /// </summary>
        private void CheckNetworkChange(object? sender, EventArgs e)
        {
            string newIP = GetLocalIPAddress();
            if (!string.IsNullOrEmpty(newIP) && newIP != currentIP && newIP != "UNKNOWN")
            {
                currentIP = newIP;
                if (!string.IsNullOrEmpty(registeredEmail))
                {
                    UpdatePrinterIP(registeredEmail, currentIP);
                }
                Console.WriteLine($"Network changed. New IP: {currentIP}");
            }
        }

        /// <summary>
        /// Adds an inbound TCP allow rule for port 5090 through netsh, but only if the process is
        /// already elevated; otherwise it logs and returns. Errors are logged, never thrown, so the
        /// listener starts either way.
        /// </summary>
        private void OpenFirewallPort()
        {
            try
            {
                // Checks the current token for the Administrators role; under UAC an unelevated
                // admin account reports false here.
                bool isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                if (!isAdmin)
                {
                    Console.WriteLine("⚠️ Not running as administrator.");
                    return;
                }

                string ruleName = "PriveLin Printer Port 5090";
                string netshCommand = $"netsh advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport=5090";
                
                // UseShellExecute must be true for the runas verb; because the process is already
                // elevated this does not prompt.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/C {netshCommand}",
                    Verb = "runas",
                    UseShellExecute = true,
                    CreateNoWindow = true
                };
                
                using (Process process = Process.Start(startInfo))
                {
                    // Blocks the UI thread until netsh finishes; a nonzero exit code is silently
                    // ignored.
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                    {
                        Console.WriteLine($"✅ Firewall port 5090 opened");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Firewall error: {ex.Message}");
            }
        }

        // HTTP server
        private void StartHttpServer()
        {
            // The listener runs on its own background thread. The "+" prefix listens on every
            // interface, which Windows only allows with admin rights or a matching URL
            // reservation; on failure it falls back to a localhost-only listener. The loop accepts
            // one context at a time and hands each to the thread pool.
            httpServerThread = new Thread(() =>
            {
                try
                {
                    httpListener = new HttpListener();
                    httpListener.Prefixes.Add("http://+:5090/");
                    try
                    {
                        httpListener.Start();
                    }
                    catch (Exception startEx)
                    {
                        Console.WriteLine($"⚠️ Port 5090 not open to the network ({startEx.Message}), serving localhost only");
                        // A listener whose Start failed cannot be reused, so a new instance with
                        // the localhost prefix is created.
                        httpListener = new HttpListener();
                        httpListener.Prefixes.Add("http://localhost:5090/");
                        httpListener.Start();
                    }
                    isHttpServerRunning = true;
                    Console.WriteLine("✅ HTTP Server started on port 5090");

                    // Ends when the flag is cleared or the listener is stopped; stopping makes the
                    // blocked GetContext throw, which the catch below sees.
                    while (isHttpServerRunning && httpListener.IsListening)
                    {
                        try
                        {
                            var context = httpListener.GetContext();
                            // Health checks and 404s run in parallel on pool threads; only print
                            // requests are serialized, by printLock inside HandleHttpRequest.
                            ThreadPool.QueueUserWorkItem(HandleHttpRequest, context);
                        }
                        catch (HttpListenerException listenerEx)
                        {
                            // With the flag still true the error is unexpected, so the loop stops;
                            // with it false this is a deliberate shutdown and the loop condition
                            // ends it.
                            if (isHttpServerRunning)
                            {
                                Console.WriteLine($"⚠️ HttpListener error: {listenerEx.ErrorCode}");
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"❌ HTTP Server error: {ex.Message}");
                }
            });
            // A background thread does not keep the process alive after the form closes.
            httpServerThread.IsBackground = true;
            httpServerThread.Start();
        }

        /// <summary>
        /// Adds CORS headers before any check so that even 403 and 404 replies carry them. A
        /// request with a different Origin header gets 403, while a request with no Origin at all
        /// is allowed through. Preflight OPTIONS requests get 200 after the origin check.
        /// </summary>
        private void HandleHttpRequest(object? state)
        {
            var context = (HttpListenerContext)state;
            
            try
            {
                context.Response.Headers.Add("Access-Control-Allow-Origin", "https://billing.privelin.example");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "*");
                
                string origin = context.Request.Headers["Origin"];
                if (origin != null && origin != "https://billing.privelin.example")
                {
                    SendResponse(context, 403, "Forbidden");
                    return;
                }
                
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    SendResponse(context, 200, "OK");
                    return;
                }
                
                // Lowercased so that "/Print-Bill" and "/print-bill" reach the same case.
                string path = context.Request.Url.AbsolutePath.ToLower();
                
                switch (path)
                {
                    case "/print-bill":
                        if (context.Request.HttpMethod == "POST")
                        {
                            // The lock covers parsing, printing and sending the reply, so a second
                            // print request waits until the first one's response is written.
                            lock (printLock)
                            {
                                HandlePrintRequest(context);
                            }
                        }
                        else
                        {
                            SendResponse(context, 405, "Method Not Allowed");
                        }
                        break;
                        
                    case "/health":
                        // Answers any HTTP method, not just GET.
                        HandleHealthCheck(context);
                        break;
                        
                    default:
                        SendResponse(context, 404, "Not Found");
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Request error: {ex.Message}");
                // The response may already be closed if the exception happened after a send, so
                // the 500 reply can fail too; that second error is only logged.
                try
                {
                    SendResponse(context, 500, $"Server Error: {ex.Message}");
                }
                catch (Exception sendEx)
                {
                    Console.WriteLine($"❌ Response error: {sendEx.Message}");
                }
            }
        }

        /// <summary>
        /// Returns the registration, network and printer state as JSON; time is local time with no
        /// zone.
        /// </summary>
        private void HandleHealthCheck(HttpListenerContext context)
        {
            var response = new 
            { 
                status = "healthy", 
                service = "Printer Bridge Service", 
                email = registeredEmail ?? "not_registered",
                ip = currentIP,
                port = 5090,
                printerType = printerType,
                time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            SendJsonResponse(context, 200, response);
        }

        /// <summary>
        /// Reads the whole body with the request's declared encoding, parses it as dynamic JSON and
        /// copies each field into the static per-bill fields. Missing properties fall back to "" or
        /// "false". The reply is 200 with success true only if PrintThermalBill succeeded;
        /// otherwise 500 with the same fields.
        /// </summary>
        private void HandlePrintRequest(HttpListenerContext context)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    body = reader.ReadToEnd();
                }
                
                Console.WriteLine($"📋 Received print request");
                
                // Caller holds printLock, which is what keeps these static assignments from mixing
                // with another request.
                var jsonRequest = JsonConvert.DeserializeObject<dynamic>(body);
                restaurantName = jsonRequest?.restaurant_name ?? "";
                restaurantLogoBase64 = jsonRequest?.base64 ?? "";
                restaurantAddress = jsonRequest?.restaurant_address ?? "";
                itemName = jsonRequest?.item_name ?? "";
                qty = jsonRequest?.qty ?? "";
                pricesDetails = jsonRequest?.prices_details ?? "";
                taxes = jsonRequest?.taxes ?? "";
                invoiceNo = jsonRequest?.invoice_no ?? "";
                currency = jsonRequest?.currency ?? "";
                taxesName = jsonRequest?.taxes_name ?? "";
                tableNo = jsonRequest?.table_no ?? "";
                salesType = jsonRequest?.sales_type ?? "";
                gstNo = jsonRequest?.gst_no ?? "";
                fassaiNo = jsonRequest?.fassai_no ?? "";
                phoneNo = jsonRequest?.phone_no ?? "";
                web = jsonRequest?.web ?? "";
                // Flags are read through ToString().ToLower(), so JSON true, "true" and "True" all
                // become "true"; anything else counts as off.
                showFassai = (jsonRequest?.show_fassai ?? "false").ToString().ToLower();
                showGst = (jsonRequest?.show_gst ?? "false").ToString().ToLower();
                showWeb = (jsonRequest?.show_web ?? "false").ToString().ToLower();
                fontSize = (jsonRequest?.font_size ?? "small").ToString().ToLower();
                kotNo = jsonRequest?.kot_no ?? "";
                upiId = jsonRequest?.upi_id ?? "";
                upiName = jsonRequest?.upi_name ?? "";
                // JSON keys printQr and showTablNo are read exactly as spelled; requests must use
                // these names for the QR and table-number options to turn on.
                printQr = (jsonRequest?.printQr ?? "false").ToString().ToLower();
                showTableNo = (jsonRequest?.showTablNo ?? "false").ToString().ToLower();
                paymentType = jsonRequest?.payment_type ?? "";
                discountType = jsonRequest?.discount_type ?? "";
                discountValue = jsonRequest?.discount_value ?? "";
                unit = jsonRequest?.unit ?? "";
                showHeader = (jsonRequest?.show_header ?? "false").ToString().ToLower();
                showLogo = (jsonRequest?.show_logo ?? "false").ToString().ToLower();
                useItemDiscount = (jsonRequest?.use_item_discount ?? "false").ToString().ToLower();
                showDuePerItem = (jsonRequest?.show_due_per_item ?? "false").ToString().ToLower();

                Console.WriteLine($"📋 Print: {restaurantName}, Invoice: {invoiceNo}, Printer: {printerType}");

                bool printSuccess = PrintThermalBill();
                
                var jsonResponse = new
                {
                    success = printSuccess,
                    message = printSuccess ? "Bill printed successfully" : "Print failed",
                    invoice = invoiceNo,
                    printer = printerType,
                    time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                SendJsonResponse(context, printSuccess ? 200 : 500, jsonResponse);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Exception in print_bill: {ex.Message}");
                var errorResponse = new { success = false, message = $"Server error: {ex.Message}", time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
                SendJsonResponse(context, 500, errorResponse);
            }
        }

        /// <summary>
        /// Requires a restaurant name and at least one item string, builds the ESC/POS bytes, and
        /// sends them unchanged to the system default printer. Returns false, never throws, for
        /// missing data, empty output or any exception.
        /// </summary>
        private bool PrintThermalBill()
        {
            try
            {
                Console.WriteLine($"🚀 Printing for {printerType} printer...");
                
                if (string.IsNullOrEmpty(restaurantName) || string.IsNullOrEmpty(itemName))
                {
                    Console.WriteLine("❌ Missing required data");
                    return false;
                }
                
                byte[] escPosData = GenerateEscPosCommands();
                if (escPosData == null || escPosData.Length == 0)
                {
                    Console.WriteLine("❌ Failed to generate print data");
                    return false;
                }
                
                PrintDocument pd = new PrintDocument();
                // A new PrintDocument starts with the default printer's settings, so changing the
                // Windows default printer changes where bills go.
                string printerName = pd.PrinterSettings.PrinterName;
                Console.WriteLine($"🖨️ Using printer: {printerName}");
                Console.WriteLine($"📊 Print data size: {escPosData.Length} bytes");
                
                // Result comes straight from RawPrinterHelper.SendBytesToPrinter; failures are not
                // logged here.
                bool success = RawPrinterHelper.SendBytesToPrinter(printerName, escPosData);
                
                if (success)
                {
                    Console.WriteLine("✅ Print completed successfully!");
                }
                
                return success;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Print error: {ex.Message}");
                return false;
            }
        }

        // Convert bitmap to ESC/POS commands
        private byte[] ConvertBitmapToEscPos(Bitmap bitmap, int maxWidth)
        {
            try
            {
                // Scales down only, never up. Example: a 300x120 image with maxWidth 150 gives
                // factor 0.5, so 150x60; a 100-pixel-wide image stays 100 wide.
                double scaleFactor = (double)Math.Min(maxWidth, bitmap.Width) / bitmap.Width;
                int newWidth = Math.Min(maxWidth, bitmap.Width);
                int newHeight = (int)(bitmap.Height * scaleFactor);
                
                using (var resizedBitmap = new Bitmap(bitmap, newWidth, newHeight))
                {
                    List<byte> bitmapData = new List<byte>();
                    // Rounds the width up to whole bytes, 8 dots per byte: 150 pixels gives
                    // (150+7)/8 = 19 bytes per row, and the last 2 bits of each row stay 0 (no
                    // dot).
                    int bytesPerLine = (newWidth + 7) / 8;
                    
                    for (int y = 0; y < newHeight; y++)
                    {
                        for (int xByte = 0; xByte < bytesPerLine; xByte++)
                        {
                            byte b = 0;
                            for (int bit = 0; bit < 8; bit++)
                            {
                                int x = xByte * 8 + bit;
                                if (x < newWidth)
                                {
                                    Color pixel = resizedBitmap.GetPixel(x, y);
                                    double brightness = pixel.GetBrightness();
                                    // Dark pixels (HSB brightness under 0.5) become printed dots;
                                    // the leftmost pixel of each group of 8 goes into the most
                                    // significant bit.
                                    if (brightness < 0.5)
                                    {
                                        b |= (byte)(1 << (7 - bit));
                                    }
                                }
                            }
                            bitmapData.Add(b);
                        }
                    }
                    
                    List<byte> escPosBitmap = new List<byte>();
                    // ESC/POS GS v 0 raster image with mode 0, followed by width in bytes and
                    // height in dots, each as low byte then high byte. For 19x60: 19, 0, 60, 0,
                    // then 1140 data bytes.
                    escPosBitmap.Add(0x1D);
                    escPosBitmap.Add(0x76);
                    escPosBitmap.Add(0x30);
                    escPosBitmap.Add(0x00);
                    escPosBitmap.Add((byte)(bytesPerLine % 256));
                    escPosBitmap.Add((byte)(bytesPerLine / 256));
                    escPosBitmap.Add((byte)(newHeight % 256));
                    escPosBitmap.Add((byte)(newHeight / 256));
                    escPosBitmap.AddRange(bitmapData);
                    
                    return escPosBitmap.ToArray();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Bitmap conversion error: {ex.Message}");
                // Null signals failure; every caller checks for null before adding the bytes.
                return null;
            }
        }

        // Generate QR code and convert to ESC/POS bytes
        private byte[] GenerateQrCodeBytes(string upiString, int qrSize)
        {
            // Encodes the text as a QR code with error correction level Q, draws it at 20 pixels
            // per module, shrinks it to a qrSize square, and thresholds it back to pure black and
            // white before rasterizing.
            try
            {
                using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
                using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(upiString, QRCodeGenerator.ECCLevel.Q))
                using (QRCode qrCode = new QRCode(qrCodeData))
                using (Bitmap qrImage = qrCode.GetGraphic(20))
                {
                    // Resizing interpolates module edges into grays; the loop below forces each
                    // pixel to black only when all three channels are under 128.
                    using (Bitmap originalImage = new Bitmap(qrImage, new Size(qrSize, qrSize)))
                    using (Bitmap bitmapImage = new Bitmap(qrSize, qrSize))
                    {
                        for (int y = 0; y < qrSize; y++)
                        {
                            for (int x = 0; x < qrSize; x++)
                            {
                                Color pixel = originalImage.GetPixel(x, y);
                                bool isBlack = (pixel.R < 128 && pixel.G < 128 && pixel.B < 128);
                                bitmapImage.SetPixel(x, y, isBlack ? Color.Black : Color.White);
                            }
                        }
                        
                        // Passing qrSize as the limit keeps the scale factor at 1, so the
                        // 120-pixel 2inch QR becomes 15 bytes per row over 120 rows.
                        return ConvertBitmapToEscPos(bitmapImage, qrSize);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ QR generation error: {ex.Message}");
                return null;
            }
        }

        // Convert base64 image to ESC/POS bytes
        private byte[] ConvertImageToEscPos(string base64Image)
        {
            // Accepts plain base64 or a data URL; everything after the first "base64," is decoded.
            // Decode or image errors return null, and the logo is then left out.
            try
            {
                string base64Data = base64Image;
                if (base64Data.Contains("base64,"))
                {
                    base64Data = base64Data.Split(new[] { "base64," }, StringSplitOptions.None)[1];
                }
                
                byte[] imageBytes = Convert.FromBase64String(base64Data);
                using (var ms = new MemoryStream(imageBytes))
                using (var originalBitmap = new Bitmap(ms))
                {
                    int maxWidth = currentDimensions.LogoMaxWidth;
                    // Only the width is capped, at LogoMaxWidth; height follows the aspect ratio.
                    // A 600x200 logo on 3inch (220) becomes 220x73 after the int cast.
                    double scaleFactor = (double)Math.Min(maxWidth, originalBitmap.Width) / originalBitmap.Width;
                    int newWidth = Math.Min(maxWidth, originalBitmap.Width);
                    int newHeight = (int)(originalBitmap.Height * scaleFactor);
                    
                    using (var resizedBitmap = new Bitmap(originalBitmap, newWidth, newHeight))
                    {
                        // The image already fits, so ConvertBitmapToEscPos keeps it at scale 1.
                        return ConvertBitmapToEscPos(resizedBitmap, newWidth);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Logo conversion error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds the whole receipt from the static per-bill fields in printed order: optional copy
        /// banner, logo and title, then name, address, IDs, invoice data, item table, totals,
        /// optional UPI QR, footer, cut. Text is encoded as ISO-8859-1 (code page 28591), so
        /// characters outside Latin-1 become '?'. Alignment and bold are printer state, so each
        /// section sets what it needs and switches bold off again.
        /// </summary>
        private byte[] GenerateEscPosCommands()
        {
            List<byte> commands = new List<byte>();
            
            // ESC @ resets the printer so leftover alignment or bold from a previous job cannot
            // carry over.
            commands.Add(0x1B);
            commands.Add(0x40);
            
            // Customer Copy Header
            if (salesType.ToLower() == "customer")
            {
                // ESC a 1 centers; the centered state carries on into the logo, name and address
                // until ESC a 0 further down.
                commands.Add(0x1B);
                commands.Add(0x61);
                commands.Add(0x01);
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes("CUSTOMER COPY"));
                commands.Add(0x0A);
                commands.Add(0x0A);
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes(new string('=', currentDimensions.MaxChars)));
                commands.Add(0x0A);
            }
            
            // Add logo if enabled
            if (showLogo.ToLower() == "true" && !string.IsNullOrEmpty(restaurantLogoBase64))
            {
                try
                {
                    byte[] logoEscPos = ConvertImageToEscPos(restaurantLogoBase64);
                    if (logoEscPos != null && logoEscPos.Length > 0)
                    {
                        commands.Add(0x1B);
                        commands.Add(0x61);
                        commands.Add(0x01);
                        commands.AddRange(logoEscPos);
                        commands.Add(0x0A);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ Logo error: {ex.Message}");
                }
            }
            
            // Header text
            if (showHeader.ToLower() == "true")
            {
                commands.Add(0x1B);
                commands.Add(0x61);
                commands.Add(0x01);
                // ESC E 1 turns bold on and ESC E 0 turns it off.
                commands.Add(0x1B);
                commands.Add(0x45);
                commands.Add(0x01);
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes("TAX INVOICE"));
                commands.Add(0x0A);
                commands.Add(0x1B);
                commands.Add(0x45);
                commands.Add(0x00);
                commands.Add(0x0A);
            }
            
            // Restaurant Name
            commands.Add(0x1B);
            commands.Add(0x61);
            commands.Add(0x01);
            commands.Add(0x1B);
            commands.Add(0x45);
            commands.Add(0x01);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes(restaurantName.ToUpper()));
            commands.Add(0x0A);
            commands.Add(0x1B);
            commands.Add(0x45);
            commands.Add(0x00);
            
            // Address
            var addressLines = WrapText(restaurantAddress, currentDimensions.MaxChars);
            foreach (var line in addressLines)
            {
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes(line));
                commands.Add(0x0A);
            }
            commands.Add(0x0A);
            
            // Left alignment from here on, for the IDs, invoice data and the item table.
            commands.Add(0x1B);
            commands.Add(0x61);
            commands.Add(0x00);
            
            // GST/FSSAI
            if (showFassai.ToLower() == "true" && !string.IsNullOrEmpty(fassaiNo))
            {
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes("FSSAI: " + fassaiNo));
                commands.Add(0x0A);
            }
            if (showGst.ToLower() == "true" && !string.IsNullOrEmpty(gstNo))
            {
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes("GST: " + gstNo));
                commands.Add(0x0A);
            }
            if (showWeb.ToLower() == "true" && !string.IsNullOrEmpty(web))
            {
                // The web address is cut to 30 characters on every paper width.
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Web: " + TruncateText(web, 30)));
                commands.Add(0x0A);
            }
            if (!string.IsNullOrEmpty(phoneNo))
            {
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Ph: " + phoneNo));
                commands.Add(0x0A);
            }
            commands.Add(0x0A);
            
            // Invoice Info
            string date = DateTime.Now.ToString("dd/MM/yyyy");
            string time = DateTime.Now.ToString("HH:mm:ss");
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Date: " + date + "     Time: " + time));
            commands.Add(0x0A);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Invoice: INV-" + invoiceNo));
            commands.Add(0x0A);
            
            if (showTableNo.ToLower() == "true" && !string.IsNullOrEmpty(tableNo))
            {
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Table: " + tableNo));
                commands.Add(0x0A);
            }
            if (!string.IsNullOrEmpty(kotNo))
            {
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes("KOT: " + kotNo));
                commands.Add(0x0A);
            }
            if (!string.IsNullOrEmpty(paymentType))
            {
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Payment: " + paymentType));
                commands.Add(0x0A);
            }
            commands.Add(0x0A);
            
            // Separator line
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes(new string('-', currentDimensions.MaxChars)));
            commands.Add(0x0A);
            
            // Parse items
            string[] items = itemName.Split(',');
            string[] quantities = qty.Split(',');
            string[] prices = pricesDetails.Split(',');
            string[] taxArray = taxes.Split(',');
            string[] units = unit.Split(',');
            
            // One positive, parseable rate anywhere switches the whole table to the five-column
            // layout with a Tax column.
            bool hasTax = taxArray.Any(t => decimal.TryParse(t, out decimal taxRate) && taxRate > 0);
            
            // Table Header
            commands.Add(0x1B);
            commands.Add(0x45);
            commands.Add(0x01);
            if (hasTax)
            {
                string header = "Item".PadRight(currentDimensions.ColItemWidth) +
                               "Qty".PadLeft(currentDimensions.ColQtyWidth) +
                               "Tax".PadLeft(currentDimensions.ColTaxWidth) +
                               "Price".PadLeft(currentDimensions.ColPriceWidth) +
                               "Amt".PadLeft(currentDimensions.ColAmtWidth);
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes(header));
            }
            else
            {
                string header = "Item".PadRight(currentDimensions.ColItemWidthNoTax) +
                               "Qty".PadLeft(currentDimensions.ColQtyWidth) +
                               "Price".PadLeft(currentDimensions.ColPriceWidthNoTax) +
                               "Amt".PadLeft(currentDimensions.ColAmtWidth);
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes(header));
            }
            commands.Add(0x0A);
            commands.Add(0x1B);
            commands.Add(0x45);
            commands.Add(0x00);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes(new string('-', currentDimensions.MaxChars)));
            commands.Add(0x0A);
            
            // Items
            decimal subtotal = 0, totalTax = 0;
            Dictionary<decimal, decimal> taxBreakup = new Dictionary<decimal, decimal>();
            
            for (int i = 0; i < items.Length; i++)
            {
                string itemNameStr = items[i].Trim();
                // Missing or unparseable entries default to quantity 1, price 0 and tax 0. Parsing
                // uses the current culture's number format.
                decimal itemQty = decimal.TryParse(i < quantities.Length ? quantities[i].Trim() : "1", out decimal q) ? q : 1;
                decimal itemPrice = decimal.TryParse(i < prices.Length ? prices[i].Trim() : "0", out decimal p) ? p : 0;
                decimal itemTax = decimal.TryParse(i < taxArray.Length ? taxArray[i].Trim() : "0", out decimal t) ? t : 0;
                
                // Tax is added on top of the price. Example: qty 2, price 150, tax 5 gives
                // lineAmount 300, taxAmount 15, lineTotal 315.
                decimal lineAmount = itemPrice * itemQty;
                decimal taxAmount = lineAmount * (itemTax / 100);
                decimal lineTotal = lineAmount + taxAmount;
                
                subtotal += lineTotal;
                totalTax += taxAmount;
                
                if (itemTax > 0)
                {
                    // Groups tax by rate: two 5% items taxed 15 and 10 give one entry 5 -> 25 in
                    // the summary.
                    if (taxBreakup.ContainsKey(itemTax))
                        taxBreakup[itemTax] += taxAmount;
                    else
                        taxBreakup[itemTax] = taxAmount;
                }
                
                string qtyStr = itemQty.ToString("0.##").PadLeft(currentDimensions.ColQtyWidth);
                // One column narrower because the row adds "% " after it; the leading space plus
                // width-1 plus "% " fills ColTaxWidth+2 characters.
                string taxStr = (itemTax == 0 ? "-" : itemTax.ToString("0")).PadLeft(currentDimensions.ColTaxWidth - 1);
                string priceStr = itemPrice.ToString("0.00").PadLeft(currentDimensions.ColPriceWidth);
                string priceStrNoTax = itemPrice.ToString("0.00").PadLeft(currentDimensions.ColPriceWidthNoTax);
                
                int itemColWidth = hasTax ? currentDimensions.ColItemWidth : currentDimensions.ColItemWidthNoTax;
                // Long names are cut to one less than the column and end in a dot: with width 10,
                // "Paneer Tikka Masala" prints as "Paneer Ti.".
                string itemFormatted = itemNameStr.Length > itemColWidth
                    ? itemNameStr.Substring(0, itemColWidth - 1) + "."
                    : itemNameStr.PadRight(itemColWidth);
                
                string amtStr = lineTotal.ToString("0.00").PadLeft(currentDimensions.ColAmtWidth);
                
                string line;
                if (hasTax)
                {
                    // On 2inch the row is 10+4+1+3+2+5+1+5 = 31 characters, under MaxChars 32; on
                    // 3inch it is 14+5+1+4+2+7+1+7 = 41 of 48. Values wider than their column push
                    // the rest of the row to the right.
                    line = itemFormatted + qtyStr + " " + taxStr + "% " + priceStr + " " + amtStr;
                }
                else
                {
                    line = itemFormatted + qtyStr + " " + priceStrNoTax + " " + amtStr;
                }
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes(line));
                commands.Add(0x0A);
                
                // A unit prints on its own line, indented four spaces, under its item.
                if (i < units.Length && !string.IsNullOrEmpty(units[i]))
                {
                    commands.AddRange(Encoding.GetEncoding(28591).GetBytes("    " + units[i].Trim()));
                    commands.Add(0x0A);
                }
            }
            
            commands.Add(0x0A);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes(new string('=', currentDimensions.MaxChars)));
            commands.Add(0x0A);
            
            // Totals
            decimal subtotalWithoutTax = subtotal - totalTax;
            string subtotalLine = "Sub-Total".PadRight(20) + $"{subtotalWithoutTax:F2}".PadLeft(10);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes(subtotalLine));
            commands.Add(0x0A);
            
            if (hasTax && totalTax > 0)
            {
                commands.Add(0x1B);
                commands.Add(0x45);
                commands.Add(0x01);
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Tax Summary:"));
                commands.Add(0x0A);
                commands.Add(0x1B);
                commands.Add(0x45);
                commands.Add(0x00);
                
                foreach (var tax in taxBreakup.OrderBy(t => t.Key))
                {
                    // Rates print with their own decimal form, so 5 shows as "  5% Tax" and 2.5 as
                    // "  2.5% Tax".
                    string taxLine = $"  {tax.Key}% Tax".PadRight(20) + $"{tax.Value:F2}".PadLeft(10);
                    commands.AddRange(Encoding.GetEncoding(28591).GetBytes(taxLine));
                    commands.Add(0x0A);
                }
                commands.Add(0x0A);
            }
            
            decimal totalAmount = subtotal;
            
            // "amt" subtracts a flat value capped at the tax-inclusive total. "percentage" is
            // capped at 100 and taken from the pre-tax subtotal but subtracted from the
            // tax-inclusive total: pre-tax 300, tax 15, 10% gives 30 off, total 285. Any other
            // type subtracts 0 but still prints a Discount line.
            if (!string.IsNullOrEmpty(discountValue) && decimal.TryParse(discountValue, out decimal discount) && discount > 0)
            {
                decimal discountAmount = 0;
                if (discountType == "amt")
                {
                    discountAmount = Math.Min(discount, totalAmount);
                }
                else if (discountType == "percentage")
                {
                    if (discount > 100) discount = 100;
                    discountAmount = subtotalWithoutTax * (discount / 100);
                }
                totalAmount -= discountAmount;
                string discountLine = "Discount".PadRight(20) + $"-{discountAmount:F2}".PadLeft(10);
                commands.AddRange(Encoding.GetEncoding(28591).GetBytes(discountLine));
                commands.Add(0x0A);
            }
            
            // Math.Round on a decimal rounds half to even, so 12.345 becomes 12.34; this rounded
            // value is both printed and placed in the QR amount.
            decimal finalTotal = Math.Round(totalAmount, 2);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes(new string('=', currentDimensions.MaxChars)));
            commands.Add(0x0A);
            
            commands.Add(0x1B);
            commands.Add(0x45);
            commands.Add(0x01);
            string totalLine = "TOTAL".PadRight(20) + $"{finalTotal:F2}".PadLeft(10);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes(totalLine));
            commands.Add(0x0A);
            commands.Add(0x1B);
            commands.Add(0x45);
            commands.Add(0x00);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes(new string('=', currentDimensions.MaxChars)));
            commands.Add(0x0A);
            
            commands.Add(0x0A);
            
            // UPI QR Code, if enabled
            if (printQr.ToLower() == "true" && !string.IsNullOrEmpty(upiId))
            {
                try
                {
                    // Only the payee name is URL-escaped; the UPI id goes in as given, and the
                    // amount always has two decimals. The payee name falls back to the restaurant
                    // name when upiName is empty.
                    string upiString = $"upi://pay?pa={upiId}&pn={Uri.EscapeDataString(!string.IsNullOrEmpty(upiName) ? upiName : restaurantName)}&am={finalTotal:F2}&cu=INR";
                    
                    byte[] qrBytes = GenerateQrCodeBytes(upiString, currentDimensions.QrSize);
                    if (qrBytes != null && qrBytes.Length > 0)
                    {
                        commands.Add(0x1B);
                        commands.Add(0x61);
                        commands.Add(0x01);
                        commands.AddRange(qrBytes);
                        commands.Add(0x0A);
                        commands.Add(0x0A);
                        commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Scan to Pay via UPI"));
                        commands.Add(0x0A);
                    }
                    else
                    {
                        // If QR generation returns null, the id and amount print as centered text
                        // instead.
                        commands.Add(0x1B);
                        commands.Add(0x61);
                        commands.Add(0x01);
                        commands.AddRange(Encoding.GetEncoding(28591).GetBytes("UPI: " + upiId));
                        commands.Add(0x0A);
                        commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Amount: " + finalTotal.ToString("F2")));
                        commands.Add(0x0A);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ QR error: {ex.Message}");
                    commands.Add(0x1B);
                    commands.Add(0x61);
                    commands.Add(0x01);
                    commands.AddRange(Encoding.GetEncoding(28591).GetBytes("UPI Payment Available"));
                    commands.Add(0x0A);
                }
            }
            
            // Footer
            commands.Add(0x1B);
            commands.Add(0x61);
            commands.Add(0x01);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes(new string('*', currentDimensions.MaxChars)));
            commands.Add(0x0A);
            commands.Add(0x1B);
            commands.Add(0x45);
            commands.Add(0x01);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Thank You!"));
            commands.Add(0x0A);
            commands.Add(0x1B);
            commands.Add(0x45);
            commands.Add(0x00);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Visit Again"));
            commands.Add(0x0A);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes(new string('*', currentDimensions.MaxChars)));
            commands.Add(0x0A);
            commands.Add(0x0A);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes("Powered By PriveLin"));
            commands.Add(0x0A);
            commands.AddRange(Encoding.GetEncoding(28591).GetBytes("www.privelin.example"));
            commands.Add(0x0A);
            commands.Add(0x0A);
            
            // Partial cut
            commands.Add(0x1D);
            commands.Add(0x56);
            commands.Add(0x42);
            commands.Add(0x00);
            
            return commands.ToArray();
        }

        /// <summary>
        /// Greedy word wrap on single spaces. The +1 counts a joining space even for the first word
        /// on a line. Example at 10: "12 MG Road, Bengaluru" gives "12 MG", "Road,", "Bengaluru".
        /// Null or empty input returns an empty list.
        /// </summary>
        private List<string> WrapText(string text, int maxChars)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(text)) return lines;
            
            string[] words = text.Split(' ');
            StringBuilder currentLine = new StringBuilder();
            
            foreach (string word in words)
            {
                if (currentLine.Length + word.Length + 1 <= maxChars)
                {
                    if (currentLine.Length > 0) currentLine.Append(' ');
                    currentLine.Append(word);
                }
                else
                {
                    if (currentLine.Length > 0)
                    {
                        lines.Add(currentLine.ToString());
                        currentLine.Clear();
                    }
                    // A word longer than a line is split into full-width chunks, for example 70
                    // characters at 32 gives 32, 32 and 6. Each chunk is its own line, and the
                    // next word starts a new one.
                    if (word.Length > maxChars)
                    {
                        int pos = 0;
                        while (pos < word.Length)
                        {
                            int len = Math.Min(maxChars, word.Length - pos);
                            lines.Add(word.Substring(pos, len));
                            pos += len;
                        }
                    }
                    else
                    {
                        currentLine.Append(word);
                    }
                }
            }
            
            if (currentLine.Length > 0)
                lines.Add(currentLine.ToString());
                
            return lines;
        }

        /// <summary>
        /// Keeps maxChars-3 characters and adds "...", so the result is exactly maxChars long: a
        /// 40-character string at 30 becomes 27 characters plus the dots.
        /// </summary>
        private string TruncateText(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
                return text;
            return text.Substring(0, maxChars - 3) + "...";
        }

        /// <summary>
        /// Writes a plain-text reply; ContentLength64 is the UTF-8 byte count, not the character
        /// count. Closing the output stream completes the response, so a second send on the same
        /// context throws.
        /// </summary>
        private void SendResponse(HttpListenerContext context, int statusCode, string message)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "text/plain";
            byte[] buffer = Encoding.UTF8.GetBytes(message);
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.OutputStream.Close();
        }

        /// <summary>
        /// Same as SendResponse, but the body is the object serialized by Json.NET, with an
        /// application/json content type.
        /// </summary>
        private void SendJsonResponse(HttpListenerContext context, int statusCode, object data)
        {
            string json = JsonConvert.SerializeObject(data);
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json";
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.OutputStream.Close();
        }

        // Static helper methods
        private static bool HasInternet()
        {
            try
            {
                using (var ping = new Ping())
                {
                    var result = ping.Send(Environment.GetEnvironmentVariable("PRIVELIN_PING_HOST") ?? "8.8.8.8", 2000);
                    return result.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shows a modal dialog and returns the trimmed text when Register (or Enter) closes it
        /// with OK. Closing it any other way returns null; an empty box returns "", which the
        /// caller also rejects.
        /// </summary>
        private static string? PromptEmail()
        {
            var form = new Form();
            form.Width = 400;
            form.Height = 160;
            form.Text = "Printer Registration";
            form.StartPosition = FormStartPosition.CenterScreen;

            var label = new Label() { Left = 20, Top = 20, Text = "Enter your email/username:", AutoSize = true };
            var textBox = new TextBox() { Left = 20, Top = 45, Width = 340 };
            var button = new Button() { Text = "Register", Left = 260, Width = 100, Top = 80, DialogResult = DialogResult.OK };

            form.Controls.Add(label);
            form.Controls.Add(textBox);
            form.Controls.Add(button);
            form.AcceptButton = button;

            return form.ShowDialog() == DialogResult.OK ? textBox.Text.Trim() : null;
        }

        /// <summary>
        /// Returns the first IPv4 address the host's DNS entry lists; on a machine with several
        /// adapters this follows the resolver's order. "UNKNOWN" is the failure value that
        /// CheckNetworkChange filters out.
        /// </summary>
        private static string GetLocalIPAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        return ip.ToString();
                }
                return "UNKNOWN";
            }
            catch
            {
                return "UNKNOWN";
            }
        }

        /// <summary>
        /// Inserts a connected row, or on a duplicate key updates that row's IP and status. It is
        /// the only place that writes 'connected'. Exceptions propagate so PerformRegistration can
        /// show them.
        /// </summary>
        private static void SaveOrUpdatePrinter(string email, string ip)
        {
            using var conn = new MySqlConnection(MYSQL_CONN);
            conn.Open();
            var query = @"
                INSERT INTO user_printer (user_email, printer_network_ip, connection_status)
                VALUES (@email, @ip, 'connected')
                ON DUPLICATE KEY UPDATE
                    printer_network_ip = @ip,
                    connection_status = 'connected',
                    last_updated = NOW();";
            using var cmd = new MySqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@email", email);
            cmd.Parameters.AddWithValue("@ip", ip);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Updates only an existing row's IP and timestamp; an email with no row matches nothing,
        /// and errors are only logged.
        /// </summary>
        private void UpdatePrinterIP(string email, string ip)
        {
            try
            {
                using var conn = new MySqlConnection(MYSQL_CONN);
                conn.Open();
                using var cmd = new MySqlCommand("UPDATE user_printer SET printer_network_ip = @ip, last_updated = NOW() WHERE user_email = @email;", conn);
                cmd.Parameters.AddWithValue("@email", email);
                cmd.Parameters.AddWithValue("@ip", ip);
                cmd.ExecuteNonQuery();
                Console.WriteLine($"✅ Updated IP: {ip}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error updating IP: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates LocalApplicationData\PriveLin if needed, so every user.config helper can assume
        /// the folder exists.
        /// </summary>
        private static string GetAppDataPath()
        {
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriveLin");
            if (!System.IO.Directory.Exists(folder))
                System.IO.Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Stores the email as the only content of user.config; write errors are logged and
        /// swallowed, so callers cannot tell whether it was saved.
        /// </summary>
        private static void SaveRegisteredEmail(string email)
        {
            try
            {
                string filePath = System.IO.Path.Combine(GetAppDataPath(), "user.config");
                System.IO.File.WriteAllText(filePath, email);
                Console.WriteLine($"✅ Email saved: {email}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving email: {ex.Message}");
            }
        }

        /// <summary>
        /// A missing, unreadable, empty or whitespace-only file gives null, which Main treats as
        /// not registered.
        /// </summary>
        private static string? LoadRegisteredEmail()
        {
            try
            {
                string filePath = System.IO.Path.Combine(GetAppDataPath(), "user.config");
                if (System.IO.File.Exists(filePath))
                {
                    string content = System.IO.File.ReadAllText(filePath).Trim();
                    return string.IsNullOrEmpty(content) ? null : content;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading email: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Removing the file is all that logging out needs locally; the next LoadRegisteredEmail
        /// returns null.
        /// </summary>
        private static void RemoveRegisteredEmail()
        {
            try
            {
                string filePath = System.IO.Path.Combine(GetAppDataPath(), "user.config");
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error removing account: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets connection_status and the timestamp for the email's row; ExitApplication and
        /// LogoutAccount use it to write "disconnected", and errors are only logged.
        /// </summary>
        private void UpdateConnectionStatus(string email, string status)
        {
            try
            {
                using var conn = new MySqlConnection(MYSQL_CONN);
                conn.Open();
                using var cmd = new MySqlCommand("UPDATE user_printer SET connection_status = @status, last_updated = NOW() WHERE user_email = @email;", conn);
                cmd.Parameters.AddWithValue("@email", email);
                cmd.Parameters.AddWithValue("@status", status);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating status: {ex.Message}");
            }
        }
    }
}
