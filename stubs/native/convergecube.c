/* Stand-in for the maker's convergecube library, which can't be had: only the functions the
 * code calls. The Blowfish cipher hands on to libcrypto (ECB, whole 8-byte blocks in place).
 * The build calls record their values; CreateCubeFile writes them as a text cube file: a header
 * (firmware, units, platform, offsets, DRM keys, settings), then each added model's slice
 * layers. Paths may use '\' as separator. */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/blowfish.h>
#include "open_path.h"

static BF_KEY bf_key;
static int abort_flag;

void Blowfish(const char *key)
{
    BF_set_key(&bf_key, (int)strlen(key), (const unsigned char *)key);
}

static void bf_blocks(unsigned char *data, int length, int enc)
{
    for (int i = 0; i + 8 <= length; i += 8)
        BF_ecb_encrypt(data + i, data + i, &bf_key, enc);
}

void BlowfishEncipher(unsigned char *data, int length) { bf_blocks(data, length, BF_ENCRYPT); }
void BlowfishDecipher(unsigned char *data, int length) { bf_blocks(data, length, BF_DECRYPT); }

#define MAX_ITEMS 64

struct slice_model { char *file, *layers; float spacing[11]; };
static struct slice_model models[MAX_ITEMS];
static int model_count;
static char settings[MAX_ITEMS][2][64], drm_keys[MAX_ITEMS][64], firmware[64];
static int setting_count, drm_count;
static float offset_x, offset_y;

static void forget_models(void)
{
    for (int i = 0; i < model_count; i++) {
        free(models[i].file);
        free(models[i].layers);
    }
    model_count = 0;
}

void ConvergeAbort(int abort)
{
    abort_flag = abort;
    if (abort)
        forget_models();
}

/* A setting called again replaces its value. */
static void record(const char *name, const char *value)
{
    int i = 0;
    while (i < setting_count && strcmp(settings[i][0], name) != 0)
        i++;
    if (i == MAX_ITEMS)
        return;
    snprintf(settings[i][0], 64, "%s", name);
    snprintf(settings[i][1], 64, "%s", value);
    if (i == setting_count)
        setting_count++;
}

#define SET_FLOAT(fn) void fn(float value) { char v[64]; snprintf(v, 64, "%g", value); record(#fn, v); }
#define SET_INT(fn) void fn(int value) { char v[64]; snprintf(v, 64, "%d", value); record(#fn, v); }

SET_INT(SET_CUBE_INITIAL_DWELL_TIME)
SET_FLOAT(SET_CUBE_JUMP_SPEED)
SET_FLOAT(SET_CUBE_DRAW_RAFT_PART_SPEED)
SET_FLOAT(SET_CUBE_DRAW_RAFT_PLATFORM_SPEED)
SET_FLOAT(SET__CUBE_DRAW_RAFT_SPEED)
SET_FLOAT(SET_CUBE_DRAW_FILL_SPEED)
SET_FLOAT(SET_CUBE_DRAW_HATCH_SPEED)
SET_FLOAT(SET_CUBE_DRAW_SUPPORT_SPEED)
SET_FLOAT(SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED)
SET_FLOAT(SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED)
SET_FLOAT(SET_CUBE_DRAW_BORDER_SPEED)
SET_FLOAT(SET_CUBE_DRAW_SHORT_SPEED)
SET_FLOAT(SET_CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED)
SET_FLOAT(SET_CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED)
SET_FLOAT(SET__CUBE_DRAW_RAFT_EXTRUDER_SPEED)
SET_FLOAT(SET_CUBE_DRAW_FILL_EXTRUDER_SPEED)
SET_FLOAT(SET_CUBE_DRAW_HATCH_EXTRUDER_SPEED)
SET_FLOAT(SET_CUBE_DRAW_SUPPORT_EXTRUDER_SPEED)
SET_FLOAT(SET_CUBE_DRAW_BORDER_EXTRUDER_SPEED)
SET_FLOAT(SET_CUBE_DRAW_SHORT_EXTRUDER_SPEED)
SET_INT(SET_CUBE_EXTRUDER_1_BUILD_TEMP)
SET_INT(SET_CUBE_EXTRUDER_2_BUILD_TEMP)

