/* Stand-in for the phone's HTCSensorSDK light sensor. The file `light` holds the raw luminance. */
#include <stdint.h>
#include "state.h"

void *HTCSensorOpen(unsigned int sensor)
{
    return (void *)(uintptr_t)(sensor + 1);
}

void HTCSensorClose(void *handle)
{
}

/* Fills Reserved0 and Luminance, the two ints the callers read. */
void *HTCSensorGetDataOutput(void *handle, int *data)
{
    int luminance = 0;
    read_ints("light", &luminance, 1);
    data[0] = 0;
    data[1] = luminance;
    return 0;
}
