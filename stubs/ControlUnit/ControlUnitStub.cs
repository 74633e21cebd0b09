// Stand-in for the GPR control unit, a device reached over TCP. It listens on 127.0.0.1 (port 23
// unless one is given) and speaks the protocol as the acquisition program reads it: frames of
// RxSamples*4 bytes without pause, "W" answered with the unit's 7-byte name, "T <bits>" tunes
// it (answered with one byte on units that synchronise), "P1"/"P0" switch the transmitter.
// Every frame is computed from the commands received: the pulse delay moves the first arrival,
// the time range moves the reflections, a wheel counter steps and a battery voltage is reported.
//   mono ControlUnit.exe [port] [--type SINGLE1|DOUBLE1|DOUBLE2|DOUBLE9|DUAL_10|PYTHON3]
//                        [--battery VOLTS] [--wheel COUNTS_PER_FRAME] [--backward]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class ControlUnitStub
{
    public string Name = "SINGLE1";
    public double BatteryVolts = 12.5;
    public int WheelStep = 2;
    public bool Backward;
    public int Samples = 512, TimeRange = 50, PulseDelay = 512;
    public bool Transmitting;
    public readonly List<string> Received = new List<string>();
    private readonly Queue<string> pending = new Queue<string>();
    private TcpListener listener;
    private volatile bool stopped;
    private readonly Random rnd = new Random(1);
    private int wheel, frameNo;

    public static void Main(string[] args)
    {
        ControlUnitStub u = new ControlUnitStub();
        int port = 23;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--type") u.Name = args[++i];
            else if (args[i] == "--battery") u.BatteryVolts = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
            else if (args[i] == "--wheel") u.WheelStep = int.Parse(args[++i]);
            else if (args[i] == "--backward") u.Backward = true;
            else port = int.Parse(args[i]);
        }
        u.Start(port);
        Console.WriteLine("Control unit " + u.Name + " listening on 127.0.0.1:" + port);
        Thread.Sleep(Timeout.Infinite);
    }

    private int Type { get { return Name.StartsWith("DOUBLE9") || Name.StartsWith("DUAL") ? 4 : Name.StartsWith("PYTHON") ? 8 : 0; } }

    public void Start(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Thread t = new Thread(Serve);
        t.IsBackground = true;
        t.Start();
    }

    public void Stop()
    {
        stopped = true;
        listener.Stop();
    }

    private void Serve()
    {
        while (!stopped)
        {
            try
            {
                using (TcpClient c = listener.AcceptTcpClient())
                    Session(c.GetStream());
            }
            catch (Exception) { }
        }
    }

    private void Session(NetworkStream s)
    {
        Thread reader = new Thread(delegate () { ReadCommands(s); });
        reader.IsBackground = true;
        reader.Start();
        Stopwatch clock = Stopwatch.StartNew();
        int rate = Type == 4 ? 80 : 56, sent = 0;
        Transmitting = false;
        while (!stopped)
        {
            lock (pending)
                while (pending.Count > 0) Answer(s, pending.Dequeue());
            byte[] f = Frame();
            s.Write(f, 0, f.Length);
            frameNo++;
            long wait = ++sent * 1000L / rate - clock.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
        }
    }

    private void ReadCommands(NetworkStream s)
    {
        StringBuilder sb = new StringBuilder();
        int b;
        try
        {
            while ((b = s.ReadByte()) >= 0)
            {
                if (b != '\n') { sb.Append((char)b); continue; }
                lock (pending) { pending.Enqueue(sb.ToString().Trim()); }
                lock (Received) { Received.Add(sb.ToString().Trim()); }
                Console.WriteLine("<- " + sb.ToString().Trim());
                sb.Length = 0;
            }
        }
        catch (IOException) { }
    }

    // Called between frames, so a reply follows the frame that was being sent.
    private void Answer(NetworkStream s, string cmd)
    {
        byte[] sync = { 0, 127, 0, 127 };
        if (cmd == "W")
        {
            s.Write(sync, 0, 4);
            byte[] id = Encoding.ASCII.GetBytes(Name.PadRight(7).Substring(0, 7));
            s.Write(id, 0, 7);
        }
        else if (cmd == "P1" || cmd == "P0")
            Transmitting = cmd == "P1";
        else if (cmd.StartsWith("T ") && cmd.Length >= 34)
        {
            string b = cmd.Substring(2);
            bool zero = b.Trim('0') == "";
            // The all-zero tune that follows "W" resets the unit; only synchronising units answer it.
            if (Type == 4 || (Type == 8 && !zero))
            {
                s.Write(sync, 0, 4);
                s.WriteByte(1);
            }
            Transmitting = b[0] == '0' && !zero;
            if (zero) return;
            TimeRange = new int[] { 50, 100, 200, 300, 500, 800, 1200, 2000 }[Bits(b, 2, 3)];
            Samples = new int[] { 128, 256, 512, 1024 }[Bits(b, 5, 2)];
            PulseDelay = Bits(b, 22, 10);
        }
    }

    // A field of the tune command, least significant bit first.
    private static int Bits(string b, int from, int count)
    {
        int v = 0;
        for (int i = 0; i < count; i++)
            if (b[from + i] == '1') v |= 1 << i;
        return v;
    }

    private byte[] Frame()
    {
        int rx = Samples, my = rx - (rx >> 4);
        int spaceCenter = my + (rx - my) / 2, spaceQuart = rx - (rx >> 6);
        int[] d = new int[rx];
        // More pulse delay makes the first arrival come earlier: sample 10 at a delay of 300.
        double first = 10 + (300 - PulseDelay) * rx / 1024.0;
        double depth = 15 + 10 * Math.Abs(Math.Sin(frameNo / 300.0));
        for (int i = 0; i < my; i++)
        {
            double v = rnd.Next(-30, 31);
            if (Transmitting)
            {
                v += Wavelet(i - first, 14000);
                // Reflections at fixed two-way times in ns, so they move with the time range.
                foreach (double ns in new double[] { 8, depth, 35 })
                    v += Wavelet(i - first - ns / TimeRange * my, 3000);
            }
            d[i] = (int)v;
        }
        d[my + 4] = (int)(BatteryVolts / 12.91 * 12718);
        wheel = (wheel + WheelStep) % 255;
        d[spaceCenter + 1] = wheel << 8;
        if (Backward)
        {
            if (Type == 4) d[spaceQuart + 1] = 32; else d[rx - 1] = 1 << 8;
        }
        byte[] f = new byte[rx * 4];
        for (int i = 0; i < rx; i++)
        {
            f[2 * i] = (byte)(d[i] >> 8);
            f[2 * i + 1] = (byte)d[i];
        }
        // The data must never hold the reply marker 0,127,0,127.
        for (int i = 0; i < f.Length; i++)
            if (f[i] == 127) f[i] = 126;
        return f;
    }

    private static double Wavelet(double t, double a)
    {
        return t < 0 || t > 24 ? 0 : a * Math.Sin(Math.PI * t / 4) * Math.Exp(-t / 6);
    }
}
