// Stand-in for the ST-LINK command-line utility (ST-LINK_CLI). The probes, their boards and the real
// utility are a device and its host program that can't be had here, so this console program answers
// just the commands that STLinkAdapter sends:
//   -List                                   lists the connected probes
//   -c ID=<n> SWD                           connects probe n to its board
//   -c ID=<n> SWD -P <file> <address> -V    programs a .hex or .bin file and verifies it
// It works on a bench read from the folder named by the environment variable STLINK_BENCH: one file
// <serial>.txt per connected probe (IDs 0, 1, ... in name order) holding the device family of its
// board, or empty for a probe with no board. Programming writes that probe's flash, from 0x08000000 up
// with erased bytes as 0xFF, into <serial>.flash, and -V reads it back.

const uint FlashBase = 0x08000000;

try
{
    string bench = Environment.GetEnvironmentVariable("STLINK_BENCH") ?? "";
    string[] probes = Directory.Exists(bench) ? Directory.GetFiles(bench, "*.txt") : new string[0];
    Array.Sort(probes, StringComparer.Ordinal);
    List<string> options = args.ToList();

    if (options.Contains("-List"))
    {
        if (probes.Length == 0)
        {
            Console.WriteLine("No ST-LINK detected!");
        }
        for (int i = 0; i < probes.Length; i++)
        {
            Console.WriteLine("===== ST-LINK Probe " + i + " :");
            Console.WriteLine("ST-LINK SN : " + Path.GetFileNameWithoutExtension(probes[i]));
        }
        return 0;
    }

    int c = options.IndexOf("-c");
    int id = -1;
    if (c < 0 || c + 1 >= options.Count || !options[c + 1].StartsWith("ID=") || !int.TryParse(options[c + 1].Substring(3), out id) || id < 0 || id >= probes.Length)
    {
        return Fail("Unable to connect to ST-LINK!");
    }
    string family = File.ReadAllText(probes[id]).Trim();
    if (family == "")
    {
        return Fail("No target connected");
    }
    Console.WriteLine("ST-LINK SN : " + Path.GetFileNameWithoutExtension(probes[id]));
    Console.WriteLine("Connected via SWD.");
    Console.WriteLine("Device family :" + family);

    int p = options.IndexOf("-P");
    if (p < 0)
    {
        return 0;
    }
    string file = options[p + 1];
    uint address = p + 2 < options.Count && options[p + 2].StartsWith("0x") ? Convert.ToUInt32(options[p + 2], 16) : FlashBase;
    Dictionary<uint, byte> image = new Dictionary<uint, byte>();
    switch (Path.GetExtension(file).ToLowerInvariant())
    {
        case ".hex":
            ReadHex(file, image);
            break;
        case ".bin":
            byte[] bytes = File.ReadAllBytes(file);
            for (int i = 0; i < bytes.Length; i++)
            {
                image[address + (uint)i] = bytes[i];
            }
            break;
        default:
            return Fail("File format not supported: " + file);
    }
    if (image.Count > 0 && image.Keys.Min() < FlashBase)
    {
        return Fail("Address out of flash memory: 0x" + image.Keys.Min().ToString("X8"));
    }

    byte[] flash = new byte[image.Count == 0 ? 0 : image.Keys.Max() - FlashBase + 1];
    Array.Fill(flash, (byte)0xFF);
    foreach (KeyValuePair<uint, byte> cell in image)
    {
        flash[cell.Key - FlashBase] = cell.Value;
    }
    string flashFile = Path.ChangeExtension(probes[id], ".flash");
    File.WriteAllBytes(flashFile, flash);
    Console.WriteLine("Flash memory programmed: " + image.Count + " bytes.");

    if (options.Contains("-V"))
    {
        byte[] readBack = File.ReadAllBytes(flashFile);
        foreach (KeyValuePair<uint, byte> cell in image)
        {
            if (readBack[cell.Key - FlashBase] != cell.Value)
            {
                return Fail("Verification...FAILED at 0x" + cell.Key.ToString("X8"));
            }
        }
        Console.WriteLine("Verification...OK");
    }
    return 0;
}
catch (Exception ex)
{
    return Fail(ex.Message);
}

static int Fail(string message)
{
    Console.WriteLine("Error: " + message);
    return 1;
}

// Reads Intel HEX records into image: data (00), end of file (01), extended segment address (02)
// and extended linear address (04); start address records are passed over.
static void ReadHex(string file, Dictionary<uint, byte> image)
{
    uint upper = 0;
    foreach (string raw in File.ReadAllLines(file))
    {
        string line = raw.Trim();
        if (line == "")
        {
            continue;
        }
        byte[] record = line.StartsWith(":") ? Convert.FromHexString(line.Substring(1)) : throw new FormatException("Not an Intel HEX record: " + line);
        byte sum = 0;
        foreach (byte b in record)
        {
            sum += b;
        }
        if (record.Length < 5 || record.Length != record[0] + 5 || sum != 0)
        {
            throw new FormatException("Bad Intel HEX record: " + line);
        }
        uint offset = (uint)(record[1] << 8 | record[2]);
        switch (record[3])
        {
            case 0:
                for (int i = 0; i < record[0]; i++)
                {
                    image[upper + offset + (uint)i] = record[4 + i];
                }
                break;
            case 1:
                return;
            case 2:
                upper = (uint)(record[4] << 8 | record[5]) << 4;
                break;
            case 4:
                upper = (uint)(record[4] << 8 | record[5]) << 16;
                break;
        }
    }
}
