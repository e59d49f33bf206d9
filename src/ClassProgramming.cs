using System;
using System.IO;
using System.Threading;

namespace teltaRa
{
    /// <summary>
    /// How a worker thread reports to MainWindow.ResultCallback: the probe, the progress in
    /// percent, the result code (0 for success) and the checksum of what was programmed.
    /// </summary>
    public delegate void ProgrammingThreadCallback(int probeID, int progress, int resultCode, uint checksum);

    /// <summary>
    /// MainWindow's slot for one probe's worker thread. A struct, so the slots of the array can be
    /// used without creating them.
    /// </summary>
    public struct ProgrammingThread_t
    {
        public bool Working;
        public bool StopButtonPressed;
        public Thread t;
    }

    /// <summary>
    /// The worker side of programming. On the dialog path the decrypted file is copied once per
    /// selected probe (SliceFile), then each probe programs its own copy (ThreadProc). Burn
    /// programs the copies that the '...' button made (ThreadProcHexOnly).
    /// </summary>
    public class ClassProgramming
    {
        /// <summary>
        /// The signals of the newest run of the dialog path. ClassAES starts a run with a fresh pair
        /// and every ClassProgramming built after it keeps that pair, so a signal left set by an
        /// earlier run can neither release this run nor be reset away from it.
        /// </summary>
        static ManualResetEvent waitEventDecryption = new ManualResetEvent(false);
        static ManualResetEvent waitEventFileSlice = new ManualResetEvent(false);

        private ManualResetEvent decryptionDone;
        private ManualResetEvent fileSliceDone;
        private string fileName;
        private int probeID;
        private int seconds;
        private ProgrammingThreadCallback callback;
        private bool[] probeSelected;

        /// <summary>
        /// seconds is how long a thread waits for the step before it.
        /// </summary>
        public ClassProgramming(string fileName, int probeID, int seconds, ProgrammingThreadCallback callback, bool[] probeSelected)
        {
            this.fileName = fileName;
            this.probeID = probeID;
            this.seconds = seconds;
            this.callback = callback;
            this.probeSelected = probeSelected;
            decryptionDone = waitEventDecryption;
            fileSliceDone = waitEventFileSlice;
        }

        /// <summary>
        /// Starts a new run and returns the event that its decryption sets.
        /// </summary>
        public static ManualResetEvent StartRun()
        {
            waitEventDecryption = new ManualResetEvent(false);
            waitEventFileSlice = new ManualResetEvent(false);
            return waitEventDecryption;
        }

        /// <summary>
        /// Waits for decryption, then gives each selected probe its own copy of the decrypted file,
        /// tempFiles/m0 to m3 with the same extension, and signals that slicing is done.
        /// </summary>
        public void SliceFile()
        {
            if (!decryptionDone.WaitOne(seconds * 1000))
            {
                Console.WriteLine("File slice: decryption did not end in time.");
                return;
            }
            for (int i = 0; i < 4; i++)
                if (probeSelected[i])
                {
                    string copy = "tempFiles/m" + i.ToString() + Path.GetExtension(fileName);
                    try
                    {
                        // A copy left by an earlier run is removed first, so a failed decryption
                        // leaves this probe with no file rather than an old one.
                        File.Delete(copy);
                        File.Copy(fileName, copy);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                }
            Console.WriteLine("File slice done!");
            fileSliceDone.Set();
        }

        /// <summary>
        /// Waits for slicing, then programs this probe's copy. The plain copy handed to the utility
        /// is deleted afterwards, so no decrypted firmware is left beside the program.
        /// </summary>
        public void ThreadProc()
        {
            if (!fileSliceDone.WaitOne(seconds * 1000))
            {
                Console.WriteLine("Probe " + probeID.ToString() + ": file slice did not end in time.");
                callback(probeID, 2, 1, 0);
                return;
            }
            ProgramCopy("tempFiles/m" + probeID.ToString() + Path.GetExtension(fileName), true);
        }

        /// <summary>
        /// Programs the copy that the '...' button made for this probe, without waiting. The copy is
        /// kept for the next Burn.
        /// </summary>
        public void ThreadProcHexOnly()
        {
            string extension = Path.GetExtension(fileName) == ".hex" ? ".hex" : ".bin";
            ProgramCopy("tempFiles/m" + probeID.ToString() + extension, false);
        }

        private void ProgramCopy(string source, bool deleteCopy)
        {
            if (!File.Exists(source))
            {
                Console.WriteLine("Probe " + probeID.ToString() + ": no file " + source);
                callback(probeID, 2, 1, 0);
                return;
            }
            callback(probeID, 10, 0, 0);
            STLinkAdapter mSTLink = new STLinkAdapter("");
            string text;
            if (mSTLink.ConnectToTarget("STM32F769", probeID.ToString(), out text) != 0)
            {
                Console.WriteLine(text);
                callback(probeID, 10, 1, 0);
                return;
            }
            callback(probeID, 30, 0, 0);
            string filePath;
            int result = mSTLink.ProgramTarget(probeID.ToString(), source, 0x08000000, out text, out filePath);
            Console.WriteLine(text);
            uint checksum = 0;
            if (result == 0)
            {
                foreach (byte b in File.ReadAllBytes(filePath))
                {
                    checksum += b;
                }
            }
            if (deleteCopy)
            {
                File.Delete(filePath);
            }
            callback(probeID, 100, result, checksum);
        }
    }
}
