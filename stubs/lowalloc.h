/* Stand-in helper shared by the msvcrt20 and libgsf stand-ins: blocks below 2 GB, since the
   program keeps pointers in 4-byte fields. Each block is its own anonymous mapping with its size
   in a header before it, so either stand-in can free what the other handed out. */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <sys/mman.h>

#ifndef MAP_FIXED_NOREPLACE
#define MAP_FIXED_NOREPLACE 0x100000
#endif
#define LOW_START 0x10000000UL
#define LOW_END 0x80000000UL
#define LOW_HEADER 16

static uintptr_t low_next = LOW_START;

static void *low_alloc(size_t size)
{
    size_t total = (size + LOW_HEADER + 0xFFFF) & ~(size_t)0xFFFF;
    int wrapped = 0;
    while (total < LOW_END - LOW_START) {
        uintptr_t at = low_next;
        if (at + total > LOW_END) {
            if (wrapped++) return NULL;
            low_next = LOW_START;
            continue;
        }
        low_next = at + total;
        void *block = mmap((void *)at, total, PROT_READ | PROT_WRITE,
                           MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (block == (void *)at) {
            *(size_t *)block = total;
            return (char *)block + LOW_HEADER;
        }
        if (block != MAP_FAILED) munmap(block, total);
        else if (errno != EEXIST) return NULL;
    }
    return NULL;
}

static void low_free(void *p)
{
    if (p) {
        char *block = (char *)p - LOW_HEADER;
        munmap(block, *(size_t *)block);
    }
}

static void *low_realloc(void *p, size_t size)
{
    if (!p) return low_alloc(size);
    size_t room = *(size_t *)((char *)p - LOW_HEADER) - LOW_HEADER;
    if (size <= room) return p;
    void *moved = low_alloc(size);
    if (moved) {
        memcpy(moved, p, room);
        low_free(p);
    }
    return moved;
}
