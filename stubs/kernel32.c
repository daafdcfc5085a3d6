/*
 * Stand-in for the kernel32.dll file-mapping calls that FileMap makes, for machines without
 * Windows. Not part of the product: the OverlayWrapper.dll.config dllmap points kernel32.dll here
 * under Mono. Each mapping name is a POSIX named shared-memory block, /dev/shm/NAME, that another
 * process can read. As on Windows, a name that exists keeps its size, opening a name that nobody
 * holds returns 0, and a view of size 0 maps the whole block. A name lives while a process holds
 * it: its creator removes it when it closes its last handle to it, or when it exits.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_MAPS 64
#define MAX_VIEWS 256

/* One open name; a handle is its index plus one, so the same name gives the same handle. */
struct map
{
    char name[256];
    int fd;
    int refs;
    int created;
};

struct view
{
    void *addr;
    size_t size;
};

static struct map m_Maps[MAX_MAPS];
static struct view m_Views[MAX_VIEWS];
static int m_AtExit = 0;

static void remove_created(void)
{
    for (int i = 0; i < MAX_MAPS; i++)
        if (m_Maps[i].created)
            shm_unlink(m_Maps[i].name);
}

static void *open_map(const char *name, uint32_t size, int create)
{
    char path[256];
    int created = 0;
    int i, fd, free_slot = -1;

    if (name == NULL || snprintf(path, sizeof(path), "/%s", name) >= (int)sizeof(path))
        return NULL;
    for (i = 0; i < MAX_MAPS; i++)
    {
        if (m_Maps[i].refs > 0 && strcmp(m_Maps[i].name, path) == 0)
        {
            m_Maps[i].refs++;
            return (void *)(intptr_t)(i + 1);
        }
        if (m_Maps[i].refs == 0 && free_slot < 0)
            free_slot = i;
    }
    if (free_slot < 0)
        return NULL;

    fd = create ? shm_open(path, O_RDWR | O_CREAT | O_EXCL, 0666) : -1;
    if (fd >= 0)
    {
        created = 1;
        if (ftruncate(fd, size) != 0)
        {
            close(fd);
            shm_unlink(path);
            return NULL;
        }
    }
    else
    {
        fd = shm_open(path, O_RDWR, 0);
        if (fd < 0)
            return NULL;
    }

    if (created && !m_AtExit)
    {
        atexit(remove_created);
        m_AtExit = 1;
    }
    strcpy(m_Maps[free_slot].name, path);
    m_Maps[free_slot].fd = fd;
    m_Maps[free_slot].refs = 1;
    m_Maps[free_slot].created = created;
    return (void *)(intptr_t)(free_slot + 1);
}

static struct map *find_map(void *handle)
{
    intptr_t i = (intptr_t)handle - 1;

    if (i < 0 || i >= MAX_MAPS || m_Maps[i].refs == 0)
        return NULL;
    return &m_Maps[i];
}

void *CreateFileMapping(void *file, void *attributes, uint32_t protect, uint32_t size_high,
                        uint32_t size_low, const char *name)
{
    return open_map(name, size_low, 1);
}

void *OpenFileMapping(uint32_t access, int inherit, const char *name)
{
    return open_map(name, 0, 0);
}

void *MapViewOfFile(void *handle, uint32_t access, uint32_t offset_high, uint32_t offset_low,
                    int32_t size)
{
    struct map *map = find_map(handle);
    struct stat st;
    void *addr;

    if (map == NULL || fstat(map->fd, &st) != 0)
        return NULL;
    if (size == 0)
        size = (int32_t)st.st_size - (int32_t)offset_low;
    if (size <= 0)
        return NULL;
    for (int i = 0; i < MAX_VIEWS; i++)
    {
        if (m_Views[i].addr != NULL)
            continue;
        addr = mmap(NULL, (size_t)size, PROT_READ | PROT_WRITE, MAP_SHARED, map->fd, offset_low);
        if (addr == MAP_FAILED)
            return NULL;
        m_Views[i].addr = addr;
        m_Views[i].size = (size_t)size;
        return addr;
    }
    return NULL;
}

int UnmapViewOfFile(void *address)
{
    for (int i = 0; i < MAX_VIEWS; i++)
    {
        if (address != NULL && m_Views[i].addr == address)
        {
            munmap(address, m_Views[i].size);
            m_Views[i].addr = NULL;
            return 1;
        }
    }
    return 0;
}

int CloseHandle(void *handle)
{
    struct map *map = find_map(handle);

    if (map == NULL)
        return 0;
    if (--map->refs == 0)
    {
        close(map->fd);
        if (map->created)
            shm_unlink(map->name);
        map->created = 0;
    }
    return 1;
}
