/*
 * Stand-in for the Win32 DLLs that Stubble P/Invokes (kernel32, user32, gdi32, opengl32's wgl*
 * functions, ole32), for Linux with X11. Mono maps those DLL names here through the <dllmap>
 * entries of src/App.config.
 *
 * - GetDC, ChoosePixelFormat, SetPixelFormat, wglCreateContext, wglMakeCurrent, SwapBuffers and
 *   the other wgl* functions work through GLX on the X11 window that Mono's Windows Forms gives as
 *   Control.Handle: the "device context" is that window, and the context is created from the
 *   window's own visual.
 * - The library is linked to libGL, so the GL 1.1 functions imported from opengl32.dll resolve
 *   here as well.
 * - LoadLibrary, GetProcAddress and FreeLibrary are dlopen, dlsym and dlclose ("opengl32.dll"
 *   means libGL).
 * - GetConsoleWindow is non-zero while the process has a terminal; SetThreadExecutionState keeps
 *   the state it is given (there is no screen saver to hold off); the Tool Help snapshot reads
 *   /proc.
 * - There is no COM: CoRegisterMessageFilter keeps no filter and CreateBindCtx answers E_NOTIMPL.
 *
 * Only the functions the player calls are here.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <GL/glx.h>
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;

/* The contexts made here and not yet deleted; deleting another handle fails as on Windows. */
#define MAX_CONTEXTS 64
static GLXContext contexts[MAX_CONTEXTS];

static GLXContext *find_context(GLXContext context)
{
    for (int i = 0; i < MAX_CONTEXTS; i++)
        if (contexts[i] == context)
            return &contexts[i];
    return NULL;
}

static Display *display(void)
{
    static Display *dpy;
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    return dpy;
}

/* ---- user32 ---- */

void *GetDC(void *hwnd) { return hwnd; }

int ReleaseDC(void *hwnd, void *hdc) { return hwnd == hdc ? 1 : 0; }

/* ---- gdi32 ---- */

int ChoosePixelFormat(void *hdc, const void *pfd) { return hdc && pfd ? 1 : 0; }

BOOL SetPixelFormat(void *hdc, int format, const void *pfd) { return hdc && format == 1; }

BOOL SwapBuffers(void *hdc)
{
    glXSwapBuffers(display(), (Window)hdc);
    return 1;
}

/* ---- opengl32 ---- */

void *wglCreateContext(void *hdc)
{
    Display *dpy = display();
    XWindowAttributes attributes;
    if (!dpy || !XGetWindowAttributes(dpy, (Window)hdc, &attributes))
        return NULL;
    XVisualInfo pattern;
    int count = 0;
    pattern.visualid = XVisualIDFromVisual(attributes.visual);
    XVisualInfo *visual = XGetVisualInfo(dpy, VisualIDMask, &pattern, &count);
    if (!visual)
        return NULL;
    GLXContext *slot = find_context(NULL);
    GLXContext context = slot ? glXCreateContext(dpy, visual, NULL, True) : NULL;
    XFree(visual);
    if (context)
        *slot = context;
    return context;
}

BOOL wglMakeCurrent(void *hdc, void *hglrc)
{
    if (!hglrc)
        return glXMakeCurrent(display(), None, NULL);
    return glXMakeCurrent(display(), (Window)hdc, (GLXContext)hglrc);
}

BOOL wglDeleteContext(void *hglrc)
{
    GLXContext *slot = hglrc ? find_context(hglrc) : NULL;
    if (!slot)
        return 0;
    *slot = NULL;
    if (glXGetCurrentContext() == hglrc)
        glXMakeCurrent(display(), None, NULL);
    glXDestroyContext(display(), (GLXContext)hglrc);
    return 1;
}

void *wglGetCurrentContext(void) { return glXGetCurrentContext(); }

/* -1 asks for adaptive sync, which falls back to 1 where the tear control is missing. */
static BOOL wglSwapIntervalEXT(int interval)
{
    Display *dpy = display();
    GLXDrawable drawable = glXGetCurrentDrawable();
    const char *extensions = glXQueryExtensionsString(dpy, DefaultScreen(dpy));
    if (!drawable || !extensions)
        return 0;
    if (interval < 0 && !strstr(extensions, "GLX_EXT_swap_control_tear"))
        interval = 1;
    if (strstr(extensions, "GLX_EXT_swap_control")) {
        void (*swapInterval)(Display *, GLXDrawable, int) =
            (void (*)(Display *, GLXDrawable, int))glXGetProcAddressARB((const GLubyte *)"glXSwapIntervalEXT");
        swapInterval(dpy, drawable, interval);
        return 1;
    }
    if (strstr(extensions, "GLX_MESA_swap_control") && interval >= 0) {
        int (*swapInterval)(unsigned) =
            (int (*)(unsigned))glXGetProcAddressARB((const GLubyte *)"glXSwapIntervalMESA");
        return swapInterval((unsigned)interval) == 0;
    }
    return 0;
}

