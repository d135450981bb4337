using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.IO;

namespace weldebex
{
    //----------------------------------------------------------
    // App
    //----------------------------------------------------------
    public partial class App : Application
    {
        // Invoked from App.xaml
        void Application_Startup(object sender, StartupEventArgs e)
        {
            Config config;
            try
            {
                config = new Config(e.Args);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException || ex is IOException)
            {
                MessageBox.Show("Invalid Arguments\n\n" + Config.Usage, "Single Sign-on", MessageBoxButton.OK, MessageBoxImage.Hand);
                Shutdown(1);
                return;
            }

            // Start the main window
            MainWindow w = new MainWindow();
            w.Open(config);
        }
    }

    //----------------------------------------------------------
    // Config
    //----------------------------------------------------------
    public class Config
    {
        // Construction / Destruction
        //----------------------------------------------------------
        public Config(string[] cmdLineArgs)
        {
            // Exactly five arguments are required. A bad count throws ArgumentException, which
            // startup turns into the usage message and exit code 1.
            if (cmdLineArgs.Length != 5)
                throw new ArgumentException("Application got unexpected number of command line arguments", "cmdLineArgs");

            Url = cmdLineArgs[0];
            ResultFile = cmdLineArgs[1];
            LogFile = cmdLineArgs[2];
            LoadStrings(cmdLineArgs[3]);
            // A non-numeric delay makes Convert throw FormatException or OverflowException, and a
            // missing string file throws IOException; startup shows the usage for those too.
            DelaySeconds = Convert.ToInt32(cmdLineArgs[4]);
        }
        

        // Access methods
        //----------------------------------------------------------

        /// <summary>
        /// URI to authorize
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Filename to write authorization results to
        /// </summary>
        public string ResultFile { get; private set; }

        /// <summary>
        /// Filename where status and errors are written.
        /// </summary>
        public string LogFile { get; private set; }

        /// <summary>
        /// How long to wait (in seconds) before launching window
        /// </summary>
        public int DelaySeconds { get; private set; }

        /// <summary>
        /// Returns help text to explain how to launch the correct way.
        /// </summary>
        public static string Usage
        {
            get { return "Usage:\n" + "ProcessName Url ResultFile LogFile StringFile DelaySeconds"; }
        }

        /// <summary>
        /// Returns the localized string for the given target string id
        /// </summary>
        public string GetString(string stringId)
        {
            // An unknown id is returned as is, so a missing entry shows the id text rather than
            // failing.
            if (!m_stringTable.ContainsKey(stringId))
                return stringId;

            return m_stringTable[stringId];
        }

        // Auxilliary Methods
        //----------------------------------------------------------
        void LoadStrings(string stringFile)
        {
            m_stringTable = new Dictionary<string, string>();
            foreach (string line in File.ReadLines(stringFile))
            {
                // A line needs "=" after at least one character. Lines with "=" first or with no
                // "=" are skipped.
                int index = line.IndexOf("=");
                if (index > 0)
                {
                    string key = line.Substring(0,index).Trim();
                    string value = line.Substring(index+1).Trim();
                    // An empty value falls back to the key, and a later duplicate key replaces an
                    // earlier one.
                    m_stringTable[key] = value.Length > 0 ? value : key;
                }
            }
        }

        // Data members
        //----------------------------------------------------------
        private Dictionary<string, string> m_stringTable;
    }

    public struct WebAuthResultString
    {
        public static string InProgress = "In Progress";
        public static string Success = "Success";
        public static string Canceled = "Canceled";
    }

    //----------------------------------------------------------
    // MainWindow
    //----------------------------------------------------------
    public partial class MainWindow : Window
    {
        // Construction / Destruction
        //----------------------------------------------------------
        public MainWindow()
        {
            InitializeComponent();
        }


        // Access methods
        //----------------------------------------------------------

        /// <summary>
        /// Starts process of opening the browser window
        /// </summary>
        public void Open(Config config)
        {
            // Start off by preventing window from being seen by anyone
            // This won't have an effect until Hide() is called.  However,
            // the window will choke if Hide is called when the actual 
            // WindowState is "Minimized", and it's the only way to avoid
            // it from choking.
            WindowState = WindowState.Minimized;
            Hide();

            // Store configuration and grab localized title text
            m_config = config;
            Title = m_config.GetString("IDS_WEBAUTH_WINDOW_TITLE");

            // Set initial result state
            m_result = WebAuthResultString.InProgress;
            // Writing "In Progress" first means a reader of the result file sees a defined state
            // even if the process ends before a result.
            WriteResults();

            // Start log file
            LogLine("Starting webauth process");
            LogLine("Initial url: " + m_config.Url);

            // Begin loading the page
            webcontrol.Navigate(m_config.Url);

            // Set timer to show window after specified delay 
            // This is to help with users trying to
            // get new tickets when they don't need to.  The browser
            // can remember identity and be able to provide us with
            // a ticket.
            m_timer = new DispatcherTimer();
            // A delay of 0 still shows the window only on the first dispatcher tick, after
            // navigation has started.
            m_timer.Interval = TimeSpan.FromSeconds(m_config.DelaySeconds);
            m_timer.Tick += new EventHandler(onTimer);
            m_timer.Start();
        }


