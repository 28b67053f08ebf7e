/*
 * Runs the analyzer's start/stop cycle, settings load and save, and the window's event handlers.
 * START builds a new FFTAnalyzerController from CurrentSettings and then starts recording, FFT,
 * threads and rendering in that order; STOP undoes the same steps. RESTART wraps a settings change
 * between a partial STOP and START, which keep the open recorder in temprec instead of reopening
 * the device. LoadSettings and SaveSettings move a WindowModel to and from XML files whose paths
 * come from GetSettingsPath. suppressRefresh blocks RefreshChart while the controller or the
 * settings are being swapped.
 */
using SA01.FFTAnalyzer;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SOLRIZO.FFT;
using SOLRIZO.FFT.MKLWrapper;
using SOLRIZO.UI;
using SoundIO = SOLRIZO.SoundIO;
using Tools = SOLRIZO.UI.Tools;

namespace SA01
{
    public partial class MainWindow : WindowChromeWindow
    {
        /// <summary>
        /// Tick counter for the performance timer in the Core part; after 101 ticks it forces a
        /// resort of the performance list and starts over.
        /// </summary>
        int statsDispCount = 0;
        /// <summary>
        /// Set once by the first timer tick through Interlocked.Exchange, so SelfCheck runs a
        /// single time.
        /// </summary>
        bool selfCheck = false;
        double[] f;
        double[] mag;
        double[] ph;
        FFTAnalyzer.FFTAnalyzerController fFTAnalyzerController = null;
        public AudioPlotterBitmap ap;
        public AudioPlotterBitmap ap_wave;
        /// <summary>
        /// True only while a START has run StartFFT, InitThreads and SubscribeRender; STOP, START
        /// and the Start/Stop button all branch on it.
        /// </summary>
        bool isAlive = false;
        /// <summary>
        /// While true, RefreshChart returns at once, so a plot refresh cannot run a suspended
        /// analyzer that is being replaced or reconfigured.
        /// </summary>
        bool suppressRefresh = false;
        /// <summary>
        /// Full path of the selected tab's settings file. When it is null, closing the window and
        /// switching tabs save no settings.
        /// </summary>
        string currentSettingsFile;



        /// <summary>
        /// Holds the live recorder between a partial STOP and the next partial START, so a RESTART
        /// can reuse the device without reopening it.
        /// </summary>
        SoundIO.SoundRecorder temprec;

        #region << *** STOP WORK with UI *** >>

        WindowModel _CurrentSettings = new WindowModel();

        public WindowModel CurrentSettings
        {
            get { return _CurrentSettings; }
            set { _CurrentSettings = value; }
        }


        /// <summary>
        /// A partial stop (IsPartial true) ends the worker threads but parks the recorder in
        /// temprec; a full stop also stops the recorder. It does nothing when not running.
        /// </summary>
        private void STOP(bool IsPartial)
        {
            LogPos("STOP begin");

            if (!isAlive) { return; }



            // The threads are stopped before the recorder, so no worker is left reading from a
            // recorder that is stopping or being parked.
            fFTAnalyzerController.KillThreads();


            if (!IsPartial)
            {
                fFTAnalyzerController.StopRecorder();
            }
            else
            {
                temprec = fFTAnalyzerController.Recorder;
            }
            // isAlive is true at this point, so this always sets it to false.
            isAlive = !isAlive;
            LogPos("STOP end");
        }

