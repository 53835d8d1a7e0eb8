/* Stand-in for the maker's zslicent slicing library, which can't be had: only the functions the
 * code calls. zsliceAPI slices at once: it reads the .crg's -stlFile, -zs, -raft and -sliceFile,
 * reads the binary STL and writes one line per layer (raft layers first, then the model's from
 * its lowest to its highest Z, at least one); the current-layer counter then equals the total.
 * Paths may use '\' as separator. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "open_path.h"

static int abort_flag, current_layer, total_layers;

void zsliceAbortAPI(int abort) { abort_flag = abort; }
int getCurrentLayerAPI(void) { return current_layer; }
int getTotalLayersAPI(void) { return total_layers; }
int waitForSliceToComplete(int millisec) { return 0; }

/* Lowest and highest vertex Z of a binary STL; 0 when it can't be read. */
static int stl_z_range(const char *file, float *zmin, float *zmax)
{
    FILE *f = open_path(file, "rb");
    unsigned char header[84], tri[50];
    uint32_t count, i;
    if (f == NULL)
        return 1;
    *zmin = INFINITY;
    *zmax = -INFINITY;
    if (fread(header, 1, 84, f) != 84) {
        fclose(f);
        return 2;
    }
    memcpy(&count, header + 80, 4);
    /* telmenix's work STLs put four zero bytes before the count (a header of whole 8-byte
     * blocks): a zero count is read again from the next four bytes. */
    if (count == 0 && fread(&count, 4, 1, f) != 1)
        count = 0;
    for (i = 0; i < count && fread(tri, 1, 50, f) == 50; i++)
        for (int v = 0; v < 3; v++) {
            float z;
            memcpy(&z, tri + 12 + v * 12 + 8, 4);
            if (z < *zmin) *zmin = z;
            if (z > *zmax) *zmax = z;
        }
    fclose(f);
    if (count == 0)
        *zmin = *zmax = 0.0f;
    return i != count ? 3 : 0;
}

int zsliceAPI(const char *crg)
{
    char line[4096], stl[4096] = "", sli[4096] = "";
    float zs = 0.0f, zmin, zmax;
    int raft = 0, layers, i, status;
    FILE *f = open_path(crg, "r"), *out;
    int readable = f != NULL;

    current_layer = total_layers = 0;
    if (readable) {
        while (fgets(line, sizeof line, f) != NULL) {
            line[strcspn(line, "\r\n")] = '\0';
            if (strncmp(line, "-stlFile ", 9) == 0) snprintf(stl, sizeof stl, "%s", line + 9);
            else if (strncmp(line, "-sliceFile ", 11) == 0) snprintf(sli, sizeof sli, "%s", line + 11);
            else if (strncmp(line, "-zs ", 4) == 0) zs = strtof(line + 4, NULL);
            else if (strncmp(line, "-raft ", 6) == 0) raft = atoi(line + 6);
        }
        fclose(f);
    }
    status = !readable || zs <= 0.0f || abort_flag ? 1 : stl_z_range(stl, &zmin, &zmax);
    out = status == 0 ? open_path(sli, "w") : NULL;
    if (out == NULL) {
        /* A slice that can't run ends at once, so the caller's layer polling stops. */
        current_layer = 1;
        return status ? status : 4;
    }
    layers = (int)ceilf((zmax - zmin) / zs);
    if (layers < 1)
        layers = 1;
    total_layers = raft + layers;
    for (i = 0; i < raft && !abort_flag; i++, current_layer++)
        fprintf(out, "raft %d\n", i + 1);
    for (i = 0; i < layers && !abort_flag; i++, current_layer++)
        fprintf(out, "layer %d %.4f\n", i + 1, zmin + (i + 1) * zs);
    fclose(out);
    return 0;
}
