namespace MeasureBase
{
    /// <summary>
    /// The illuminant that colour values are computed for.
    /// </summary>
    public enum InstrumentLight
    {
        IlluminationA,
        IlluminationC,
        IlluminationD50,
        IlluminationD65
    }

    /// <summary>
    /// The standard observer; each value is its angle in degrees.
    /// </summary>
    public enum InstrumentAngle
    {
        TwoDegree = 2,
        TenDegree = 10
    }

    /// <summary>
    /// The measurement condition whose results are kept; the value less one is the index of its
    /// results.
    /// </summary>
    public enum InstrumentFilter
    {
        m0 = 1,
        m1 = 2,
        m2 = 3
    }
}
