/*
 * Enumerations naming Modbus tables, value types, word orders, display modes and plot layouts.
 */
using System;

namespace SerialMon;

enum ModbusTable
{
    /// <summary>
    /// Starts at 1, so a default zero names no table.
    /// </summary>
    Coils = 1,
    DiscreteInputs = 2,
    HoldingRegisters = 3,
    InputRegisters = 4
};
enum ModbusType { U16, S16, U32, S32, F32, Hex, Bin }
enum WordOrder { ABCD, CDAB, BADC, DCBA }
enum Mode { TextUtf8, Ascii, Hex, HexAscii, Decimal, Binary }
enum PlotLayout { Auto, Overlay, Split }
