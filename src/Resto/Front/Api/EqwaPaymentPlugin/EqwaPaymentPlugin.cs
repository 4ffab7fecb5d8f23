/*
 * Connects the host to the terminal wrapper. The constructor makes sure a WPF dispatcher exists,
 * redirects console output to a log file, and registers EqwaPaymentProcessor as a payment system.
 * It also hooks settlement to a plugin menu button and to the session-closing notification, then
 * writes a setup file from a template and initializes the native library with it. Every
 * registration is pushed onto a stack that Dispose unwinds. Settlement runs on a worker thread
 * behind a modal wait window and prints the returned slip.
 */
namespace Resto.Front.Api.EqwaPaymentPlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.Data.Cheques;

    [PluginLicenseModuleId(21016318)]
    public class EqwaPaymentPlugin : IFrontPlugin
    {
        /// <summary>
        /// Holds registrations in the order they were made; Dispose pops them, so the last one
        /// registered is released first.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        private readonly EqwaPaymentProcessor paymentProcessor;

        /// <summary>
        /// The dispatcher InitializeUiDispatcher started, or null when the host has its own.
        /// </summary>
        private static Dispatcher ownDispatcher;

        /// <summary>
        /// The CodeBase URI's path is unescaped, so for example %20 in a folder name becomes a
        /// space before GetDirectoryName strips the file name.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        public EqwaPaymentPlugin()
        {
            // Runs first so that Application.Current is set before any settlement handler uses its
            // dispatcher.
            InitializeUiDispatcher();
            this.subscriptions = new Stack<IDisposable>();

            StreamWriter outStream;
            try
            {
                // Create truncates the file, so each start writes a fresh log. If opening fails, the
                // constructor returns before anything is registered, with nothing for Dispose to undo.
                outStream = new StreamWriter(new FileStream(Path.Combine(AssemblyDirectory, "log.txt"), FileMode.Create, FileAccess.Write));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cannot open log.txt for writing");
                Console.WriteLine(ex.Message);
                return;
            }

            outStream.AutoFlush = true;
            Console.SetOut(outStream);
            this.paymentProcessor = new EqwaPaymentProcessor();
            this.subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(this.paymentProcessor,
                true, Data.Payments.FiscalPaymentTypeGroup.Electronically));

            // Both the menu button and the session-closing notification reach the CloseSession
            // overloads that take a tuple of view manager and printer.
            this.subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Eqwa: Сверка итогов", this.CloseSession));
            this.subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(this.CloseSession));

            // Fills the {path}, {type} and {url} placeholders of library\setup.txt with the
            // library folder and the configured type and url.
            var setup =
                File.ReadAllText(Path.Combine(AssemblyDirectory, "library", "setup.txt"))
                .Replace("{path}", Path.Combine(AssemblyDirectory, "library"))
                .Replace("{type}", Properties.Settings.Default.type)
                .Replace("{url}", Properties.Settings.Default.url);

            // Deletes files in the host's data storage directory that were created more than a day
            // ago: a file created 25 hours earlier is deleted, while one created 23 hours earlier
            // stays.
            foreach (var fileName in Directory.GetFiles(PluginContext.Integration.GetDataStorageDirectoryPath()))
            {
                if (File.GetCreationTime(fileName) < DateTime.Now.AddDays(-1))
                {
                    File.Delete(fileName);
                }
            }

            var setupPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "setup.txt");
            // The filled setup is written to the data storage directory, and that path, not the
            // template's, is given to TRPOSX_Init.
            File.WriteAllText(setupPath, setup);

            PluginContext.Log.Info($"Setup:\r\n{setup}");

            int res = Eqwa.TRPOSX_Init(setupPath);
            PluginContext.Log.Info($"Init response: {res}");

            // A failed init only shows a warning; the payment system and handlers stay registered.
            if (res != 0)
            {
                PluginContext.Operations.AddWarningMessage("Eqwa: Ошибка при инициализации терминала", "Eqwa");
            }
        }

        /// <summary>
        /// Swaps the tuple order and forwards to the dispatcher-based overload.
        /// </summary>
        private void CloseSession((UI.IViewManager, IReceiptPrinter) ctx)
        {
            CloseSession((ctx.Item2, ctx.Item1));
        }

        /// <summary>
        /// Runs settlement on a worker thread while a modal wait window blocks the UI thread. The
        /// window is created before the worker starts, so the worker's close always reaches it: a
        /// close that comes before the dialog shows waits on the dispatcher until ShowDialog runs.
        /// </summary>
        private void CloseSession((IReceiptPrinter, UI.IViewManager) ctx)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var waitWindow = new WaitWindow("Пожалуйста, подождите");
                Task.Run(() =>
                {
                    this.CloseSession(ctx.Item1);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        waitWindow.Close();
                    });
                });
                waitWindow.ShowDialog();
            });

        }

        /// <summary>
        /// Runs settlement and prints its slip. Exceptions are logged, not rethrown, so a failure
        /// never escapes from the worker task.
        /// </summary>
        private void CloseSession(IReceiptPrinter printer)
        {
            try
            {
                string response_string;
                string receipt_string;

                // On a nonzero status only a warning is shown, and nothing is printed.
                if (Eqwa.CloseSession(out response_string, out receipt_string) != 0)
                {
                    PluginContext.Operations.AddWarningMessage("Eqwa: Ошибка при сверке итогов", "Eqwa");
                    return;
                }

                var slip = new XElement("doc");

                // Matches the four-character text backslash r backslash n, not a real CRLF, and
                // turns it into line breaks. Blank lines are dropped, so A\r\nB gives the two
                // lines A and B.
                foreach (var line in receipt_string.Replace("\\r\\n", "\n").Split('\n'))
                {
                    if (!string.IsNullOrEmpty(line))
                        slip.Add(new XElement("left", line));
                }

                printer.Print(new ReceiptSlip
                {
                    Doc = slip,
                });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void Dispose()
        {
            // Shuts down only the dispatcher InitializeUiDispatcher created, never the host's.
            ShutdownUiDispatcher();
            // Unwinds the stack, disposing each registration in reverse order.
            while (this.subscriptions.Count > 0)
            {
                this.subscriptions.Pop().Dispose();
            }
        }

        /// <summary>
        /// If the host already has a WPF Application, nothing is done. Otherwise a new STA thread
        /// runs an Application that shuts down only when told to. The caller blocks until its
        /// Startup event fires, so Application.Current and ownDispatcher are set when this returns.
        /// The handler removes itself after signalling.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    var app = new Application
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown
                    };
                    ownDispatcher = app.Dispatcher;
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                uiThreadStartedSignal.WaitOne();
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // BeginInvokeShutdown queues the shutdown and returns at once, so Dispose does not
            // wait for the UI thread to finish.
            ownDispatcher?.BeginInvokeShutdown(DispatcherPriority.Normal);
        }
    }
}
