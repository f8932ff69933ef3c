/*
 * Holds one flash image: its data, target offset, name and kind.
 */
using System;
using System.IO.Ports;

namespace SerialMon;

internal class FlashImage
{
    public uint Offset;
    public byte[] Data;
    public string Name;
    public EspLoader.ImageKind Kind;
}
