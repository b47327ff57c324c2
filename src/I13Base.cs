using System;
using System.Runtime.InteropServices;

namespace I13
{
    public enum I1PRO3_ResultType
    {
        e3NoError,
        e3InvalidArgument,
        e3StripRecognitionFailed,
        e3InvalidDeviceHandle,
        e3DeviceNotOpen,
        e3DeviceNotConnected
    }

    public enum I1PRO3_ConnectionStatusType
    {
        e3InvalidConnectionHandle,
        e3Closed,
        e3Open
    }

    public enum I1PRO3_DeviceEvent
    {
        eI1Pro3Arrival,
        eI1Pro3Departure,
        eI1Pro3ButtonPressed,
        eI1Pro3ScanReadyToMove,
        eI1Pro3HeadChanged
    }

    public delegate void I1PRO3_DeviceEventHandler(IntPtr devHndl, I1PRO3_DeviceEvent DeviceEvent, IntPtr refCon);

    /// <summary>
    /// Interop layer over the instrument's native driver (i1Pro3.dll, libi1Pro3.so under Mono).
    /// </summary>
    public class I13Base
    {
        private const string Driver = "i1Pro3.dll";

        public const string I1PRO3_RESET = "Reset";
        public const string I1PRO3_ALL = "All";
        public const string I1PRO3_SERIAL_NUMBER = "SerialNumber";
        public const string I1PRO3_LAST_ERROR_TEXT = "LastErrorText";
        public const string I1PRO3_LAST_ERROR_NUMBER = "LastErrorNumber";

        public const string COLOR_SPACE_KEY = "ColorSpace";
        public const string COLOR_SPACE_CIELab = "CIELab";
        public const string I1PRO3_MEASUREMENT_MODE = "MeasurementMode";
        public const string I1PRO3_REFLECTANCE_SCAN = "ReflectanceScan";
        public const string I1PRO3_REFLECTANCE_SPOT = "ReflectanceSpot";
        public const string I1PRO3_PATCH_RECOGNITION_KEY = "PatchRecognition";
        public const string I1PRO3_PATCH_RECOGNITION_POSITION = "Position";
        public const string ILLUMINATION_KEY = "Illumination";
        public const string ILLUMINATION_D50 = "D50";
        public const string ILLUMINATION_D65 = "D65";
        public const string OBSERVER_KEY = "Observer";
        public const string OBSERVER_TWO_DEGREE = "TwoDegree";
        public const string OBSERVER_TEN_DEGREE = "TenDegree";
        public const string I1PRO3_NUMBER_OF_PATCHES_PER_LINE = "NumberOfPatchesPerLine";

        public const string I1PRO3_AVAILABLE_RESULT_INDEXES_KEY = "AvailableResultIndexes";
        public const string I1PRO3_RESULT_INDEX_KEY = "ResultIndex";
        public const string I1PRO3_ILLUMINATION_CONDITION_M0 = "m0";
        public const string I1PRO3_ILLUMINATION_CONDITION_M1 = "m1";
        public const string I1PRO3_ILLUMINATION_CONDITION_M2 = "m2";

        public const string I1PRO3_INDICATOR_LED_KEY = "IndicatorLED";
        public const string I1PRO3_INDICATOR_LED_MEASUREMENT_FAILED = "MeasurementFailed";
        public const string I1PRO3_INDICATOR_LED_MEASUREMENT_SUCCEEDED = "MeasurementSucceeded";

        public I13Base()
        {
        }

        public I13Base(string applicationName)
        {
        }

        [DllImport(Driver)]
        public static extern I1PRO3_ResultType I1PRO3_SetGlobalOption(string key, string value);

        [DllImport(Driver)]
        private static extern IntPtr I1PRO3_GetGlobalOption(string key);

        [DllImport(Driver)]
        public static extern I1PRO3_ResultType I1PRO3_GetDevices(ref IntPtr devices, out uint count);

        [DllImport(Driver)]
        public static extern I1PRO3_ConnectionStatusType I1PRO3_GetConnectionStatus(IntPtr devHndl);

        [DllImport(Driver)]
        public static extern I1PRO3_ResultType I1PRO3_OpenDevice(IntPtr devHndl);

        [DllImport(Driver)]
        public static extern I1PRO3_ResultType I1PRO3_CloseDevice(IntPtr devHndl);

        [DllImport(Driver)]
        public static extern I1PRO3_ResultType I1PRO3_Calibrate(IntPtr devHndl);

        [DllImport(Driver)]
        public static extern I1PRO3_ResultType I1PRO3_SetOption(IntPtr devHndl, string key, string value);

        [DllImport(Driver)]
        private static extern IntPtr I1PRO3_GetOption(IntPtr devHndl, string key);

        [DllImport(Driver)]
        public static extern I1PRO3_ResultType I1PRO3_TriggerMeasurement(IntPtr devHndl);

        [DllImport(Driver)]
        public static extern uint I1PRO3_GetNumberOfAvailableSamples(IntPtr devHndl);

        /// <summary>
        /// Copies the 36 values of one sample under the condition that the result index selects.
        /// </summary>
        [DllImport(Driver)]
        public static extern I1PRO3_ResultType I1PRO3_GetSpectrum(IntPtr devHndl, [Out] float[] spectrum, int index);

        /// <summary>
        /// The driver calls handler (an I1PRO3_DeviceEventHandler) with refCon on each device event.
        /// </summary>
        [DllImport(Driver, EntryPoint = "I1PRO3_RegisterDeviceEventHandler")]
        public static extern I1PRO3_ResultType EyeOneProRegisterEventHandler(IntPtr handler, IntPtr refCon);

        public static string GetOption(IntPtr devHndl, string key)
        {
            return Marshal.PtrToStringAnsi(I1PRO3_GetOption(devHndl, key));
        }

        public static string GetGlobalOption(string key)
        {
            return Marshal.PtrToStringAnsi(I1PRO3_GetGlobalOption(key));
        }
    }
}
