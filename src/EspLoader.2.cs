/*
 * Drives an ESP32-family ROM bootloader over a SerialPort and sorts flash image files by their
 * bytes. Connect pulses the reset lines until a SYNC is answered, then Detect fills ChipName,
 * ImageChipId, Revision, BootloaderOffset and the extra-word flag, which PrepareFlash, ChangeBaud
 * and WriteFlash all read afterwards. Every command goes out through Command as one SLIP frame,
 * and its reply is matched by opcode; Check adds the status test on top. The static members
 * (Sniff, ImageChipOf, RequiredOffset and the name and offset tables) work on file bytes alone and
 * need no port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SerialMon;

/// <summary>A caught ROM error: the port worked, the chip or file says no.</summary>
internal class EspException : Exception
{
    public EspException(string message) : base(message) { }
}

/// <summary>
/// Talks to an ESP32 ROM bootloader over a serial port.
///
/// This is the wire protocol, implemented by hand: SLIP framing, the sync
/// dance that gets past the auto-download circuit, just enough of the chip's
/// memory map to switch off its watchdogs under USB-JTAG, and a zlib loop that
/// can be stopped between packets.
/// </summary>
internal class EspLoader
{
    /// <summary>
    /// Each opcode goes in byte 1 of the request, and a reply is only accepted when its byte 1
    /// echoes the same value.
    /// </summary>
    private const byte SYNC = 0x08, WRITE_REG = 0x09, READ_REG = 0x0A, SPI_SET_PARAMS = 0x0B,
        SPI_ATTACH = 0x0D, CHANGE_BAUDRATE = 0x0F, FLASH_DEFL_BEGIN = 0x10,
        FLASH_DEFL_DATA = 0x11, SPI_FLASH_MD5 = 0x13, GET_SECURITY_INFO = 0x14;

    /// <summary>
    /// Each FLASH_DEFL_DATA packet carries at most 1024 compressed bytes, and the erase size is
    /// rounded up to a multiple of it, so an image of 3000 bytes erases 3072.
    /// </summary>
    private const int FlashWriteSize = 0x400;

    /// <summary>CHIP_DETECT_MAGIC_REG_ADDR: read at connect on a chip that
    /// predates GET_SECURITY_INFO.</summary>
    private const uint ChipDetectMagicReg = 0x40001000u;

    /// <summary>The magic value the original ESP32 reports in that register.</summary>
    private const uint Esp32Magic = 0x00F01D83u;

    /// <summary>The SYNC payload: 07 07 12 20 followed by 32 bytes of 0x55.</summary>
    private static readonly byte[] SyncPacket =
    {
        0x07, 0x07, 0x12, 0x20,
        0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55,
        0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55,
        0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55,
        0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55,
    };

    public readonly SerialPort Port;
    private readonly Action<string> log;
    private readonly Func<bool> cancelled;

    /// <summary>
    /// Together with the fields below, this is set by Detect; Revision stays -1 when it cannot be
    /// read, and Describe then leaves the version out.
    /// </summary>
    public string ChipName;              // "ESP32-C6"
    public int ImageChipId = -1;          // the chip id images store
    public int Revision = -1;             // hundreds form: v3.01 is 301
    public bool UsbJtag;
    public uint BootloaderOffset;
    private bool encryptFlag; // every chip but the ESP32 wants an extra word after the offset

    public EspLoader(SerialPort port, bool usbJtag, Action<string> log, Func<bool> cancelled)
    {
        Port = port;
        UsbJtag = usbJtag;
        this.log = log;
        this.cancelled = cancelled;
    }

    /// <summary>
    /// Cancellation is checked only between sync attempts and between flash packets, so a command
    /// already sent runs to its reply or its timeout first.
    /// </summary>
    private void CheckCancel()
    {
        if (cancelled()) throw new OperationCanceledException();
    }

    // -------------------------------------------------- SLIP framing

    private void WriteSlip(byte[] pkt)
    {
        // C0 opens and closes the frame; inside it, C0 becomes DB DC and DB becomes DB DD, so a
        // packet 01 C0 02 goes out as C0 01 DB DC 02 C0.
        var m = new MemoryStream(pkt.Length + 16);
        m.WriteByte(0xC0);
        foreach (byte b in pkt)
        {
            if (b == 0xC0) { m.WriteByte(0xDB); m.WriteByte(0xDC); }
            else if (b == 0xDB) { m.WriteByte(0xDB); m.WriteByte(0xDD); }
            else m.WriteByte(b);
        }
        m.WriteByte(0xC0);
        // GetBuffer returns the whole backing array, which can be longer than what was written, so
        // Length bounds the write.
        Port.Write(m.GetBuffer(), 0, (int)m.Length);
    }

    /// <summary>Read one SLIP frame, or null on timeout.</summary>
    private byte[] ReadFrame(int timeoutMs)
    {
        // The timeout covers the whole frame, not each byte: each ReadByte gets only what is left,
        // so with 100 ms allowed and 60 ms used, the next read may wait 40 ms.
        long deadline = Environment.TickCount + timeoutMs;
        // Bytes before the first C0 are console chatter and are skipped.
        var data = new List<byte>(64);
        bool inFrame = false, escape = false;

        while (true)
        {
            int left = (int)(deadline - Environment.TickCount);
            if (left <= 0) return null;
            // Math.Max keeps ReadTimeout at least 1 ms, because a value of zero or below is not a
            // usable wait.
            Port.ReadTimeout = Math.Max(1, left);
            int b;
            try { b = Port.ReadByte(); }
            catch (TimeoutException) { return null; }
            if (b < 0) return null;

            // Outside a frame, everything up to the next C0 is thrown away.
            if (!inFrame) { if (b == 0xC0) inFrame = true; continue; }
            if (b == 0xC0)
            {
                // Two C0 bytes in a row are an end and a start sharing one delimiter, so the empty
                // frame between them is skipped rather than returned.
                if (data.Count == 0) continue;
                return data.ToArray();
            }
            if (escape)
            {
                // After DB, DC gives C0 and DD gives DB, and any other byte is kept as it came.
                data.Add(b == 0xDC ? (byte)0xC0 : b == 0xDD ? (byte)0xDB : (byte)b);
                escape = false;
            }
            else if (b == 0xDB) escape = true;
            else data.Add((byte)b);
        }
    }

    /// <summary>
    /// Value is the 32-bit word at reply bytes 4 to 7, where READ_REG puts the register contents;
    /// Data is the payload, which ends in the status bytes.
    /// </summary>
    private class Response { public uint Value; public byte[] Data; }

    /// <summary>Send one command, return when its answer arrives or the time runs out.</summary>
    private Response Command(byte op, byte[] data, uint checksum, int timeoutMs)
    {
        // The header is direction 0x00, the opcode, a little-endian 16-bit length and a 32-bit
        // checksum, then the data; the 36-byte SYNC payload gives 00 08 24 00 00 00 00 00.
        var pkt = new byte[8 + data.Length];
        pkt[0] = 0x00; pkt[1] = op;
        pkt[2] = (byte)data.Length; pkt[3] = (byte)(data.Length >> 8);
        PutU32(pkt, 4, checksum);
        Buffer.BlockCopy(data, 0, pkt, 8, data.Length);
        WriteSlip(pkt);

        // Frames for other opcodes, such as leftover SYNC answers, are skipped for up to 100
        // frames, and each read gets the full timeout again, so the total wait can exceed
        // timeoutMs.
        for (int tries = 0; tries < 100; tries++)
        {
            var frame = ReadFrame(timeoutMs);
            // This is a TimeoutException rather than an EspException, so TrySync and Detect can
            // catch silence apart from a refusal.
            if (frame == null) throw new TimeoutException("Timed out waiting for a reply to command 0x" + op.ToString("X2"));
            if (frame.Length < 8 || frame[0] != 0x01 || frame[1] != op) continue; // not ours, keep reading
            int size = frame[2] | (frame[3] << 8);
            // If the declared size is larger than what arrived, the payload is cut to the bytes
            // actually present.
            var payload = new byte[Math.Min(size, frame.Length - 8)];
            Buffer.BlockCopy(frame, 8, payload, 0, payload.Length);
            return new Response { Value = BitConverter.ToUInt32(frame, 4), Data = payload };
        }
        throw new EspException("No valid reply to command 0x" + op.ToString("X2"));
    }

    /// <summary>Send a command and insist on a zero status word.</summary>
    private Response Check(byte op, byte[] data, uint checksum, int timeoutMs, int respLen = 0)
    {
        var r = Command(op, data, checksum, timeoutMs);
        // The status pair follows respLen bytes of answer when the reply is long enough, and
        // otherwise sits at byte 0: for GET_SECURITY_INFO with respLen 20, a 22-byte reply reads
        // status at 20, while a 2-byte refusal reads it at 0.
        int at = r.Data.Length >= respLen + 2 ? respLen : 0;
        if (r.Data.Length < 2) throw new EspException("Short reply to command 0x" + op.ToString("X2"));
        // Byte 0 of the pair is the failure flag and byte 1 is the error code that RomError puts
        // into words.
        if (r.Data[at] != 0) throw new EspException(RomError(op, r.Data[at + 1]));
        // A reply that reports success but carries too little answer data still fails.
        if (r.Data.Length < respLen + 2) throw new EspException("Unexpected reply length to command 0x" + op.ToString("X2"));
        return r;
    }

    /// <summary>The ROM's reasons for each command it refuses.</summary>
    private static string RomError(byte op, byte code)
    {
        string what = code switch
        {
            0x05 => "received message is invalid",
            0x06 => "failed to act on received message",
            0x07 => "invalid CRC in message",
            0x08 => "flash write error",
            0x09 => "flash read error",
            0x0A => "flash read length error",
            0x0B => "deflate error",
            _ => "error 0x" + code.ToString("X2"),
        };
        return "Bootloader refused command 0x" + op.ToString("X2") + ": " + what;
    }

    /// <summary>
    /// Little-endian: 0x12345678 is stored as 78 56 34 12.
    /// </summary>
    private static void PutU32(byte[] b, int at, uint v)
    {
        b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24);
    }

    /// <summary>
    /// For example, U32s(1, 2) gives 01 00 00 00 02 00 00 00.
    /// </summary>
    private static byte[] U32s(params uint[] values)
    {
        var b = new byte[values.Length * 4];
        for (int i = 0; i < values.Length; i++) PutU32(b, i * 4, values[i]);
        return b;
    }

    /// <summary>The XOR checksum the ROM expects on each flash data packet.</summary>
    private static uint Checksum(byte[] data, int offset, int count)
    {
        // Starts from 0xEF and XORs in each byte, so the data 01 02 gives 0xEC; callers pass only
        // the compressed bytes, not the 16-byte packet header.
        uint s = 0xEF;
        for (int i = 0; i < count; i++) s ^= data[offset + i];
        return s;
    }

    private static int TimeoutPerMb(double secondsPerMb, long size)
    {
        // Scales by bytes at secondsPerMb per 1,000,000 bytes, with a 3 s floor: erasing 4,194,304
        // bytes at 40 gives 167,772 ms, while 65,536 bytes gives 2,621 ms, which is raised to
        // 3000.
        return (int)Math.Max(3000, secondsPerMb * 1000.0 * size / 1000000.0);
    }

    public uint ReadReg(uint addr)
    {
        // READ_REG returns the register in the status word Value, not in the payload.
        return Check(READ_REG, U32s(addr), 0, 3000).Value;
    }

    public void WriteReg(uint addr, uint value)
    {
        // The address and value are followed by an all-ones word and a zero word on every write.
        Check(WRITE_REG, U32s(addr, value, 0xFFFFFFFF, 0), 0, 3000);
    }

    // -------------------------------------------------- reset and sync

    private void SetDtr(bool v) { Port.DtrEnable = v; }
    private void SetRts(bool v) { Port.RtsEnable = v; Port.DtrEnable = Port.DtrEnable; }

    /// <summary>The download circuit on most boards: EN goes low from RTS, GPIO0
    /// goes low from DTR through it.</summary>
    private void ClassicReset()
    {
        // Holding RTS with DTR released keeps the chip in reset for 100 ms; swapping the two
        // releases reset while GPIO0 is still held, and DTR drops 50 ms later.
        SetDtr(false); SetRts(true);
        Thread.Sleep(100);
        SetDtr(true); SetRts(false);
        Thread.Sleep(50);
        SetDtr(false);
    }

    /// <summary>The USB-Serial-JTAG sequence, which releases the boot mode the
    /// chip latched rather than letting it run.</summary>
    private void UsbJtagReset()
    {
        // Steps through three line states 100 ms apart, with RTS set twice in the third, and ends
        // with both lines released.
        SetRts(false); SetDtr(false);
        Thread.Sleep(100);
        SetDtr(true); SetRts(false);
        Thread.Sleep(100);
        SetRts(true); SetDtr(false);
        SetRts(true);
        Thread.Sleep(100);
        SetDtr(false); SetRts(false);
    }

    /// <summary>Reset without going back into the bootloader.</summary>
    public void HardReset()
    {
        // RTS alone pulses EN without holding GPIO0, so the chip restarts normally; under USB-JTAG
        // the pulse is longer, and there is an extra 200 ms wait after it.
        SetDtr(false); SetRts(true);
        Thread.Sleep(UsbJtag ? 200 : 100);
        SetRts(false);
        if (UsbJtag) Thread.Sleep(200);
    }

    private bool TrySync()
    {
        // Five SYNCs with a 100 ms window each, so one call gives up after roughly half a second
        // of silence.
        for (int i = 0; i < 5; i++)
        {
            CheckCancel();
            try
            {
                // Command does not look at the status, so any SYNC reply with a matching opcode
                // counts as a connection.
                Command(SYNC, SyncPacket, 0, 100);
                // The ROM answers one SYNC with several replies; drain them.
                for (int j = 0; j < 7; j++)
                {
                    // The drain stops at the first 100 ms of silence or after seven frames, so
                    // later commands do not have to skip past these replies.
                    if (ReadFrame(100) == null) break;
                }
                return true;
            }
            catch (TimeoutException) { }
        }
        return false;
    }

    /// <summary>Connect to the ROM, pulsing the reset circuit until it answers.</summary>
    public void Connect(bool autoReset)
    {
        // Manual mode allows 40 rounds, giving the user time to press the buttons, while
        // auto-reset allows 8.
        int attempts = autoReset ? 8 : 40;
        if (!autoReset)
            log("Waiting for the bootloader. Hold BOOT and tap RESET now...");

        for (int attempt = 0; attempt < attempts; attempt++)
        {
            CheckCancel();
            if (autoReset)
            {
                // The two sequences alternate, starting with the one that matches UsbJtag: on a
                // classic board, attempt 0 uses ClassicReset and attempt 1 uses UsbJtagReset.
                if (UsbJtag ? attempt % 2 == 0 : attempt % 2 == 1) UsbJtagReset();
                else ClassicReset();
            }
            Thread.Sleep(30);
            // Drops console output printed by the reset, so that SYNC replies are not read behind
            // it.
            Port.DiscardInBuffer();
            if (TrySync())
            {
                log("Connected to ROM bootloader");
                Detect();
                return;
            }
            // This hint is logged once, after the second failed attempt.
            if (autoReset && attempt == 1)
                log("Still trying... if this keeps failing, hold BOOT while connecting.");
        }
        throw new EspException(autoReset
            ? "Could not reach the bootloader. Check the port and cable, or choose \"Hold BOOT\" and enter download mode by hand."
            : "No bootloader found. Hold BOOT, tap RESET, release BOOT, and try again.");
    }

    /// <summary>
    /// Work out which chip this is: GET_SECURITY_INFO names it on newer parts,
    /// the magic register on those that predate the command.
    /// </summary>
    private void Detect()
    {
        // The id stays -1 when GET_SECURITY_INFO times out or is refused, which sends detection to
        // the magic register.
        int id = -1;

        try
        {
            // The chip id is the word at bytes 12 to 15 of the 20-byte answer.
            id = (int)BitConverter.ToUInt32(Check(GET_SECURITY_INFO, Array.Empty<byte>(), 0, 1000, 20).Data, 12);
        }
        catch (TimeoutException) { }
        catch (EspException) { }

        if (id < 0)
        {
            // Failures of this read are not caught, so they reach Connect's caller.
            uint magic = ReadReg(ChipDetectMagicReg);
            if (magic == Esp32Magic) id = 0;
            else if (magic == 0x00000009u) id = 9;                      // ESP32-S3
            else if (magic == 0x000007C6u) id = 2;                      // ESP32-S2
            else if (magic is 0x6921506Fu or 0x1B31506Fu or 0x4881606Fu or 0x4361606Fu) id = 5;
            else if (magic is 0x6F51306Fu or 0x7C41A06Fu) id = 12;
            else if (magic == 0x2CE0806Fu) id = 13;
            else if (magic == 0xD7B73E80u) id = 16;
            else throw new EspException("Unknown chip (magic 0x" + magic.ToString("X8") + ")");
        }

        ChipName = ChipNameFor(id);
        // Id 2 and any id not in this list get a name but stop here, with OtherChipName's wording.
        bool known = id switch { 0 or 5 or 9 or 12 or 13 or 16 or 18 or 23 => true, _ => false };
        if (!known)
            throw new EspException("Found " + OtherChipName(id) + ". This version flashes ESP32, ESP32-S3, ESP32-P4, ESP32-C2, ESP32-C3, ESP32-C5, ESP32-C6 and ESP32-H2.");

        // Looked up by name: ESP32 gets 0x1000, ESP32-P4 and ESP32-C5 get 0x2000, and the others
        // get 0.
        BootloaderOffset = BootloaderOffsetFor(ChipName);
        encryptFlag = id != 0;   // everything but the classic ESP32
        ImageChipId = id;

        // Revision matters: flash power-on differs by it.
        try { Revision = ReadRevision(id); }
        catch (EspException) { }
        catch (TimeoutException) { }
    }

    private int ReadRevision(int chipId)
    {
        switch (chipId)
        {
            case 18: // ESP32-P4
            {
                uint w = ReadReg(0x5012D04C);
                // Bit 23 becomes the top bit of the major above bits 4 and 5, and bits 0 to 3 are
                // the minor: bit 23 clear, bits 4-5 equal to 3 and a low nibble of 1 give 301.
                return (int)(((((w >> 23) & 1) << 2) | ((w >> 4) & 3)) * 100 + (w & 15));
            }
            case 5: // ESP32-C3
            {
                uint lo = ReadReg(0x60008850);
                uint hi = ReadReg(0x60008858);
                // The minor takes bit 23 of the high word as its bit 3 over bits 18 to 20 of the
                // low word, and the major is bits 24 and 25 of the high word; major 1 with minor 4
                // gives 104.
                int minor = (int)((((hi >> 23) & 1) << 3) | ((lo >> 18) & 7));
                return (int)((hi >> 24) & 3) * 100 + minor;
            }
            case 12: // ESP32-C2
            {
                uint w = ReadReg(0x60008844);
                // The single-word chips differ only in field positions; here the major is bits
                // 20-21 and the minor bits 16-19.
                return (int)(((w >> 20) & 3) * 100 + ((w >> 16) & 15));
            }
            case 13: // ESP32-C6
            {
                uint w = ReadReg(0x600B0850);
                return (int)(((w >> 22) & 3) * 100 + ((w >> 18) & 15));
            }
            case 16: // ESP32-H2
            {
                uint w = ReadReg(0x600B0850);
                // The major is bits 21 and 22 and the minor only three bits, 18 to 20.
                return (int)(((w >> 21) & 3) * 100 + ((w >> 18) & 7));
            }
            case 23: // ESP32-C5
            {
                uint w = ReadReg(0x600B484C);
                return (int)(((w >> 4) & 3) * 100 + (w & 15));
            }
            default:
                // ESP32 and ESP32-S3 have no case here and report -1.
                return -1;
        }
    }

    private static string OtherChipName(int id) => id switch
    {
        2 => "an ESP32-S2",
        5 => "an ESP32-C3",
        12 => "an ESP32-C2",
        13 => "an ESP32-C6",
        16 => "an ESP32-H2",
        23 => "an ESP32-C5",
        _ => $"an unsupported chip (id {id})",
    };

    /// <summary>The station MAC from the chip's eFuse words, or null if it
    /// cannot be read.</summary>
    public string ReadMac()
    {
        try
        {
            uint addr;
            switch (ImageChipId)
            {
                case 0: addr = 0x3FF5A004; break;
                case 9: addr = 0x60007044; break;
                case 18: addr = 0x5012D044; break;
                case 5: addr = 0x60008844; break;
                case 12: addr = 0x60008840; break;
                case 13: case 16: addr = 0x600B0844; break;
                case 23: addr = 0x600B4844; break;
                default: return null;
            }
            // The chip's address holds the low four MAC bytes and the next word holds the top two,
            // so 0x33445566 and 0x1122 become 11:22:33:44:55:66.
            return MacString(ReadReg(addr + 4), ReadReg(addr));
        }
        catch
        {
            // Every failure, timeouts and refusals included, turns into null.
            return null;
        }
    }

    /// <summary>The two low bytes of the high word and all of the low word, as
    /// six colon-separated hex bytes.</summary>
    private static string MacString(uint high, uint low) =>
        BitConverter.ToString(new[]
        {
            (byte)(high >> 8), (byte)high,
            (byte)(low >> 24), (byte)(low >> 16), (byte)(low >> 8), (byte)low,
        }).Replace('-', ':').ToLowerInvariant();

    public string Describe()
    {
        string s = ChipName;
        // The minor is not zero-padded, so 301 prints as v3.1 and 310 as v3.10.
        if (Revision >= 0)
            s = s + " (rev v" + Revision / 100 + "." + Revision % 100 + ")";
        return s;
    }

    // -------------------------------------------------- flashing

    public void PrepareFlash()
    {
        // Order matters: the watchdogs go first, then P4 flash power, and the flash must answer
        // before SPI_ATTACH and the parameter set, which declares a 16 MiB flash.
        if (UsbJtag) DisableWatchdogs();
        if (ImageChipId == 18) P4PowerOnFlash();
        Check(SPI_ATTACH, U32s(0, 0), 0, 3000);
        Check(SPI_SET_PARAMS, U32s(0, 16 * 1024 * 1024, 0x10000, 0x1000, 0x100, 0xFFFF), 0, 3000);
    }

    /// <summary>Under USB-Serial-JTAG the RTC and super watchdogs would reset
    /// the chip in the middle of a write.</summary>
    private void DisableWatchdogs()
    {
        uint wdtProtect, wdtConfig, swdProtect, swdConfig, swdAutoFeed, swdKey;
        // Each branch picks one chip's registers, super-watchdog key and auto-feed bit; ESP32 and
        // ESP32-C2 return without writing anything.
        if (ImageChipId == 9)
        {
            wdtProtect = 0x600080B0; wdtConfig = 0x60008098; swdProtect = 0x600080B8; swdConfig = 0x600080B4;
            swdAutoFeed = 0x80000000; swdKey = 0x8F1D312A;
        }
        else if (ImageChipId == 18)
        {
            wdtProtect = 0x50116018; wdtConfig = 0x50116000; swdProtect = 0x50116020; swdConfig = 0x5011601C;
            swdAutoFeed = 0x40000; swdKey = 0x50D83AA1;
        }
        else if (ImageChipId == 5)
        {
            wdtProtect = 0x600080A8; wdtConfig = 0x60008090; swdProtect = 0x600080B0; swdConfig = 0x600080AC;
            swdAutoFeed = 0x80000000; swdKey = 0x8F1D312A;
        }
        else if (ImageChipId == 13 || ImageChipId == 23)
        {
            wdtProtect = 0x600B1C18; wdtConfig = 0x600B1C00; swdProtect = 0x600B1C20; swdConfig = 0x600B1C1C;
            swdAutoFeed = 0x40000; swdKey = 0x50D83AA1;
        }
        else if (ImageChipId == 16)
        {
            wdtProtect = 0x600B1C1C; wdtConfig = 0x600B1C00; swdProtect = 0x600B1C24; swdConfig = 0x600B1C20;
            swdAutoFeed = 0x40000; swdKey = 0x50D83AA1;
        }
        else return;

        // Unlock, write, relock: the protect register takes the key before the config is zeroed
        // and 0 afterwards, and the super watchdog's config has the auto-feed bit OR-ed in so its
        // other bits survive.
        WriteReg(wdtProtect, 0x50D83AA1);
        WriteReg(wdtConfig, 0);
        WriteReg(wdtProtect, 0);
        WriteReg(swdProtect, swdKey);
        WriteReg(swdConfig, ReadReg(swdConfig) | swdAutoFeed);
        WriteReg(swdProtect, 0);
        log("Disabled watchdogs (USB-Serial-JTAG)");
    }

    /// <summary>ESP32-P4 revisions v3.1 and v3.2 need the flash supply switched
    /// on before the flash will answer.</summary>
    private void P4PowerOnFlash()
    {
        // Only revisions 301 and 302 need this; every other value, -1 included, returns at once.
        if (Revision != 301 && Revision != 302) return;

        // On v3.2 with bit 16 of that word set, the two low bits of 0x501153FC are cleared if both
        // are set, and the power-up sequence is skipped.
        if (Revision == 302 && (ReadReg(0x5012D034) & 0x10000u) != 0)
        {
            uint v = ReadReg(0x501153FC);
            if ((v & 3u) == 3u) WriteReg(0x501153FC, v & 0xFFFFFFFCu);
            return;
        }

        // Each register step reads before it writes, so untouched bits are kept; the 10, 1 and 2
        // ms sleeps separate the stages.
        WriteReg(0x5011010C, 1);
        Thread.Sleep(10);
        WriteReg(0x501151BC, ReadReg(0x501151BC) | 0x08000000u);
        WriteReg(0x501151B8, ReadReg(0x501151B8) | 0x80u);
        WriteReg(0x501153FC, ReadReg(0x501153FC) | 3u);
        Thread.Sleep(1);
        WriteReg(0x501151BC, ReadReg(0x501151BC) & 0xF7FFFFFFu);
        // The mask 0x807FFFFF clears bits 23 to 30, and the next two writes set bit 7 and then
        // clear it again.
        WriteReg(0x501151B8, ReadReg(0x501151B8) & 0x807FFFFFu);
        WriteReg(0x501151B8, ReadReg(0x501151B8) | 0x80u);
        WriteReg(0x501151B8, ReadReg(0x501151B8) & 0xFFFFFF7Fu);
        Thread.Sleep(2);
        log("Powered up flash (ESP32-P4 rev v" + Revision / 100 + "." + Revision % 100 + ")");
    }

    public void ChangeBaud(int baud)
    {
        // Under USB-JTAG, or when the rate already matches, nothing is sent.
        if (UsbJtag || baud == Port.BaudRate) return;
        Check(CHANGE_BAUDRATE, U32s((uint)RomBaud(baud), 0), 0, 3000);
        // The ROM acknowledges at the old rate, then the port switches; after 50 ms, bytes
        // received during the switch are discarded.
        Port.BaudRate = baud;
        Thread.Sleep(50);
        Port.DiscardInBuffer();
        log("Changed baud rate to " + baud);
    }

    /// <summary>The rate to ask the ROM for, scaled where its idea of the
    /// crystal differs from the real one.</summary>
    private int RomBaud(int baud)
    {
        // The rate is scaled by crystal ratio: an ESP32-C2 on 26 MHz asked for 460800 is sent
        // 460800*40/26 = 708923.
        if (ImageChipId == 12 && CrystalMhz() == 26)
            return (int)(baud * 40L / 26L);
        if (ImageChipId == 23)
        {
            int xtal = CrystalMhz();
            // Bits 24 to 30 of this register give the crystal frequency in MHz that the ROM itself
            // assumes.
            int romXtal = (int)((ReadReg(0x60096110) >> 24) & 127);
            // A 48 MHz ESP32-C5 whose ROM assumes 40 gets 460800*40/48 = 384000.
            if (xtal == 48 && romXtal == 40) return (int)(baud * 40L / 48L);
            if (xtal == 40 && romXtal == 48) return (int)(baud * 48L / 40L);
        }
        return baud;
    }

    /// <summary>Estimate the crystal from the UART clock divider at the current baud rate.</summary>
    private int CrystalMhz()
    {
        // Multiplies the current baud rate by the low 20 bits of the divider: 115200 with divider
        // 347 gives 39.97 MHz, which the 45 and 33 thresholds round to 40.
        uint divider = ReadReg(0x60000014) & 0xFFFFFu;
        double mhz = (double)Port.BaudRate * divider / 1000000.0;
        if (mhz > 45) return 48;
        if (mhz > 33) return 40;
        return 26;
    }

    /// <summary>A zlib stream: header, raw deflate, Adler-32 trailer.</summary>
    public static byte[] Zlib(byte[] data)
    {
        var m = new MemoryStream();
        m.WriteByte(0x78);
        m.WriteByte(0xDA);
        // leaveOpen keeps m usable after the DeflateStream is disposed, and the trailer can only
        // follow once that disposal has flushed the deflate data.
        using (var z = new DeflateStream(m, CompressionLevel.Optimal, true))
            z.Write(data, 0, data.Length);

        // Adler-32 over the uncompressed bytes, written big-endian; a single byte 0x61 gives s1 =
        // 98 and s2 = 98, so 0x00620062.
        uint s1 = 1, s2 = 0;
        foreach (byte b in data)
        {
            s1 = (s1 + b) % 65521;
            s2 = (s2 + s1) % 65521;
        }
        uint adler = (s2 << 16) | s1;
        m.WriteByte((byte)(adler >> 24));
        m.WriteByte((byte)(adler >> 16));
        m.WriteByte((byte)(adler >> 8));
        m.WriteByte((byte)adler);
        return m.ToArray();
    }

    public void WriteFlash(FlashImage img, bool verify, Action<long, long> progress)
    {
        byte[] data = img.Data;
        byte[] packed = Zlib(data);
        // Blocks count compressed packets, while the erase size counts uncompressed bytes: 5000
        // bytes that compress to 2100 give 3 blocks and an erase of 5120.
        int blocks = (packed.Length + FlashWriteSize - 1) / FlashWriteSize;
        uint eraseSize = (uint)((data.Length + FlashWriteSize - 1) / FlashWriteSize * FlashWriteSize);

        log(string.Format("Writing {0} at 0x{1:X8}: {2:N0} bytes ({3:N0} compressed)",
            img.Name, img.Offset, data.Length, packed.Length));

        // Every chip except the ESP32 gets a fifth zero word after the offset.
        byte[] begin = encryptFlag
            ? U32s(eraseSize, (uint)blocks, FlashWriteSize, img.Offset, 0)
            : U32s(eraseSize, (uint)blocks, FlashWriteSize, img.Offset);
        log("Erasing " + eraseSize / 1024 + " KB...");
        Check(FLASH_DEFL_BEGIN, begin, 0, TimeoutPerMb(40, eraseSize));

        var pkt = new byte[16 + FlashWriteSize];
        for (int i = 0; i < blocks; i++)
        {
            CheckCancel();
            int n = Math.Min(FlashWriteSize, packed.Length - i * FlashWriteSize);
            // The last packet is usually shorter, and Command sends the whole array, so the buffer
            // is reallocated to exactly 16 + n bytes.
            if (pkt.Length != 16 + n) pkt = new byte[16 + n];
            // The data header is the length, the packet index and two zero words.
            PutU32(pkt, 0, (uint)n);
            PutU32(pkt, 4, (uint)i);
            PutU32(pkt, 8, 0);
            PutU32(pkt, 12, 0);
            Buffer.BlockCopy(packed, i * FlashWriteSize, pkt, 16, n);
            // The checksum covers only the n compressed bytes after the header, and each packet
            // may take up to 30 s to be acknowledged.
            Check(FLASH_DEFL_DATA, pkt, Checksum(pkt, 16, n), 30000);
            // Progress counts uncompressed bytes: block 2 of 3 on a 5000-byte image reports 3333.
            progress((long)data.Length * (i + 1) / blocks, data.Length);
        }

        if (verify)
        {
            log("Verifying...");
            // The ROM returns the MD5 of data.Length bytes at the offset as 32 hex characters
            // ahead of the status, which is why respLen is 32.
            var r = Check(SPI_FLASH_MD5, U32s(img.Offset, (uint)data.Length, 0, 0), 0, TimeoutPerMb(8, data.Length), 32);
            string got = Encoding.ASCII.GetString(r.Data, 0, 32).ToLowerInvariant();
            string want;
            using (var md5 = MD5.Create())
                want = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            if (got != want)
                throw new EspException("Verify failed at 0x" + img.Offset.ToString("X") + ": flash MD5 " + got + ", expected " + want);
            log("Hash of data verified");
        }
    }

    // -------------------------------------------------- image files

    public enum ImageKind
    {
        Merged,
        Bootloader,
        PartitionTable,
        App,
        OtaData,
        Unknown,
    }

    /// <summary>Guess what a file holds from its contents, then its name.</summary>
    public static ImageKind Sniff(byte[] d, string fileName)
    {
        // The AA 50 check at 0x8000 comes first, so a merged image is not mistaken for a bare
        // partition table, which has the same bytes at offset 0.
        if (d.Length > 0x8002 && d[0x8000] == 0xAA && d[0x8001] == 0x50) return ImageKind.Merged;
        if (d.Length >= 2 && d[0] == 0xAA && d[1] == 0x50) return ImageKind.PartitionTable;
        // With an E9 header, the bytes 32 54 CD AB at 32 or a size over 64 KiB mean an
        // application; anything else with that header is a bootloader.
        if (d.Length >= 36 && d[0] == 0xE9)
        {
            if (d[32] == 0x32 && d[33] == 0x54 && d[34] == 0xCD && d[35] == 0xAB) return ImageKind.App;
            if (d.Length > 0x10000) return ImageKind.App;
            return ImageKind.Bootloader;
        }

        // Names are consulted only when the content settles nothing, and a null name counts as
        // empty.
        string name = (fileName ?? "").ToLowerInvariant();
        if (name.Contains("boot_app0") || name.Contains("ota_data")) return ImageKind.OtaData;
        // A small, mostly-0xFF file counts as OTA data, and this check comes before the name
        // checks for merged images.
        if (d.Length <= 0x4000 && AllErased(d)) return ImageKind.OtaData;
        if (name.Contains("merged") || name.Contains("factory")) return ImageKind.Merged;
        if (name.Contains("bootloader")) return ImageKind.Bootloader;
        if (name.Contains("partition")) return ImageKind.PartitionTable;
        return ImageKind.Unknown;
    }

    private static bool AllErased(byte[] d)
    {
        int erased = 0;
        foreach (byte b in d)
            if (b == 0xFF) erased++;
        // Needs more than 90% 0xFF bytes, so an 8192-byte file needs 7373; an empty array returns
        // false.
        return d.Length != 0 && erased > d.Length * 0.9;
    }

    /// <summary>The chip an image was built for, or -1 if it does not say.</summary>
    public static int ImageChipOf(byte[] d, ImageKind kind)
    {
        if (kind == ImageKind.Merged)
        {
            // A bootloader header is looked for at 0, 0x1000 and 0x2000, and it counts only where
            // that chip's own bootloader offset matches: id 0 at 0x1000 is accepted, while a
            // header naming ESP32-C3 at 0x1000 is not, because its offset is 0.
            foreach (int at in new[] { 0, 0x1000, 0x2000 })
            {
                int id = ImageChip(d, at);
                if (id >= 0 && BootloaderOffsetFor(ChipNameFor(id)) == at) return id;
            }
            return -1;
        }
        return ImageChip(d, 0);
    }

    public static string KindName(ImageKind k) => k switch
    {
        ImageKind.Merged => "merged image",
        ImageKind.Bootloader => "bootloader",
        ImageKind.PartitionTable => "partition table",
        ImageKind.App => "application",
        ImageKind.OtaData => "OTA data",
        _ => "binary",
    };

    /// <summary>The offset an image of this kind must go to, if there is only one.</summary>
    public static uint? RequiredOffset(ImageKind k, string chip)
    {
        // A merged image always goes to 0, a bootloader goes to its chip's offset, and anything
        // else, or a bootloader with no chip, has no fixed place.
        if (k == ImageKind.Merged) return 0u;
        if (k == ImageKind.Bootloader && chip != null) return BootloaderOffsetFor(chip);
        return null;
    }

    /// <summary>The chip id in an image header at the given offset, or -1.</summary>
    public static int ImageChip(byte[] data, int at)
    {
        // Needs 24 bytes and an E9 first byte; the id is little-endian in bytes 12 and 13.
        if (at < 0 || at + 24 > data.Length || data[at] != 0xE9) return -1;
        return data[at + 12] | (data[at + 13] << 8);
    }

    /// <summary>
    /// Ids not listed come back as "chip id N", which BootloaderOffsetFor maps to 0.
    /// </summary>
    public static string ChipNameFor(int imageChipId) => imageChipId switch
    {
        0 => "ESP32",
        2 => "ESP32-S2",
        5 => "ESP32-C3",
        9 => "ESP32-S3",
        12 => "ESP32-C2",
        13 => "ESP32-C6",
        16 => "ESP32-H2",
        18 => "ESP32-P4",
        23 => "ESP32-C5",
        _ => "chip id " + imageChipId,
    };

    public static uint BootloaderOffsetFor(string chip) => chip switch
    {
        "ESP32" or "ESP32-S2" => 0x1000u,
        "ESP32-P4" or "ESP32-C5" => 0x2000u,
        _ => 0u,
    };
}