void SET_CUBE_MIN_LAYER_TIME(int minLayerTime, int quickLayerMaxTime, int quickLayerTemperature, int quickLayerDwellTime)
{
    char v[64];
    snprintf(v, 64, "%d %d %d %d", minLayerTime, quickLayerMaxTime, quickLayerTemperature, quickLayerDwellTime);
    record("SET_CUBE_MIN_LAYER_TIME", v);
}

void SetFirmwareVersion(const char *version) { snprintf(firmware, sizeof firmware, "%s", version); }

void AddDRM(const char *key)
{
    if (drm_count < MAX_ITEMS)
        snprintf(drm_keys[drm_count++], 64, "%s", key);
}

void SetPlatformCenterOffsets(float x, float y)
{
    offset_x = x;
    offset_y = y;
}

/* Reads the slice file's layers now: the build removes it before the cube file is written. */
int AddSliceModel(const char *file, float fillSpacing, float fillDownSpacing, float fillDownAngle, float hatchSpacing,
    float minFillVector, float fillRetraction, float hatchRetraction, int newRetraction,
    float raftBaseSpacing, float raftPlatformSpacing, float raftInterfaceSpacing)
{
    FILE *f = open_path(file, "rb");
    if (f == NULL)
        return 1;
    if (model_count == MAX_ITEMS) {
        fclose(f);
        return 2;
    }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    struct slice_model *m = &models[model_count];
    m->layers = calloc(1, size + 1);
    size_t got = fread(m->layers, 1, size, f);
    fclose(f);
    if ((long)got != size) {
        free(m->layers);
        return 3;
    }
    m->file = strdup(file);
    float s[11] = { fillSpacing, fillDownSpacing, fillDownAngle, hatchSpacing, minFillVector, fillRetraction,
        hatchRetraction, (float)(newRetraction != 0), raftBaseSpacing, raftPlatformSpacing, raftInterfaceSpacing };
    memcpy(m->spacing, s, sizeof s);
    model_count++;
    return 0;
}

/* Writes the cube file, then forgets the models and DRM keys of this build. */
int CreateCubeFile(const char *file, float platformX, float platformY, int units, int licenseKey)
{
    FILE *f = abort_flag ? NULL : open_path(file, "w");
    int i, failed = f == NULL;
    if (!failed) {
        fprintf(f, "firmware %s\nunits %d\nplatform %g %g\noffsets %g %g\nlicense %d\n", firmware, units, platformX,
            platformY, offset_x, offset_y, licenseKey != 0);
        for (i = 0; i < drm_count; i++)
            fprintf(f, "drm %s\n", drm_keys[i]);
        for (i = 0; i < setting_count; i++)
            fprintf(f, "%s %s\n", settings[i][0], settings[i][1]);
        for (i = 0; i < model_count; i++) {
            fprintf(f, "model %d %s spacing", i + 1, models[i].file);
            for (int s = 0; s < 11; s++)
                fprintf(f, " %g", models[i].spacing[s]);
            fprintf(f, "\n%s", models[i].layers);
        }
        fclose(f);
    }
    forget_models();
    drm_count = 0;
    return failed;
}

/* Appends the buffer, enciphered with the password (whole 8-byte blocks), to the file. */
int SaveEncryptFile(const char *file, const unsigned char *buffer, int length, const char *password)
{
    BF_KEY key;
    unsigned char *data = malloc(length > 0 ? length : 1);
    FILE *f = open_path(file, "ab");
    if (f == NULL || data == NULL) {
        free(data);
        if (f != NULL)
            fclose(f);
        return 1;
    }
    memcpy(data, buffer, length);
    BF_set_key(&key, (int)strlen(password), (const unsigned char *)password);
    for (int i = 0; i + 8 <= length; i += 8)
        BF_ecb_encrypt(data + i, data + i, &key, BF_ENCRYPT);
    int written = (int)fwrite(data, 1, length, f);
    fclose(f);
    free(data);
    return written != length;
}
