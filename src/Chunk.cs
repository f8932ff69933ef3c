namespace SerialMon;

// One rx or tx burst.
internal class Chunk
{
    /// <summary>
    /// Renderer measures quiet gaps from the previous chunk's End to this Start.
    /// </summary>
    public DateTime Start;
    public DateTime End;
    public byte[] Data;
    public bool Tx;
}
