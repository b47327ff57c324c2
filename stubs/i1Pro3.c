/*
 * Stand-in for the instrument's native driver (libi1Pro3.so), for machines that have neither the
 * instrument nor its driver. It is not the driver: it exports only the functions that I13Base
 * imports and uses I13Base's keys, results, statuses and events.
 *
 * One instrument is connected when the environment variable I1PRO3_STANDIN names a readable file:
 * what lies under the instrument. It holds a line "serial <text>", then for each patch in order
 * three lines "m0 ...", "m1 ...", "m2 ...", each with 36 reflectance values (380 to 730 nm, every
 * 10 nm) under the M0, M1 and M2 illumination conditions; reading a condition that no line names
 * fails. The button is pressed when the event handler is registered while the instrument is open,
 * and again after each measurement. Setting the indicator LED prints its value to standard error.
 * It computes no colour.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { e3NoError, e3InvalidArgument, e3StripRecognitionFailed, e3InvalidDeviceHandle, e3DeviceNotOpen,
       e3DeviceNotConnected };
enum { e3InvalidConnectionHandle, e3Closed, e3Open };
enum { eI1Pro3ButtonPressed = 2 };

#define POINTS 36
#define MAX_PATCHES 100
#define MAX_OPTIONS 32

typedef void (*event_handler)(void *devHndl, int deviceEvent, void *refCon);

static int found, opened;
static void *devices[1] = { &found };
static event_handler handler;
static void *handler_refcon;
static char keys[MAX_OPTIONS][64], values[MAX_OPTIONS][64];
static int option_count;
static char serial[64], result_indexes[16], error_text[64], error_number[16];
static float patches[MAX_PATCHES][3][POINTS];
static unsigned patch_count, sample_count;

/* 0, 1 or 2 for "m0", "m1" or "m2"; -1 for any other text. */
static int condition_of(const char *text)
{
    return text[0] == 'm' && text[1] >= '0' && text[1] <= '2' && !text[2] ? text[1] - '0' : -1;
}

/* Reads the file under the instrument; 0 when there is none. */
static int read_file(void)
{
    const char *path = getenv("I1PRO3_STANDIN");
    FILE *file = path ? fopen(path, "r") : NULL;
    char tag[16];
    int condition, i;

    if (!file)
        return 0;
    patch_count = 0;
    serial[0] = result_indexes[0] = '\0';
    while (fscanf(file, "%15s", tag) == 1) {
        if (strcmp(tag, "serial") == 0) {
            fscanf(file, " %63[^\n]", serial);
            continue;
        }
        condition = condition_of(tag);
        if (condition < 0 || (condition == 0 && patch_count == MAX_PATCHES))
            break;
        if (condition == 0)
            patch_count++;
        if (!strstr(result_indexes, tag)) {
            strcat(result_indexes, result_indexes[0] ? ";" : "");
            strcat(result_indexes, tag);
        }
        for (i = 0; i < POINTS && patch_count > 0; i++)
            fscanf(file, "%f", &patches[patch_count - 1][condition][i]);
    }
    fclose(file);
    return 1;
}

static int fail(int result, const char *text)
{
    snprintf(error_text, sizeof error_text, "%s", text);
    snprintf(error_number, sizeof error_number, "%d", result);
    return result;
}

static int known(void *devHndl)
{
    return found && devHndl == devices[0];
}

static int check(void *devHndl, int mustBeOpen)
{
    if (!known(devHndl))
        return fail(e3InvalidDeviceHandle, "Invalid device handle");
    if (mustBeOpen && !opened)
        return fail(e3DeviceNotOpen, "Device not open");
    return e3NoError;
}

static void press_button(void)
{
    if (handler && opened)
        handler(devices[0], eI1Pro3ButtonPressed, handler_refcon);
}

static const char *option(const char *key)
{
    int i;
    for (i = 0; i < option_count; i++)
        if (strcmp(keys[i], key) == 0)
            return values[i];
    return "";
}

