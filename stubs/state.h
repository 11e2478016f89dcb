/* Stand-in for the phone: the state of the sensor, the backlight, the power supply and the
 * windows is kept in plain text files in the current directory, read on every call. */
#include <stdio.h>

/* Reads up to n whole numbers from file into v; the ones that are missing keep their value. */
static void read_ints(const char *file, int *v, int n)
{
    FILE *f = fopen(file, "r");
    if (!f)
        return;
    for (int i = 0; i < n && fscanf(f, "%d", &v[i]) == 1; i++)
        ;
    fclose(f);
}
