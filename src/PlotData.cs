namespace SerialMon
{
    /// <summary>
    /// One plottable channel: its (time, value) points and last value.
    /// </summary>
    internal class PlotSeries
    {
        public string Name;
        public string Unit;
        public uint Color;
        /// <summary>Name as shown everywhere - "Temp (C)" when the sketch declared a unit.</summary>
        public string Label => string.IsNullOrEmpty(Unit) ? Name : Name + " (" + Unit + ")";
        public bool Visible = true;
        /// <summary>
        /// T[i] and V[i] form one point, so both lists must grow together.
        /// </summary>
        public readonly List<double> T = new List<double>();
        public readonly List<double> V = new List<double>();
        /// <summary>
        /// NaN until the first value arrives.
        /// </summary>
        public double Last = double.NaN;
    }

    /// <summary>
    /// One recorded line of numeric data. Absent columns stay NaN.
    /// </summary>
    internal class PlotRow
    {
        public DateTime Time; // when the line was recorded
        public double T;
        /// <summary>
        /// Indexed like the plot's series list, and may be shorter than it.
        /// </summary>
        public double[] Values;
    }
}
