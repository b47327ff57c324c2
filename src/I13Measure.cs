/*
 * Wraps a native colour measuring driver around one device handle, turning caller settings into
 * driver options and per-patch results. SetMeasureParameters fills the observer, filter and
 * illuminant fields. TryGetDeviceHandle picks a device. InitDevice then pushes those fields to the
 * device, registers DeviceEventHandler and allocates the per-patch buffers. DoScan waits for the
 * button flag that DeviceEventHandler sets from the driver's callback, triggers a measurement and
 * has GetMeasuredValues fill the buffers, which GetSpectrum and GetTriStimulus hand out. The event
 * flags, and the teardown in CloseConnection, are serialised with lock(this).
 */
using System;

using System.Resources;
using System.Runtime.InteropServices;
using MeasureBase;
using QUARORIO.Measurement;

namespace I13
{
    /// <summary>
    /// Color Control I13 Measurment Instrument Wrapper
    /// </summary>
    public class I13Measure : I13Base
    {
        /// <summary>
        /// Looks up resources keyed to the Strings type; it is created in the constructor and
        /// exposed through the ResourceManager property.
        /// </summary>
        private ResourceManager _resMgr;

        /// <summary>
        /// These three are set by SetMeasureParameters and read by InitDevice to pick driver
        /// options; GetMeasuredValues also passes their names into each result wrapper.
        /// </summary>
        private InstrumentLight _light;
        private InstrumentAngle _angle;
        private InstrumentFilter _softwareFilter;
        /// <summary>
        /// Keeps the event delegate reachable while the driver holds its function pointer;
        /// InitDevice replaces it and Cleanup frees it.
        /// </summary>
        private GCHandle _gcEventHandler;
        /// <summary>
        /// These three flags are raised by DeviceEventHandler on the driver's callback and consumed
        /// once by the matching Is... method.
        /// </summary>
        private bool _isKeyPressed;
        private bool _isHeadChanged;
        private bool _readyToMove;
        /// <summary>
        /// Zero means no device is selected; TryGetDeviceHandle sets it and CloseConnection clears
        /// it.
        /// </summary>
        private IntPtr _deviceHandle = IntPtr.Zero;
        /// <summary>
        /// One array per patch, indexed by patch column; InitDevice allocates them and
        /// GetMeasuredValues replaces entries after a successful read.
        /// </summary>
        private float[][] _spectrum;
        private float[][] _tristimulus;
        private int _patches;
        private string _serialNumber = string.Empty;
        /// <summary>
        /// Decides whether DoScan sends the patch count before measuring; InitDevice sets it.
        /// </summary>
        private bool _isScanMode = true;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="applicationName"></param>
        public I13Measure(
            string applicationName
            )
            : base(applicationName)
        {
            _resMgr = new ResourceManager(typeof(Strings));
        }

       

        public InstrumentFilter SoftwareFilter
        {
            get { return _softwareFilter; }
            set { _softwareFilter = value; }
        }

        public InstrumentLight Light
        {
            get { return _light; }
            set { _light = value; }
        }

        public InstrumentAngle Angle
        {
            get { return _angle; }
            set { _angle = value; }
        }

        public IntPtr DeviceHandle
        {
            get { return _deviceHandle; }
        }

        public string SerialNumber
        {
            get
            {
                // Queried from the driver on first use and then kept; CloseConnection does not
                // clear it, so a later device returns the cached value.
                if (string.IsNullOrEmpty(_serialNumber))
                {
                    _serialNumber = GetOption(this._deviceHandle, I1PRO3_SERIAL_NUMBER);
                }
                return _serialNumber;
            }
        }

        /// <summary>
        /// The count given to InitDevice; GetSpectrum and GetTriStimulus accept columns 0 to this
        /// count minus one.
        /// </summary>
        public int MeasureablePatchCount
        {
            get { return _patches; }
        }

