using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SerialMon;

/// <summary>A Modbus exception response: the transport worked, the device said no.</summary>
internal class ModbusException : Exception
{
    public readonly byte Code;
    /// <summary>
    /// Only this constructor sets Code. A message-only exception leaves Code at 0.
    /// </summary>
    public ModbusException(byte code) : base(Describe(code)) { Code = code; }
    public ModbusException(string msg) : base(msg) { }

    public static string Describe(byte code) => code switch
    {
        1 => "exception 01: illegal function",
        2 => "exception 02: illegal data address",
        3 => "exception 03: illegal data value",
        4 => "exception 04: slave device failure",
        5 => "exception 05: acknowledge (busy, try later)",
        6 => "exception 06: slave device busy",
        8 => "exception 08: memory parity error",
        10 => "exception 0A: gateway path unavailable",
        11 => "exception 0B: gateway target failed to respond",
        _ => $"exception {code:X2}",
    };
}

internal class ModbusFrame
{
    public DateTime Time;
    public bool Tx;
    public byte[] Bytes;
    public string Note;
}

/// <summary>
/// Carries one Modbus request to a slave and returns its response.
/// PDUs are the same in every framing; the framing supplies the slave
/// address, the length, and the check bytes.
/// </summary>
internal abstract class ModbusTransport : IDisposable
{
    public int TimeoutMs = 1000;
    public Action<ModbusFrame> Trace;

    /// <summary>Send a request PDU and return the response PDU.</summary>
    public abstract byte[] Exchange(byte unit, byte[] pdu);

    public abstract void Dispose();

    protected void Log(bool tx, byte[] bytes, string note)
    {
        // Frames are stamped with local time.
        Trace?.Invoke(new ModbusFrame { Time = DateTime.Now, Tx = tx, Bytes = bytes, Note = note });
    }

    /// <summary>
    /// Length of a response PDU once enough bytes have arrived to say, or null
    /// to keep reading. Shared by the serial framings, where the length is not
    /// declared by the header.
    /// </summary>
    public static int? ResponsePduLength(byte[] pdu, int have)
    {
        if (have < 1) return null;
        byte fn = pdu[0];
        // An exception response is the function code with bit 7 set plus one exception code, 2
        // bytes in all.
        if ((fn & 0x80) != 0) return 2;
        switch (fn)
        {
            case 1: case 2: case 3: case 4: case 0x17:
                if (have < 2) return null;
                // The byte count follows the function code. For example, reading 10 registers
                // reports 20 bytes, giving a 22-byte PDU.
                return 2 + pdu[1];
            case 5: case 6: case 0x0F: case 0x10:
                // Write replies echo function, address and value or quantity: 1 + 2 + 2 = 5 bytes.
                return 5;
            default:
                // No way to find the end of a function we do not know: reading
                // to the deadline would be the only recourse, which is no way
                // to run a bus.
                throw new ModbusException("unsupported function 0x" + fn.ToString("X2") + " in response");
        }
    }
}
