/* Stand-in for the XInput driver (xinput1_4.dll): one pad a slot, whose state the Game sets
   with the `pad` command through XInputStandInSet, and whose last vibration it can read back. */
#include <stdint.h>
#include <string.h>

typedef struct { uint16_t buttons; uint8_t left_trigger, right_trigger; int16_t lx, ly, rx, ry; } gamepad_t;
typedef struct { uint32_t packet; gamepad_t pad; } state_t;
typedef struct { uint16_t left, right; } vibration_t;

#define SLOTS 4
#define ERROR_SUCCESS 0u
#define ERROR_DEVICE_NOT_CONNECTED 1167u
#define ERROR_BAD_ARGUMENTS 160u

static int connected[SLOTS];
static state_t states[SLOTS];
static vibration_t vibrations[SLOTS];

uint32_t XInputGetState(uint32_t index, state_t *out)
{
    if (index >= SLOTS || !out) return ERROR_BAD_ARGUMENTS;
    if (!connected[index]) return ERROR_DEVICE_NOT_CONNECTED;
    *out = states[index];
    return ERROR_SUCCESS;
}

uint32_t XInputSetState(uint32_t index, const vibration_t *vib)
{
    if (index >= SLOTS || !vib) return ERROR_BAD_ARGUMENTS;
    if (!connected[index]) return ERROR_DEVICE_NOT_CONNECTED;
    vibrations[index] = *vib;
    return ERROR_SUCCESS;
}

/* The Game's side: plug a pad in (or out) and hold its controls. */
void XInputStandInSet(uint32_t index, int plugged, const gamepad_t *pad)
{
    if (index >= SLOTS) return;
    connected[index] = plugged;
    if (pad) { states[index].pad = *pad; states[index].packet++; }
}

void XInputStandInVibration(uint32_t index, vibration_t *out)
{
    if (index < SLOTS && out) *out = vibrations[index];
}
