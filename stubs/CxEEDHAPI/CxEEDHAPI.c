/* Stand-in for CxEEDHAPI.dll, the headset driver's API (a device, not rebuilt). It keeps the
 * driver's state (Dolby mode, equalizer, volume per device, mute per mute device) and answers
 * reads from it. No device here signals an event: its event handles are 0, but on Windows the
 * device connect and disconnect handles are events that nothing signals, for the monitor's wait.
 * Built as libCxEEDHAPI.so, which Mono loads for DllImport("CxEEDHAPI.dll"), or on Windows as
 * CxEEDHAPI.dll. */
#include <stdint.h>
#ifdef _WIN32
#include <windows.h>
#endif

#ifndef S_OK
#define S_OK 0
#define E_FAIL ((int)0x80004005)
#endif

static uint64_t mode = 0;
static uint64_t customEq = 5;
static int volume[2] = { 50, 50 };  /* headphone, mic */
static int mute[3] = { 0, 0, 0 };   /* headphone, mic, hardware microphone */

int InitEEDHDLL(void) { return S_OK; }
void FreeEEDHDLL(void) { }

void *GetEventHandle(int device) { return 0; }
void *GetDeviceEventHandle(int bIn)
{
#ifdef _WIN32
    return CreateEvent(NULL, TRUE, FALSE, NULL);
#else
    return 0;
#endif
}
void *GetDolbyEventHandle(int eventType) { return 0; }
void *GetHwMicMuteEventHandle(int type) { return 0; }

int SetCurrentMode(uint64_t value) { mode = value; return S_OK; }
int GetCurrentMode(uint64_t *value) { *value = mode; return S_OK; }
int SetCustomEQ(uint64_t value) { customEq = value; return S_OK; }
int GetCustomEQ(uint64_t *value) { *value = customEq; return S_OK; }

int SetVolume(int device, int value)
{
    if (device < 0 || device > 1) return E_FAIL;
    volume[device] = value;
    return S_OK;
}

int GetVolume(int device, int *value)
{
    if (device < 0 || device > 1) return E_FAIL;
    *value = volume[device];
    return S_OK;
}

int SetMute(int device, int value)
{
    if (device < 0 || device > 2) return E_FAIL;
    mute[device] = value;
    return S_OK;
}

int GetMute(int device, int *value)
{
    if (device < 0 || device > 2) return E_FAIL;
    *value = mute[device];
    return S_OK;
}
