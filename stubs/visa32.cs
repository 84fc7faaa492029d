// Stand-in for the VISA library's C# wrapper (visa32), which no package registry serves.
// It carries only the members that evdeNex calls and does the real work over TCP:
// TCPIP[n]::host::port::SOCKET opens that port; TCPIP[n]::host[::instN]::INSTR opens the
// instrument's raw SCPI port 5025 on that host; any other resource (GPIB, ...) is not found.
// Reads time out after VISA's default 2 s with VISA's timeout status.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

public static class visa32
{
    public const int VI_SUCCESS = 0;
    public const int VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E);
    public const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);
    public const int VI_ERROR_TMO = unchecked((int)0xBFFF0015);
    public const int VI_ERROR_IO = unchecked((int)0xBFFF003E);
    public const int VI_ERROR_INV_FMT = unchecked((int)0xBFFF003F);

    const int Timeout = 2000;
    // A reply is taken as ended (VISA's END) when no more bytes follow within this time.
    const int EndGap = 50;
    const int DefaultRM = 1;

    static readonly Dictionary<int, TcpClient> sessions = new Dictionary<int, TcpClient>();
    static int nextSession = 100;

    public static int viOpenDefaultRM(out int sesn)
    {
        sesn = DefaultRM;
        return VI_SUCCESS;
    }

    public static int viOpen(int sesn, string viDesc, int mode, int timeout, out int vi)
    {
        vi = 0;
        if (sesn != DefaultRM)
            return VI_ERROR_INV_OBJECT;
        Match m = Regex.Match(viDesc ?? "", @"^TCPIP\d*::([^:]+)::(?:(\d+)::SOCKET|(?:inst\d+::)?INSTR)$", RegexOptions.IgnoreCase);
        if (!m.Success)
            return VI_ERROR_RSRC_NFOUND;
        int port = m.Groups[2].Success ? Int32.Parse(m.Groups[2].Value) : 5025;
        TcpClient client = new TcpClient();
        try
        {
            client.Connect(m.Groups[1].Value, port);
        }
        catch (SocketException)
        {
            client.Close();
            return VI_ERROR_RSRC_NFOUND;
        }
        client.NoDelay = true;
        client.ReceiveTimeout = Timeout;
        lock (sessions)
        {
            vi = nextSession++;
            sessions[vi] = client;
        }
        return VI_SUCCESS;
    }

    public static int viClose(int vi)
    {
        if (vi == DefaultRM)
            return VI_SUCCESS;
        TcpClient client;
        lock (sessions)
        {
            if (!sessions.TryGetValue(vi, out client))
                return VI_ERROR_INV_OBJECT;
            sessions.Remove(vi);
        }
        client.Close();
        return VI_SUCCESS;
    }

    // The format is written as text; "%%" stands for a percent sign.
    public static int viPrintf(int vi, string writeFmt)
    {
        return Send(vi, Encoding.ASCII.GetBytes(writeFmt.Replace("%%", "%")));
    }

    // "%*y": the first count bytes of the array, sent as binary; "%*ly" counts 32-bit units, so
    // it takes four times as many bytes (past the end of a shorter array, which throws here).
    public static int viPrintf(int vi, string writeFmt, int count, byte[] arg)
    {
        if (writeFmt != "%*y" && writeFmt != "%*ly")
            return VI_ERROR_INV_FMT;
        byte[] data = new byte[writeFmt == "%*ly" ? count * 4 : count];
        Array.Copy(arg, data, data.Length);
        return Send(vi, data);
    }

    // "%t" or "%<n>t": reads up to and including the line end (at most n characters).
    public static int viScanf(int vi, string readFmt, StringBuilder arg)
    {
        Match m = Regex.Match(readFmt, @"^%(\d*)t$");
        if (!m.Success)
            return VI_ERROR_INV_FMT;
        int max = m.Groups[1].Value.Length > 0 ? Int32.Parse(m.Groups[1].Value) : Int32.MaxValue;
        arg.Length = 0;
        TcpClient client;
        int status = GetSession(vi, out client);
        if (status < 0)
            return status;
        while (arg.Length < max)
        {
            int b = ReadByte(client, Timeout);
            if (b < 0)
                return b == -1 ? VI_ERROR_TMO : VI_ERROR_IO;
            arg.Append((char)b);
            if (b == '\n')
                break;
        }
        return VI_SUCCESS;
    }

    // "%#y": raw bytes, at most count of them; stops early where the reply ends, and sets count
    // to the number read.
    public static int viScanf(int vi, string readFmt, ref int count, byte[] arg)
    {
        if (readFmt != "%#y")
            return VI_ERROR_INV_FMT;
        TcpClient client;
        int status = GetSession(vi, out client);
        int max = Math.Min(count, arg.Length);
        count = 0;
        if (status < 0)
            return status;
        while (count < max)
        {
            int b = ReadByte(client, count == 0 ? Timeout : EndGap);
            if (b == -1 && count > 0)
                break;
            if (b < 0)
                return b == -1 ? VI_ERROR_TMO : VI_ERROR_IO;
            arg[count++] = (byte)b;
        }
        return VI_SUCCESS;
    }

    static int GetSession(int vi, out TcpClient client)
    {
        lock (sessions)
        {
            return sessions.TryGetValue(vi, out client) ? VI_SUCCESS : VI_ERROR_INV_OBJECT;
        }
    }

    static int Send(int vi, byte[] data)
    {
        TcpClient client;
        int status = GetSession(vi, out client);
        if (status < 0)
            return status;
        try
        {
            client.GetStream().Write(data, 0, data.Length);
        }
        catch (IOException)
        {
            return VI_ERROR_IO;
        }
        return VI_SUCCESS;
    }

    // One byte, or -1 when none comes within the wait, or -2 when the connection is gone.
    static int ReadByte(TcpClient client, int wait)
    {
        try
        {
            if (client.Available == 0 && !client.Client.Poll(wait * 1000, SelectMode.SelectRead))
                return -1;
            int b = client.GetStream().ReadByte();
            return b < 0 ? -2 : b;
        }
        catch (IOException)
        {
            return -2;
        }
    }
}
