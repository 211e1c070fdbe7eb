// Stand-in for the BT1100 battery tester on its USB serial port (a device: not rebuilt). It speaks
// only what the program's Command class sends and reads, and holds real state: its records, its
// mode and the image it was flashed with. A socat pseudo-terminal pair links COM<n> in the working
// folder, which the program opens, to the tester's own end; its PnP entity file in
// $PNP_ENTITY_FOLDER shows it to the System.Management stand-in.
using System.Diagnostics;
using System.IO.Ports;
using System.Text;

namespace BT1100Tester;

public sealed class Tester : IDisposable
{
    public const string Version = "1.0.0";
    const int PageSize = 4096;

    readonly string comName;
    readonly string ownEnd;
    readonly string pnpFile;
    readonly string? imageFile;
    readonly Process? socat;
    readonly SerialPort? port;
    readonly List<byte> buffer = new();
    readonly List<byte> image = new();
    int pagesLeft;
    string checksum = "";
    volatile bool stopped;

    public List<string> Records { get; }
    public bool InBootloader { get; private set; }
    /// <summary>A device whose flash writes fail: every page is answered with er@.</summary>
    public bool FailFlash { get; set; }
    public byte[]? FlashedImage { get; private set; }
    /// <summary>The count it announces before its records; their number when null.</summary>
    public string? Count { get; set; }

    public Tester(string comName, IEnumerable<string> records, bool dfu = false, string? imageFile = null)
    {
        this.comName = comName;
        ownEnd = comName + ".tester";
        this.imageFile = imageFile;
        Records = records.ToList();
        string folder = Environment.GetEnvironmentVariable("PNP_ENTITY_FOLDER") ?? throw new InvalidOperationException("PNP_ENTITY_FOLDER is not set");
        Directory.CreateDirectory(folder);
        pnpFile = Path.Combine(folder, comName + ".txt");
        if (dfu)
        {
            WritePnp(@"USB\VID_0483&PID_DF11\BT1100", "STM32 BOOTLOADER");
            return;
        }

        socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={comName} pty,raw,echo=0,link={ownEnd}") { UseShellExecute = false });
        for (int i = 0; i < 100 && !(File.Exists(comName) && File.Exists(ownEnd)); i++)
        {
            Thread.Sleep(50);
        }
        port = new SerialPort(ownEnd, 115200);
        port.Open();
        new Thread(Read) { IsBackground = true }.Start();
        WritePnp(@"USB\VID_0483&PID_5740\BT1100", $"USB Serial Device ({comName})");
    }

    void WritePnp(string deviceId, string name)
    {
        // Written aside and moved in, so the WMI stand-in never reads half a file.
        string temp = Path.GetTempFileName();
        File.WriteAllText(temp, $"DeviceID={deviceId}\nCaption={name}\nName={name}\n");
        File.Move(temp, pnpFile, true);
    }

    void Send(string text) => port!.Write(text);

    void Read()
    {
        byte[] chunk = new byte[PageSize];
        try
        {
            while (true)
            {
                int count = port!.BaseStream.Read(chunk, 0, chunk.Length);
                buffer.AddRange(chunk.Take(count));
                if (InBootloader)
                {
                    Bootloader();
                }
                else
                {
                    Normal();
                }
            }
        }
        catch (Exception) when (stopped)
        {
        }
    }

    void Normal()
    {
        int end;
        while (!InBootloader && (end = buffer.IndexOf((byte)'\r')) >= 0)
        {
            string command = Encoding.ASCII.GetString(buffer.GetRange(0, end).ToArray());
            buffer.RemoveRange(0, end + 1);
            switch (command)
            {
                case "zf":
                    Send($"BT1100_TY_{Version}\r");
                    break;
                case "r^":
                    // The records follow the count in a few pieces, as a real transfer arrives.
                    Send($"c:{Count ?? Records.Count.ToString()}\r");
                    foreach (string[] piece in Records.Chunk(2))
                    {
                        Thread.Sleep(50);
                        Send(string.Concat(piece.Select(record => record + "\r")));
                    }
                    break;
                case "call":
                    Records.Clear();
                    Send("ok\r");
                    break;
                case "d^":
                    InBootloader = true;
                    WritePnp(@"USB\VID_1CBE&PID_0002\BT1100", $"BT1100 Bootloader ({comName})");
                    break;
            }
        }
        if (InBootloader)
        {
            Bootloader();
        }
    }

    void Bootloader()
    {
        while (InBootloader && buffer.Count > 0)
        {
            if (pagesLeft > 0)
            {
                if (buffer.Count < PageSize)
                {
                    return;
                }
                image.AddRange(buffer.GetRange(0, PageSize));
                buffer.RemoveRange(0, PageSize);
                pagesLeft = FailFlash ? 0 : pagesLeft - 1;
                Send(FailFlash ? "er@" : pagesLeft > 0 ? "rs@" : EndFlash());
            }
            else if (buffer[0] == 'z')
            {
                buffer.RemoveAt(0);
                Send("ok@");
            }
            else
            {
                // rf,<start address>,<length, hex>,<checksum, 8 hex digits>@
                int end = buffer.IndexOf((byte)'@');
                if (end < 0)
                {
                    return;
                }
                string[] request = Encoding.ASCII.GetString(buffer.GetRange(0, end).ToArray()).Split(',');
                buffer.RemoveRange(0, end + 1);
                int length = request[0] == "rf" && request.Length == 4 ? Convert.ToInt32(request[2], 16) : 0;
                pagesLeft = length > 0 && length % PageSize == 0 ? length / PageSize : 0;
                checksum = pagesLeft > 0 ? request[3] : "";
                image.Clear();
                Send(pagesLeft > 0 ? "rf@" : "er@");
            }
        }
    }

    /// <summary>
    /// The image is kept when the XOR of its 4-byte words, bytes reversed, is the checksum sent.
    /// </summary>
    string EndFlash()
    {
        byte[] xor = new byte[4];
        for (int i = 0; i < image.Count; i++)
        {
            xor[i % 4] ^= image[i];
        }
        Array.Reverse(xor);
        if (Convert.ToHexString(xor) != checksum)
        {
            return "er@";
        }
        FlashedImage = image.ToArray();
        if (imageFile != null)
        {
            File.WriteAllBytes(imageFile, FlashedImage);
        }
        InBootloader = false;
        WritePnp(@"USB\VID_0483&PID_5740\BT1100", $"USB Serial Device ({comName})");
        return "rs@";
    }

    public void Dispose()
    {
        stopped = true;
        File.Delete(pnpFile);
        port?.Close();
        if (socat != null)
        {
            socat.Kill();
            socat.WaitForExit();
            File.Delete(comName);
            File.Delete(ownEnd);
        }
    }
}
