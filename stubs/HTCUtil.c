/* Stand-in for the phone's HTCUtil.dll backlight calls. The file `backlight` holds
 * "min max battery ac": the hardware range and the level stored on battery and on mains. */
#include "state.h"

static void load(int *b)
{
    b[0] = 0; b[1] = 10; b[2] = 5; b[3] = 5;
    read_ints("backlight", b, 4);
}

static int get(int i, int *value)
{
    int b[4];
    load(b);
    *value = b[i];
    return 0;
}

static int set(int i, const int *value)
{
    int b[4];
    load(b);
    b[i] = *value;
    FILE *f = fopen("backlight", "w");
    if (!f)
        return -1;
    fprintf(f, "%d %d %d %d\n", b[0], b[1], b[2], b[3]);
    fclose(f);
    return 0;
}

int HTCUtilGetBacklightMinBrightness(int *value) { return get(0, value); }
int HTCUtilGetBacklightMaxBrightness(int *value) { return get(1, value); }
int HTCUtilGetOnBatteryBrightnessLevel(int *value) { return get(2, value); }
int HTCUtilGetOnPowerBrightnessLevel(int *value) { return get(3, value); }
int HTCUtilSetOnBatteryBrightnessLevel(int *value) { return set(2, value); }
int HTCUtilSetOnPowerBrightnessLevel(int *value) { return set(3, value); }