        private void START(bool IsPartial)
        {
            LogPos("START begin");
            if (isAlive) { return; }
            // Blocks chart refreshes until the new controller is running; the flag is cleared at
            // the end of START even when the start fails.
            suppressRefresh = true;

            ap.AP.Refresh(false);
            LogPos("AP.Refresh");

            // Each START replaces the whole controller so it picks up the current
            // CurrentSettings.Analyzer; the old one is disposed first.
            if (fFTAnalyzerController != null)
            {
                fFTAnalyzerController.Dispose();
                fFTAnalyzerController = null;
                LogPos("fFTAnalyzerController.Dispose");
            }
            fFTAnalyzerController = new FFTAnalyzerController(CurrentSettings.Analyzer, ap, ap_wave);
            LogPos("new FFTAnalyzer");


            // Stays null on a partial start, so the FFT start below runs with the reattached
            // recorder and no recorder error check is made.
            string result = null;
            if (!IsPartial)
            {
                result = fFTAnalyzerController.StartRecorder();
            }
            else
            {
                // After a partial STOP the parked recorder moves to the new controller and temprec
                // is emptied, so it is handed over only once.
                if (temprec != null)
                {
                    fFTAnalyzerController.Recorder = temprec;
                    temprec = null;
                }
            }
            LogPos("fFTAnalyzerController.StartRecorder");
            // A null result means the recorder started. An empty string skips both branches and
            // leaves the analyzer stopped without an error message.
            if (result == null)
            {

                // If StartFFT returns false, isAlive stays false and the threads and render
                // subscription are never set up.
                if (fFTAnalyzerController.StartFFT())
                {
                    LogPos("StartFFT");
                    fFTAnalyzerController.InitThreads();
                    LogPos("InitThreads");
                    fFTAnalyzerController.SubscribeRender();
                    LogPos("SubscribeRender");
                    isAlive = true;
                }


            }
            else if (result != "")
            {
                // The recorder's error text goes onto the device settings, and the device popup
                // opens unless the device widget is already expanded, so the user sees why the
                // start failed.
                CurrentSettings.Analyzer.DeviceInfo.RecorderFactory.Recorder.ErrorMessage = result;
                if (!devInput.IsExpanded)
                {
                    devInput.IsPopupOpen = true;
                }
            }
            LogPos("START end");
            suppressRefresh = false;

        }

        /// <summary>
        /// Runs midAction between a partial STOP and START when the analyzer is running, and runs
        /// it directly when stopped. The recorder is therefore kept across settings changes.
        /// </summary>
        private void RESTART(Action midAction)
        {
            if (isAlive)
            {
                STOP(true);
                LogPos("Start MIDACTION");
                if (midAction != null) { midAction(); }
                LogPos("Stop MIDACTION");
                START(true);
            }
            else
            {
                LogPos("Start MIDACTION");
                if (midAction != null) { midAction(); }
                LogPos("Stop MIDACTION");
            }

        }
        #endregion

