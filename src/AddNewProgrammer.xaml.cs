/*
 * Collects one programming request: a file picked through an open-file dialog, a key typed as four
 * groups, and a choice among up to four probes. On construction the window copies which probes are
 * busy, asks the probe adapter how many probes are attached, and enables and styles up to four
 * probe buttons from that count. If a saved-key file is present, its groups are prefilled into the
 * key boxes. The start button fills the public ProbesInfo with the key, writes or deletes the
 * saved-key file depending on the remember checkbox, and closes. ProbesInfo, probeSelected and
 * FileName stay readable on the instance after that. The key boxes pass focus between each other
 * when four characters are typed, or when an arrow key reaches the edge of a box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using Microsoft.Win32;
using System.IO;


namespace teltaRa
{
    /// <summary>
    /// Interaction logic for AddNewProgrammer.xaml
    /// </summary>
    public partial class AddNewProgrammer : Window
    {
        /// <summary>
        /// Count of attached probes, from 0 to 4, derived from the adapter text in
        /// updataProbeStatus. It decides which buttons are styled as available in
        /// resetProbeSelectIcon, and how many probes the device-family loop connects to.
        /// </summary>
        private int numberOfProbes = 0;
        /// <summary>
        /// Backed directly by the file-name text box, so it returns whatever the dialog or the user
        /// last put there, with no check that the file exists.
        /// </summary>
        public string FileName
        {
            get { return textBlock_FileName.Text; }
            set { textBlock_FileName.Text = value; }
        }
        /// <summary>
        /// Index 0 to 3 stands for probe buttons 1 to 4. Each click handler toggles its own slot,
        /// and the refresh button clears all of them; nothing else here sets them.
        /// </summary>
        public bool[] probeSelected = { false, false, false, false };
        /// <summary>
        /// Set by updataProbeStatus from the probe count alone. A busy probe keeps true here even
        /// though its button is disabled.
        /// </summary>
        public bool[] probeEnabled = { false, false, false, false };

        public Probes_t ProbesInfo;

#region Public Methods
        /// <summary>
        /// mProbeInProcessing must hold at least four entries, or the copy loop throws
        /// IndexOutOfRangeException before the window is usable. Its values are copied element by
        /// element, so later changes to the caller's array do not reach this window.
        /// </summary>
        public AddNewProgrammer(string p1, string p2, string p3, string p4, bool[] mProbeInProcessing)
        {
            InitializeComponent();
            // Allocated before updataProbeStatus runs, because every branch there that has probes
            // reads probeInProcessing to decide which buttons to disable.
            ProbesInfo.probeInProcessing = new bool[4];
            for (int i = 0; i < 4; i++)
            {
                ProbesInfo.probeInProcessing[i] = mProbeInProcessing[i];
            }

#region Probes handling
            // Must follow InitializeComponent, because it sets the icons and IsEnabled of the
            // probe buttons created there.
            updataProbeStatus();
#endregion
            //					//
            // Remember key handler
            //					//
            if (File.Exists("bod.scc"))
            {
                // The box is ticked as soon as the file exists, even if reading it fails below.
                // Start will then rewrite the file with whatever is in the key boxes.
                chkRememberKey.IsChecked = true;
                try
                {
                    // The relative name resolves against the process's current directory, the same
                    // place ButtonStart_Click writes it.
                    StreamReader sr = new StreamReader("bod.scc");

                    // Read 4 first char & remember them
                    string line = sr.ReadLine();                    
                    char[] delimiterChars = { ':' };
                    Console.WriteLine(line);
                    // Expects the line written by ButtonStart_Click, four groups joined by colons,
                    // for example "AB12:CD34:EF56:GH78", which yields four entries. An empty file
                    // makes line null, and fewer than three colons makes an index fail. Either
                    // case throws into the catch below, and any boxes filled before the throw keep
                    // their text.
                    string[] keyList = line.Split(delimiterChars);

                    textBlock_Key1.Text = keyList[0];
                    textBlock_Key2.Text = keyList[1];
                    textBlock_Key3.Text = keyList[2];
                    textBlock_Key4.Text = keyList[3];

                    sr.Close();
                    sr.Dispose();
                }
                catch (Exception ex)
                {
                    // Failure is only written to the console; the window still opens with whatever
                    // keys were filled.
                    Console.WriteLine("Landebex: fail to read keys.\r" + ex.ToString());
                }
            }
        }
        #endregion

        #region Button file selection Handler
        /// <summary>
        /// Only a confirmed dialog changes the file name; cancelling keeps the previous one. The
        /// dialog does not check that the user may read the file.
        /// </summary>
        private void Button_ChooseFile_Click(object sender, RoutedEventArgs e)
        {

            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".credo"; // Default file extension
            // Both the .credo and .credob extensions pass the filter; DefaultExt is appended only
            // when a typed name has no extension.
            dlg.Filter = "Credo documents (.credo; *.credob)|*.credo;*.credob"; // Filter files by extension

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                // Open document
                textBlock_FileName.Text = dlg.FileName;
            }
        }
        #endregion

        #region button start program Handler
        /// <summary>
        /// Start does no validation: empty key boxes, no file, or no selected probe still set
        /// RequestToProgram and close the window.
        /// </summary>
        private void ButtonStart_Click(object sender, RoutedEventArgs e)
        {
            ProbesInfo.RequestToProgram = true;
            // The groups are joined without separators, so "AB12", "CD34", "EF56" and "GH78"
            // become "AB12CD34EF56GH78". The separate p1 to p4 fields keep the group boundaries.
            ProbesInfo.password = textBlock_Key1.Text + textBlock_Key2.Text + textBlock_Key3.Text + textBlock_Key4.Text;
            ProbesInfo.p1 = textBlock_Key1.Text;
            ProbesInfo.p2 = textBlock_Key2.Text;
            ProbesInfo.p3 = textBlock_Key3.Text;
            ProbesInfo.p4 = textBlock_Key4.Text;
            if (chkRememberKey.IsChecked == true)
            {
                ProbesInfo.RememberPassword = true;
                // Overwrites any earlier file. The format matches what the constructor splits on
                // ':', and unlike the read and delete paths there is no catch here, so an I/O
                // error leaves this handler.
                StreamWriter sw = new StreamWriter("bod.scc");
                string text = ProbesInfo.p1 + ":" + ProbesInfo.p2 + ":" + ProbesInfo.p3 + ":" + ProbesInfo.p4;
                sw.WriteLine(text);
                sw.Close();
                sw.Dispose();            
            }
            else
            {
                // Unticking the box removes the saved file, so the next window finds nothing to
                // prefill and leaves the box unticked.
                ProbesInfo.RememberPassword = false;
                if (File.Exists("bod.scc"))
                {
                    try
                    {
                        File.Delete("bod.scc");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Landebex: fail to delete keys.\r" + ex.ToString());
                    }
                }
            }
            // Closing here keeps the ProbesInfo values just set and the current probeSelected
            // flags on the instance.
            Close();
         }
        #endregion

#region Probes handler
        private void ButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The refresh shows every probe unselected, so the selection starts again with it.
            Array.Clear(probeSelected, 0, probeSelected.Length);
            // Queries the adapter again and redraws every available button with its default icon,
            // which matches the selection just cleared.
            updataProbeStatus();
        }

        /// <summary>
        /// Toggles probe 1: a selected probe shows the HoverPress icon, and an unselected one the
        /// default icon. The flag flips before the icon load, so a failed load leaves the flag
        /// changed and only logs the error.
        /// </summary>
        private void Button_Probe1_Click(object sender, RoutedEventArgs e)
        {
            if (probeSelected[0])
            {
                probeSelected[0] = false;
                try
                {
                    string uriString = "/icons/Bt1Def.png";
                    btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            else
            {
                probeSelected[0] = true;
                try
                {
                    string uriString = "/icons/Bt1HoverPress.png";
                    btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
        }
       
        /// <summary>
        /// Same toggle as probe 1, for probeSelected[1] and the second button's icon.
        /// </summary>
        private void ButtonProbe2_Click(object sender, RoutedEventArgs e)
        {
            if (probeSelected[1] == true)
            {
                probeSelected[1] = false;
                try
                {
                    string uriString = "/icons/Bt2Def.png";
                    btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            else
            {
                probeSelected[1] = true;
                try
                {
                    string uriString = "/icons/Bt2HoverPress.png";
                    btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
        }

        
        /// <summary>
        /// Same toggle as probe 1, for probeSelected[2] and the third button's icon.
        /// </summary>
        private void ButtonProbe3_Click(object sender, RoutedEventArgs e)
        {
            if (probeSelected[2] == true)
            {
                probeSelected[2] = false;
                try
                {
                    string uriString = "/icons/Bt3Def.png";
                    btProbe3Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            else
            {
                probeSelected[2] = true;
                try
                {
                    string uriString = "/icons/Bt3HoverPress.png";
                    btProbe3Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Same toggle as probe 1, for probeSelected[3] and the fourth button's icon.
        /// </summary>
        private void ButtonProbe4_Click(object sender, RoutedEventArgs e)
        {
            if (probeSelected[3] == true)
            {
                probeSelected[3] = false;
                try
                {
                    string uriString = "/icons/Bt4Def.png";
                    btProbe4Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            else
            {
                probeSelected[3] = true;
                try
                {
                    string uriString = "/icons/Bt4HoverPress.png";
                    btProbe4Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
        }

        #region Private
        /// <summary>
        /// Paints every icon disabled, then paints the first numberOfProbes icons default. With 2
        /// probes, buttons 1 and 2 show default and 3 and 4 disabled. It does not change IsEnabled
        /// or the selection flags, and a failed load stops the remaining icon updates.
        /// </summary>
        private void resetProbeSelectIcon()
        {
            try
            {
                string uriString = "/icons/Bt1Dis.png";
                btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                uriString = "/icons/Bt2Dis.png";
                btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                uriString = "/icons/Bt3Dis.png";
                btProbe3Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                uriString = "/icons/Bt4Dis.png";
                btProbe4Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));

                if (numberOfProbes > 0)
                {
                    uriString = "/icons/Bt1Def.png";
                    btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                if (numberOfProbes > 1)
                {
                    uriString = "/icons/Bt2Def.png";
                    btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                if (numberOfProbes > 2)
                {
                    uriString = "/icons/Bt3Def.png";
                    btProbe3Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                if (numberOfProbes > 3)
                {
                    uriString = "/icons/Bt4Def.png";
                    btProbe4Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }         
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Picks the probe count by testing the adapter text for "1", "2", "3" and "4" in that
        /// order, so the first digit found wins whatever else the text holds. Text with none of
        /// them falls to zero probes. Each branch sets the count, probeEnabled, IsEnabled and
        /// icons, then disables any probe marked busy.
        /// </summary>
        private void updataProbeStatus()
        {
            const int OFFLINE = 0;
            STLinkAdapter stlink = new STLinkAdapter("");
            string text = "";
            int connectionStatus = OFFLINE;
            // connectionStatus is set to OFFLINE just above, so FindSTLink is always called.
            if (connectionStatus == OFFLINE)
            {
                stlink.FindSTLink(out text);
            }

            // One probe: buttons 2 to 4 are disabled with disabled icons, and button 1 stays
            // usable unless it is busy.
            if (text.Contains("1"))
            {
                numberOfProbes = 1;
                buttonProbe2.IsEnabled = false;
                buttonProbe3.IsEnabled = false;
                buttonProbe4.IsEnabled = false;
                try
                {
                    string uriString;
                    uriString = "/icons/Bt1Def.png";
                    // A busy probe gets the disabled icon and a disabled button, while
                    // probeEnabled still marks it true.
                    if (ProbesInfo.probeInProcessing[0])
                    {
                        uriString = "/icons/Bt1Dis.png";
                        btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        button_Probe1.IsEnabled = false;
                    }
                    else
                    {
                        btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        button_Probe1.IsEnabled = true;
                    }

                    uriString = "/icons/Bt2Dis.png";
                    btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                    uriString = "/icons/Bt3Dis.png";
                    btProbe3Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                    uriString = "/icons/Bt4Dis.png";
                    btProbe4Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));

                    // Set inside the try after the icon loads, so a failed load leaves
                    // probeEnabled as a previous call left it.
                    probeEnabled[0] = true;
                    probeEnabled[1] = false;
                    probeEnabled[2] = false;
                    probeEnabled[3] = false;

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }

            }
            else if (text.Contains("2"))
            {
                // Two probes: the first two buttons are enabled up front, then the try disables
                // whichever of them is busy.
                numberOfProbes = 2;
                probeEnabled[0] = true;
                probeEnabled[1] = true;
                probeEnabled[2] = false;
                probeEnabled[3] = false;

                // These IsEnabled values are provisional; the busy checks below override them per
                // probe.
                button_Probe1.IsEnabled = true;
                buttonProbe2.IsEnabled = true;
                buttonProbe3.IsEnabled = false;
                buttonProbe4.IsEnabled = false;
                try
                {
                    string uriString;
                    uriString = "/icons/Bt1Def.png";
                    if (ProbesInfo.probeInProcessing[0])
                    {
                        uriString = "/icons/Bt1Dis.png";
                        btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        button_Probe1.IsEnabled = false;
                    }
                    else
                    {
                        btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        button_Probe1.IsEnabled = true;
                    }
                    
                    if (ProbesInfo.probeInProcessing[1])
                    {
                        uriString = "/icons/Bt2Dis.png";
                        btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe2.IsEnabled = false;
                    }
                    else
                    {
                        uriString = "/icons/Bt2Def.png";
                        btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe2.IsEnabled = true;
                    }
                    uriString = "/icons/Bt3Dis.png";
                    btProbe3Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                    uriString = "/icons/Bt4Dis.png";
                    btProbe4Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            else if (text.Contains("3"))
            {
                // Three probes: the same pattern as two probes, extended to the third button;
                // button 4 stays disabled.
                numberOfProbes = 3;
                probeEnabled[0] = true;
                probeEnabled[1] = true;
                probeEnabled[2] = true;
                probeEnabled[3] = false;
                button_Probe1.IsEnabled = true;
                buttonProbe2.IsEnabled = true;
                buttonProbe3.IsEnabled = true;
                buttonProbe4.IsEnabled = false;

                try
                {
                    string uriString;
                    uriString = "/icons/Bt1Def.png";
                    if (ProbesInfo.probeInProcessing[0])
                    {
                        uriString = "/icons/Bt1Dis.png";
                        btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        button_Probe1.IsEnabled = false;
                    }
                    else
                    {
                        btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        button_Probe1.IsEnabled = true;
                    }

                    if (ProbesInfo.probeInProcessing[1])
                    {
                        uriString = "/icons/Bt2Dis.png";
                        btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe2.IsEnabled = false;
                    }
                    else
                    {
                        uriString = "/icons/Bt2Def.png";
                        btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe2.IsEnabled = true;
                    }

                    if (ProbesInfo.probeInProcessing[2])
                    {
                        uriString = "/icons/Bt3Dis.png";
                        btProbe3Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe3.IsEnabled = false;
                    }
                    else
                    {
                        uriString = "/icons/Bt3Def.png";
                        btProbe3Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe3.IsEnabled = true;
                    }
                    uriString = "/icons/Bt4Dis.png";
                    btProbe4Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            else if (text.Contains("4"))
            {
                // Four probes: all buttons start enabled, and each busy probe is then disabled
                // individually.
                numberOfProbes = 4;
                probeEnabled[0] = true;
                probeEnabled[1] = true;
                probeEnabled[2] = true;
                probeEnabled[3] = true;
                button_Probe1.IsEnabled = true;
                buttonProbe2.IsEnabled = true;
                buttonProbe3.IsEnabled = true;
                buttonProbe4.IsEnabled = true;
                try
                {
                    string uriString;
                    uriString = "/icons/Bt1Def.png";
                    if (ProbesInfo.probeInProcessing[0])
                    {
                        uriString = "/icons/Bt1Dis.png";
                        btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        button_Probe1.IsEnabled = false;
                    }
                    else
                    {
                        btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        button_Probe1.IsEnabled = true;
                    }

                    if (ProbesInfo.probeInProcessing[1])
                    {
                        uriString = "/icons/Bt2Dis.png";
                        btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe2.IsEnabled = false;
                    }
                    else
                    {
                        uriString = "/icons/Bt2Def.png";
                        btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe2.IsEnabled = true;
                    }

                    if (ProbesInfo.probeInProcessing[2])
                    {
                        uriString = "/icons/Bt3Dis.png";
                        btProbe3Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe3.IsEnabled = false;
                    }
                    else
                    {
                        uriString = "/icons/Bt3Def.png";
                        btProbe3Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe3.IsEnabled = true;
                    }

                    if (ProbesInfo.probeInProcessing[3])
                    {
                        uriString = "/icons/Bt4Dis.png";
                        btProbe4Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe4.IsEnabled = false;
                    }
                    else
                    {
                        uriString = "/icons/Bt4Def.png";
                        btProbe4Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                        buttonProbe4.IsEnabled = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            else
            {
                // No digit matched: every probe is marked unavailable, with disabled buttons and
                // icons.
                numberOfProbes = 0;
                probeEnabled[0] = false;
                probeEnabled[1] = false;
                probeEnabled[2] = false;
                probeEnabled[3] = false;

                button_Probe1.IsEnabled = false;
                buttonProbe2.IsEnabled = false;
                buttonProbe3.IsEnabled = false;
                buttonProbe4.IsEnabled = false;
                try
                {
                    string uriString;
                    uriString = "/icons/Bt1Dis.png";
                    btProbe1Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                    uriString = "/icons/Bt2Dis.png";
                    btProbe2Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                    uriString = "/icons/Bt3Dis.png";
                    btProbe3Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                    uriString = "/icons/Bt4Dis.png";
                    btProbe4Img.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            // update device family
            for (int j = 0; j < numberOfProbes; j++)
            {
                string deviceFamilyString = "NA";
                const int OK = 0;
                // Connects to each found probe by its zero-based index passed as text ("0" to
                // "3"), with a fixed target name. A result of 0 counts as success. The call reuses
                // text as its output, replacing the adapter listing.
                int result = stlink.ConnectToTarget("STM32F769", j.ToString(), out text );
                if (result == OK)
                {
                    // The device family is the text after the "Device family :" label in the
                    // connect output, or "No Target" when no line has that label.
                    deviceFamilyString = parseResultSTring(text);
                }
                else
                {
                    deviceFamilyString = "No Target";
                }
                // Only j equal to 0 leaves the switch with break and reaches the WriteLine. Every
                // other index continues to the next iteration, so only the first probe's family is
                // printed, and the value is stored nowhere.
                switch (j )
                {
                    case 0:
                        break;
                    case 1:
                        continue;
                    case 2:
                        continue;
                    case 3:
                        continue;
                    default:
                        continue;
                }
                Console.WriteLine(deviceFamilyString);
            }
        }

        #endregion
        /// <summary>
        /// Splits the output into non-empty lines, so CR, LF and CRLF all work. It stops at the
        /// first line holding the label; for "  Device family : ABC  " it returns "ABC". Without a
        /// matching line it returns "No Target".
        /// </summary>
        private string parseResultSTring(string inputText)
        {
            char[] delimiters = new char[] { '\r', '\n' };
            string[] result = inputText.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            string value = "No Target";
            foreach (string s in result)
            {
                if (s.Contains("Device family :"))
                {
                    Console.WriteLine(s);
                    // The name is the rest of the line after the label, whatever the spacing
                    // around the colon.
                    value = s.Substring(s.IndexOf("Device family :") + "Device family :".Length).Trim();
                    break;
                }
            }
            return value;
        }
#endregion

#region Selection handler
        private void TextBlock_Key1_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        private void TextBlock_Key1_TextChanged(object sender, TextChangedEventArgs e)
        {
            if((textBlock_Key1.GetLineLength(0) >= 4) && (textBlock_Key1.SelectionStart == 4) )
            {                
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                if (keyboardFocus != null)
                {
                    keyboardFocus.MoveFocus(tRequest);
                }
            }
        }
        

        /// <summary>
        /// Right arrow with the caret at index 4 jumps to the next box. Setting Handled stops the
        /// box from also moving its caret.
        /// </summary>
        private void TextBlock_Key1_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            {
                if (e.Key == Key.Right && (textBlock_Key1.SelectionStart == 4))
                {
                    TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                    UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                    if (keyboardFocus != null)
                    {
                        keyboardFocus.MoveFocus(tRequest);
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// The middle boxes handle both edges: Right at index 4 moves forward, and Left at index 0
        /// moves back.
        /// </summary>
        private void TextBlock_Key2_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            {
                if (e.Key == Key.Right && (textBlock_Key2.SelectionStart == 4))
                {
                    TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                    UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                    if (keyboardFocus != null)
                    {
                        keyboardFocus.MoveFocus(tRequest);
                        e.Handled = true;
                    }
                }
                // Left arrow at the start of the box returns to the previous box in tab order, so
                // the caret can move back through all four groups.
                if (e.Key == Key.Left && (textBlock_Key2.SelectionStart == 0))
                {
                    TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Previous);
                    UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                    if (keyboardFocus != null)
                    {
                        keyboardFocus.MoveFocus(tRequest);
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same auto-advance rule as the first box: four characters with the caret at index 4.
        /// </summary>
        private void TextBlock_Key2_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((textBlock_Key2.GetLineLength(0) >= 4) && (textBlock_Key2.SelectionStart == 4))
            {
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                if (keyboardFocus != null)
                {
                    keyboardFocus.MoveFocus(tRequest);
                }
            }
        }

        /// <summary>
        /// Same auto-advance rule as the first box, moving from the third group to the fourth.
        /// </summary>
        private void TextBlock_Key3_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((textBlock_Key3.GetLineLength(0) >= 4) && (textBlock_Key3.SelectionStart == 4))
            {
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                if (keyboardFocus != null)
                {
                    keyboardFocus.MoveFocus(tRequest);
                }
            }
        }

        private void TextBlock_Key4_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// The last box only moves back; it has no forward jump and no auto-advance.
        /// </summary>
        private void TextBlock_Key4_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left && (textBlock_Key4.SelectionStart == 0))
            {
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Previous);
                UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                if (keyboardFocus != null)
                {
                    keyboardFocus.MoveFocus(tRequest);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Same two-way arrow handling as the second box.
        /// </summary>
        private void TextBlock_Key3_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Right && (textBlock_Key3.SelectionStart == 4))
            {
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                if (keyboardFocus != null)
                {
                    keyboardFocus.MoveFocus(tRequest);
                    e.Handled = true;
                }
            }
            if (e.Key == Key.Left && (textBlock_Key3.SelectionStart == 0))
            {
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Previous);
                UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                if (keyboardFocus != null)
                {
                    keyboardFocus.MoveFocus(tRequest);
                    e.Handled = true;
                }
            }
        }
        #endregion
        /// <summary>
        /// Closes without touching ProbesInfo, unlike ButtonStart_Click, which sets
        /// RequestToProgram to true before closing.
        /// </summary>
        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// DragMove only works while the left mouse button is down, which this handler guarantees;
        /// called at any other time, it throws InvalidOperationException.
        /// </summary>
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        #region Handle buton icons
        /// <summary>
        /// Hover swaps the change-file icon, and MouseLeave restores the default.
        /// </summary>
        private void Button_ChooseFile_MouseEnter(object sender, MouseEventArgs e)
        {
            string uriString = "/icons/BtChangHoverPress.png";
            imgChangeFile.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
        }

        private void Button_ChooseFile_MouseLeave(object sender, MouseEventArgs e)
        {
            string uriString = "/icons/BtChangDef.png";
            imgChangeFile.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
        }

        /// <summary>
        /// Same hover swap for the start button's image.
        /// </summary>
        private void ImgStartProgram_MouseEnter(object sender, MouseEventArgs e)
        {
            string uriString = "/icons/BtStartHoverPress.png";
            imgStartProgram.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
        }

        private void ImgStartProgram_MouseLeave(object sender, MouseEventArgs e)
        {
            string uriString = "/icons/BtStartDef.png";
            imgStartProgram.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
        }

        /// <summary>
        /// Same hover swap for the refresh button's image.
        /// </summary>
        private void ButtonRefresh_MouseEnter(object sender, MouseEventArgs e)
        {
            string uriString = "/icons/BtUpdateDHoverPress.png";
            btRefreshImg.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
        }

        private void ButtonRefresh_MouseLeave(object sender, MouseEventArgs e)
        {
            string uriString = "/icons/BtUpdateDef.png";
            btRefreshImg.Source = new BitmapImage(new Uri(uriString, UriKind.Relative));
        }
        #endregion
    }
}
