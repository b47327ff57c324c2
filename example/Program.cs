using System;
using I13;

/// <summary>
/// Measures with the first instrument found. Arguments: observer (2, 10), filter (m0, m1, m2),
/// light (a, c, d50, d65), number of patches, and "spot" for spot mode instead of scan mode.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        I13Measure measure = new I13Measure("I13 example");
        Console.WriteLine("Instrument found: " + measure.TryGetDeviceHandle());
        measure.OpenDevice(0);
        Console.WriteLine("Status: " + measure.GetConnectionStatus() + ", serial number " + measure.SerialNumber);
        Console.WriteLine("Calibration: " + measure.Calibrate());

        I1PRO3_ResultType result = measure.SetMeasureParameters(int.Parse(args[0]), args[1], args[2]);
        if (result == I1PRO3_ResultType.e3NoError)
        {
            int patches = int.Parse(args[3]);
            measure.InitDevice(args.Length < 5 || args[4] != "spot", patches);
            Console.WriteLine("Press the instrument's button to measure " + patches + " patch(es).");
            bool abort = false;
            result = measure.DoScan(ref abort);
            measure.LED(result != I1PRO3_ResultType.e3NoError);
            Console.WriteLine("Measurement: " + result);
            for (int patch = 0; patch < patches && result == I1PRO3_ResultType.e3NoError; patch++)
            {
                float[] lab = measure.GetTriStimulus(patch);
                Console.WriteLine("Patch {0}: L* {1:F2} a* {2:F2} b* {3:F2}", patch + 1, lab[0], lab[1], lab[2]);
                Console.WriteLine("  380-730 nm: " + string.Join(" ", Array.ConvertAll(measure.GetSpectrum(patch), value => value.ToString("F3"))));
            }
        }
        else
        {
            Console.WriteLine("Measure parameters refused: " + result);
        }

        measure.CloseConnection();
        measure.Cleanup();
        return result == I1PRO3_ResultType.e3NoError ? 0 : 1;
    }
}
