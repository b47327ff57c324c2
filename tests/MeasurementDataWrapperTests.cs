using System;
using System.Linq;
using QUARORIO.Measurement;
using Xunit;

public class MeasurementDataWrapperTests
{
    private static double[] Lab(string light, string angle, double[] spectrum)
    {
        MeasurementDataWrapper wrapper = new MeasurementDataWrapper(light, angle, 0, 0, true);
        wrapper.InitData(1, 36);
        wrapper.SetSpectrumResults(0, spectrum, spectrum, spectrum);
        return wrapper.GetLab(0, 0);
    }

    [Fact]
    public void FlatReflectanceIsNeutralUnderEveryLightAndObserver()
    {
        foreach (string light in new[] { "IlluminationA", "IlluminationC", "IlluminationD50", "IlluminationD65" })
        {
            foreach (string angle in new[] { "TwoDegree", "TenDegree" })
            {
                double[] lab = Lab(light, angle, Enumerable.Repeat(0.3, 36).ToArray());
                Assert.Equal(116 * Math.Pow(0.3, 1.0 / 3) - 16, lab[0], 6);
                Assert.Equal(0, lab[1], 6);
                Assert.Equal(0, lab[2], 6);
            }
        }
    }

    [Fact]
    public void EachLightAndObserverHasItsOwnTable()
    {
        // Reflects only from 600 nm on: a red.
        double[] red = Enumerable.Range(0, 36).Select(i => i >= 22 ? 0.8 : 0.05).ToArray();
        double[] d65 = Lab("IlluminationD65", "TwoDegree", red);

        Assert.True(d65[1] > 20 && d65[2] > 10);
        Assert.NotEqual(d65[1], Lab("IlluminationA", "TwoDegree", red)[1], 1);
        Assert.NotEqual(d65[2], Lab("IlluminationA", "TwoDegree", red)[2], 1);
        Assert.NotEqual(d65[1], Lab("IlluminationD65", "TenDegree", red)[1], 1);
        Assert.NotEqual(d65[2], Lab("IlluminationD65", "TenDegree", red)[2], 1);
    }

    [Fact]
    public void GetSpectrumGivesTheFilterIndexsResults()
    {
        double[][] spectra = Enumerable.Range(0, 3).Select(m => Enumerable.Repeat(0.1 * (m + 1), 36).ToArray()).ToArray();
        MeasurementDataWrapper wrapper = new MeasurementDataWrapper("IlluminationD50", "TwoDegree", 1, 0, true);
        wrapper.InitData(2, 36);
        wrapper.SetSpectrumResults(1, spectra[0], spectra[1], spectra[2]);

        Assert.Equal(spectra[1], wrapper.GetSpectrum(1));
        Assert.Equal(116 * Math.Pow(0.2, 1.0 / 3) - 16, wrapper.GetLab(1, 0)[0], 6);
    }
}