        // Event handlers
        //----------------------------------------------------------

        /// <summary>
        /// Called when web page navigation completes.  Scans for tickets within the url.
        /// </summary>
        private void webcontrol_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Only the text after the last "&code=" or "?code=" is masked in the log; anything after
            // that marker, including other query parameters, is dropped from the logged URI.
            string uri = e.Uri.OriginalString;
            string logUri = uri;
            int iLogCode = Math.Max(uri.LastIndexOf("&code="), uri.LastIndexOf("?code="));
            if (iLogCode > 0)
                logUri = uri.Substring(0, iLogCode + 1) + "code=<redacted>";
            LogLine("Navigate: " + logUri);

            // See if there are any errors
            string errorString = "&error=";
            // Error is checked before code, so a URI carrying both markers records the error. Both
            // searches also match the parameter listed first after "?".
            int iError = Math.Max(uri.LastIndexOf(errorString), uri.LastIndexOf("?error="));
            if (iError > 0)
            {
                // The result becomes the raw remainder of the URI after the marker, e.g.
                // ".../cb?x=1&error=denied&error_description=No" gives "denied No". It is not
                // URL-decoded.
                m_result = uri.Substring(iError+errorString.Length);
                m_result = m_result.Replace("&error_description=", " ");

                WriteResults();
                LogLine("Error Captured. " + m_result);

                // Set before Close() so OnClose skips the cancel prompt and does not overwrite the
                // error result with Canceled.
                m_fatalError = true;
                Close();
                return;
            }

            // Look for ticket
            string ticket = "&code=";
            int iCode = Math.Max(uri.LastIndexOf(ticket), uri.LastIndexOf("?code="));
            if (iCode > 0)
            {
                // The code runs from the marker to the next "&", so parameters that follow it are
                // left out.
                m_code = uri.Substring(iCode + ticket.Length).Split('&')[0];
                m_result = WebAuthResultString.Success;

                WriteResults();
                LogLine("Single Sign-on successful and code captured.  Shutting down.");

                Close();
                return;
            }
        }

        /// <summary>
        /// This runs for every close, including the Close() calls from the navigation handler, so
        /// it has to tell a captured code or error apart from the user pressing "X".
        /// </summary>
        private void OnClose(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stop the timer if it is still going
            m_timer.Stop();

            // The user either has successfully logged in, or
            // they have pressed the "X" to close the window manually.
            // Prompt them if they want to cancel, and if they do confirm,
            // record that as a result.
            if (m_fatalError)
                return;

            // An empty code means the user is closing by hand. Answering No cancels the close and
            // leaves the result file at its last written state.
            if (string.IsNullOrEmpty(m_code))
            {
                string message = m_config.GetString("IDS_WEBAUTH_CANCEL_AREYOUSURE");
                MessageBoxResult r = MessageBox.Show(message, m_config.GetString("IDS_MEDIUMAPPNAME"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (r == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    LogLine("User was dissuaded from canceling Single Sign-on dialog");
                    return;
                }
                m_result = WebAuthResultString.Canceled;
                LogLine("User confirmed desire to cancel Single Sign-on");
            }
            else
            {
                m_result = WebAuthResultString.Success;
            }

            WriteResults();
        }

        // Auxilliary Methods
        //----------------------------------------------------------
        private void WriteResults()
        {
            // The file is rewritten whole each time, always as two lines. While the code is still
            // null the second line reads just "code:".
            string resultStr = "result:" + m_result;
            string codeStr = "code:" + m_code;

            string[] lines = { resultStr, codeStr };
            File.WriteAllLines(m_config.ResultFile, lines);
        }

        private void LogLine(string line)
        {
            // Each log line is appended with CRLF, and the file is opened and closed per call.
            File.AppendAllText(m_config.LogFile, line + "\r\n");
        }

        /// <summary>
        /// If a code or error arrives before this tick, the window closes while still hidden and
        /// the user never sees it.
        /// </summary>
        private void onTimer(object sender, EventArgs e)
        {
            LogLine("Opening window");
            Show();
            WindowState = WindowState.Normal;

            // Stop timer from ticking more than once
            m_timer.Stop();
        }

        // Data Members
        //----------------------------------------------------------
        private Config m_config = null;
        private bool m_fatalError = false;
        private string m_code = null;
        private string m_result = null;
        private DispatcherTimer m_timer;
    }
}
