/*
 * Runs an in-memory Modbus TCP device on loopback. The constructor starts listening and a
 * background accept thread, which gives each connection its own thread. Serve reads one MBAP frame
 * at a time, passes the PDU to Handle and writes back the reply under the request's header. All
 * connections share the four public arrays, which the test code can also read and set.
 */
using System.Net;
using System.Net.Sockets;

namespace SerialMon;

// A small Modbus TCP device for the self-test: holds 1000 entries per table and
// answers the read and write client function codes.
internal class ModbusTestSlave : IDisposable
{
    readonly TcpListener listener;
    volatile bool stop;
    /// <summary>
    /// Reads the bound port, so passing 0 to the constructor lets the OS pick one and the test can
    /// learn it here.
    /// </summary>
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public readonly bool[] Coils = new bool[1000], Inputs = new bool[1000];
    public readonly ushort[] Holding = new ushort[1000], InputRegs = new ushort[1000];

    public ModbusTestSlave(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true, Name = "modbus-slave" }.Start();
    }

    void Accept()
    {
        while (!stop)
        {
            TcpClient c;
            // Dispose stops the listener, which makes the blocking accept throw and ends this
            // loop.
            try { c = listener.AcceptTcpClient(); } catch { break; }
            new Thread(() => Serve(c)) { IsBackground = true }.Start();
        }
    }

    void Serve(TcpClient c)
    {
        using (c)
        using (var n = c.GetStream())
        {
            var head = new byte[7];
            while (!stop)
            {
                if (!Read(n, head, 7)) return;
                // The MBAP length field counts the unit byte plus the PDU, so the PDU is one byte
                // shorter.
                var pdu = new byte[((head[4] << 8) | head[5]) - 1];
                if (!Read(n, pdu, pdu.Length)) return;
                var reply = Handle(pdu);
                var rsp = new byte[7 + reply.Length];
                Buffer.BlockCopy(head, 0, rsp, 0, 4);                          // transaction id + protocol
                // The reply's length field also counts the unit byte, which is copied from the
                // request.
                rsp[4] = (byte)((reply.Length + 1) >> 8); rsp[5] = (byte)(reply.Length + 1);
                rsp[6] = head[6];
                Buffer.BlockCopy(reply, 0, rsp, 7, reply.Length);
                n.Write(rsp, 0, rsp.Length);
            }
        }
    }

    static bool Read(Stream s, byte[] b, int n)
    {
        int off = 0;
        while (off < n)
        {
            int r = s.Read(b, off, n - off);
            // Returns false when the peer closes before n bytes arrive, and Serve then drops the
            // connection.
            if (r <= 0) return false;
            off += r;
        }
        return true;
    }

    public byte[] Handle(byte[] pdu)
    {
        byte fn = pdu[0];
        // For functions 5 and 6 the second word is the value to write, not a count.
        int addr = (pdu[1] << 8) | pdu[2], count = (pdu[3] << 8) | pdu[4];
        Func<byte, byte[]> err = code => new[] { (byte)(fn | 0x80), code };
        switch (fn)
        {
            case 1: case 2:
            {
                var bits = fn == 1 ? Coils : Inputs;
                // A range past the end of the table gets exception code 2, and an unknown function
                // gets code 1.
                if (addr + count > bits.Length) return err(2);
                var r = new byte[2 + (count + 7) / 8];
                r[0] = fn; r[1] = (byte)((count + 7) / 8);
                // Reading 10 coils gives a 4-byte reply with byte count 2, bits LSB-first.
                for (int i = 0; i < count; i++) if (bits[addr + i]) r[2 + i / 8] |= (byte)(1 << (i % 8));
                return r;
            }
            case 3: case 4:
            {
                var regs = fn == 3 ? Holding : InputRegs;
                if (addr + count > regs.Length) return err(2);
                var r = new byte[2 + count * 2];
                r[0] = fn; r[1] = (byte)(count * 2);
                for (int i = 0; i < count; i++) { r[2 + i * 2] = (byte)(regs[addr + i] >> 8); r[3 + i * 2] = (byte)regs[addr + i]; }
                return r;
            }
            // Only 0xFF00 switches a coil on, and any other value switches it off. Single writes
            // echo the request PDU.
            case 5: if (addr >= Coils.Length) return err(2); Coils[addr] = count == 0xff00; return (byte[])pdu.Clone();
            case 6: if (addr >= Holding.Length) return err(2); Holding[addr] = (ushort)count; return (byte[])pdu.Clone();
            case 15:
                if (addr + count > Coils.Length) return err(2);
                for (int i = 0; i < count; i++) Coils[addr + i] = (pdu[6 + i / 8] & (1 << (i % 8))) != 0;
                return new byte[] { 15, pdu[1], pdu[2], pdu[3], pdu[4] };
            case 16:
                if (addr + count > Holding.Length) return err(2);
                for (int i = 0; i < count; i++) Holding[addr + i] = (ushort)((pdu[6 + i * 2] << 8) | pdu[7 + i * 2]);
                return new byte[] { 16, pdu[1], pdu[2], pdu[3], pdu[4] };
            default: return err(1);
        }
    }

    public void Dispose()
    {
        // Serve threads see stop only after finishing a request, so a connection blocked in Read
        // stays open until its peer closes.
        stop = true;
        try { listener.Stop(); } catch { }
    }
}
