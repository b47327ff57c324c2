using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using I13;
using Xunit;

/// <summary>
/// Each job through I13Measure, with the stand-in driver (stubs/i1Pro3.c) reading the file that
/// each test writes as what lies under the instrument.
/// </summary>
public class InstrumentTests
{
    // A line "mN" of 36 reflectance values, rising by step from start.
    private static string Condition(int condition, double start, double step = 0)
    {
        return "m" + condition + " " + string.Join(" ", Enumerable.Range(0, 36).Select(i => (start + i * step).ToString(CultureInfo.InvariantCulture)));
    }

    // A found and opened instrument over the given patches (three lines each).
    private static I13Measure Open(params string[] lines)
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, new[] { "serial SN-4711" }.Concat(lines));
        Environment.SetEnvironmentVariable("I1PRO3_STANDIN", path);
        I13Measure measure = new I13Measure("tests");
        Assert.Equal(I1PRO3_ConnectionStatusType.e3Closed, measure.TryGetDeviceHandle());
        Assert.Equal(I1PRO3_ResultType.e3NoError, measure.OpenDevice(0));
        return measure;
    }

    private static readonly string[] Grey = { Condition(0, 0.2), Condition(1, 0.5), Condition(2, 0.8) };
    private static readonly string[] Ramp = { Condition(0, 0.1, 0.01), Condition(1, 0.2, 0.01), Condition(2, 0.3, 0.01) };

    [Fact]
    public void FindsAndOpensTheInstrumentAndReadsItsSerialNumber()
    {
        I13Measure measure = Open(Grey);

        Assert.NotEqual(IntPtr.Zero, measure.DeviceHandle);
        Assert.Equal(I1PRO3_ConnectionStatusType.e3Open, measure.GetConnectionStatus());
        Assert.Equal("SN-4711", measure.SerialNumber);
    }

    [Fact]
    public void ThrowsWhenNoInstrumentIsConnected()
    {
        Environment.SetEnvironmentVariable("I1PRO3_STANDIN", Path.Combine(Path.GetTempPath(), "no-such-file"));

        COMException error = Assert.Throws<COMException>(() => new I13Measure("tests").TryGetDeviceHandle());
        Assert.Equal("No I1 device connected!", error.Message);
    }

    [Fact]
    public void CalibratesAnOpenInstrumentOnly()
    {
        I13Measure measure = Open(Grey);
        Assert.Equal(I1PRO3_ResultType.e3NoError, measure.Calibrate());

        measure.TryGetDeviceHandle();
        Assert.Equal(I1PRO3_ResultType.e3DeviceNotOpen, measure.Calibrate());
    }

    // Measures at 2° and D50 with the given filter.
    private static I1PRO3_ResultType Measure(I13Measure measure, string filter, bool isScanMode, int patches, bool abort = false)
    {
        measure.SetMeasureParameters(2, filter, "d50");
        measure.InitDevice(isScanMode, patches);
        return measure.DoScan(ref abort);
    }

    [Fact]
    public void ScanKeepsTheSelectedFiltersSpectrumAndLab()
    {
        I13Measure measure = Open(Grey.Concat(Ramp).ToArray());

        Assert.Equal(I1PRO3_ResultType.e3NoError, Measure(measure, "m1", true, 2));
        Assert.Equal(2, measure.MeasureablePatchCount);
        Assert.Equal(116 * Math.Pow(0.5, 1.0 / 3) - 16, measure.GetTriStimulus(0)[0], 3);
        Assert.Equal(0, measure.GetTriStimulus(0)[1], 3);
        Assert.Equal(0.2f, measure.GetSpectrum(1)[0], 5);
        Assert.Equal(0.55f, measure.GetSpectrum(1)[35], 5);
        Assert.True(measure.GetTriStimulus(1)[2] > 1);

        // The stand-in presses the button again after each measurement.
        bool abort = false;
        Assert.Equal(I1PRO3_ResultType.e3NoError, measure.DoScan(ref abort));
    }

    [Fact]
    public void SpotModeMeasuresTheFirstPatch()
    {
        I13Measure measure = Open(Ramp.Concat(Grey).ToArray());

        Assert.Equal(I1PRO3_ResultType.e3NoError, Measure(measure, "m2", false, 1));
        Assert.Equal(0.3f, measure.GetSpectrum(0)[0], 5);
    }

    [Fact]
    public void FailsOnADifferentPatchCountOrAMissingCondition()
    {
        Assert.Equal(I1PRO3_ResultType.e3StripRecognitionFailed, Measure(Open(Grey.Concat(Ramp).ToArray()), "m1", true, 3));
        // An instrument without M1 results fails their reading, which a later M2 read must not hide.
        Assert.Equal(I1PRO3_ResultType.e3InvalidArgument, Measure(Open(Grey[0], Grey[2]), "m2", true, 1));
    }

    [Fact]
    public void AbortReturnsWithoutMeasuring()
    {
        I13Measure measure = Open(Grey);

        Assert.Equal(I1PRO3_ResultType.e3NoError, Measure(measure, "m1", true, 1, true));
        Assert.All(measure.GetSpectrum(0), value => Assert.Equal(0f, value));
    }

    [Fact]
    public void ColumnsOutsideThePatchesAreRefused()
    {
        I13Measure measure = Open(Grey);
        Measure(measure, "m1", true, 1);

        Assert.Throws<ArgumentOutOfRangeException>(() => measure.GetSpectrum(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => measure.GetTriStimulus(1));
    }

    [Fact]
    public void LedShowsTheOutcome()
    {
        I13Measure measure = Open(Grey);

        measure.LED(true);
        Assert.Equal(I13Base.I1PRO3_INDICATOR_LED_MEASUREMENT_FAILED, I13Base.GetOption(measure.DeviceHandle, I13Base.I1PRO3_INDICATOR_LED_KEY));
        measure.LED(false);
        Assert.Equal(I13Base.I1PRO3_INDICATOR_LED_MEASUREMENT_SUCCEEDED, I13Base.GetOption(measure.DeviceHandle, I13Base.I1PRO3_INDICATOR_LED_KEY));
    }

    [Fact]
    public void CloseConnectionForgetsTheInstrument()
    {
        I13Measure measure = Open(Grey);
        IntPtr handle = measure.DeviceHandle;

        measure.CloseConnection();
        measure.Cleanup();

        Assert.Equal(IntPtr.Zero, measure.DeviceHandle);
        Assert.Equal(I1PRO3_ConnectionStatusType.e3InvalidConnectionHandle, measure.GetConnectionStatus());
        Assert.Equal(I1PRO3_ConnectionStatusType.e3InvalidConnectionHandle, I13Base.I1PRO3_GetConnectionStatus(handle));
    }
}