        /// <summary>
        /// Toggles between full start and full stop, so the recorder is opened or closed too.
        /// </summary>
        void btStartStop_Click(object sender, RoutedEventArgs e)
        {
            if (isAlive)
            {
                STOP(false);
            }
            else
            {
                START(false);
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            

        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
           
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ap.AP.ZoomOut();
        }

        #region << --- LOAD SAVE --- >>
        private void Menu_SettingsLoadDefaults(object sender, MouseButtonEventArgs e)
        {
            LoadSettings(null, "Default.xml");
        }

        /// <summary>
        /// Loads User.xml from Session, or Default.xml when User.xml does not exist.
        /// </summary>
        private void Menu_SettingsLoad(object sender, MouseButtonEventArgs e)
        {
            LoadSettings("User.xml", "Default.xml");
        }
        private void Menu_SettingsSave(object sender, MouseButtonEventArgs e)
        {
            SaveSettings("User.xml", "Default.xml");
        }

        /// <summary>
        /// A null or empty name falls back to the default, and ".xml" is added if missing. Names
        /// without a backslash, or containing "..", are put under Session. For a load, a missing
        /// file falls back to the default path. Example: "Default" becomes Documents\SOLRIZO
        /// SA01\Session\Default.xml.
        /// </summary>
        public string GetSettingsPath(string fileName, string defaultFileName, bool ForSave)
        {
            string file = fileName;

            // Both null and "" select the default name; a default of "" then yields the file name
            // ".xml".
            if (file == null || file == "")
            { file = defaultFileName; }

            if (!file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            { file += ".xml"; }

            string basePath = DocsFolder + "\\Session\\";

            if (!Directory.Exists(basePath)) { Directory.CreateDirectory(basePath); }

            // A path that contains ".." is still placed under Session. Example: "..\CurrentDevice"
            // becomes DocsFolder\Session\..\CurrentDevice.xml, which resolves to
            // DocsFolder\CurrentDevice.xml.
            if (!file.Contains("\\") || file.Contains(".."))
            {
                file = DocsFolder + "\\Session\\" + file;

            }

            if (!ForSave)
            {
                if (!File.Exists(file))
                {
                    // The fallback resolves the default name with ForSave true, so it recurses
                    // only once and may return a path that does not exist.
                    file = GetSettingsPath(defaultFileName, "", true);
                }
            }

            return file;
        }



        /// <summary>
        /// The swap runs inside RESTART, so a running analyzer is paused and resumed around it with
        /// the same recorder. Refreshes are suppressed for the whole call.
        /// </summary>
        public void LoadSettings(string file, string defaultFile)
        {
            suppressRefresh = true;
            var loadfile = GetSettingsPath(file, defaultFile, false);
            this.RESTART(new Action(() =>
            {
                if (File.Exists(loadfile))
                {
                    // Only the settings file is read; its stored device info is replaced below by
                    // the device in use.
                    WindowModel newWindowModel = Tools.XMLIO.Load<WindowModel>(loadfile);

                    //This removes callback. Must not! reload devices

                    if (CurrentSettings?.Analyzer?.ScaleInfo != null) { CurrentSettings.Analyzer.ScaleInfo.FreqScale.PropertyChanged -= FreqScale_PropertyChanged; }

                    if (CurrentSettings?.Analyzer?.DeviceInfo != null)
                    {
                        SA_DeviceInfo devv = CurrentSettings?.Analyzer?.DeviceInfo;

                        // The live device object moves into the new model, so the open device and
                        // its callbacks survive the load and devices are not enumerated again.
                        newWindowModel.Analyzer.DeviceInfo = devv;
                    }

                    // The FreqScale handler was detached from the old model above; without that,
                    // the replaced model would keep calling into this window.
                    CurrentSettings = newWindowModel;

                }
                else
                {
                    // No file to load gives fresh defaults with the current window layout. The
                    // device in use carries over here too.
                    SA_DeviceInfo devv = CurrentSettings?.Analyzer?.DeviceInfo;
                    CurrentSettings = new WindowModel();
                    if (devv != null) { CurrentSettings.Analyzer.DeviceInfo = devv; }
                    CurrentSettings.WindowSettings = new WindowSettingsState(this);
                }

                if (CurrentSettings?.Analyzer?.ScaleInfo != null)
                {
                    //Add it back again!
                    CurrentSettings.Analyzer.ScaleInfo.FreqScale.PropertyChanged += FreqScale_PropertyChanged;
                    // Called once by hand so the chart mode matches the loaded frequency scale
                    // even if no change event fires.
                    FreqScale_PropertyChanged(null, null);
                }

                // The plotter reads these settings objects directly, so they are pushed to it
                // before the redraw and the rebinding of DataContext.
                ap.DisplayCharts = CurrentSettings.DisplayCharts;
                ap.phosphorSettings = CurrentSettings.PhosphorSettings;
                ap.AP.Settings = CurrentSettings.PlotterSettings;
                ap.AP.Redraw();

                DataContext = CurrentSettings;
                // The saved layout: maximized state and pinned widgets. The widgets are found in the
                // visual tree, so before the window is loaded Window_Loaded applies it.
                if (IsLoaded) { CurrentSettings.WindowSettings.SetState(this); }
                // The controller gets the new analyzer settings before the partial START that
                // follows midAction.
                if (fFTAnalyzerController != null)
                    fFTAnalyzerController.SwitchSettings(CurrentSettings.Analyzer);
            }));
            suppressRefresh = false;
        }

        /// <summary>
        /// A log frequency scale draws the spectrum as dots and any other scale draws a gradient;
        /// the plot is refreshed after the switch.
        /// </summary>
        private void FreqScale_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (CurrentSettings.Analyzer.ScaleInfo.FreqScale.Value == SOLRIZO.UI.SignalAnalyzer.ScaleInfoData.FreqScaleEnum.Log)
            {
                ap.AP.ChartMode = AudioPlotter.ChartRenderMode.Dot;
            }
            else
            {
                ap.AP.ChartMode = AudioPlotter.ChartRenderMode.Gradient;
            }
            ap.AP.Refresh();
        }

        /// <summary>
        /// The window layout is captured from the live window right before writing, so the file
        /// holds the current maximized state and expanded widgets.
        /// </summary>
        public void SaveSettings(string file, string defaultFile)
        {
            string filefull = GetSettingsPath(file, defaultFile, true);

            CurrentSettings.WindowSettings = new WindowSettingsState(this);


            Tools.XMLIO.Save<WindowModel>(filefull, CurrentSettings);
            

        }
        /// <summary>
        /// Writes the device settings alone to DocsFolder\CurrentDevice.xml, outside Session, so
        /// the device is kept apart from the per-tab settings files.
        /// </summary>
        public void SaveCurrentDevice()
        {
            if (CurrentSettings?.Analyzer?.DeviceInfo != null)
            {
                Tools.XMLIO.Save<SA_DeviceInfo>(GetSettingsPath(System.IO.Path.Combine("..","CurrentDevice"), "", true), CurrentSettings?.Analyzer?.DeviceInfo);
            }
        }


        /// <summary>
        /// Reads the same file; with ForSave true there is no fallback path, so the result depends
        /// on Load when the file is missing.
        /// </summary>
        public void LoadCurrentDevice()
        {
            if (CurrentSettings?.Analyzer != null)
            {
                CurrentSettings.Analyzer.DeviceInfo = Tools.XMLIO.Load<SA_DeviceInfo>(GetSettingsPath(System.IO.Path.Combine("..","CurrentDevice"), "", true));
            }
        }

        #endregion



        /// <summary>
        /// The phosphor popup is closed before the trace editor window opens over the window.
        /// </summary>
        private void BtConfigTraces_Click(object sender, RoutedEventArgs e)
        {
            wPhosphor.IsPopupOpen = false;
            ThemeEditor t = new ThemeEditor(CurrentSettings.DisplayCharts);
            t.Show();
            t.Focus();
        }


        #region << *** Shenanigans with cleanup *** >>
        private void Window_Closed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The analyzer is shut down first. Then the device and, if a tab is active, its settings
        /// are saved.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (fFTAnalyzerController != null)
            {
                fFTAnalyzerController.Dispose();

            }
            GC.Collect();

            SaveCurrentDevice();
            if (currentSettingsFile != null)
            {
                SaveSettings(currentSettingsFile, "");
            }
        }
        #endregion