int I1PRO3_SetGlobalOption(const char *key, const char *value)
{
    if (strcmp(key, "Reset") != 0 || strcmp(value, "All") != 0)
        return fail(e3InvalidArgument, "Invalid argument");
    found = opened = option_count = 0;
    sample_count = 0;
    handler = NULL;
    return e3NoError;
}

const char *I1PRO3_GetGlobalOption(const char *key)
{
    if (strcmp(key, "LastErrorText") == 0)
        return error_text;
    return strcmp(key, "LastErrorNumber") == 0 ? error_number : "";
}

int I1PRO3_GetDevices(void ***deviceCollection, unsigned *count)
{
    if (!found)
        found = read_file();
    *deviceCollection = devices;
    *count = found;
    return found ? e3NoError : fail(e3DeviceNotConnected, "No device connected");
}

int I1PRO3_GetConnectionStatus(void *devHndl)
{
    if (!known(devHndl))
        return e3InvalidConnectionHandle;
    return opened ? e3Open : e3Closed;
}

int I1PRO3_OpenDevice(void *devHndl)
{
    int result = check(devHndl, 0);
    if (result == e3NoError)
        opened = 1;
    return result;
}

int I1PRO3_CloseDevice(void *devHndl)
{
    int result = check(devHndl, 0);
    if (result == e3NoError)
        opened = 0;
    return result;
}

int I1PRO3_Calibrate(void *devHndl)
{
    return check(devHndl, 1);
}

int I1PRO3_SetOption(void *devHndl, const char *key, const char *value)
{
    int i, result = check(devHndl, 0);
    if (result != e3NoError)
        return result;
    for (i = 0; i < option_count && strcmp(keys[i], key) != 0; i++)
        ;
    if (i == MAX_OPTIONS)
        return fail(e3InvalidArgument, "Too many options");
    option_count += i == option_count;
    snprintf(keys[i], sizeof keys[i], "%s", key);
    snprintf(values[i], sizeof values[i], "%s", value);
    if (strcmp(key, "IndicatorLED") == 0)
        fprintf(stderr, "LED: %s\n", value);
    return e3NoError;
}

const char *I1PRO3_GetOption(void *devHndl, const char *key)
{
    if (check(devHndl, 0) != e3NoError)
        return "";
    if (strcmp(key, "SerialNumber") == 0)
        return serial;
    if (strcmp(key, "AvailableResultIndexes") == 0)
        return result_indexes;
    return option(key);
}

int I1PRO3_RegisterDeviceEventHandler(event_handler eventHandler, void *refCon)
{
    handler = eventHandler;
    handler_refcon = refCon;
    press_button();
    return e3NoError;
}

int I1PRO3_TriggerMeasurement(void *devHndl)
{
    int result = check(devHndl, 1);
    if (result != e3NoError)
        return result;
    if (!read_file())
        return fail(e3DeviceNotConnected, "No device connected");
    sample_count = strcmp(option("MeasurementMode"), "ReflectanceSpot") == 0 && patch_count > 1 ? 1 : patch_count;
    press_button();
    return e3NoError;
}

unsigned I1PRO3_GetNumberOfAvailableSamples(void *devHndl)
{
    return check(devHndl, 0) == e3NoError ? sample_count : 0;
}

int I1PRO3_GetSpectrum(void *devHndl, float *spectrum, int index)
{
    const char *resultIndex = option("ResultIndex");
    int condition = condition_of(resultIndex), result = check(devHndl, 1);
    if (result != e3NoError)
        return result;
    if (index < 0 || (unsigned)index >= sample_count || condition < 0 || !strstr(result_indexes, resultIndex))
        return fail(e3InvalidArgument, "Invalid argument");
    memcpy(spectrum, patches[index][condition], sizeof patches[index][0]);
    return e3NoError;
}
