/* Stand-in for libgsf, the Generic Sensor Format library, which no registry serves. It does the
   real work of the six calls the program makes, on a file of its own simple layout (not real
   GSF): records of id, size and payload, for swath pings (2), sound velocity profiles (3) and
   comments (6). Ping arrays are kept as 4-byte integers scaled as GSF scales them,
   (value + offset) * multiplier, with the flag arrays as bytes. Arrays that gsfRead fills lie
   below 2 GB, since the program keeps their pointers in 4-byte fields. */
#include "lowalloc.h"
#include <math.h>
#include <stdio.h>
#include <stdlib.h>

/* Offsets are the program's reader offsets; the records begin at reader byte 8. */
#define AT(rec, off) ((char *)(rec) + (off) - 8)
#define PTR(rec, off) ((void *)(intptr_t)*(int32_t *)AT(rec, off))
#define SETPTR(rec, off, p) (*(int32_t *)AT(rec, off) = (int32_t)(intptr_t)(p))
#define BEAMS(rec) (*(int16_t *)AT(rec, 136))

enum { CREATE = 1, READONLY, UPDATE, READONLY_INDEX, UPDATE_INDEX, APPEND };
enum { REWIND = 1, END_OF_FILE, PREVIOUS_RECORD };
enum { SWATH = 2, SVP = 3, COMMENT = 6 };
enum { PING_FIXED = 696 - 88, SVP_FIXED = 1348 - 1296, COMMENT_FIXED = 2956 - 2936 };

typedef struct { int checksum, reserved, record_id, record_number; } data_id;
typedef struct { long offset; int id; } entry;
typedef struct { FILE *file; int mode, count, next; entry *index; } gsf_file;

/* The subrecord id of each of the 20 array pointers from reader offset 696 on. */
static const int subrecords[20] = { 1, 14, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 15, 16, 17, 18, 19, 20 };
static gsf_file files[16];

static gsf_file *get(int handle)
{
    return handle >= 1 && handle <= 16 && files[handle - 1].file ? &files[handle - 1] : NULL;
}

static int is_flags(int subrecord) { return subrecord == 15 || subrecord == 16; }
static double *multiplier(void *rec, int subrecord) { return (double *)AT(rec, 224 + 24 * (subrecord - 1)); }

static int add_entry(gsf_file *f, long offset, int id)
{
    entry *grown = realloc(f->index, sizeof(entry) * (f->count + 1));
    if (!grown) return -1;
    f->index = grown;
    f->index[f->count].offset = offset;
    f->index[f->count++].id = id;
    return 0;
}

int gsfOpen(const char *path, int mode, int *handle)
{
    static const char *modes[] = { "w+b", "rb", "r+b", "rb", "r+b", "a+b" };
    int slot = 0, header[2];
    while (slot < 16 && files[slot].file) slot++;
    if (mode < CREATE || mode > APPEND || slot == 16) return -1;
    gsf_file *f = &files[slot];
    if (!(f->file = fopen(path, modes[mode - 1]))) return -1;
    f->mode = mode;
    f->count = f->next = 0;
    f->index = NULL;
    for (long at = 0; fseek(f->file, at, SEEK_SET) == 0 && fread(header, 4, 2, f->file) == 2; at += 8 + header[1])
        add_entry(f, at, header[0]);
    if (mode == APPEND) f->next = f->count;
    *handle = slot + 1;
    return 0;
}

int gsfClose(int handle)
{
    gsf_file *f = get(handle);
    if (!f) return -1;
    int result = fclose(f->file);
    free(f->index);
    f->file = NULL;
    return result ? -1 : 0;
}

int gsfSeek(int handle, int option)
{
    gsf_file *f = get(handle);
    if (!f) return -1;
    if (option == REWIND) f->next = 0;
    else if (option == END_OF_FILE) f->next = f->count;
    else if (option == PREVIOUS_RECORD && f->next > 0) f->next--;
    else return -1;
    return 0;
}

int gsfGetNumberRecords(int handle, int id)
{
    gsf_file *f = get(handle);
    if (!f) return -1;
    int count = 0;
    for (int i = 0; i < f->count; i++) count += f->index[i].id == id;
    return count;
}

