using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// The tests share the working folder and the environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace teltaRa.Tests
{
    /// <summary>
    /// Each test works in a fresh folder with MainWindow's sfiles and tempFiles folders and a bench
    /// for the ST-LINK stand-in: probe 0 (A) and probe 2 (C) with a board, probe 1 (B) without one.
    /// </summary>
    public class ProgrammingTests : IDisposable
    {
        const string Key = "AB12CD34EF56GH78";
        // DE AD BE EF at 0x08000000, as Intel HEX and as a .bin file.
        const string Hex = ":020000040800F2\n:04000000DEADBEEFC4\n:00000001FF\n";
        static readonly byte[] Image = { 0xDE, 0xAD, 0xBE, 0xEF };

        readonly string folder = Path.Combine(Path.GetTempPath(), "firmware-programmer-" + Guid.NewGuid().ToString("N"));
        readonly List<(int probe, int progress, int code, uint checksum)> reports = new List<(int, int, int, uint)>();

        static ProgrammingTests()
        {
            string standIn = typeof(ProgrammingTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "StandInFolder").Value;
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(standIn) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public ProgrammingTests()
        {
            string bench = Path.Combine(folder, "bench");
            Directory.CreateDirectory(bench);
            Directory.CreateDirectory(Path.Combine(folder, "sfiles"));
            Directory.CreateDirectory(Path.Combine(folder, "tempFiles"));
            File.WriteAllText(Path.Combine(bench, "A.txt"), "STM32F76x/F77x");
            File.WriteAllText(Path.Combine(bench, "B.txt"), "");
            File.WriteAllText(Path.Combine(bench, "C.txt"), "STM32F4");
            Environment.SetEnvironmentVariable("STLINK_BENCH", bench);
            Directory.SetCurrentDirectory(folder);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(folder, true);
        }

        void ResultCallback(int probeID, int progress, int resultCode, uint checksum)
        {
            lock (reports)
            {
                reports.Add((probeID, progress, resultCode, checksum));
            }
        }

        (int, int, int, uint) LastReport(int probeID)
        {
            return reports.Last(r => r.probe == probeID);
        }

        /// <summary>
        /// The windows' rule: the first of the digits 1, 2, 3, 4 in the listing text is the count.
        /// </summary>
        static int ProbeCount(string listText)
        {
            for (int n = 1; n <= 4; n++)
            {
                if (listText.Contains(n.ToString()))
                {
                    return n;
                }
            }
            return 0;
        }

        /// <summary>
        /// The dialog path as MainWindow.ButtonAddProgrammer_Click and ProgramBoard join it.
        /// </summary>
        void ProgramFromDialog(string password, string encryptedFile, bool[] probeSelected)
        {
            string fileName = Path.ChangeExtension(encryptedFile, Path.GetExtension(encryptedFile) == ".credob" ? "biq" : "heq");
            fileName = "sfiles/" + Path.GetFileName(fileName);
            List<Thread> threads = new List<Thread>
            {
                new Thread(new ClassAES(password, encryptedFile, probeSelected, ResultCallback).DoDecryption),
                new Thread(new ClassProgramming(fileName, 4, 10, ResultCallback, probeSelected).SliceFile),
            };
            for (int i = 0; i < 4; i++)
            {
                if (probeSelected[i])
                {
                    threads.Add(new Thread(new ClassProgramming(fileName, i, 10, ResultCallback, new bool[4]).ThreadProc));
                }
            }
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
        }

        [Theory]
        [InlineData("fw.hex", "fw.credo", "sfiles/fw.heq")]
        [InlineData("fw.bin", "fw.credob", "sfiles/fw.biq")]
        public void EncryptedFirmwareIsProgrammedOnEachSelectedProbe(string plain, string encrypted, string decrypted)
        {
            if (plain.EndsWith(".hex"))
            {
                File.WriteAllText(plain, Hex);
            }
            else
            {
                File.WriteAllBytes(plain, Image);
            }
            Assert.Equal(encrypted, new ClassAES(Key, plain).DoEncryption());
            Assert.NotEqual(File.ReadAllBytes(plain), File.ReadAllBytes(encrypted).Skip(32));

            ProgramFromDialog(Key, encrypted, new[] { true, false, true, false });

            uint checksum = (uint)File.ReadAllBytes(plain).Sum(b => b);
            Assert.Equal((0, 100, 0, checksum), LastReport(0));
            Assert.Equal((2, 100, 0, checksum), LastReport(2));
            Assert.DoesNotContain(reports, r => r.probe == 1);
            Assert.Equal(Image, File.ReadAllBytes("bench/A.flash"));
            Assert.Equal(Image, File.ReadAllBytes("bench/C.flash"));
            Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(decrypted));
            // The plain copies handed to the utility are deleted.
            Assert.Empty(Directory.GetFiles(".", "m*"));
        }

        [Fact]
        public void BurnProgramsEveryProbeFoundFromItsOwnCopy()
        {
            // The '...' button's copies, made here for probes 0 and 1 only.
            File.WriteAllBytes("tempFiles/m0.bin", Image);
            File.WriteAllBytes("tempFiles/m1.bin", Image);
            string listText;
            new STLinkAdapter("").FindSTLink(out listText);
            int numberOfProbe = ProbeCount(listText);
            Assert.Equal(3, numberOfProbe);

            List<Thread> threads = new List<Thread>();
            for (int i = 0; i < numberOfProbe; i++)
            {
                threads.Add(new Thread(new ClassProgramming("/firmware/fw.bin", i, 0, ResultCallback, new bool[4]).ThreadProcHexOnly));
            }
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());

            Assert.Equal((0, 100, 0, (uint)Image.Sum(b => b)), LastReport(0));
            Assert.Equal(Image, File.ReadAllBytes("bench/A.flash"));
            Assert.True(File.Exists("tempFiles/m0.bin"));
            // Probe 1 has no board and probe 2 no copy: both end below 100 with an error.
            Assert.Equal((1, 10, 1, 0u), LastReport(1));
            Assert.Equal((2, 2, 1, 0u), LastReport(2));
            Assert.False(File.Exists("bench/C.flash"));
        }

        [Fact]
        public void ProbeListingAndTargetReportReadAsTheWindowsReadThem()
        {
            STLinkAdapter mSTLink = new STLinkAdapter("");
            string text;
            Assert.Equal(0, mSTLink.ConnectToTarget("STM32F769", "0", out text));
            // parseResultSTring: the rest of the "Device family :" line after the label, trimmed.
            string line = text.Split('\r', '\n').First(l => l.Contains("Device family :"));
            Assert.Equal("STM32F76x/F77x", line.Substring(line.IndexOf("Device family :") + "Device family :".Length).Trim());
            Assert.NotEqual(0, mSTLink.ConnectToTarget("STM32F769", "1", out text));
            Assert.NotEqual(0, mSTLink.ConnectToTarget("STM32F769", "3", out text));

            foreach (string entry in Directory.GetFiles("bench"))
            {
                File.Delete(entry);
            }
            Assert.Equal(0, mSTLink.FindSTLink(out text));
            Assert.Equal(0, ProbeCount(text));
        }

        [Fact]
        public void UtilityThatCannotBeStartedGivesNoProbesAndNoException()
        {
            STLinkAdapter mSTLink = new STLinkAdapter(Path.Combine(folder, "missing", "ST-LINK_CLI"));
            string text;
            string filePath;
            Assert.NotEqual(0, mSTLink.FindSTLink(out text));
            Assert.Equal(0, ProbeCount(text));
            Assert.NotEqual(0, mSTLink.ConnectToTarget("STM32F769", "0", out text));
            Assert.Contains("could not be run", text);
            File.WriteAllBytes("tempFiles/m0.biq", Image);
            Assert.NotEqual(0, mSTLink.ProgramTarget("0", "tempFiles/m0.biq", 0x08000000, out text, out filePath));
            Assert.Equal("m0.bin", filePath);
        }

        [Fact]
        public void KeysThatDoNotFitAreRefused()
        {
            File.WriteAllBytes("fw.bin", Image);
            // The Encrypt window's form throws, and writes nothing.
            Assert.Throws<ArgumentException>(() => new ClassAES("AB12CD34EF56GH7", "fw.bin").DoEncryption());
            Assert.False(File.Exists("fw.credob"));

            new ClassAES(Key, "fw.bin").DoEncryption();
            // What an earlier run left behind must not be programmed in this run's place.
            File.WriteAllBytes("sfiles/fw.biq", Image);
            File.WriteAllBytes("tempFiles/m0.biq", Image);

            ProgramFromDialog("AB12CD34EF56GH79", "fw.credob", new[] { true, false, false, false });

            Assert.Contains((0, 2, 2, 0u), reports);
            Assert.DoesNotContain(reports, r => r.progress == 100);
            Assert.False(File.Exists("bench/A.flash"));
        }

        [Fact]
        public void EachRunWaitsForItsOwnSignals()
        {
            File.WriteAllBytes("fw.bin", Image);
            new ClassAES(Key, "fw.bin").DoEncryption();
            bool[] first = { true, false, false, false };
            ClassAES firstDecryption = new ClassAES(Key, "fw.credob", first, ResultCallback);
            ClassProgramming firstSlice = new ClassProgramming("sfiles/fw.biq", 4, 10, ResultCallback, first);
            ClassProgramming firstProbe = new ClassProgramming("sfiles/fw.biq", 0, 10, ResultCallback, new bool[4]);
            firstDecryption.DoDecryption();
            // A second run starts after the first one's decryption has signalled, and its own
            // decryption never ends. Its probe has a copy left from before.
            new ClassAES(Key, "fw.credob", new[] { false, false, true, false }, ResultCallback);
            ClassProgramming secondProbe = new ClassProgramming("sfiles/fw.biq", 2, 1, ResultCallback, new bool[4]);
            File.WriteAllBytes("tempFiles/m2.biq", Image);

            Thread[] threads = { new Thread(firstSlice.SliceFile), new Thread(firstProbe.ThreadProc) };
            foreach (Thread t in threads)
            {
                t.Start();
            }
            foreach (Thread t in threads)
            {
                t.Join();
            }
            Assert.Equal((0, 100, 0, (uint)Image.Sum(b => b)), LastReport(0));

            // The first run's signals are all set now; the second run still times out.
            secondProbe.ThreadProc();
            Assert.Equal((2, 2, 1, 0u), LastReport(2));
            Assert.False(File.Exists("bench/C.flash"));
        }
    }
}
