/*
 * Builds Modbus request PDUs for coils, discrete inputs and registers, sends each through the
 * transport's Exchange with a unit id, and unpacks the reply PDU. Each public method checks its
 * count locally. Check then turns exception replies and mismatched function codes into
 * ModbusException. Bits are decoded LSB-first and registers high byte first.
 */
namespace SerialMon;

// Client function codes (Modbus spec). PDUs are raw bytes; RTU/TCP wrap them.
internal static class ModbusMaster
{
    // request PDU: function code + address + a count or data
    static byte[] Pdu(byte fn, params ushort[] words)
    {
        // Each word goes out high byte first, so Pdu(3, 100, 2) gives 03 00 64 00 02.
        var p = new byte[1 + words.Length * 2];
        p[0] = fn;
        for (int i = 0; i < words.Length; i++) { p[1 + i * 2] = (byte)(words[i] >> 8); p[2 + i * 2] = (byte)words[i]; }
        return p;
    }

    // exception reply -> throw; wrong reply code -> protocol error
    static byte[] Check(byte[] resp, byte fn)
    {
        if (resp == null) return null;          // broadcast
        // An exception reply carries the function code with its top bit set (0x83 for function 3)
        // and the exception code in its second byte.
        if (resp[0] == (fn | 0x80)) throw new ModbusException(resp[1]);
        if (resp[0] != fn) throw new ModbusException("reply has function 0x" + resp[0].ToString("X2") + ", expected 0x" + fn.ToString("X2"));
        return resp;
    }

    public static bool[] ReadBits(ModbusTransport t, byte unit, ModbusTable table, ushort start, ushort count)
    {
        if (count < 1 || count > 2000) throw new ModbusException("coil/input count must be 1-2000");
        // The table's numeric value is sent as the function code, so it has to match a read
        // function.
        byte fn = (byte)table;
        var resp = Check(t.Exchange(unit, Pdu(fn, start, count)), fn);
        // resp[1] is the byte count, and bits pack eight per byte. So 10 coils need (10+7)/8 = 2
        // bytes, and coil 9 is bit 1 of resp[3].
        if (resp[1] < (count + 7) / 8) throw new ModbusException("reply too short");
        var bits = new bool[count];
        for (int i = 0; i < count; i++) bits[i] = (resp[2 + i / 8] & (1 << (i % 8))) != 0;
        return bits;
    }

    public static ushort[] ReadRegisters(ModbusTransport t, byte unit, ModbusTable table, ushort start, ushort count)
    {
        if (count < 1 || count > 125) throw new ModbusException("register count must be 1-125");
        byte fn = (byte)table;
        var resp = Check(t.Exchange(unit, Pdu(fn, start, count)), fn);
        // Each register takes two bytes, so three registers need a byte count of exactly 6.
        if (resp[1] != count * 2) throw new ModbusException("reply has " + (resp[1] / 2) + " registers, asked for " + count);
        var regs = new ushort[count];
        for (int i = 0; i < count; i++) regs[i] = (ushort)((resp[2 + i * 2] << 8) | resp[3 + i * 2]);
        return regs;
    }

    public static void WriteCoil(ModbusTransport t, byte unit, ushort addr, bool on)
        => Check(t.Exchange(unit, Pdu(5, addr, on ? (ushort)0xff00 : (ushort)0x0000)), 5);

    public static void WriteRegister(ModbusTransport t, byte unit, ushort addr, ushort value)
        => Check(t.Exchange(unit, Pdu(6, addr, value)), 6);

    public static void WriteRegisters(ModbusTransport t, byte unit, ushort addr, ushort[] values)
    {
        if (values.Length < 1 || values.Length > 123) throw new ModbusException("write 1-123 registers at a time");
        var p = new byte[6 + values.Length * 2];
        p[0] = 16; p[1] = (byte)(addr >> 8); p[2] = (byte)addr;
        // The header holds the function, start address, register count and byte count. Two values
        // give a 10-byte PDU with byte count 4.
        p[3] = (byte)(values.Length >> 8); p[4] = (byte)values.Length; p[5] = (byte)(values.Length * 2);
        for (int i = 0; i < values.Length; i++) { p[6 + i * 2] = (byte)(values[i] >> 8); p[7 + i * 2] = (byte)values[i]; }
        Check(t.Exchange(unit, p), 16);
    }

    public static void WriteCoils(ModbusTransport t, byte unit, ushort addr, bool[] values)
    {
        if (values.Length < 1 || values.Length > 1968) throw new ModbusException("write 1-1968 coils at a time");
        int bytes = (values.Length + 7) / 8;
        var p = new byte[6 + bytes];
        p[0] = 15; p[1] = (byte)(addr >> 8); p[2] = (byte)addr;
        p[3] = (byte)(values.Length >> 8); p[4] = (byte)values.Length; p[5] = (byte)bytes;
        for (int i = 0; i < values.Length; i++)
            if (values[i]) p[6 + i / 8] |= (byte)(1 << (i % 8));
        Check(t.Exchange(unit, p), 15);
    }
}