int gsfWrite(int handle, data_id *id, void *rec)
{
    gsf_file *f = get(handle);
    if (!f || f->mode == READONLY || f->mode == READONLY_INDEX) return -1;
    int beams = BEAMS(rec), size, header[2] = { id->record_id, 0 };
    if (id->record_id == SWATH) {
        size = PING_FIXED;
        for (int k = 0; k < 20; k++)
            if (PTR(rec, 696 + 4 * k)) {
                if (!is_flags(subrecords[k]) && *multiplier(rec, subrecords[k]) == 0.0) return -1;
                size += 4 + beams * (is_flags(subrecords[k]) ? 1 : 4);
            }
    } else if (id->record_id == SVP) {
        size = SVP_FIXED + 16 * *(int *)AT(rec, 1344);
    } else if (id->record_id == COMMENT) {
        size = COMMENT_FIXED + *(int *)AT(rec, 2952);
    } else {
        return -1;
    }
    header[1] = size;
    fseek(f->file, 0, SEEK_END);
    long at = ftell(f->file);
    fwrite(header, 4, 2, f->file);
    if (id->record_id == SWATH) {
        fwrite(AT(rec, 88), 1, PING_FIXED, f->file);
        for (int k = 0; k < 20; k++) {
            int subrecord = subrecords[k];
            char *array = PTR(rec, 696 + 4 * k);
            if (!array) continue;
            fwrite(&subrecord, 4, 1, f->file);
            if (is_flags(subrecord)) {
                fwrite(array, 1, beams, f->file);
                continue;
            }
            double scale = *multiplier(rec, subrecord), offset = multiplier(rec, subrecord)[1];
            for (int i = 0; i < beams; i++) {
                int32_t value = (int32_t)lround((((double *)array)[i] + offset) * scale);
                fwrite(&value, 4, 1, f->file);
            }
        }
    } else if (id->record_id == SVP) {
        int points = *(int *)AT(rec, 1344);
        fwrite(AT(rec, 1296), 1, SVP_FIXED, f->file);
        fwrite(PTR(rec, 1348), 8, points, f->file);
        fwrite(PTR(rec, 1352), 8, points, f->file);
    } else {
        fwrite(AT(rec, 2936), 1, COMMENT_FIXED, f->file);
        fwrite(PTR(rec, 2956), 1, *(int *)AT(rec, 2952), f->file);
    }
    if (fflush(f->file) || add_entry(f, at, id->record_id)) return -1;
    f->next = f->count;
    return size + 8;
}

/* Reads count items of size bytes into the low block held at the pointer field, resizing it to
   room bytes first. */
static void *read_array(FILE *file, void *rec, int field, size_t room, size_t size, int count)
{
    void *array = low_realloc(PTR(rec, field), room);
    if (!array) return NULL;
    SETPTR(rec, field, array);
    return fread(array, size, count, file) == (size_t)count ? array : NULL;
}

int gsfRead(int handle, int desired, data_id *id, void *rec, unsigned char *buffer, int max_size)
{
    gsf_file *f = get(handle);
    if (!f) return -1;
    int at = f->next, number = 0, header[2];
    if ((f->mode == READONLY_INDEX || f->mode == UPDATE_INDEX) && desired > 0 && id->record_number > 0) {
        for (at = 0; at < f->count && (f->index[at].id != desired || ++number < id->record_number); at++)
            ;
    } else {
        while (at < f->count && desired > 0 && f->index[at].id != desired) at++;
    }
    if (at >= f->count) return -1;
    f->next = at + 1;
    number = 0;
    for (int i = 0; i <= at; i++) number += f->index[i].id == f->index[at].id;
    fseek(f->file, f->index[at].offset, SEEK_SET);
    if (fread(header, 4, 2, f->file) != 2) return -1;
    id->record_id = header[0];
    id->record_number = number;
    if (header[0] == SWATH) {
        if (fread(AT(rec, 88), 1, PING_FIXED, f->file) != PING_FIXED) return -1;
        int beams = BEAMS(rec), subrecord, k;
        for (int left = header[1] - PING_FIXED; left > 0; left -= 4 + beams * (is_flags(subrecord) ? 1 : 4)) {
            if (fread(&subrecord, 4, 1, f->file) != 1) return -1;
            for (k = 0; k < 20 && subrecords[k] != subrecord; k++)
                ;
            if (k == 20) return -1;
            if (is_flags(subrecord)) {
                if (!read_array(f->file, rec, 696 + 4 * k, beams, 1, beams)) return -1;
                continue;
            }
            double *array = read_array(f->file, rec, 696 + 4 * k, 8 * beams, 4, beams);
            if (!array) return -1;
            double scale = *multiplier(rec, subrecord), offset = multiplier(rec, subrecord)[1];
            for (int i = beams - 1; i >= 0; i--) array[i] = ((int32_t *)array)[i] / scale - offset;
        }
    } else if (header[0] == SVP) {
        if (fread(AT(rec, 1296), 1, SVP_FIXED, f->file) != SVP_FIXED) return -1;
        int points = *(int *)AT(rec, 1344);
        if (!read_array(f->file, rec, 1348, 8 * points, 8, points) ||
            !read_array(f->file, rec, 1352, 8 * points, 8, points)) return -1;
    } else if (header[0] == COMMENT) {
        if (fread(AT(rec, 2936), 1, COMMENT_FIXED, f->file) != COMMENT_FIXED) return -1;
        int length = *(int *)AT(rec, 2952);
        char *text = read_array(f->file, rec, 2956, length + 1, 1, length);
        if (!text) return -1;
        text[length] = 0;
    }
    return header[1] + 8;
}
