/*
 * Drives a desktop tool that programs up to four STM32 boards at once through ST-Link probes, one
 * progress panel per probe. Button handlers find the probes, mark the chosen ones busy and start
 * worker threads built from ClassAES and ClassProgramming, passing ResultCallback as their report
 * channel. Reports go through updateProgress, which moves onto the UI thread and turns each
 * probe's panel green when it finishes or red when it fails. Shared per-probe state
 * (probeInProcessing, probeInProcessingStep, startTime, programmingTasks) is indexed 0 to 3. It is
 * written by the handlers, read by a one-second timer that animates busy probes, and cleared when
 * a probe finishes or fails. The working folders tempFiles and sfiles are created at startup and
 * deleted on close.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Timers;


namespace teltaRa
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Count of probes to act on. It is set either from the digit found in the probe listing or
        /// by counting the probes ticked in the add-programmer dialog, and it keeps its old value
        /// when neither applies.
        /// </summary>
        int numberOfProbe;


        /// <summary>
        /// True while a probe's job runs. Handlers on the UI thread set it and the timer thread
        /// reads it to decide which marks to animate. It is passed to the add-programmer dialog so
        /// busy probes show as taken.
        /// </summary>
        bool[] probeInProcessing = new bool[4];
        /// <summary>
        /// Animation frame index per probe, cycling 0, 1, 2, 3. SetStartTheme resets it to 0 at
        /// each job start.
        /// </summary>
        int[] probeInProcessingStep = new int[4];

        /// <summary>
        /// Job start time per probe. SetStartTheme writes it and updateProgress subtracts it from
        /// the finish time.
        /// </summary>
        DateTime[] startTime = new DateTime[4];

        /// <summary>
        /// One-second timer that drives the processing animation. Its Elapsed event runs off the UI
        /// thread, so every control update it makes must go through the Dispatcher.
        /// </summary>
        System.Timers.Timer uiTimer = new System.Timers.Timer();

        /// <summary>
        /// Start unset. thread_processDecryption sets the first and thread_processFileSlicen waits
        /// on it before setting the second. Nothing in this class resets either event, so after the
        /// first set any later wait returns at once.
        /// </summary>
        static ManualResetEvent waitEventDecryption = new ManualResetEvent(false);
        static ManualResetEvent waitEventFilleSlice = new ManualResetEvent(false);
        /// <summary>
        /// Per-probe job record holding the worker thread, a Working flag and a stop flag. Working
        /// gates whether ResultCallback passes reports on.
        /// </summary>
        private ProgrammingThread_t[] programmingTasks = new ProgrammingThread_t[4];

        /// <summary>
        /// Password remembered for each of the four probes. Each is handed to the add-programmer
        /// dialog and replaced only when the dialog asks to remember passwords.
        /// </summary>
        private string p1;
        private string p2;
        private string p3;
        private string p4;



        /// <summary>
        /// Hides all four probe panels until a job shows them, shows the assembly version, and
        /// starts the animation timer. It then clears leftover *.hex and *.bin files from the
        /// working directory and prepares the two working folders.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            probe1_filename.Text = "";
            probe2_filename.Text = "";
            grid_probe1.Visibility = System.Windows.Visibility.Hidden;
            grid_probe2.Visibility = System.Windows.Visibility.Hidden;
            grid_probe3.Visibility = System.Windows.Visibility.Hidden;
            grid_probe4.Visibility = System.Windows.Visibility.Hidden;
            textblock_version.Text = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            p1 = "1234";
            p2 = "1234";
            p3 = "1234";
            p4 = "1234";

            // Clears each probe's flags so ResultCallback ignores any report until a job sets
            // Working.
            for (int i = 0; i < 4; i++)
            {
                programmingTasks[i].StopButtonPressed = false;
                programmingTasks[i].Working = false;
            }

            // Setting Enabled starts the timer right away. Ticks skip every probe until
            // probeInProcessing marks one busy.
            uiTimer.Interval = 1000;
            uiTimer.Elapsed += TimersTimer_Elapsed;
            uiTimer.Enabled = true;

          

            // A file that cannot be deleted stops the rest of the clean-up. The empty catch lets
            // the window still open.
            try
            {
                DirectoryInfo di = new DirectoryInfo(@"."); //get current dir
                foreach (FileInfo file in di.EnumerateFiles("*.hex"))
                {
                    file.Delete();
                }
                foreach (FileInfo file in di.EnumerateFiles("*.bin"))
                {
                    file.Delete();
                }
            }
            catch (Exception xx)
            {

            }
            UInt32 count = 0;
            string password_string = "0xda1234BB";
            string x = "1";
            if (password_string.IndexOf("0x") >= 0)
            {
                x = password_string.Remove(0, 2);
            }
            count += UInt32.Parse(x, System.Globalization.NumberStyles.AllowHexSpecifier);
            Console.WriteLine(count.ToString());

            // Both folders are relative to the working directory. sfiles gets the name of each
            // decrypted file in ButtonAddProgrammer_Click, and tempFiles holds the source copies
            // made in ButtonSelectSource_Click.
            string folder = "sfiles";
            if (!Directory.Exists(folder))
            {
                // Try to create the directory.
                Directory.CreateDirectory(folder);
               
            }

            folder = "tempFiles";
            if (!Directory.Exists(folder))
            {
                // Try to create the directory.
                Directory.CreateDirectory(folder);
            }

            // Runs the Windows attrib command hidden to set the hidden and system attributes on
            // sfiles. The process is started but not waited on, so the constructor returns before
            // attrib completes.
            Process process_attrib = new Process();
            ProcessStartInfo startInfo_attrib = new ProcessStartInfo();
            startInfo_attrib.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo_attrib.FileName = "attrib";
            startInfo_attrib.Arguments = "+h +s  sfiles"; // set file to attribute hidden and system. It will save the decrypted file for biq file.
            process_attrib.StartInfo = startInfo_attrib;
            process_attrib.Start();
        }

        /// <summary>
        /// On each tick, every busy probe moves one frame through Processing1 to Processing4 and
        /// wraps around. For example, step 2 shows Processing3 and stores 3, and step 3 shows
        /// Processing4 and stores 0.
        /// </summary>
        private void TimersTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            for (int i = 0; i < 4; i++)
                if (probeInProcessing[i])
            {

                    Uri uriGreen = new Uri("/icons/Processing1.png", UriKind.Relative);
                    // The step is advanced here on the timer thread. Only the image assignment
                    // needs the UI thread.
                    switch (probeInProcessingStep[i])
                    {
                        case 0:
                            uriGreen = new Uri("/icons/Processing1.png", UriKind.Relative);
                            probeInProcessingStep[i] = 1;
                            break;
                        case 1:
                            uriGreen = new Uri("/icons/Processing2.png", UriKind.Relative);
                            probeInProcessingStep[i] = 2;
                            break;
                        case 2:
                            uriGreen = new Uri("/icons/Processing3.png", UriKind.Relative);
                            probeInProcessingStep[i] = 3;
                            break;
                        case 3:
                            uriGreen = new Uri("/icons/Processing4.png", UriKind.Relative);
                            probeInProcessingStep[i] = 0;
                            break;
                    }
                    // Invoke is synchronous, so the lambda runs while the loop variable i still
                    // holds this probe's index. An asynchronous call could see a later i.
                    this.Dispatcher.Invoke(() =>
                    {
                        switch (i)
                        {
                            case 0:
                                probe1_mark.Source = new BitmapImage(uriGreen);
                                break;
                            case 1:
                                this.probe2_mark.Source = new BitmapImage(uriGreen);
                                break;
                            case 2:
                                this.probe3_mark.Source = new BitmapImage(uriGreen);
                                break;
                            case 3:
                                this.probe4_mark.Source = new BitmapImage(uriGreen);
                                break;
                            default:
                                break;
                        }
                    });
            }

        }


        /// <summary>
        /// Opens the key-setting dialog modally. The main window waits until the dialog closes.
        /// </summary>
        private void ButtonSetKey_Click(object sender, RoutedEventArgs e)
        {
            WindowSetKey winSetting = new WindowSetKey();
            winSetting.ShowDialog();

        }

        /// <summary>
        /// Opens the encryption dialog modally.
        /// </summary>
        private void ButtonEncrypt_Click(object sender, RoutedEventArgs e)
        {
            Encrytp winEncrypt = new Encrytp();
            winEncrypt.ShowDialog();

        }

        /// <summary>
        /// Closing goes through Window_Closing, which deletes the working folders.
        /// </summary>
        private void closeApplication(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Shows the About dialog modally.
        /// </summary>
        private void xAbout(object sender, RoutedEventArgs e)
        {
            WindowAbout about = new WindowAbout();
            about.ShowDialog();
        }

        /// <summary>
        /// Entry point handed to the workers as a ProgrammingThreadCallback. A report is dropped
        /// unless that probe's job is Working, so reports that arrive after a stop button cleared
        /// the flag cannot repaint the panel.
        /// </summary>
        public void ResultCallback(int mProbeID,int mProgress, int mResultCode, uint mChecksum)
        {
            if (programmingTasks[mProbeID].Working)
            {
                updateProgress(mProbeID,mProgress, mResultCode, mChecksum);
            }
        
        }

        /// <summary>
        /// Runs all of its work through the Dispatcher, so worker threads can call it. The bar and
        /// percentage text always update. When progress reaches 100, result code 0 shows success
        /// and any other code shows an error. Below 100, codes 1 and 2 show an error and any other
        /// code only moves the bar. Every finish or error clears the probe's busy flag and hides
        /// its stop button.
        /// </summary>
        void updateProgress(int mProbeID,int mProgress, int mResultCode, uint mChecksum)
        {
            this.probe1_mark.Dispatcher.Invoke(() =>
            {
                switch (mProbeID)
                {
                    case 0:
                        this.probe1_progress.Value = mProgress;
                        this.probe1_percentage.Text = mProgress.ToString() + "%";
                        break;
                    case 1:
                        this.probe2_progress.Value = mProgress;
                        this.probe2_percentage.Text = mProgress.ToString() + "%";
                        break;
                    case 2:
                        this.probe3_progress.Value = mProgress;
                        this.probe3_percentage.Text = mProgress.ToString() + "%";
                        break;
                    case 3:
                        this.probe4_progress.Value = mProgress;
                        this.probe4_percentage.Text = mProgress.ToString() + "%";
                        break;
                    default:
                        break;
                }

                // 100 is the only progress value treated as completion, whatever the result code.
                if (mProgress == 100)
                {
                    Uri uriGreen = new Uri("/icons/Finish.png", UriKind.Relative);
                    System.Windows.Media.Brush brushGreen = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(9, 196, 84));
                    System.Windows.Media.Brush brushRed = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 74, 74));
                    Uri uriRed = new Uri("/icons/Error.png", UriKind.Relative);
                    // Elapsed time since SetStartTheme. The hh part is the hours component only,
                    // so whole days are dropped. A start at 10:00:00 and a finish at 10:01:05 give
                    // "00:01:05".
                    TimeSpan ts = DateTime.Now - startTime[mProbeID];
                    string ts_string = ts.ToString(@"hh\:mm\:ss");

                    // Clearing the flag stops the timer from overwriting the Finish or Error image
                    // set below.
                    probeInProcessing[mProbeID] = false;
                    switch (mProbeID )
                    {
                        case 0:
                            if (mResultCode == 0)
                            {
                                probe1_percentage.Foreground = brushGreen;
                                probe1_progress.Foreground = brushGreen;
                                probe1_text.Foreground = brushGreen;
                                probe1_text.Text = "Finished";
                                probe1_mark.Source = new BitmapImage(uriGreen);
                                DateTime msgTime = DateTime.Now;
                                // The checksum is shown in upper-case hex without padding, so 255
                                // becomes "0xFF". The line is appended to the probe's log after
                                // the start message SetStartTheme wrote.
                                string msg = msgTime.ToString("HH:mm:ss") + ": Memory programmed in " + ts_string + ". Checksum: 0x" + String.Format("{0:X}", mChecksum);
                                probe1_filename.Inlines.Add(new Run(msg) { Foreground = brushGreen });
                            }
                            else
                            {
                                probe1_percentage.Foreground = brushRed;
                                probe1_progress.Foreground = brushRed;
                                probe1_text.Foreground = brushRed;
                                probe1_text.Text = "Error";
                                probe1_mark.Source = new BitmapImage(uriRed);
                            }
                            probeInProcessing[0] = false;
                            this.buttonStop1.Visibility = Visibility.Hidden;
                            break;
                        case 1:
                            if (mResultCode == 0)
                            {
                                probe2_percentage.Foreground = brushGreen;
                                probe2_progress.Foreground = brushGreen;
                                probe2_text.Foreground = brushGreen;
                                probe2_text.Text = "Finished";
                                probe2_mark.Source = new BitmapImage(uriGreen);
                                DateTime msgTime = DateTime.Now;
                                string msg = msgTime.ToString("HH:mm:ss") + ": Memory programmed in " + ts_string + ". Checksum: 0x" + String.Format("{0:X}", mChecksum);
                                probe2_filename.Inlines.Add(new Run(msg) { Foreground = brushGreen });
                            }
                            else
                            {
                                probe2_percentage.Foreground = brushRed;
                                probe2_progress.Foreground = brushRed;
                                probe2_text.Foreground = brushRed;
                                probe2_text.Text = "Error";
                                probe2_mark.Source = new BitmapImage(uriRed);
                            }
                            probeInProcessing[1] = false;
                            this.buttonStop2.Visibility = Visibility.Hidden;
                            break;
                        case 2:
                            if (mResultCode == 0)
                            {
                                probe3_percentage.Foreground = brushGreen;
                                probe3_progress.Foreground = brushGreen;
                                probe3_text.Foreground = brushGreen;
                                probe3_text.Text = "Finished";
                                probe3_mark.Source = new BitmapImage(uriGreen);
                                DateTime msgTime = DateTime.Now;
                                string msg = msgTime.ToString("HH:mm:ss") + ": Memory programmed in " + ts_string + ". Checksum: 0x" + String.Format("{0:X}", mChecksum);
                                probe3_filename.Inlines.Add(new Run(msg) { Foreground = brushGreen });
                            }
                            else
                            {
                                probe3_percentage.Foreground = brushRed;
                                probe3_progress.Foreground = brushRed;
                                probe3_text.Foreground = brushRed;
                                probe3_text.Text = "Error";
                                probe3_mark.Source = new BitmapImage(uriRed);
                            }
                            probeInProcessing[2] = false;
                            this.buttonStop3.Visibility = Visibility.Hidden;
                            break;
                        case 3:
                            if (mResultCode == 0)
                            {
                                probe4_percentage.Foreground = brushGreen;
                                probe4_progress.Foreground = brushGreen;
                                probe4_text.Foreground = brushGreen;
                                probe4_text.Text = "Finished";
                                probe4_mark.Source = new BitmapImage(uriGreen);
                                DateTime msgTime = DateTime.Now;
                                string msg = msgTime.ToString("HH:mm:ss") + ": Memory programmed in " + ts_string + ". Checksum: 0x" + String.Format("{0:X}", mChecksum);
                                probe4_filename.Inlines.Add(new Run(msg) { Foreground = brushGreen });
                            }
                            else
                            {
                                probe4_percentage.Foreground = brushRed;
                                probe4_progress.Foreground = brushRed;
                                probe4_text.Foreground = brushRed;
                                probe4_text.Text = "Error";
                                probe4_mark.Source = new BitmapImage(uriRed);
                            }
                            probeInProcessing[3] = false;
                            this.buttonStop4.Visibility = Visibility.Hidden;
                            break;
                        default:
                            break;
                    }
                    
                }
                else if (mResultCode == 1)
                {
                    // Code 1 is the error code that the stop buttons send. On error no log line is
                    // added, so the panel keeps its start message.
                    Uri uriRed = new Uri("/icons/Error.png", UriKind.Relative);
                    System.Windows.Media.Brush brushRed = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 74, 74));
                    probeInProcessing[mProbeID] = false;
                    switch (mProbeID)
                    {
                        case 0:
                            probe1_percentage.Foreground = brushRed;
                            probe1_text.Foreground = brushRed;
                            probe1_progress.Foreground = brushRed;
                            probe1_text.Text = "Error";
                            probe1_mark.Source = new BitmapImage(uriRed);
                            buttonStop1.Visibility = Visibility.Hidden;
                            break;
                        case 1:
                            probe2_percentage.Foreground = brushRed;
                            probe2_text.Foreground = brushRed;
                            probe2_text.Text = "Error";
                            probe2_progress.Foreground = brushRed;
                            probe2_mark.Source = new BitmapImage(uriRed);
                            buttonStop2.Visibility = Visibility.Hidden;
                            break;
                        case 2:
                            probe3_percentage.Foreground = brushRed;
                            probe3_text.Foreground = brushRed;
                            probe3_text.Text = "Error";
                            probe3_progress.Foreground = brushRed;
                            buttonStop3.Visibility = Visibility.Hidden;
                            probe3_mark.Source = new BitmapImage(uriRed);
                            break;
                        case 3:
                            probe4_percentage.Foreground = brushRed;
                            probe4_text.Foreground = brushRed;
                            probe4_text.Text = "Error";
                            probe4_progress.Foreground = brushRed;
                            buttonStop4.Visibility = Visibility.Hidden;
                            probe4_mark.Source = new BitmapImage(uriRed);
                            break;
                        default:
                            break;
                    }


                }
                else if (mResultCode == 2)
                {
            // Code 2 is shown exactly like code 1.
            probeInProcessing[mProbeID] = false;
                    Uri uriRed = new Uri("/icons/Error.png", UriKind.Relative);
                    System.Windows.Media.Brush brushRed = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 74, 74));
                    switch (mProbeID)
                    {
                        case 0:
                            probe1_percentage.Foreground = brushRed;
                            probe1_text.Foreground = brushRed;
                            probe1_progress.Foreground = brushRed;
                            probe1_text.Text = "Error";
                            probe1_mark.Source = new BitmapImage(uriRed);
                            buttonStop1.Visibility = Visibility.Hidden;
                            break;
                        case 1:
                            probe2_percentage.Foreground = brushRed;
                            probe2_text.Foreground = brushRed;
                            probe2_text.Text = "Error";
                            probe2_progress.Foreground = brushRed;
                            probe2_mark.Source = new BitmapImage(uriRed);
                            buttonStop2.Visibility = Visibility.Hidden;
                            break;
                        case 2:
                            probe3_percentage.Foreground = brushRed;
                            probe3_text.Foreground = brushRed;
                            probe3_text.Text = "Error";
                            probe3_progress.Foreground = brushRed;
                            buttonStop3.Visibility = Visibility.Hidden;
                            probe3_mark.Source = new BitmapImage(uriRed);
                            break;
                        case 3:
                            probe4_percentage.Foreground = brushRed;
                            probe4_text.Foreground = brushRed;
                            probe4_text.Text = "Error";
                            probe4_progress.Foreground = brushRed;
                            buttonStop4.Visibility = Visibility.Hidden;
                            probe4_mark.Source = new BitmapImage(uriRed);
                            break;
                        default:
                            break;
                    }
                }

            });
        }

        /// <summary>
        /// Returns "No Target" when no line contains "Device family :". Otherwise it returns the
        /// rest of that line after the label, trimmed, whatever the spacing around the colon.
        /// </summary>
        private String parseResultSTring(string inputText)
        {
            char[] delimiterChars = { '\r', '\n' };
            string output = "No Target";
            // Splitting on both CR and LF with empty entries removed treats CRLF as one break.
            // Because of the break below, only the first matching line counts, even if the label
            // appears more than once.
            string[] resultList = inputText.Split( delimiterChars , StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in resultList)
            {
                if (item.Contains("Device family :"))
                {
                    Console.WriteLine(item);
                    output = item.Substring(item.IndexOf("Device family :") + "Device family :".Length).Trim();
                    break;
                }
            }
            return output;

        }


        /// <summary>
        /// Lists the attached probes, shows as many panels as the listing's digit suggests, and
        /// then connects to each probe in turn to put its device family name, or "No Target", on
        /// the panel.
        /// </summary>
        void updataProbeStatus()
        {
            int result = 0;
            STLinkAdapter mSTLink = new STLinkAdapter("");
            string listText = "";
            if (result == 0)
            {//100 us
                mSTLink.FindSTLink(out listText);
                 
            }

            // The digits are tested in order 1, 2, 3, 4 and the first one present wins. A listing
            // that holds both "2" and "3" anywhere in its text gives two probes.
            if(listText.Contains("1"))
            {
                probe1_text.Visibility = Visibility.Visible;
                probe1_progress.Visibility = Visibility.Visible;
                probe1_filename.Visibility = Visibility.Visible;

                probe2_text.Visibility = Visibility.Hidden;
                probe2_progress.Visibility = Visibility.Hidden;
                probe2_filename.Visibility = Visibility.Hidden;
                probe3_text.Visibility = Visibility.Hidden;
                probe3_progress.Visibility = Visibility.Hidden;
                probe4_text.Visibility = Visibility.Hidden;
                probe4_progress.Visibility = Visibility.Hidden;
                numberOfProbe = 1;
            }
            else if (listText.Contains("2"))
            {
                probe1_text.Visibility = Visibility.Visible;
                probe1_progress.Visibility = Visibility.Visible;
                probe1_filename.Visibility = Visibility.Visible;
                probe2_text.Visibility = Visibility.Visible;
                probe2_progress.Visibility = Visibility.Visible;
                probe2_filename.Visibility = Visibility.Visible;
                probe3_text.Visibility = Visibility.Hidden;
                probe3_progress.Visibility = Visibility.Hidden;
                probe4_text.Visibility = Visibility.Hidden;
                probe4_progress.Visibility = Visibility.Hidden;
                numberOfProbe = 2;
            }
            else if (listText.Contains("3"))
            {
                probe1_text.Visibility = Visibility.Visible;
                probe1_progress.Visibility = Visibility.Visible;
                probe1_filename.Visibility = Visibility.Visible;
                probe2_text.Visibility = Visibility.Visible;
                probe2_progress.Visibility = Visibility.Visible;
                probe2_filename.Visibility = Visibility.Visible;
                probe3_text.Visibility = Visibility.Visible;
                probe3_progress.Visibility = Visibility.Visible;
                probe4_text.Visibility = Visibility.Hidden;
                probe4_progress.Visibility = Visibility.Hidden;
                numberOfProbe = 3;
            }
            else if (listText.Contains("4"))
            {
                probe1_text.Visibility = Visibility.Visible;
                probe1_progress.Visibility = Visibility.Visible;
                probe1_filename.Visibility = Visibility.Visible;
                probe2_text.Visibility = Visibility.Visible;
                probe2_progress.Visibility = Visibility.Visible;
                probe2_filename.Visibility = Visibility.Visible;
                probe3_text.Visibility = Visibility.Visible;
                probe3_progress.Visibility = Visibility.Visible;
                probe4_text.Visibility = Visibility.Visible;
                probe4_progress.Visibility = Visibility.Visible;
                numberOfProbe = 4;
            }
            else
            {
                // With no digit found, numberOfProbe is not assigned here, so the loop below uses
                // whatever count an earlier handler left.
                this.grid_probe1.Visibility = System.Windows.Visibility.Hidden;
                this.probe2_text.Visibility = System.Windows.Visibility.Hidden;
                this.probe2_progress.Visibility = System.Windows.Visibility.Hidden;
                this.probe3_text.Visibility = System.Windows.Visibility.Hidden;
                this.probe3_progress.Visibility = System.Windows.Visibility.Hidden;
                this.probe4_text.Visibility = System.Windows.Visibility.Hidden;
                this.probe4_progress.Visibility = System.Windows.Visibility.Hidden;
                probe1_text.Visibility = Visibility.Hidden;
                probe1_progress.Visibility = Visibility.Hidden;
            }

            for (int i = 0;i< numberOfProbe; i++)
            {
                string name = "NA";
                // The probe is addressed by its zero-based index as text, and listText is reused
                // to hold that probe's connect output for parseResultSTring.
                int ret = mSTLink.ConnectToTarget("STM32F769", i.ToString(), out listText);
                if(ret == 0)
                {
                    name = parseResultSTring(listText );
                }
                else
                {
                    name = "No Target";
                }
                switch (i)
                {
                    case 0:
                        probe1_text.Text = name;
                        break;
                    case 1:
                        probe2_text.Text = name;
                        break;
                    case 2:
                        probe3_text.Text = name;
                        break;
                    case 3:
                        probe4_text.Text = name;
                        break;
                    default:
                        break;
                }
            }
        }


        /// <summary>
        /// Programs the second probe (index "1") directly on the UI thread. The window does not
        /// respond until connecting and ProgramTarget both return, and the result is reported by
        /// message box instead of through the panel.
        /// </summary>
        private void ButtonProgram_Probe2_Click(object sender, RoutedEventArgs e)
        {
            int result = 0;
            STLinkAdapter mSTLink = new STLinkAdapter("");
            string filePath = string.Empty;
            string listText = "";
            if (result == 0)
            {//100 us
                mSTLink.FindSTLink(out listText);

            }

            // If the file dialog is cancelled, the handler returns before any connection is made.
            OpenFileDialog openFileDlg = new OpenFileDialog();
            Nullable<bool> resultOpenFile = openFileDlg.ShowDialog();
            if (resultOpenFile == true)
            {
                MessageBox.Show(openFileDlg.FileName);
                probe2_filename.Text = openFileDlg.FileName;
            }
            else
            {
                return;
            }

            try
            {
                int retConnect = mSTLink.ConnectToTarget("STM32F769", "1", out listText);
                if (retConnect == 0)
                {
                    // Writes the chosen file starting at address 0x08000000, the start of STM32
                    // on-chip flash. The file path is read back from the probe2 text block that
                    // was just set.
                    int retProgram = mSTLink.ProgramTarget("1", probe2_filename.Text, 0x08000000, out listText, out filePath);
                    if (retProgram == 0)
                    {
                        MessageBox.Show("Programming succeed.");

                    }
                    else
                    {
                        MessageBox.Show("Programming failed!" + "\r" + listText);
                    }

                }
                else
                {
                    MessageBox.Show("Programming failed!" + "\r" + listText);
                }
            }
            catch (Exception xx)
            {
                MessageBox.Show(xx.ToString());
            }
        }

        /// <summary>
        /// Shows the add-programmer dialog with the remembered passwords and busy flags. When the
        /// user asks to program and picks a file, it works out where the decrypted file will go,
        /// marks every ticked probe busy, starts one decryption thread and one file-slicing thread,
        /// and then starts a programming thread for each ticked probe.
        /// </summary>
        private void ButtonAddProgrammer_Click(object sender, RoutedEventArgs e)
        {
            int i = 0;
            

            AddNewProgrammer winOptions = new AddNewProgrammer(this.p1, this.p2, this.p3, this.p4, probeInProcessing);
            winOptions.ProbesInfo.p1 = p1;
            winOptions.ProbesInfo.p2 = p2;
            winOptions.ProbesInfo.p3 = p3;
            winOptions.ProbesInfo.p4 = p4; 
            for (i = 0; i < 4; i++)
            {
                if (probeInProcessing[i])
                {
                    winOptions.ProbesInfo.probeInProcessing[i] = true;
                }
            }
            winOptions.ShowDialog();
           
            // The count is taken from the ticked probes even when the dialog is closed without
            // asking to program.
            numberOfProbe = 0;
            for (i = 0; i < 4; i++)
                if (winOptions.probeSelected[i])
                {
                    numberOfProbe++;    
                }

            
           
            // Both conditions are needed: a request without a file name starts nothing.
            if (winOptions.ProbesInfo.RequestToProgram && winOptions.FileName!="")
            {
                if (winOptions.ProbesInfo.RememberPassword)
                {
                    this.p1 = winOptions.ProbesInfo.p1;
                    this.p2 = winOptions.ProbesInfo.p2;
                    this.p3 = winOptions.ProbesInfo.p3;
                    this.p4 = winOptions.ProbesInfo.p4;
                }
                // Derives the decrypted file's name in sfiles. A ".credob" source becomes ".biq"
                // and any other extension becomes ".heq". For example, "C:\fw\app.credob" gives
                // "sfiles/app.biq" and "C:\fw\app.enc" gives "sfiles/app.heq".
                string fileName = Path.ChangeExtension(winOptions.FileName, "heq");
                if (Path.GetExtension(winOptions.FileName) == ".credob")
                {
                    fileName = Path.ChangeExtension(winOptions.FileName, "biq");
                }

                fileName = "sfiles/" + Path.GetFileName(fileName);
                Console.WriteLine(fileName);


                // Busy flags and Working are set before any thread starts, so the first callback
                // from a worker already passes the Working gate in ResultCallback.
                for (i = 0; i < 4; i++)
                    if (winOptions.probeSelected[i])
                    {
                        SetStartTheme(i, winOptions.FileName);
                        probeInProcessing[i] = true;
                        programmingTasks[i].Working = true;
                        programmingTasks[i].StopButtonPressed = false;
                    }

                // Decryption gets the original file, the password and the full selection array. It
                // runs on its own thread and this handler does not wait for it.
                try
                {
                    Thread decryption_thread = new Thread(new ThreadStart(new ClassAES(winOptions.ProbesInfo.password, winOptions.FileName, winOptions.probeSelected, new ProgrammingThreadCallback(ResultCallback)).DoDecryption));
                    decryption_thread.Start();
                }
                catch (Exception eex)
                {
                    MessageBox.Show("Error: " + eex.ToString());
                }

                try
                {
                    Thread file_slice_thread = new Thread(new ThreadStart(new ClassProgramming(fileName, i, 10, new ProgrammingThreadCallback(ResultCallback), winOptions.probeSelected).SliceFile));
                    file_slice_thread.Start();
                }
                catch (Exception ex2)
                {
                    Console.WriteLine(ex2.ToString());
                    MessageBox.Show("Error occurred when programming.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // Skips any probe whose Working flag was already cleared by the time this loop
                // runs.
                for (i = 0; i < 4; i++)
                    if (winOptions.probeSelected[i])
                    {
                        if (programmingTasks[i].Working)
                        { 
                            Console.WriteLine("Start programming thread for probe " + i.ToString() + ". But wait mutex.");
                            ProgramBoard(i,fileName);
                        }
                    }

            }

        }


        /// <summary>
        /// Switches between the maximized and normal window states.
        /// </summary>
        private void OnMaximizeRestoreButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Maximized;
            }
            return;
        }
        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            return;
        }
        /// <summary>
        /// Minimizes the window to the taskbar.
        /// </summary>
        private void ButtonMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
            return;
        }

        /// <summary>
        /// Starts one programming thread for a single probe and stores it in programmingTasks,
        /// where the probe's stop button later finds it. The ClassProgramming instance gets a fresh
        /// selection array with all four entries false.
        /// </summary>
        void ProgramBoard(int probeID, string fileName)
        {
            
            int result = 0;
            STLinkAdapter mSTLink = new STLinkAdapter("");
            string listText = "";
            bool[] probeSelected = new bool[4];
            if (result == 0)
            {//100 us
                mSTLink.FindSTLink(out listText);

            }
            try
            {
                ClassProgramming ap = new ClassProgramming(fileName, probeID, 10, new ProgrammingThreadCallback(ResultCallback), probeSelected);
                // The thread reference must be stored before the stop button for this probe is
                // used, because the stop handler aborts it through this field.
                programmingTasks[probeID].t = new Thread(new ThreadStart(ap.ThreadProc));
                programmingTasks[probeID].t.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                MessageBox.Show("Error occurred when programming.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

        }





        /// <summary>
        /// Deletes the source copies in tempFiles and then removes sfiles and tempFiles with
        /// everything in them. Any exception is swallowed so the window still closes. If tempFiles
        /// is missing, enumerating it throws first and sfiles is left in place.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo("tempFiles");
                foreach (FileInfo file in di.EnumerateFiles("*.hex"))
                {
                    file.Delete();
                }
                foreach (FileInfo file in di.EnumerateFiles("*.bin"))
                {
                    file.Delete();
                }
                foreach (FileInfo file in di.EnumerateFiles("*.heq"))
                {
                    file.Delete();
                }
                // Removing the folder recursively also removes the decrypted files that were
                // written there.
                if(Directory.Exists("sfiles"))
                {
                    di = new DirectoryInfo("sfiles");
                    di.Delete(true);
                }
                if(Directory.Exists("tempFiles"))
                {
                    di = new DirectoryInfo("tempFiles");
                    di.Delete(true);
                }
                
            }
            catch (Exception xx)
            {

            }

        }

        /// <summary>
        /// Lets the window be dragged with the left mouse button held down on this rectangle.
        /// </summary>
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// The hover handlers below swap a button image between its hover/pressed icon and its
        /// default icon as the pointer enters and leaves.
        /// </summary>
        private void ButtonAddProgrammer_MouseEnter(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtAddHoverPress.png", UriKind.Relative);
            imgAddProgrammer.Source = new BitmapImage(uri);
        }

        private void ButtonAddProgrammer_MouseLeave(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtAddDef.png", UriKind.Relative);
            imgAddProgrammer.Source = new BitmapImage(uri);
        }

        private void ImgStop1_MouseEnter(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtSTOPHoverPress.png", UriKind.Relative);
            imgStop1.Source = new BitmapImage(uri);
        }

        private void ImgStop1_MouseLeave(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtSTOPDef.png", UriKind.Relative);
            imgStop1.Source = new BitmapImage(uri);
        }

        private void ImgStop2_MouseEnter(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtSTOPHoverPress.png", UriKind.Relative);
            imgStop2.Source = new BitmapImage(uri);
        }

        private void ImgStop2_MouseLeave(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtSTOPDef.png", UriKind.Relative);
            imgStop2.Source = new BitmapImage(uri);
        }

        private void ButtonStop3_MouseEnter(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtSTOPHoverPress.png", UriKind.Relative);
            imgStop3.Source = new BitmapImage(uri);
        }

        private void ButtonStop3_MouseLeave(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtSTOPDef.png", UriKind.Relative);
            imgStop3.Source = new BitmapImage(uri);
        }

        private void ButtonStop4_MouseEnter(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtSTOPHoverPress.png", UriKind.Relative);
            imgStop4.Source = new BitmapImage(uri);
        }

        private void ButtonStop4_MouseLeave(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtSTOPDef.png", UriKind.Relative);
            imgStop4.Source = new BitmapImage(uri);
        }

        private void ImgEncrypt_MouseEnter(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtEncryptHoverPress.png", UriKind.Relative);
            imgEncrypt.Source = new BitmapImage(uri);
        }

        private void ImgEncrypt_MouseLeave(object sender, MouseEventArgs e)
        {
            Uri uri = new Uri("/icons/BtEncryptDef.png", UriKind.Relative);
            imgEncrypt.Source = new BitmapImage(uri);
        }

        /// <summary>
        /// The four stop handlers follow the same order. Working is cleared first so that late
        /// worker reports are dropped. The bar value is read so the error display keeps the
        /// percentage reached. Then the thread is aborted, and code 1 is sent straight to
        /// updateProgress to paint the panel red. If the bar already shows 100, the completion
        /// branch runs instead and shows an error because the code is not 0.
        /// </summary>
        private void ButtonStop4_Click(object sender, RoutedEventArgs e)
        {
            programmingTasks[3].Working = false;
            int count = (int)probe4_progress.Value;
            programmingTasks[3].t.Abort();
            updateProgress(3, count, 1, 0);
        }

        private void ButtonStop3_Click(object sender, RoutedEventArgs e)
        {
            programmingTasks[2].Working = false;
            int count = (int)probe3_progress.Value;
            programmingTasks[2].t.Abort();
            updateProgress(2, count, 1, 0);
        }

        private void ButtonStop2_Click(object sender, RoutedEventArgs e)
        {
            programmingTasks[1].Working = false;
            int count = (int)probe2_progress.Value;
            programmingTasks[1].t.Abort();

            updateProgress(1, count, 1, 0);
        }

        private void ButtonStop1_Click(object sender, RoutedEventArgs e)
        {
            programmingTasks[0].Working = false;
            int count = (int)probe1_progress.Value;
            programmingTasks[0].t.Abort();
            updateProgress(0, count, 1, 0);
        }

        /// <summary>
        /// Copies the chosen source file into tempFiles four times, as m0 to m3, one per probe,
        /// overwriting old copies. A ".hex" file keeps that extension and any other file is copied
        /// with ".bin".
        /// </summary>
        private void ButtonSelectSource_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.DefaultExt = ".bin";
            openFileDlg.Filter = "source (*.bin; *. hex)|*.bin;*.hex";
            Nullable<bool> resultOpenFile = openFileDlg.ShowDialog();
            if (resultOpenFile == true)
            {
                this.txtFileName.Text = openFileDlg.FileName;
                try
                {
                    if (Path.GetExtension(openFileDlg.FileName) == ".hex")
                    {

                        for (int i = 0; i < 4; i++)
                        {
                            File.Copy(openFileDlg.FileName, "tempFiles/m" + i.ToString() + ".hex", true);
                        }

                    }
                    else
                    {

                        for (int i = 0; i < 4; i++)
                        {
                            File.Copy(openFileDlg.FileName, "tempFiles/m" + i.ToString() + ".bin", true);
                        }

                    }

                }
                catch (Exception xx)
                {
                    Console.WriteLine(xx.ToString());
                    MessageBox.Show("Error occurred choosing file.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }


            }
        }

        /// <summary>
        /// Lists the probes, logs the listing with a timestamp in txtMsg, and takes the probe count
        /// from the first digit found using the same 1-to-4 test as updataProbeStatus. It returns
        /// early when no digit is found. Then it starts a hex-only programming thread for each
        /// probe from 0 up to the count.
        /// </summary>
        private void ButtonBurn_Click(object sender, RoutedEventArgs e)
        {
            int result = 0;
            System.Windows.Media.Brush brushGreen = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(9, 196, 84));
            System.Windows.Media.Brush brushRed = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 74, 74));
            System.Windows.Media.Brush brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 26, 74));
            STLinkAdapter mSTLink = new STLinkAdapter("");
            string listText = "";
            if (result == 0)
            {//100 us
                mSTLink.FindSTLink(out listText);
                DateTime msgTime = DateTime.Now;
                string msg = msgTime.ToString("HH:mm:ss") + "  " + listText + "\r\n";
                this.txtMsg.Inlines.Add(new Run(msg) { Foreground = brush });
            }

            // Unlike updataProbeStatus, this handler returns when no digit is found, so no probe
            // is started.
            if (listText.Contains("1"))
            {
                numberOfProbe = 1;
            }
            else if (listText.Contains("2"))
            {
                numberOfProbe = 2;
            }
            else if (listText.Contains("3"))
            {
                numberOfProbe = 3;
            }
            else if (listText.Contains("4"))
            {
                numberOfProbe = 4;
            }
            else
            {
                return;
            }

            // All busy flags are set before any thread starts, so the first report from a worker
            // passes the Working gate.
            for (int i = 0; i < numberOfProbe; i++)
                {
                    SetStartTheme(i, this.txtFileName.Text);
                    probeInProcessing[i] = true;
                    programmingTasks[i].Working = true;
                    programmingTasks[i].StopButtonPressed = false;
                }

            for (int i = 0; i < numberOfProbe; i++)
                {
                    Console.WriteLine("Start programming thread for probe " + i.ToString() + ". But wait mutex.");
                    try
                    {
                        // Each probe gets its own ClassProgramming with an all-false selection
                        // array and the path shown in txtFileName, which is the original file
                        // rather than its tempFiles copy.
                        bool[] probeSelected = { false, false, false, false };
                        ClassProgramming ap = new ClassProgramming(txtFileName.Text, i, 0, new ProgrammingThreadCallback(ResultCallback), probeSelected);
                        programmingTasks[i].t = new Thread(new ThreadStart(ap.ThreadProcHexOnly));
                        programmingTasks[i].t.Start();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        MessageBox.Show("Error occurred when programming.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                }
            

        }

        /// <summary>
        /// Resets one probe's panel to its start state: blue styling, 2% progress, a cleared log
        /// holding a single timestamped start line with the file name, "Processing..." text and the
        /// first animation frame. It also makes the panel and its stop button visible.
        /// </summary>
        void SetStartTheme(int probeID, string fileName)
        {
            System.Windows.Media.Brush brushBlue = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 160, 255));
            DateTime msgTime = DateTime.Now;

            string strName = Path.GetFileName(fileName);
            string msg = msgTime.ToString("HH:mm:ss") + ":Flash programming (" + strName + ")" + "\r\n";
            // This timestamp is what updateProgress later subtracts to report how long programming
            // took.
            startTime[probeID] = msgTime;
            // Resetting to 0 means the next timer tick shows Processing1 again before the
            // animation moves on to Processing2.
            probeInProcessingStep[probeID] = 0;
            switch (probeID)
            {
                case 0:
                    probe1_progress.Foreground = brushBlue;
                    probe1_percentage.Foreground = brushBlue;
                    // The panel starts at 2% rather than 0 until the first worker report moves the
                    // bar.
                    probe1_percentage.Text = "2%";
                    probe1_progress.Value = 2;

                    probe1_filename.Text = "";

                    probe1_filename.Inlines.Add(new Run(msg) { Foreground = brushBlue });

                    probe1_text.Foreground = brushBlue;
                    probe1_text.Text = "Processing...";
                    Uri uriGreen = new Uri("/icons/Processing1.png", UriKind.Relative);
                    probe1_mark.Source = new BitmapImage(uriGreen);
                    this.grid_probe1.Visibility = System.Windows.Visibility.Visible;
                    this.buttonStop1.Visibility = this.Visibility;
                    break;
                case 1:
                    probe2_progress.Foreground = brushBlue;
                    probe2_percentage.Foreground = brushBlue;
                    probe2_percentage.Text = "2%";
                    probe2_progress.Value = 2;

                    probe2_filename.Text = "";

                    probe2_filename.Inlines.Add(new Run(msg) { Foreground = brushBlue });

                    probe2_text.Foreground = brushBlue;
                    probe2_text.Text = "Processing...";
                    Uri uriGreen2 = new Uri("/icons/Processing1.png", UriKind.Relative);
                    probe2_mark.Source = new BitmapImage(uriGreen2);
                    this.grid_probe2.Visibility = System.Windows.Visibility.Visible;
                    this.buttonStop2.Visibility = this.Visibility;
                    break;
                case 2:
                    probe3_progress.Foreground = brushBlue;
                    probe3_percentage.Foreground = brushBlue;
                    probe3_percentage.Text = "2%";
                    probe3_progress.Value = 2;

                    probe3_filename.Text = "";

                    probe3_filename.Inlines.Add(new Run(msg) { Foreground = brushBlue });

                    probe3_text.Foreground = brushBlue;
                    probe3_text.Text = "Processing...";
                    Uri uriGreen3 = new Uri("/icons/Processing1.png", UriKind.Relative);
                    probe3_mark.Source = new BitmapImage(uriGreen3);
                    this.grid_probe3.Visibility = System.Windows.Visibility.Visible;
                    this.buttonStop3.Visibility = this.Visibility;
                    break;
                case 3:
                    probe4_progress.Foreground = brushBlue;
                    probe4_percentage.Foreground = brushBlue;
                    probe4_percentage.Text = "2%";
                    probe4_progress.Value = 2;

                    probe4_filename.Text = "";

                    probe4_filename.Inlines.Add(new Run(msg) { Foreground = brushBlue });

                    probe4_text.Foreground = brushBlue;
                    probe4_text.Text = "Processing...";
                    Uri uriGreen4 = new Uri("/icons/Processing1.png", UriKind.Relative);
                    probe4_mark.Source = new BitmapImage(uriGreen4);
                    this.grid_probe4.Visibility = System.Windows.Visibility.Visible;
                    this.buttonStop4.Visibility = this.Visibility;
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Decrypts a file on the calling thread and then signals waitEventDecryption, which
        /// releases any thread blocked in thread_processFileSlicen.
        /// </summary>
        private static void thread_processDecryption(string password, string fileName)
        {
            ClassAES aesCoder = new ClassAES(password, fileName);
            aesCoder.DoDecryption();
            Console.WriteLine("Decryption done!");
            waitEventDecryption.Set();
        }

        /// <summary>
        /// Blocks until waitEventDecryption is set and then sets waitEventFilleSlice, so the
        /// slicing step cannot signal before decryption has. Neither parameter is used.
        /// </summary>
        private static void thread_processFileSlicen(string threadName, int seconds)
        {
            waitEventDecryption.WaitOne();
            Console.WriteLine("File slice done!");
            waitEventFilleSlice.Set();
        }


    }
}
