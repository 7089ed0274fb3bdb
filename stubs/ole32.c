/* Stand-in for the Windows ole32.dll, built as libole32.so: only CoCreateInstance, and only for the
   Shell's ShellLink class, whose object the installer uses through IShellLinkW and IPersistFile to
   make its shortcuts. The object keeps the target, working directory and description it is given,
   and IPersistFile.Save writes them to the shortcut's path as a short text file; Windows' binary
   .lnk format has no reader here. */
#include <iconv.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_FAIL ((int32_t)0x80004005)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)

typedef struct
{
    uint32_t data1;
    uint16_t data2;
    uint16_t data3;
    uint8_t data4[8];
} Guid;

static const Guid ShellLinkClass = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const Guid UnknownInterface = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const Guid ShellLinkInterface = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const Guid PersistFileInterface = { 0x0000010B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

/* The object's first field is its IUnknown and IShellLinkW pointer, the second its IPersistFile
   pointer; each points at a vtable laid out as the installer's interfaces declare. */
typedef struct
{
    void *const *shellLink;
    void *const *persistFile;
    uint32_t references;
    uint16_t *path;
    uint16_t *workingDirectory;
    uint16_t *description;
} ShellLinkObject;

static ShellLinkObject *FromShellLink(void *self)
{
    return (ShellLinkObject *)self;
}

static ShellLinkObject *FromPersistFile(void *self)
{
    return (ShellLinkObject *)((char *)self - offsetof(ShellLinkObject, persistFile));
}

static int32_t NotImplemented(void)
{
    return E_NOTIMPL;
}

static int32_t QueryInterface(ShellLinkObject *object, const Guid *interface, void **result)
{
    if (memcmp(interface, &UnknownInterface, sizeof(Guid)) == 0 || memcmp(interface, &ShellLinkInterface, sizeof(Guid)) == 0)
    {
        *result = &object->shellLink;
    }
    else if (memcmp(interface, &PersistFileInterface, sizeof(Guid)) == 0)
    {
        *result = &object->persistFile;
    }
    else
    {
        *result = NULL;
        return E_NOINTERFACE;
    }
    object->references++;
    return S_OK;
}

static uint32_t Release(ShellLinkObject *object)
{
    uint32_t references = --object->references;
    if (references == 0)
    {
        free(object->path);
        free(object->workingDirectory);
        free(object->description);
        free(object);
    }
    return references;
}

/* Replaces a kept string with a copy of the caller's, which the marshaller frees after the call. */
static int32_t Keep(uint16_t **field, const uint16_t *value)
{
    size_t length = 0;
    while (value[length] != 0)
    {
        length++;
    }
    uint16_t *copy = malloc((length + 1) * sizeof(uint16_t));
    if (copy == NULL)
    {
        return E_OUTOFMEMORY;
    }
    memcpy(copy, value, (length + 1) * sizeof(uint16_t));
    free(*field);
    *field = copy;
    return S_OK;
}

/* COM's strings are UTF-16; the file system and the shortcut's text take UTF-8. */
static char *ToUtf8(const uint16_t *value)
{
    size_t length = 0;
    while (value != NULL && value[length] != 0)
    {
        length++;
    }
    size_t inputLeft = length * sizeof(uint16_t);
    size_t outputLeft = length * 3 + 1;
    char *result = calloc(outputLeft, 1);
    char *input = (char *)value;
    char *output = result;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    if (result != NULL && converter != (iconv_t)-1)
    {
        iconv(converter, &input, &inputLeft, &output, &outputLeft);
    }
    if (converter != (iconv_t)-1)
    {
        iconv_close(converter);
    }
    return result;
}

static int32_t ShellLinkQueryInterface(void *self, const Guid *interface, void **result)
{
    return QueryInterface(FromShellLink(self), interface, result);
}

static uint32_t ShellLinkAddRef(void *self)
{
    return ++FromShellLink(self)->references;
}

static uint32_t ShellLinkRelease(void *self)
{
    return Release(FromShellLink(self));
}

static int32_t SetDescription(void *self, const uint16_t *description)
{
    return Keep(&FromShellLink(self)->description, description);
}

static int32_t SetWorkingDirectory(void *self, const uint16_t *directory)
{
    return Keep(&FromShellLink(self)->workingDirectory, directory);
}

static int32_t SetPath(void *self, const uint16_t *path)
{
    return Keep(&FromShellLink(self)->path, path);
}

static int32_t PersistFileQueryInterface(void *self, const Guid *interface, void **result)
{
    return QueryInterface(FromPersistFile(self), interface, result);
}

static uint32_t PersistFileAddRef(void *self)
{
    return ++FromPersistFile(self)->references;
}

static uint32_t PersistFileRelease(void *self)
{
    return Release(FromPersistFile(self));
}

static int32_t Save(void *self, const uint16_t *fileName, int32_t remember)
{
    ShellLinkObject *object = FromPersistFile(self);
    char *path = ToUtf8(fileName);
    char *target = ToUtf8(object->path);
    char *workingDirectory = ToUtf8(object->workingDirectory);
    char *description = ToUtf8(object->description);
    int32_t result = E_FAIL;
    FILE *file = path == NULL ? NULL : fopen(path, "w");
    if (file != NULL)
    {
        fprintf(file, "Target=%s\nWorkingDirectory=%s\nDescription=%s\n", target, workingDirectory, description);
        result = fclose(file) == 0 ? S_OK : E_FAIL;
    }
    free(path);
    free(target);
    free(workingDirectory);
    free(description);
    return result;
}

/* IUnknown, then IShellLinkW from GetPath to SetPath. */
static void *const ShellLinkTable[] =
{
    (void *)ShellLinkQueryInterface, (void *)ShellLinkAddRef, (void *)ShellLinkRelease,
    (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented,
    (void *)SetDescription, (void *)NotImplemented, (void *)SetWorkingDirectory, (void *)NotImplemented,
    (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented,
    (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented,
    (void *)NotImplemented, (void *)SetPath
};

/* IUnknown, then IPersistFile: GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static void *const PersistFileTable[] =
{
    (void *)PersistFileQueryInterface, (void *)PersistFileAddRef, (void *)PersistFileRelease,
    (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented, (void *)Save,
    (void *)NotImplemented, (void *)NotImplemented
};

int32_t CoCreateInstance(const Guid *classId, void *outer, uint32_t context, const Guid *interface, void **result)
{
    *result = NULL;
    if (memcmp(classId, &ShellLinkClass, sizeof(Guid)) != 0)
    {
        return REGDB_E_CLASSNOTREG;
    }
    ShellLinkObject *object = calloc(1, sizeof(ShellLinkObject));
    if (object == NULL)
    {
        return E_OUTOFMEMORY;
    }
    object->shellLink = ShellLinkTable;
    object->persistFile = PersistFileTable;
    object->references = 1;
    int32_t status = QueryInterface(object, interface, result);
    Release(object);
    return status;
}
