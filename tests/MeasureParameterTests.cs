using I13;
using MeasureBase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MeasureParameterTests
{
    [Fact]
    public void AcceptsObserverFilterAndLightInAnyCase()
    {
        I13Measure measure = new I13Measure("tests");

        Assert.Equal(I1PRO3_ResultType.e3NoError, measure.SetMeasureParameters(10, "NonUV", "d65"));
        Assert.Equal(InstrumentAngle.TenDegree, measure.Angle);
        Assert.Equal(InstrumentFilter.m0, measure.SoftwareFilter);
        Assert.Equal(InstrumentLight.IlluminationD65, measure.Light);

        Assert.Equal(I1PRO3_ResultType.e3NoError, measure.SetMeasureParameters(2, "M2", "A"));
        Assert.Equal(InstrumentAngle.TwoDegree, measure.Angle);
        Assert.Equal(InstrumentFilter.m2, measure.SoftwareFilter);
        Assert.Equal(InstrumentLight.IlluminationA, measure.Light);
    }

    [Theory]
    [InlineData(5, "m1", "d50")]
    [InlineData(2, "uvcut", "d50")]
    [InlineData(2, "m1", "f2")]
    public void RefusesOtherValues(int observer, string filter, string light)
    {
        Assert.Equal(I1PRO3_ResultType.e3InvalidArgument, new I13Measure("tests").SetMeasureParameters(observer, filter, light));
    }

    [Fact]
    public void ResourceManagerFindsTheStringsResources()
    {
        Assert.Null(new I13Measure("tests").ResourceManager.GetString("NoSuchString"));
    }
}
