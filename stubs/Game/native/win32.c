/* Stand-in for the Win32 and GameAssembly exports the plug-in imports (kernel32's module and
   protection calls, IL2CPP's string constructor), for the stand-in game. Modules and their exports
   are handed in by the game. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define SLOTS 16

static struct { char name[64]; void *handle; } modules[SLOTS];
static struct { void *module; char name[64]; void *fn; } exports[SLOTS * 4];
static void *string_class;

void standin_set_module(const char *name, void *handle)
{
    for (int i = 0; i < SLOTS; i++)
        if (!modules[i].handle || !strcmp(modules[i].name, name)) {
            strncpy(modules[i].name, name, sizeof modules[i].name - 1);
            modules[i].handle = handle;
            return;
        }
}

void standin_set_export(void *module, const char *name, void *fn)
{
    for (int i = 0; i < SLOTS * 4; i++)
        if (!exports[i].fn) {
            exports[i].module = module;
            strncpy(exports[i].name, name, sizeof exports[i].name - 1);
            exports[i].fn = fn;
            return;
        }
}

void standin_set_string_class(void *klass) { string_class = klass; }

static void *find_module(const char *name)
{
    for (int i = 0; i < SLOTS; i++)
        if (modules[i].handle && !strcmp(modules[i].name, name))
            return modules[i].handle;
    return 0;
}

void *GetModuleHandleW(const uint16_t *name)
{
    char narrow[64];
    int i = 0;
    if (!name)
        return 0;
    for (; name[i] && i < 63; i++)
        narrow[i] = (char)name[i];
    narrow[i] = 0;
    return find_module(narrow);
}

void *GetModuleHandleA(const char *name) { return name ? find_module(name) : 0; }
void *GetModuleHandle(const char *name) { return GetModuleHandleA(name); }

void *GetProcAddress(void *module, const char *name)
{
    for (int i = 0; i < SLOTS * 4; i++)
        if (exports[i].fn && exports[i].module == module && !strcmp(exports[i].name, name))
            return exports[i].fn;
    return 0;
}

/* No page is protected here: the call succeeds and reports execute-read as the old protection. */
int VirtualProtect(void *address, size_t size, uint32_t protect, uint32_t *previous)
{
    (void)address; (void)size; (void)protect;
    if (previous)
        *previous = 0x20;
    return 1;
}

/* An IL2CPP string: class at 0x00, length at 0x10, UTF-16 from 0x14. */
void *il2cpp_string_new_utf16(const uint16_t *text, int length)
{
    uint8_t *s = calloc(1, 0x14 + 2 * (size_t)length + 2);
    if (!s)
        return 0;
    *(void **)s = string_class;
    *(int32_t *)(s + 0x10) = length;
    if (length > 0)
        memcpy(s + 0x14, text, 2 * (size_t)length);
    return s;
}