void *wglGetProcAddress(const char *name)
{
    if (strcmp(name, "wglSwapIntervalEXT") == 0)
        return (void *)wglSwapIntervalEXT;
    if (strncmp(name, "gl", 2) != 0)
        return NULL;
    return (void *)glXGetProcAddressARB((const GLubyte *)name);
}

/* ---- kernel32 ---- */

void *LoadLibrary(const char *name)
{
    if (strcasecmp(name, "opengl32.dll") == 0 || strcasecmp(name, "opengl32") == 0)
        name = "libGL.so.1";
    return dlopen(name, RTLD_NOW | RTLD_GLOBAL);
}

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

BOOL FreeLibrary(void *module) { return dlclose(module) == 0; }

void *GetConsoleWindow(void)
{
    int tty = open("/dev/tty", O_RDWR | O_NOCTTY);
    if (tty < 0)
        return NULL;
    close(tty);
    return (void *)1;
}

DWORD SetThreadExecutionState(DWORD flags)
{
    static DWORD state = 0x80000000u;
    DWORD previous = state;
    state = flags;
    return previous;
}

typedef struct {
    DWORD dwSize;
    DWORD cntUsage;
    DWORD th32ProcessID;
    uintptr_t th32DefaultHeapID;
    DWORD th32ModuleID;
    DWORD cntThreads;
    DWORD th32ParentProcessID;
    int32_t pcPriClassBase;
    DWORD dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32W;

typedef struct {
    size_t count, next;
    PROCESSENTRY32W entries[];
} Snapshot;

/* One entry per process in /proc: its pid, its parent's pid and its command name. */
void *CreateToolhelp32Snapshot(DWORD flags, DWORD pid)
{
    (void)flags;
    (void)pid;
    DIR *proc = opendir("/proc");
    if (!proc)
        return (void *)-1;
    size_t capacity = 256;
    Snapshot *snapshot = calloc(1, sizeof(Snapshot) + capacity * sizeof(PROCESSENTRY32W));
    struct dirent *dirent;
    while ((dirent = readdir(proc))) {
        char path[64], comm[64];
        unsigned int id, parent;
        if (sscanf(dirent->d_name, "%u", &id) != 1)
            continue;
        snprintf(path, sizeof path, "/proc/%u/stat", id);
        FILE *stat = fopen(path, "r");
        if (!stat)
            continue;
        int read = fscanf(stat, "%*u (%63[^)]) %*c %u", comm, &parent);
        fclose(stat);
        if (read != 2)
            continue;
        if (snapshot->count == capacity) {
            capacity *= 2;
            snapshot = realloc(snapshot, sizeof(Snapshot) + capacity * sizeof(PROCESSENTRY32W));
        }
        PROCESSENTRY32W *entry = &snapshot->entries[snapshot->count++];
        memset(entry, 0, sizeof *entry);
        entry->dwSize = sizeof *entry;
        entry->th32ProcessID = id;
        entry->th32ParentProcessID = parent;
        for (size_t i = 0; comm[i] && i < 259; i++)
            entry->szExeFile[i] = (unsigned char)comm[i];
    }
    closedir(proc);
    return snapshot;
}

static BOOL copy_entry(Snapshot *snapshot, PROCESSENTRY32W *entry)
{
    if (snapshot->next >= snapshot->count || entry->dwSize < sizeof *entry)
        return 0;
    *entry = snapshot->entries[snapshot->next++];
    return 1;
}

BOOL Process32FirstW(void *snapshot, PROCESSENTRY32W *entry)
{
    ((Snapshot *)snapshot)->next = 0;
    return copy_entry(snapshot, entry);
}

BOOL Process32NextW(void *snapshot, PROCESSENTRY32W *entry) { return copy_entry(snapshot, entry); }

BOOL CloseHandle(void *handle)
{
    free(handle);
    return 1;
}

/* ---- ole32 ---- */

int32_t CoRegisterMessageFilter(void *filter, void **previous)
{
    (void)filter;
    if (previous)
        *previous = NULL;
    return 0;
}

int32_t CreateBindCtx(DWORD reserved, void **bindContext)
{
    (void)reserved;
    *bindContext = NULL;
    return (int32_t)0x80004001; /* E_NOTIMPL */
}
