/* Stand-in for msvcrt20.dll, the Microsoft C runtime that the program calls: the allocator hands
   out blocks below 2 GB, the 64-bit time calls run over glibc's, and the stream is a FILE kept in
   a low block. The math and string entries (acos ... strncpy) come from libm and libc, which this
   library is linked with. */
#include "lowalloc.h"
#include <stdio.h>
#include <time.h>

void *malloc(size_t size) { return low_alloc(size); }
void *realloc(void *p, size_t size) { return low_realloc(p, size); }
void free(void *p) { low_free(p); }

/* The program's TimeStruct: the nine ints of struct tm, without glibc's extra fields. */
typedef struct { int v[9]; } time_struct;

static void to_tm(const time_struct *from, struct tm *to)
{
    to->tm_sec = from->v[0]; to->tm_min = from->v[1]; to->tm_hour = from->v[2];
    to->tm_mday = from->v[3]; to->tm_mon = from->v[4]; to->tm_year = from->v[5];
    to->tm_wday = from->v[6]; to->tm_yday = from->v[7]; to->tm_isdst = from->v[8];
}

static void from_tm(const struct tm *from, time_struct *to)
{
    int v[9] = { from->tm_sec, from->tm_min, from->tm_hour, from->tm_mday, from->tm_mon,
                 from->tm_year, from->tm_wday, from->tm_yday, from->tm_isdst };
    memcpy(to->v, v, sizeof v);
}

time_struct *_gmtime64(const int64_t *t)
{
    static time_struct result;
    time_t value = (time_t)*t;
    struct tm tm;
    if (!gmtime_r(&value, &tm)) return NULL;
    from_tm(&tm, &result);
    return &result;
}

int64_t _mktime64(time_struct *value)
{
    struct tm tm;
    to_tm(value, &tm);
    time_t t = mktime(&tm);
    if (t != (time_t)-1) from_tm(&tm, value);
    return (int64_t)t;
}

void *StreamOpen(const char *path)
{
    FILE *file = fopen(path, "rb");
    FILE **stream = file ? low_alloc(sizeof file) : NULL;
    if (stream) *stream = file;
    else if (file) fclose(file);
    return stream;
}

void *StreamRead(void *stream, char *buffer, int length)
{
    if (stream && length > 0) fread(buffer, 1, (size_t)length, *(FILE **)stream);
    return stream;
}

void StreamClose(void *stream)
{
    if (stream) {
        fclose(*(FILE **)stream);
        low_free(stream);
    }
}
