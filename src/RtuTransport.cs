using System.Diagnostics;
using System.IO.Ports;

namespace SerialMon;

// Modbus RTU: PDU with a unit address and CRC-16 on the serial line. There is
// no length in the frame, so the reply is delimited by what its function code
// and byte count say it holds.
internal class RtuTransport : ModbusTransport
{
    readonly SerialPort port;
    readonly bool ownsPort;
    public RtuTransport(SerialPort port, bool ownsPort) { this.port = port; this.ownsPort = ownsPort; }

    /// <summary>
    /// CRC-16 as used by Modbus RTU: start at 0xFFFF, shift right and XOR the reflected polynomial
    /// 0xA001 on each carried-out 1 bit.
    /// </summary>
    public static ushort Crc16(byte[] b, int off, int len)
    {
        ushort crc = 0xffff;
        for (int i = off; i < off + len; i++)
        {
            crc ^= b[i];
            for (int j = 0; j < 8; j++) crc = (ushort)(((crc & 1) != 0) ? (crc >> 1) ^ 0xa001 : crc >> 1);
        }
        return crc;
    }

    public static byte[] Frame(byte unit, byte[] pdu)
    {
        byte[] f = new byte[pdu.Length + 3];
        f[0] = unit;
        Buffer.BlockCopy(pdu, 0, f, 1, pdu.Length);
        ushort crc = Crc16(f, 0, f.Length - 2);
        // The CRC goes on the wire low byte first, the reverse of the big-endian words inside the
        // PDU.
        f[f.Length - 2] = (byte)crc; f[f.Length - 1] = (byte)(crc >> 8);
        return f;
    }

    int InterFrameMs()
    {   // 3.5 character times; above 19200 baud a fixed 2 ms gap
        // 11 bits per character. At 9600 baud that is 11000/9600 = 1.146 ms, times 3.5 = 4.01,
        // rounded up to 5 ms.
        double t = 1000.0 * 11 / port.BaudRate;
        return port.BaudRate <= 19200 ? (int)Math.Ceiling(t * 3.5) : 2;
    }

    public override byte[] Exchange(byte unit, byte[] pdu)
    {
        // Drop leftovers from an earlier late or partial reply so they are not taken as the start
        // of this one.
        port.DiscardInBuffer();
        Thread.Sleep(InterFrameMs());   // honour the inter-frame gap
        byte[] req = Frame(unit, pdu);
        port.Write(req, 0, req.Length);
        Log(true, req, null);
        // Callers get null for unit 0 and must not parse it.
        if (unit == 0) return null;     // broadcast: no reply expected

        var buf = new List<byte>(260);
        var sw = Stopwatch.StartNew();
        // A short per-byte timeout lets the loop re-check the overall TimeoutMs about every 20 ms.
        port.ReadTimeout = 20;
        while (true)                    // read until the reply's expected length is in
        {
            if (sw.ElapsedMilliseconds > TimeoutMs)
            {
                if (buf.Count > 0) Log(false, buf.ToArray(), "incomplete");
                throw new ModbusException(buf.Count == 0 ? "timeout - no reply from unit " + unit : "timeout - reply incomplete (" + buf.Count + " bytes)");
            }
            int c;
            try { c = port.ReadByte(); }
            catch (TimeoutException) { continue; }
            if (c < 0) continue;
            if (buf.Count == 0 && c != unit) continue;   // resync: drop noise before our unit byte
            buf.Add((byte)c);

            // once the function code (and byte count) give the length, stop
            // as soon as that many bytes plus unit and CRC are in
            if (buf.Count >= 2)
            {
                // The length is worked out from the PDU without the unit byte; a null length means
                // read on.
                byte[] tail = buf.GetRange(1, buf.Count - 1).ToArray();
                int? len = ResponsePduLength(tail, tail.Length);
                if (len != null && buf.Count >= len.Value + 3) break;
            }
        }

        // Only the bytes the function code accounts for are kept as the reply.
        byte[] reply = buf.GetRange(0, ResponsePduLength(buf.GetRange(1, buf.Count - 1).ToArray(), buf.Count - 1)!.Value + 3).ToArray();

        ushort calc = Crc16(reply, 0, reply.Length - 2);
        // Received CRC is low byte first, matching Frame.
        ushort got = (ushort)(reply[reply.Length - 2] | (reply[reply.Length - 1] << 8));
        if (calc != got) { Log(false, reply, "bad CRC"); throw new ModbusException("CRC error in reply (got " + got.ToString("X4") + ", expected " + calc.ToString("X4") + ")"); }
        Log(false, reply, null);

        // Strip the unit byte and the two CRC bytes; the caller gets function code first.
        var pdu2 = new byte[reply.Length - 3];
        Buffer.BlockCopy(reply, 1, pdu2, 0, pdu2.Length);
        return pdu2;
    }

    public override void Dispose()
    {
        // A port handed in without ownership stays open for its owner.
        if (!ownsPort) return;
        try { port.Close(); } catch { }
        try { port.Dispose(); } catch { }
    }
}