        /// <summary>
        /// Always writes to Screenshots\cap.png, so each capture replaces the one before.
        /// </summary>
        private void ScreenShot_Click(object sender, RoutedEventArgs e)
        {
            if (fFTAnalyzerController != null)
            {
                fFTAnalyzerController.TakeScreenShot(DocsFolder + "\\Screenshots\\cap.png");
            }
        }


        /// <summary>
        /// A refresh runs the analyzer once, synchronously, only when its processing is Suspended;
        /// a running analyzer redraws by itself.
        /// </summary>
        public void RefreshChart()
        {
            if (suppressRefresh) { return; }
            if (fFTAnalyzerController != null && fFTAnalyzerController.Settings.ProcessingState == FFTAnalyzerBase.ProcessingStates.Suspended)
            {
                fFTAnalyzerController.RunOnceSync(10);
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RefreshChart();
        }

        private void CloseWidget(MicroWidget widget)
        {
            if (widget.IsPopupOpen) { widget.IsPopupOpen = false; }
        }

        /// <summary>
        /// Escape closes every open widget popup; widgets already closed are left alone.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseWidget(devInput);
                CloseWidget(WidgetfftLength);
                CloseWidget(WidgetfftWindow);
                CloseWidget(gen);
                CloseWidget(wAveraging);
                CloseWidget(wPhosphor);
                CloseWidget(wMarkers);
                CloseWidget(wScaling);
                CloseWidget(WidgetMath);
                CloseWidget(WidgetResampler);
            }
        }

