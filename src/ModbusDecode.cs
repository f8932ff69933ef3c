using System.Globalization;

namespace SerialMon;

// Registers are 16 bits. A 32-bit value is two of them, and which one comes
// first is down to whoever made the device.
internal static class ModbusDecode
{
    /// <summary>
    /// Only 32-bit types take two registers.
    /// </summary>
    public static int Width(ModbusType t) => t == ModbusType.U32 || t == ModbusType.S32 || t == ModbusType.F32 ? 2 : 1;

    // build a 32-bit value from two registers. ABCD = high word first (big-endian)
    public static uint Combine(ushort hi, ushort lo, WordOrder order)
    {
        // a and b are the bytes of the first register, c and d of the second. With 0x1234, 0x5678:
        // ABCD gives 0x12345678, CDAB 0x56781234, BADC 0x34127856, DCBA 0x78563412.
        byte a = (byte)(hi >> 8), b = (byte)hi, c = (byte)(lo >> 8), d = (byte)lo;
        switch (order)
        {
            case WordOrder.CDAB: return ((uint)c << 24) | ((uint)d << 16) | ((uint)a << 8) | b;
            case WordOrder.BADC: return ((uint)b << 24) | ((uint)a << 16) | ((uint)d << 8) | c;
            case WordOrder.DCBA: return ((uint)d << 24) | ((uint)c << 16) | ((uint)b << 8) | a;
            default: return ((uint)a << 24) | ((uint)b << 16) | ((uint)c << 8) | d;
        }
    }

    // the numeric value starting at register i
    public static double Value(ushort[] regs, int i, ModbusType t, WordOrder order)
    {
        switch (t)
        {
            case ModbusType.S16: return (short)regs[i];
            // The 32-bit types read regs[i + 1], so i must not be the last index.
            case ModbusType.U32: return Combine(regs[i], regs[i + 1], order);
            case ModbusType.S32: return (int)Combine(regs[i], regs[i + 1], order);
            // The 32 bits are reinterpreted as an IEEE 754 single, not converted.
            case ModbusType.F32: return BitConverter.Int32BitsToSingle((int)Combine(regs[i], regs[i + 1], order));
            default: return regs[i];                                  // U16, and the value the chart plots for Hex/Bin
        }
    }

    // what to show in the data grid
    public static string Text(ushort[] regs, int i, ModbusType t, WordOrder order, double scale)
    {
        if (t == ModbusType.Hex) return "0x" + regs[i].ToString("X4");
        if (t == ModbusType.Bin) return Convert.ToString(regs[i], 2).PadLeft(16, '0');
        double v = Value(regs, i, t, order) * scale;
        // G7 keeps floats and scaled values to 7 significant digits; the invariant culture always
        // uses a dot.
        return t == ModbusType.F32 || scale != 1 ? v.ToString("G7", CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture);
    }

    // bytes as space-separated hex
    public static string Hex(byte[] b) => b == null ? "" : BitConverter.ToString(b).Replace('-', ' ');
}
