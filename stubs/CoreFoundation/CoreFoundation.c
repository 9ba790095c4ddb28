/*
 * Stand-in of macOS's CoreFoundation framework (README): the calls with which the service's
 * MacOSCoreFoundationInterop (024) finds the path of the program's main bundle, built by
 * CoreFoundation.targets to CoreFoundation.framework/CoreFoundation beside the program, where its
 * [DllImport] looks. As macOS does for a program that is not in an .app bundle, the main bundle is
 * the folder of the running executable.
 */
#include <libgen.h>
#include <limits.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef unsigned char Boolean;
typedef long CFIndex;

/* A URL: the path it points at. */
typedef struct { char path[PATH_MAX]; } URL;

/* Its address stands for the main bundle, which CoreFoundation keeps. */
static char main_bundle;

void *CFBundleGetMainBundle(void) { return &main_bundle; }

/* A new URL of the bundle's folder, which the caller releases; NULL for another bundle. */
void *CFBundleCopyBundleURL(void *bundle)
{
    char executable[PATH_MAX];
    ssize_t length = readlink("/proc/self/exe", executable, sizeof executable - 1);
    URL *url;
    if (bundle != &main_bundle || length < 0 || (url = malloc(sizeof *url)) == NULL)
        return NULL;
    executable[length] = '\0';
    strcpy(url->path, dirname(executable));
    return url;
}

/* The URL's path, NUL-terminated, into buffer; false where it doesn't fit. */
Boolean CFURLGetFileSystemRepresentation(void *url, Boolean resolveAgainstBase, unsigned char *buffer, CFIndex maxBufLen)
{
    (void)resolveAgainstBase;
    if (url == NULL || buffer == NULL || (CFIndex)strlen(((URL *)url)->path) >= maxBufLen)
        return 0;
    strcpy((char *)buffer, ((URL *)url)->path);
    return 1;
}

void CFRelease(const void *object)
{
    if (object != NULL && object != &main_bundle)
        free((void *)object);
}