        public ResourceManager ResourceManager
        {
            get { return _resMgr; }
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower, and the first unsupported value returns
        /// e3InvalidArgument. Fields set before that point stay changed: a valid observer, filter
        /// "M1" and light "D55" update Angle and SoftwareFilter but leave Light as it was. A null
        /// filter or light string throws from ToLower.
        /// </summary>
        public I1PRO3_ResultType SetMeasureParameters(int observer, string deviceFilter, string light)
        {
            switch (observer)
            {
                case (int)InstrumentAngle.TwoDegree:
                    this.Angle = InstrumentAngle.TwoDegree;
                    break;
                case (int)InstrumentAngle.TenDegree:
                    this.Angle = InstrumentAngle.TenDegree;
                    break;
                default:
                    return I1PRO3_ResultType.e3InvalidArgument;
            }

            // "nonuv" is another name for m0; "uvcut" and "unknown" are listed but rejected like
            // any other name.
            switch (deviceFilter.ToLower())
            {
                case "nonuv":
                case "m0":
                    this.SoftwareFilter = InstrumentFilter.m0;
                    break;
                case "m1":
                    this.SoftwareFilter = InstrumentFilter.m1;
                    break;
                case "m2":
                    this.SoftwareFilter = InstrumentFilter.m2;
                    break;
                case "uvcut":
                case "unknown":
                default:
                    return I1PRO3_ResultType.e3InvalidArgument;
            }

            // Only A, C, D50 and D65 are accepted; the other listed illuminants end in the same
            // rejection as unknown names.
            switch (light.ToLower())
            {
                case "a":
                    this.Light = InstrumentLight.IlluminationA;
                    break;
                case "c":
                    this.Light = InstrumentLight.IlluminationC;
                    break;
                case "d50":
                    this.Light = InstrumentLight.IlluminationD50;
                    break;
                case "d65":
                    this.Light = InstrumentLight.IlluminationD65;
                    break;
                case "d55":
                case "d75":
                case "f1":
                case "f2":
                case "f3":
                case "f4":
                case "f5":
                case "f6":
                case "f7":
                case "f8":
                case "f9":
                case "f10":
                case "f11":
                case "f12":
                case "dxx1":
                case "il1":
                default:
                    return I1PRO3_ResultType.e3InvalidArgument;
            }

            return I1PRO3_ResultType.e3NoError;
        }

        /// <summary>
        /// Resets all driver resources, enumerates devices, copies the native handle array into
        /// managed memory and keeps the first handle. No device throws a COMException. Any other
        /// failure returns e3InvalidConnectionHandle with the handle left at zero.
        /// </summary>
        public I1PRO3_ConnectionStatusType TryGetDeviceHandle()
        {
            this._deviceHandle = IntPtr.Zero;

            uint count;
            IntPtr deviceCollectionHndl = IntPtr.Zero;

            /* Free all resources */
            I1PRO3_SetGlobalOption(I1PRO3_RESET, I1PRO3_ALL);

            I1PRO3_ResultType result = I1PRO3_GetDevices(ref deviceCollectionHndl, out count);
            HandleResult(result);

            if (count == 0)
            {
                throw new COMException("No I1 device connected!", -1);
            }

            if (result == I1PRO3_ResultType.e3NoError)
            {
                /*
                 * result contains a pointer to an array of device handles returned
                 * from the driver. For more details on how to use this pointer,
                 * please consult a description of how COM arrays are handled in C#.
                 *
                 * Note that every device handle had to be freed separately if it's
                 * no longer needed in the application.
                 */
                IntPtr[] devhndl = new IntPtr[count];

                // Copies count pointer-sized entries from the native array; with several devices
                // attached only index 0 is kept.
                Marshal.Copy(deviceCollectionHndl, devhndl, 0, (int)count);

                this._deviceHandle = devhndl[0];

                return I1PRO3_GetConnectionStatus(this._deviceHandle);

            }
            else
            {
                return I1PRO3_ConnectionStatusType.e3InvalidConnectionHandle;
            }
        }

        public void CancelMeasurement()
        {
            CloseConnection();
        }

        /// <summary>
        /// Uses the same lock as the event flags, so callbacks wait while this runs. The one-second
        /// sleep happens inside the lock, which makes every caller block for at least that long.
        /// </summary>
        public void CloseConnection()
        {
            lock (this)
            {
                // Close the device
                if (this._deviceHandle != IntPtr.Zero)
                {
                    I1PRO3_CloseDevice(this._deviceHandle);
                }
                /* Free all resources */
                I1PRO3_SetGlobalOption(I1PRO3_RESET, I1PRO3_ALL);
                this._deviceHandle = IntPtr.Zero;
                System.Threading.Thread.Sleep(1000);
            }

        }

        public I1PRO3_ResultType OpenDevice(int retry)
        {
            // Opens whatever handle TryGetDeviceHandle chose; the driver result is passed back
            // unchanged.
            I1PRO3_ResultType result = I1PRO3_OpenDevice(this._deviceHandle);
            HandleResult(result);
            return result;
        }

        public I1PRO3_ConnectionStatusType GetConnectionStatus()
        {
            return I1PRO3_GetConnectionStatus(this._deviceHandle);
        }

        public I1PRO3_ResultType Calibrate()
        {
            return I1PRO3_Calibrate(this._deviceHandle);
        }

        /// <summary>
        /// Every option targets _deviceHandle, so a device must already be selected. The patch
        /// count is stored before any driver call, and the buffers are only allocated at the end.
        /// Because of that, DoScan and GetMeasuredValues need this method to have run first.
        /// </summary>
        public void InitDevice(bool isScanMode, int patches)
        {
            this._patches = patches;
            I1PRO3_ResultType result = I1PRO3_SetOption(
                this._deviceHandle, COLOR_SPACE_KEY, COLOR_SPACE_CIELab);
            // Scan mode also makes DoScan send the patches-per-line option; spot mode measures
            // without it.
            if (isScanMode)
            {
                // Set measurement mode to scan
                result = I1PRO3_SetOption(this._deviceHandle, I1PRO3_MEASUREMENT_MODE, I1PRO3_REFLECTANCE_SCAN);
                _isScanMode = true;
            }
            else
            {
                // Set measurement mode to single
                result = I1PRO3_SetOption(this._deviceHandle, I1PRO3_MEASUREMENT_MODE, I1PRO3_REFLECTANCE_SPOT);
                _isScanMode = false;
            }

            I1PRO3_DeviceEventHandler deDelegate = DeviceEventHandler;

            // Freeing a GCHandle that was never allocated throws, so the catch covers the first
            // call. Later calls release the previous delegate before a new one is pinned.
            try
            {
                _gcEventHandler.Free();
            }
            catch (Exception) { }
            _gcEventHandler = GCHandle.Alloc(deDelegate);

            // The GCHandle value goes to the driver as the callback context; DeviceEventHandler
            // receives it as refCon and does not read it.
            EyeOneProRegisterEventHandler(Marshal.GetFunctionPointerForDelegate(deDelegate), (IntPtr)_gcEventHandler);

            // Set measurement geometry to position (dual spot software filter apply)
            result = I1PRO3_SetOption(this._deviceHandle, I1PRO3_PATCH_RECOGNITION_KEY, I1PRO3_PATCH_RECOGNITION_POSITION);


            // A light value with no case here sends no illuminant option, so the device keeps its
            // current setting.
            switch (this._light)
            {
                case InstrumentLight.IlluminationD50:
                    result = I1PRO3_SetOption(this._deviceHandle, ILLUMINATION_KEY, ILLUMINATION_D50);
                    break;
                case InstrumentLight.IlluminationD65:
                    result = I1PRO3_SetOption(this._deviceHandle, ILLUMINATION_KEY, ILLUMINATION_D65);
                    break;
                case InstrumentLight.IlluminationA:
                    result = I1PRO3_SetOption(this._deviceHandle, ILLUMINATION_KEY, "A");
                    break;
                case InstrumentLight.IlluminationC:
                    result = I1PRO3_SetOption(this._deviceHandle, ILLUMINATION_KEY, "C");
                    break;
            }

            switch (this._angle)
            {
                case InstrumentAngle.TwoDegree:
                    result = I1PRO3_SetOption(this._deviceHandle, OBSERVER_KEY, OBSERVER_TWO_DEGREE);
                    break;
                case InstrumentAngle.TenDegree:
                    result = I1PRO3_SetOption(this._deviceHandle, OBSERVER_KEY, OBSERVER_TEN_DEGREE);
                    break;
            }

            // Sized from the patch count: 24 patches give 24 arrays of 36 spectral values and 24
            // of 3. With 0 patches both are empty, and every column is out of range.
            _spectrum = new float[this._patches][];
            _tristimulus = new float[this._patches][];
            for (int patch = 0; patch < this._patches; ++patch)
            {
                _spectrum[patch] = new float[36];
                _tristimulus[patch] = new float[3];
            }
        }

        /// <summary>
        /// In scan mode the patch count is sent first. The method then polls the button flag every
        /// 100 ms, triggers and reads the values. abort is read through the ref each pass, so the
        /// caller's variable can end the wait. An abort returns e3NoError and leaves the buffers as
        /// they were, for example after about 20 polls if abort is set two seconds in.
        /// </summary>
        public I1PRO3_ResultType DoScan(ref bool abort)
        {
            I1PRO3_ResultType result = I1PRO3_ResultType.e3NoError;

            if (_isScanMode)
            {
                result = I1PRO3_SetOption(this._deviceHandle, I1PRO3_NUMBER_OF_PATCHES_PER_LINE, this._patches.ToString());
            }

            if (result == I1PRO3_ResultType.e3NoError)
            {
                bool go = false;
                while (!go)
                {
                    go = IsButtonPressed();
                    if (!go)
                    {
                        System.Threading.Thread.Sleep(100);
                    }

                    if (abort)
                    {
                        return I1PRO3_ResultType.e3NoError;
                    }
                    
                }

                result = I1PRO3_TriggerMeasurement(this._deviceHandle);

                // An abort raised during the trigger call skips reading, so the cached results
                // stay from the previous scan.
                if (abort)
                {
                    return I1PRO3_ResultType.e3NoError;
                }

                if (result == I1PRO3_ResultType.e3NoError)
                {
                    result = GetMeasuredValues(this._patches);

                }
            }

            return result;
        }
        /// <summary>
        /// Reads only when the driver's result-index list contains the filter's name and the sample
        /// count equals the patch count. If the name is absent, it returns e3NoError without
        /// reading. 24 patches against 23 samples gives e3StripRecognitionFailed.
        /// </summary>
        private I1PRO3_ResultType GetMeasuredValues(int patches)
        {
            I1PRO3_ResultType result = I1PRO3_ResultType.e3NoError;

            string resultIndexes = GetOption(this._deviceHandle, I1PRO3_AVAILABLE_RESULT_INDEXES_KEY);

            string filter = this._softwareFilter.ToString();

            if (resultIndexes.Contains(filter) && result == I1PRO3_ResultType.e3NoError)
            {
                uint num_samples = I1PRO3_GetNumberOfAvailableSamples(this._deviceHandle);

                if (num_samples == patches)
                {
                    // Turns the filter's enum value minus one into a ushort; an enum value of 0
                    // would give -1, and Convert.ToUInt16 throws OverflowException.
                    ushort filterindex = System.Convert.ToUInt16((int)(this._softwareFilter - 1));
                    for (int column = 0; column < num_samples; column++)
                    {
                        MeasurementDataWrapper result_wrapper = new MeasurementDataWrapper(
                            this.Light.ToString(),
                            this.Angle.ToString(),
                            filterindex,
                            0,
                            true);

                        result_wrapper.SetDeviceId("I13");
                        result_wrapper.InitData(1, 36);

                        float[] i1pro_spectrum_m0 = new float[36]; // Reflectance Data for Illumination Condition M0
                        float[] i1pro_spectrum_m1 = new float[36]; // Reflectance Data for Illumination Condition M1
                        float[] i1pro_spectrum_m2 = new float[36]; // Reflectance Data for Illumination Condition M2

                        // The result index selects which illumination condition GetSpectrum
                        // returns, so it has to be set before each read. All three conditions are
                        // read for every patch, and the first error ends the reading.
                        result = I1PRO3_SetOption(this._deviceHandle, I1PRO3_RESULT_INDEX_KEY, I1PRO3_ILLUMINATION_CONDITION_M0);
                        if (result == I1PRO3_ResultType.e3NoError) result = I1PRO3_GetSpectrum(this._deviceHandle, i1pro_spectrum_m0, column);

                        if (result == I1PRO3_ResultType.e3NoError) result = I1PRO3_SetOption(this._deviceHandle, I1PRO3_RESULT_INDEX_KEY, I1PRO3_ILLUMINATION_CONDITION_M1);
                        if (result == I1PRO3_ResultType.e3NoError) result = I1PRO3_GetSpectrum(this._deviceHandle, i1pro_spectrum_m1, column);

                        if (result == I1PRO3_ResultType.e3NoError) result = I1PRO3_SetOption(this._deviceHandle, I1PRO3_RESULT_INDEX_KEY, I1PRO3_ILLUMINATION_CONDITION_M2);
                        if (result == I1PRO3_ResultType.e3NoError) result = I1PRO3_GetSpectrum(this._deviceHandle, i1pro_spectrum_m2, column);

                        // On the first failure it returns at once: earlier columns already hold
                        // new data, while this and later columns keep their previous arrays.
                        if (result != I1PRO3_ResultType.e3NoError)
                        {
                            return result;
                        }

                        // The float spectra go into the wrapper as doubles for all three
                        // conditions, and its index-0 results are read back.
                        result_wrapper.SetSpectrumResults(
                            0,
                            Array.ConvertAll(i1pro_spectrum_m0, delegate(float f) { return (double)f; }),
                            Array.ConvertAll(i1pro_spectrum_m1, delegate(float f) { return (double)f; }),
                            Array.ConvertAll(i1pro_spectrum_m2, delegate(float f) { return (double)f; }));

                        // Each entry is replaced by a new float array rather than filled in place,
                        // so arrays handed out earlier by GetSpectrum keep their old values.
                        this._spectrum[column] = Array.ConvertAll(result_wrapper.GetSpectrum(0), delegate(double f) { return (float)f; });
                        // Replaces the three-element array from InitDevice with whatever GetLab
                        // returns, so its length follows the wrapper.
                        _tristimulus[column] = Array.ConvertAll(result_wrapper.GetLab(0, 0), delegate(double f) { return (float)f; });
                    }
                }
                else
                {
                    result = I1PRO3_ResultType.e3StripRecognitionFailed;
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the indicator LED for a failed or successful measurement; the driver's result is
        /// not returned.
        /// </summary>
        public void LED(bool isFailed)
        {
            if (isFailed)
            {
                I1PRO3_SetOption(this._deviceHandle, I1PRO3_INDICATOR_LED_KEY, I1PRO3_INDICATOR_LED_MEASUREMENT_FAILED);
            }
            else
            {
                I1PRO3_SetOption(this._deviceHandle, I1PRO3_INDICATOR_LED_KEY, I1PRO3_INDICATOR_LED_MEASUREMENT_SUCCEEDED);
            }
        }

        /// <summary>
        /// Returns the cached array itself, so changes by the caller show up in later calls until
        /// the next successful read replaces it.
        /// </summary>
        public float[] GetSpectrum(int column)
        {
            if (column < 0 || column >= _patches)
            {
                throw new ArgumentOutOfRangeException();
            }
            return _spectrum[column];
        }

        public float[] GetTriStimulus(int column)
        {
            if (column < 0 || column >= _patches)
            {
                throw new ArgumentOutOfRangeException();
            }
            return this._tristimulus[column];
        }

        /// <summary>
        /// Frees the delegate handle; the catch means a second call, or one before InitDevice, does
        /// not throw.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                this._gcEventHandler.Free();
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Consumes a button press: the flag is cleared under the lock, so one event yields true
        /// exactly once and later calls return false until the next press.
        /// </summary>
        private bool IsButtonPressed()
        {
            if (this._isKeyPressed)
            {
                lock (this)
                {
                    this._isKeyPressed = false;
                }
                return true;
            }
            return this._isKeyPressed;

        }

        /// <summary>
        /// Same consume-once pattern as IsButtonPressed, for the scan-ready-to-move event.
        /// </summary>
        private bool IsReadyToMove()
        {

            if (this._readyToMove)
            {
                lock (this)
                {
                    this._readyToMove = false;
                }
                return true;
            }
            return this._readyToMove;
        }

        /// <summary>
        /// Same consume-once pattern, for the head-changed event.
        /// </summary>
        private bool IsHeadChanged()
        {
            if (this._isHeadChanged)
            {
                lock (this)
                {
                    this._isHeadChanged = false;
                }
                return true;
            }
            return this._isHeadChanged;
        }

        /// <summary>
        /// Both error lookups run only when the result is not e3NoError; the result is returned
        /// unchanged either way.
        /// </summary>
        private I1PRO3_ResultType HandleResult(I1PRO3_ResultType result)
        {
            if (result == I1PRO3_ResultType.e3NoError)
            {
                return result;
            }

            string errortext = GetGlobalOption(I1PRO3_LAST_ERROR_TEXT);

            string errornumber = GetGlobalOption(I1PRO3_LAST_ERROR_NUMBER);


            return result;
        }

        /// <summary>
        /// Runs on the driver's callback through the pointer registered in InitDevice. Arrival and
        /// departure events change nothing. The catch keeps any exception from leaving this method
        /// into the native caller.
        /// </summary>
        private void DeviceEventHandler(IntPtr devHndl, I1PRO3_DeviceEvent DeviceEvent, IntPtr refCon)
        {
            try
            {
                switch (DeviceEvent)
                {
                    case I1PRO3_DeviceEvent.eI1Pro3ButtonPressed:
                        lock (this)
                        {
                            this._isKeyPressed = true;
                        }
                        break;
                    case I1PRO3_DeviceEvent.eI1Pro3HeadChanged:
                        lock (this)
                        {
                            this._isHeadChanged = true;
                        }
                        break;
                    case I1PRO3_DeviceEvent.eI1Pro3ScanReadyToMove:
                        lock (this)
                        {
                            this._readyToMove = true;
                        }
                        break;
                    case I1PRO3_DeviceEvent.eI1Pro3Arrival:
                        break;
                    case I1PRO3_DeviceEvent.eI1Pro3Departure:
                        break;
                }
            }
            catch (Exception) { /* Does not matter how exception is handled */ }
        }
    }
}