        /// <summary>
        /// Applies the saved layout; this needs the visual tree, which exists only once the window
        /// has loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                MicroWidget.NoClickCard = chartCard;
                CurrentSettings.WindowSettings.SetState(this);


            }
            catch (Exception)
            {

                // The named event is signalled before rethrowing, as ContentRendered would
                // otherwise do.
                waitHandle.Set();
                throw;
            }

        }

        /// <summary>
        /// Times 1000 forward transforms of 1,048,576 random samples in [-0.5, 0.5) with eight FFT
        /// objects, and shows the elapsed milliseconds.
        /// </summary>
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            Random r = new Random();
            int length = 1048576;
            // Enumerable.Repeat only sets the length; each element is replaced with a fresh random
            // value.
            double[] data = Enumerable.Repeat(1, length).Select(a => { return r.NextDouble() - 0.5; }).ToArray();

            List<FFTMKLF> fft = new List<FFTMKLF>();
            int threads = 8;
            for (int i = 0; i < threads; i++)
            {
                fft.Add(new FFTMKLF());
                // One warm-up transform per object runs before the clock starts, so setup cost is
                // left out of the timing.
                fft[i].ForwardR2C_AVG(44100, data, WindowType.BlackmanHarris7, 0, false);

            }

            Stopwatch sw = new Stopwatch();
            sw.Reset();
            sw.Start();
            // Each of the 8 tasks runs 1000 / 8 = 125 transforms on its own FFT object, 1000 in
            // all, and they share the read-only input array.
            System.Threading.Tasks.Parallel.For(0, threads, new ParallelOptions() { MaxDegreeOfParallelism = 8 }, a =>
            {
                for (int i = 0; i < 1000 / threads; i++)
                {
                    fft[a].ForwardR2C_AVG(44100, data, WindowType.BlackmanHarris7, 0, false);
                }
            });
            sw.Stop();


            MessageBox.Show(sw.ElapsedMilliseconds.ToString());

        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The right column is 200 wide when any of its wider widgets is expanded, else 160.
        /// </summary>
        private void Widget_RightPinnedChanged(object sender, bool isPinned)
        {
            if (devInput.IsExpanded || WidgetMath.IsExpanded || WidgetfftLength.IsExpanded || WidgetResampler.IsExpanded || gen.IsExpanded)
            {
                RightPanelColumn.Width = new GridLength(200);
            }
            else
            {
                RightPanelColumn.Width = new GridLength(160);
            }
        }

        /// <summary>
        /// The left column is 220 wide when any of its widgets is expanded, else 105.
        /// </summary>
        private void Widget_PinnedChanged(object sender, bool isPinned)
        {
            if (wAveraging.IsExpanded || wMarkers.IsExpanded || wPhosphor.IsExpanded || wScaling.IsExpanded)
            {
                LeftPanelColumn.Width = new GridLength(220);
            }
            else
            {
                LeftPanelColumn.Width = new GridLength(105);
            }
        }

        /// <summary>
        /// Marking the event handled stops WPF from shifting the whole window when a touch scroll
        /// hits its end.
        /// </summary>
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// A click anywhere on the window takes keyboard focus away from any text box.
        /// </summary>
        private void WindowChromeWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// The named event is signalled once the first frame has rendered.
        /// </summary>
        private void WindowChromeWindow_ContentRendered(object sender, EventArgs e)
        {
            waitHandle.Set();
        }
    }
}
