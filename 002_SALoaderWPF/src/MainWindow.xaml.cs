/*
 * Shows a loading window while it starts SA01.exe with the "-n" argument, maximized, on a worker
 * thread. A 400 ms UI timer animates the label and reveals the close button. Once the window
 * loads, a worker task waits on the named event "SA01" for up to 20 seconds. Failing to start the
 * process, the wait ending, or the close button all lead to Shutdown, which closes the window
 * once.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.Timers;
using System.Threading;
using System.IO;
using System.Windows.Threading;
using System.Reflection;
using System.Threading.Tasks;

namespace SA_Loader_WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// An auto-reset event named "SA01". Any process that opens an event with the same name can
        /// signal it, waking the task started in Window_Loaded.
        /// </summary>
        EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "SA01");
        System.Timers.Timer aTimer;
        /// <summary>
        /// Both values are milliseconds. waitStart caps the event wait and waitTimer is the
        /// interval of the one-shot timer.
        /// </summary>
        int waitStart = 20000;
        int waitTimer = 100000;
        int dotNum = 0;
        DateTime startTime = DateTime.Now;
        /// <summary>
        /// Set on the first Shutdown call so that later calls from the other paths return at once.
        /// </summary>
        bool shutdownStarted = false;
        public string ExePath { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }
        public MainWindow()
        {
            
            
            // If Start throws, Shutdown("error") runs from this worker thread, which is why
            // Shutdown closes the window through the Dispatcher.
            Task.Run(() =>
            {
                
            Process process = new Process();
            process.StartInfo.FileName = ExePath + "\\SA01.exe";
            process.StartInfo.Arguments = "-n";
            process.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
            try
            {
                process.Start();
            }
            catch (Exception)
            {
                this.Shutdown("error");
            }
            });

            
            InitializeComponent();
            initDisplayTimer();
        }
        void initDisplayTimer()
        {
            var dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(400);
            dispatcherTimer.Tick += (s, a) =>
            {
                // dotNum cycles 0, 1, 2, 3, so the label shows from zero to three dots. After
                // "...", the value 4 resets to 0.
                loaderLabel.Content = "Signal Analyzer" + new string('.', dotNum);
                dotNum++;
                if (dotNum > 3) dotNum = 0;
                // show the close button after 2.5 seconds
                if ((DateTime.Now - startTime).TotalMilliseconds > 2500)
                {
                    closeButton.Visibility = Visibility.Visible;
                }

            };
            dispatcherTimer.Start();

        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
            aTimer = new System.Timers.Timer(waitTimer);
            aTimer.Elapsed += ATimer_Elapsed;
            aTimer.AutoReset = false;
            aTimer.Enabled = true;
            
            Task.Run(() =>
            { waitHandle.WaitOne(waitStart);
                Shutdown("wait");
            
            });


        }
        void Shutdown(string source)
        {
            if (shutdownStarted) return;
            shutdownStarted = true;

            // For "close", Set wakes the waiting task. Its later Shutdown("wait") call then
            // returns at the flag check.
            if (source == "wait" || source == "error")
            {
                if (aTimer != null) aTimer.Enabled = false;
              

            }
            else
            {
                waitHandle.Set();
            }
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.Close();
            }));

        }

        private void ATimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
          
            
        }

        private void closeButton_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Shutdown("close");
        }
    }
}
