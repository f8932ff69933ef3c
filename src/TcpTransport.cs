using System.Net.Sockets;

namespace SerialMon;

// Modbus TCP: MBAP header with a transaction id. No CRC - TCP checks the data.
internal class TcpTransport : ModbusTransport
{
    readonly TcpClient client;
    readonly NetworkStream stream;
    ushort transaction;

    public TcpTransport(string host, int port, int timeoutMs) : base()
    {
        TimeoutMs = timeoutMs;
        client = new TcpClient { NoDelay = true };
        var connect = client.ConnectAsync(host, port);
        // Wait at least 2 s to connect even when the reply timeout is shorter. The wait handle, unlike
        // Wait, does not throw when the connect fails, so a refusal reaches the IsFaulted message.
        if (!((IAsyncResult)connect).AsyncWaitHandle.WaitOne(Math.Max(timeoutMs, 2000))) { client.Dispose(); throw new ModbusException("could not connect to " + host + ":" + port + " (timeout)"); }
        if (connect.IsFaulted) { client.Dispose(); throw new ModbusException("could not connect to " + host + ":" + port + ": " + connect.Exception!.GetBaseException().Message); }
        stream = client.GetStream();
    }

    void ReadExact(byte[] b, int off, int n)
    {
        stream.ReadTimeout = TimeoutMs;
        while (n > 0)
        {
            int r;
            try { r = stream.Read(b, off, n); }
            catch (IOException) { throw new ModbusException("timeout - no reply"); }
            // Zero bytes read means the peer closed the connection.
            if (r <= 0) throw new ModbusException("connection closed by the device");
            off += r; n -= r;
        }
    }

    public override byte[] Exchange(byte unit, byte[] pdu)
    {
        // The id wraps from 65535 to 0 because it is a ushort.
        ushort tid = ++transaction;
        var req = new byte[7 + pdu.Length];
        req[0] = (byte)(tid >> 8); req[1] = (byte)tid;       // transaction id
        // Bytes 2-3, the protocol id, stay 0.
        req[4] = (byte)((pdu.Length + 1) >> 8); req[5] = (byte)(pdu.Length + 1);  // length: unit + pdu
        req[6] = unit;
        Buffer.BlockCopy(pdu, 0, req, 7, pdu.Length);
        while (client.Available > 0) stream.ReadByte();      // drain stale data
        stream.Write(req, 0, req.Length);
        Log(true, req, null);

        while (true)
        {
            var head = new byte[7];
            ReadExact(head, 0, 7);
            int len = (head[4] << 8) | head[5];
            // The length counts the unit byte plus the PDU: at least unit and function code, and
            // 260 at most.
            if (len < 2 || len > 260) throw new ModbusException("bad MBAP length " + len);
            var rest = new byte[len - 1];
            ReadExact(rest, 0, rest.Length);
            var whole = new byte[7 + rest.Length];
            Buffer.BlockCopy(head, 0, whole, 0, 7); Buffer.BlockCopy(rest, 0, whole, 7, rest.Length);
            ushort rtid = (ushort)((head[0] << 8) | head[1]);
            // A reply to an older request is skipped and reading continues; each read gets the
            // full TimeoutMs again.
            if (rtid != tid) { Log(false, whole, "stale transaction " + rtid); continue; }  // drop, read the next one
            Log(false, whole, null);
            // The unit byte is head[6], so rest starts at the function code.
            return rest;
        }
    }

    public override void Dispose()
    {
        try { stream.Dispose(); } catch { }
        try { client.Dispose(); } catch { }
    }
}
