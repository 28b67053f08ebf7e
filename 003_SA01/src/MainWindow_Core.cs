/*
 * Builds the main window and runs its timer, error reporting and preset-tab switching. The
 * constructor creates the spectrum and waveform plotters, hooks tab events, loads the stored
 * device, and then selects the first tab or loads the default settings. Tab selection saves the
 * active tab's settings before loading the new one, so currentSettingsFile always names the file
 * the next save will overwrite. A timer pushes performance counter changes to the UI through the
 * dispatcher and runs the library check on its first tick.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using SOLRIZO.FFT;
using SOLRIZO.FFT.MKLWrapper;
using SOLRIZO.UI;
using static SA01.PresetsTabMenu;

namespace SA01
{
    public partial class MainWindow : WindowChromeWindow
    {
        /// <summary>
        /// Picks the slower 1000 ms timer over 100 ms and hides the Start/Stop progress indicator.
        /// </summary>
        public bool ECO = true;
        Random R = new Random();     


        BackgroundWorker bw = new BackgroundWorker();


        DateTime stamp = DateTime.Now;

        StringBuilder tsLog = new StringBuilder();
        Stopwatch tsStopWatch = new Stopwatch();

        /// <summary>
        /// An auto-reset, system-wide named event that starts unsignalled. It is set when the first
        /// frame renders or when loading fails.
        /// </summary>
        System.Threading.EventWaitHandle waitHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "SA01");

        public int LoadedCount { get; set; }

        /// <summary>
        /// The per-user data root; the Session, Presets and Screenshots folders and the crash logs
        /// are built under it.
        /// </summary>
        public static string DocsFolder
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\SOLRIZO SA01"; }
        }

        public static string AppFolder
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\SOLRIZO Solutions\\SA01 Signal Analyzer"; }
        }

        public void MainWindow_PT2()
        {
            Brushes = GetBrushes().ToList();
        }

        /// <summary>
        /// The plotters must exist before any settings load, because LoadSettings writes its
        /// display settings into ap. Exceptions from setup are logged, and construction then
        /// continues.
        /// </summary>
        public MainWindow()
        {
            if (!Directory.Exists(DocsFolder + "\\Session\\"))
            { Directory.CreateDirectory(DocsFolder + "\\Session\\"); }

            // System.Timers.Timer raises Elapsed on a pool thread, so T_Elapsed goes through the
            // dispatcher for UI work.
            Timer T = new Timer(ECO?1000: 100);
            T.Elapsed += T_Elapsed;
            T.Start();
            if (DateTime.Now.Year > 2020)
            {
                MessageBox.Show("Uh oh, this version is expired :(");
                Application.Current.Shutdown();
            }            

            try
            {
                InitializeComponent();
                
                ap = new AudioPlotterBitmap(true);
                ap.AP.Theme = AudioPlotter.APTheme.Dark;
                apActualHolder.Children.Add(ap);
                ap.AP.ChartMode = AudioPlotter.ChartRenderMode.Gradient;
                ap.AP.Redraw();
                ap.AP.OnRefresh += Ap_OnRefresh;

                ap_wave = new AudioPlotterBitmap(false);
                waveformActualHolder.Children.Add(ap_wave);
                ap_wave.AP.ChartMode = AudioPlotter.ChartRenderMode.Gradient;
                ap_wave.AP.Redraw();
                
                                                

                tabs.ItemSelected += Tabs_ItemSelected;
                tabs.ItemRemoved += Tabs_ItemRemoved;
                tabs.ItemSave += Tabs_ItemSave;
                // Presets come from the shared application folder and the user's Presets folder;
                // the tabs of the last session are read from Session.
                tabs.LoadPresets(AppFolder+"\\Presets\\", DocsFolder + "\\Presets\\");
                tabs.LoadTabs(DocsFolder + "\\Session\\",AppFolder + "\\Presets\\");

                // The stored device is loaded before any tab is chosen, so the settings load that
                // follows carries it over.
                LoadCurrentDevice(); 
                                     
                if (tabs.tabsCollection.Items.Count > 0)
                {
                    tabs.tabsCollection.Items[0].Selected = true;
                }
                else
                {
                    // With no saved tabs, "Default" resolves to Session\Default.xml, or to fresh
                    // defaults if that file does not exist.
                    LoadSettings("Default", "Default");
                    LoadCurrentDevice();
                }

                if (ECO)
                {
                    ButtonProgressAssist.SetIsIndicatorVisible(btStartStop, false);
                }
            }
            catch (Exception ex)
            {
                CatchException("SA01-Main", ex); ;
            }
                        
            // Runs even when the setup above threw, so the brush list is filled in both cases.
            MainWindow_PT2();

        }

        /// <summary>
        /// Runs one 1024-point transform of zeros to check that the native FFT library loads. A
        /// failure is reported and logged, and the method returns true either way.
        /// </summary>
        public bool SelfCheck()
        {
            try
            {
                new FFTMKLF().ForwardR2C_AVG(48000, new double[1024], WindowType.Hann, 0, false);
            }
            catch (Exception ex)
            {
                LogError("Intel MKL", "Please check if you have Intel MKL package installed in the same directory like this:\r\n.....\\SA01\\SA01.exe\r\n.....\\SA01\\x86\\mkl_avx.dll\r\nYou could obtain the package at https://solrizo.example/ in downloads section of SA01 analyzer.", ex.Message + " " + ex.StackTrace);
            }
            return true;
        }

        public void LogError(string section, string resolution, string message)
        {
            if (resolution != null)
            {
                MessageBox.Show("Error at " + section + ": " + resolution + "\r\nDetailed error: " + message);
            }
            else
            {
                MessageBox.Show("Error at " + section + ": " + message);
            }

            // hh is the 12-hour clock, so the seven fraction digits keep names made in the same
            // second distinct.
            string logname = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\SOLRIZO SA01\\Crash-";
            string thistime = DateTime.Now.ToString("yyyy-MM-dd_hhmmss_FFFFFFF");
            logname += "Check-" + section + "-" + thistime + ".log";
            File.WriteAllText(logname, message);
        }

        /// <summary>
        /// Collects the message, up to two levels of inner exception messages and the stack trace.
        /// The dialog shows at most the first 1000 characters and the log file gets all of it.
        /// </summary>
        private static void CatchException(string source, Exception ex)
        {
            string IE = "";
            if (ex.InnerException != null)
            {
                IE += ex.InnerException.Message + "\r\n";
                if (ex.InnerException.InnerException != null)
                {
                    string IE2 = ex.InnerException.InnerException.Message + "\r\n";
                    IE += IE2;
                }
            }

            string errorStr = ex.Message + "\r\n" + IE + ex.StackTrace;

            MessageBox.Show("Uh-oh, something bad happenned. Crash has been logged to My Documents\\SOLRIZO SA01\\Crash folder.\r\n" + errorStr.Substring(0, Math.Min(1000, errorStr.Length)));
            string thistime = DateTime.Now.ToString("yyyy-MM-dd_hhmmss_FFFFFFF");

            string logname = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\SOLRIZO SA01\\Crash-";
            logname += (source + "-") + thistime + ".log";
            File.WriteAllText(logname, errorStr);
        }

        /// <summary>
        /// The removed tab's file is deleted. If it was the tab in use, no file stays current, so
        /// the next selection saves nothing over it. Errors are ignored.
        /// </summary>
        private void Tabs_ItemRemoved(PresetTabItem item)
        {
            try
            {
                if (currentSettingsFile == item.FileName) { currentSettingsFile = null; }
                var DEL = GetSettingsPath(item.Title, "", true);
                if (File.Exists(DEL)) { File.Delete(DEL); }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// A save request is acted on only for the tab whose file is current.
        /// </summary>
        private void Tabs_ItemSave(PresetTabItem item)
        {
            if (currentSettingsFile == item.FileName)
            {
                SaveSettings(item.FileName, "");
            }
        }

        /// <summary>
        /// Settings are stored to the file being left before the new tab's file is loaded.
        /// </summary>
        private void Tabs_ItemSelected(PresetTabItem item)
        {
            if (item.Selected)
            {
                this.Title = item.Title;

                if (!string.IsNullOrEmpty(currentSettingsFile))
                {
                    SaveSettings(currentSettingsFile, "");
                }                

                // A preset loads Session\Title.xml if it exists, else the preset file itself.
                // Saves then go to Session\Title.xml, so the preset file is never overwritten.
                if (item.IsPreset)
                {                    
                    LoadSettings(item.Title, item.FileName);
                    currentSettingsFile = GetSettingsPath(item.Title, "", true);
                    item.FileName = currentSettingsFile;
                }                    
                else
                {                    
                    // A user tab loads Session\Title.xml when it exists, else its FileName, and is
                    // then saved back to its FileName.
                    LoadSettings(item.Title, item.FileName);
                    currentSettingsFile = item.FileName;
                }
            }
        }

        public override void EndInit()
        {            
            base.EndInit();

        }

        private void T_Elapsed(object sender, ElapsedEventArgs e)
        {
            //Check Performance Data;
            try
            {
                // Invoke blocks the timer thread until the UI work is done; exceptions from it are
                // dropped so one bad tick does not stop the timer.
                Dispatcher.Invoke(() =>
                {

                    bool valueShouldRefresh = false;
                    statsDispCount++;
                    // The forced resort fires every 101 ticks; at the ECO interval that is about
                    // every 101 seconds.
                    if(statsDispCount>100)
                    {
                        statsDispCount = 0;
                        valueShouldRefresh = true;
                    }

                    // A copy of the list is iterated, so items added by the analyzer during the
                    // loop do not break the enumeration.
                    foreach (var item in CurrentSettings.Analyzer.Performance.Items.Select(a => a).ToList())
                    {
                        if (item.HasChanges)
                        {
                            item.SignalPropertyChanged("DispValue");
                            item.SignalPropertyChanged("Value");
                            item.SignalPropertyChanged("MaxValue");

                            item.HasChanges = false;
                        }

                        // A visibility change in any item forces the sorted list to be rebuilt
                        // even when the collection flag is clear.
                        valueShouldRefresh = valueShouldRefresh || item.HasVisibilityChanges;
                        item.HasVisibilityChanges = false;
                    }

                    // A non-short-circuit or, so both flags are read before the collection's flag
                    // is cleared.
                    if (CurrentSettings.Analyzer.Performance.HasChanges | valueShouldRefresh)
                    {
                        CurrentSettings.Analyzer.Performance.HasChanges = false;
                        CurrentSettings.Analyzer.Performance.SignalPropertyChange("SortedItems");
                    }

                });
            }
            catch (Exception)
            {                
            }

            //Perform self-check
            if (!System.Threading.Interlocked.Exchange(ref selfCheck, true))
            {
                // Only the first tick gets false back from Exchange, so the library check runs
                // once and runs on the timer thread.
                SelfCheck();
            }
        }

        private void Ap_OnRefresh(bool isWhatever)
        {
            RefreshChart();
        }

        private void LogPos(string s)
        {

        }
    }
}
