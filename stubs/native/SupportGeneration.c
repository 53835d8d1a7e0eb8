/* Stand-in for the maker's SupportGeneration library, which can't be had: only the functions the
 * code calls. ctl2odf lists, in a text .odf beside the .ctl, the work STL's facets that face down
 * more steeply than the support angle; GenerateDefaults writes <work>_s.stl, a binary STL of
 * those facets and their copies dropped to the model's lowest Z. Paths may use '\' as
 * separator. */
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "open_path.h"

static bool ctl2odf_abort, gendefaults_abort;
static int remove_overhang_regions;
static double overhang_region_threshold_mm;

void AbortCtl2odf(bool abort) { ctl2odf_abort = abort; }
void AbortGenDefaults(bool abort) { gendefaults_abort = abort; }

void SetSupportGenerationParams(int removeOverhangRegions, double overhangRegionThresholdMM)
{
    remove_overhang_regions = removeOverhangRegions;
    overhang_region_threshold_mm = overhangRegionThresholdMM;
}

/* The name with its extension (after the last '.' of the last path part) replaced. */
static void replace_extension(char *out, size_t size, const char *name, const char *ext)
{
    const char *dot = strrchr(name, '.');
    if (dot == NULL || strpbrk(dot, "/\\") != NULL)
        dot = name + strlen(name);
    snprintf(out, size, "%.*s%s", (int)(dot - name), name, ext);
}

static void normal(const float *v, float *n)
{
    float a[3], b[3];
    for (int i = 0; i < 3; i++) {
        a[i] = v[i] - v[6 + i];
        b[i] = v[3 + i] - v[6 + i];
    }
    n[0] = a[1] * b[2] - a[2] * b[1];
    n[1] = a[2] * b[0] - a[0] * b[2];
    n[2] = a[0] * b[1] - a[1] * b[0];
    float len = sqrtf(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
    for (int i = 0; i < 3 && len > 0.0f; i++)
        n[i] /= len;
}

/* argv: name, .ctl, -p, support style file, work STL. The matrix (4x4, row by row) places the
 * work STL's vertices. */
int ctl2odf(int argc, char **argv, int supportAngle, int gridSize, float beamCompensation, float zLayerCompensation,
    int supportPattern, float minimumSupportHeight, float minZOfPart, int specialAlignLicense,
    int specialHearingAidLicense, int units, int generateCtlFile, const float *matrix)
{
    char odf[4096];
    unsigned char header[84], tri[50];
    float v[9], t[9], n[3], zmin = INFINITY, limit = -sinf(supportAngle * (float)M_PI / 180.0f);
    uint32_t count, i;
    FILE *stl, *out;

    if (argc < 5 || ctl2odf_abort)
        return 1;
    if (generateCtlFile) {
        out = open_path(argv[1], "w");
        if (out == NULL)
            return 2;
        fprintf(out, "stl %s\nstyle %s\nangle %d\ngrid %d\nbeam_compensation %g\nz_compensation %g\npattern %d\n"
            "minimum_support_height %g\nmin_z %g\nalign_license %d\nhearing_aid_license %d\nunits %d\n"
            "remove_overhang_regions %d\noverhang_region_threshold_mm %g\n", argv[4], argv[3], supportAngle, gridSize,
            beamCompensation, zLayerCompensation, supportPattern, minimumSupportHeight, minZOfPart, specialAlignLicense,
            specialHearingAidLicense, units, remove_overhang_regions, overhang_region_threshold_mm);
        fclose(out);
    }
    stl = open_path(argv[4], "rb");
    if (stl == NULL)
        return 3;
    replace_extension(odf, sizeof odf, argv[1], ".odf");
    out = open_path(odf, "w");
    if (out == NULL || fread(header, 1, 84, stl) != 84) {
        fclose(stl);
        if (out != NULL)
            fclose(out);
        return 4;
    }
    memcpy(&count, header + 80, 4);
    /* telmenix's work STLs put four zero bytes before the count (a header of whole 8-byte
     * blocks): a zero count is read again from the next four bytes. */
    if (count == 0 && fread(&count, 4, 1, stl) != 1)
        count = 0;
    fprintf(out, "stl %s\n", argv[4]);
    for (i = 0; i < count && fread(tri, 1, 50, stl) == 50; i++) {
        memcpy(v, tri + 12, sizeof v);
        for (int k = 0; k < 3; k++)
            for (int r = 0; r < 3; r++) {
                t[k * 3 + r] = matrix[r * 4] * v[k * 3] + matrix[r * 4 + 1] * v[k * 3 + 1]
                    + matrix[r * 4 + 2] * v[k * 3 + 2] + matrix[r * 4 + 3];
                if (r == 2 && t[k * 3 + 2] < zmin)
                    zmin = t[k * 3 + 2];
            }
        normal(t, n);
        if (n[2] < limit)
            fprintf(out, "facet %.9g %.9g %.9g %.9g %.9g %.9g %.9g %.9g %.9g\n", t[0], t[1], t[2], t[3], t[4], t[5],
                t[6], t[7], t[8]);
    }
    fprintf(out, "minz %.9g\n", count ? zmin : 0.0f);
    fclose(out);
    fclose(stl);
    return i != count ? 5 : 0;
}

static void write_facet(FILE *f, const float *v)
{
    float n[3];
    uint16_t attribute = 0;
    normal(v, n);
    fwrite(n, sizeof(float), 3, f);
    fwrite(v, sizeof(float), 9, f);
    fwrite(&attribute, 2, 1, f);
}

/* argv: name, .odf, ... The support STL is named after the work STL the .odf lists. */
int GenerateDefaults(int argc, char **argv, int supportPattern, int machineType, int resinType, float maxX, float maxY,
    float maxZ, float minimumSupportHeight, float minZOfPart, float layerThickness, int specialAlignLicense,
    int specialHearingAidLicense, int specialOptoformLicense)
{
    char line[4096], supports[4096] = "";
    float v[9], zmin = 0.0f;
    unsigned char header[80] = "support facets";
    uint32_t count = 0;
    FILE *odf, *out = NULL;

    if (argc < 2 || gendefaults_abort)
        return 1;
    odf = open_path(argv[1], "r");
    if (odf == NULL)
        return 2;
    /* First pass: the work STL's name and the lowest Z. */
    while (fgets(line, sizeof line, odf) != NULL) {
        line[strcspn(line, "\r\n")] = '\0';
        if (strncmp(line, "stl ", 4) == 0)
            replace_extension(supports, sizeof supports, line + 4, "_s.stl");
        else if (strncmp(line, "minz ", 5) == 0)
            zmin = strtof(line + 5, NULL);
        else if (strncmp(line, "facet ", 6) == 0)
            count += 2;
    }
    if (supports[0] != '\0')
        out = open_path(supports, "wb");
    if (out == NULL) {
        fclose(odf);
        return 3;
    }
    fwrite(header, 1, 80, out);
    fwrite(&count, 4, 1, out);
    rewind(odf);
    while (fgets(line, sizeof line, odf) != NULL) {
        if (sscanf(line, "facet %f %f %f %f %f %f %f %f %f", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7],
                &v[8]) != 9)
            continue;
        write_facet(out, v);
        v[2] = v[5] = v[8] = zmin;
        write_facet(out, v);
    }
    fclose(out);
    fclose(odf);
    return 0;
}
