/* Stand-in for the mixer functions of winmm.dll, Windows' system mixer (not to be had here). One
 * mixer holds a speaker line and a microphone line, each with a volume and a mute control, and
 * keeps the values that are set. Its structures mirror ValnoLio.XP.NativeMethods field for field.
 * Built as libwinmm.so, which Mono loads for DllImport("winmm.dll"). */
#include <stdint.h>
#include <stddef.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_INVALPARAM 11
#define MIXERR_INVALLINE 1024
#define MIXERR_INVALCONTROL 1025
#define MIXER_GETLINEINFOF_COMPONENTTYPE 3
#define MIXER_GETLINECONTROLSF_ONEBYTYPE 2
#define MIXER_CONTROLDETAILSF_VALUE 0
#define VOLUME 0x50030001
#define MUTE 0x20010002

#pragma pack(push, 1)
typedef struct {
    int cbStruct, dwControlID, dwControlType, fdwControl, cMultipleItems;
    char szShortName[16], szName[64];
    int lMinimum, lMaximum;
    int reserved[10];
} Mixer;

typedef struct {
    int cbStruct, dwDestination, dwSource, dwLineID, fdwLine;
    intptr_t dwUser;
    int dwComponentType, cChannels, cConnections, cControls;
    char szShortName[16], szName[64];
    unsigned char target[48];
} MixerLine;

typedef struct {
    int cbStruct, dwLineID, dwControl, cControls, cbmxctrl;
    Mixer *pamxctrl;
} LineControls;

typedef struct {
    int cbStruct, dwControlID, cChannels, item, cbDetails;
    void *paDetails;
} MixerDetails;

typedef struct {
    int dwValue;
} UnsignedMixerDetails;
#pragma pack(pop)

static const int lineComponents[2] = { 4, 0x1003 };  /* line ID is the index */

static struct {
    int line, type, minimum, maximum, value;
} controls[4] = {  /* control ID is the index + 1 */
    { 0, VOLUME, 0, 65535, 65535 }, { 0, MUTE, 0, 1, 0 },
    { 1, VOLUME, 0, 65535, 65535 }, { 1, MUTE, 0, 1, 0 },
};

static int nextHandle = 1;

int mixerOpen(int *phmx, int uMxId, void *dwCallback, int dwInstance, int fdwOpen)
{
    if (uMxId != 0) return MMSYSERR_BADDEVICEID;
    *phmx = nextHandle++;
    return MMSYSERR_NOERROR;
}

int mixerClose(int hmx) { return MMSYSERR_NOERROR; }

int mixerGetLineInfoA(int hmxobj, MixerLine *pmxl, int fdwInfo)
{
    if (fdwInfo != MIXER_GETLINEINFOF_COMPONENTTYPE) return MMSYSERR_NOTSUPPORTED;
    if (pmxl->cbStruct != sizeof(MixerLine)) return MMSYSERR_INVALPARAM;
    for (int line = 0; line < 2; line++) {
        if (lineComponents[line] == pmxl->dwComponentType) {
            pmxl->dwLineID = line;
            pmxl->cChannels = 1;
            pmxl->cControls = 2;
            return MMSYSERR_NOERROR;
        }
    }
    return MIXERR_INVALLINE;
}

int mixerGetLineControlsA(int hmxobj, LineControls *pmxlc, int fdwControls)
{
    if (fdwControls != MIXER_GETLINECONTROLSF_ONEBYTYPE) return MMSYSERR_NOTSUPPORTED;
    if (pmxlc->cbStruct != sizeof(LineControls) || pmxlc->cbmxctrl < (int)sizeof(Mixer)) return MMSYSERR_INVALPARAM;
    for (int i = 0; i < 4; i++) {
        if (controls[i].line == pmxlc->dwLineID && controls[i].type == pmxlc->dwControl) {
            Mixer *mixer = pmxlc->pamxctrl;
            *mixer = (Mixer) { 0 };
            mixer->cbStruct = sizeof(Mixer);
            mixer->dwControlID = i + 1;
            mixer->dwControlType = controls[i].type;
            mixer->lMinimum = controls[i].minimum;
            mixer->lMaximum = controls[i].maximum;
            return MMSYSERR_NOERROR;
        }
    }
    return MIXERR_INVALCONTROL;
}

/* Finds the control that pmxcd names, or returns NULL. */
static UnsignedMixerDetails *find(MixerDetails *pmxcd, int fdwDetails, int *index)
{
    *index = pmxcd->dwControlID - 1;
    if (fdwDetails != MIXER_CONTROLDETAILSF_VALUE || pmxcd->cbStruct != sizeof(MixerDetails)
        || pmxcd->cbDetails != sizeof(UnsignedMixerDetails) || *index < 0 || *index >= 4) return NULL;
    return pmxcd->paDetails;
}

int mixerGetControlDetailsA(int hmxobj, MixerDetails *pmxcd, int fdwDetails)
{
    int index;
    UnsignedMixerDetails *details = find(pmxcd, fdwDetails, &index);
    if (details == NULL) return MIXERR_INVALCONTROL;
    details->dwValue = controls[index].value;
    return MMSYSERR_NOERROR;
}

int mixerSetControlDetails(int hmxobj, MixerDetails *pmxcd, int fdwDetails)
{
    int index;
    UnsignedMixerDetails *details = find(pmxcd, fdwDetails, &index);
    if (details == NULL) return MIXERR_INVALCONTROL;
    controls[index].value = details->dwValue;
    return MMSYSERR_NOERROR;
}
