/* Stand-in for the two named-pipe calls of kernel32.dll that PipeServer.Server makes, for Mono
 * on Linux, where there is no kernel32. The pipe \\.\pipe\NAME is the Unix domain socket
 * <temp folder>/CoreFxPipe_NAME, where NamedPipeClientStream(".", NAME) connects under Mono.
 * A handle is a descriptor that Mono opened itself (on /dev/null), since Mono's FileStream takes
 * no other; ConnectNamedPipe puts the accepted connection on it. The mono_* functions resolve
 * from the running mono when this library is loaded. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

extern void *mono_get_corlib(void);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_method_desc_new(const char *name, int include_namespace);
extern void *mono_method_desc_search_in_class(void *desc, void *klass);
extern void *mono_string_new_wrapper(const char *text);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
extern void *mono_object_unbox(void *obj);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int listener = -1;

static int listen_on(const char *pipeName, unsigned int backlog)
{
    const char *name = strrchr(pipeName, '\\');
    const char *tmp = getenv("TMPDIR");
    struct sockaddr_un addr;
    int fd;

    memset(&addr, 0, sizeof(addr));
    addr.sun_family = AF_UNIX;
    if (tmp == NULL || *tmp == '\0') tmp = "/tmp";
    snprintf(addr.sun_path, sizeof(addr.sun_path), "%s%sCoreFxPipe_%s", tmp, tmp[strlen(tmp) - 1] == '/' ? "" : "/", name ? name + 1 : pipeName);

    fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0) return -1;
    unlink(addr.sun_path);
    if (bind(fd, (struct sockaddr *)&addr, sizeof(addr)) != 0 || listen(fd, (int)backlog) != 0)
    {
        close(fd);
        return -1;
    }
    return fd;
}

/* System.IO.MonoIO.Open("/dev/null", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite,
 * FileOptions.None, out error) */
static intptr_t mono_open_handle(void)
{
    void *klass = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
    void *desc = mono_method_desc_new("System.IO.MonoIO:Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1);
    void *method = klass && desc ? mono_method_desc_search_in_class(desc, klass) : NULL;
    int mode = 3, access = 3, share = 3, options = 0, error = 0;
    void *args[6], *exc = NULL, *result;

    if (method == NULL) return -1;
    args[0] = mono_string_new_wrapper("/dev/null");
    args[1] = &mode;
    args[2] = &access;
    args[3] = &share;
    args[4] = &options;
    args[5] = &error;
    result = mono_runtime_invoke(method, NULL, args, &exc);
    if (exc != NULL || result == NULL || error != 0) return -1;
    return *(intptr_t *)mono_object_unbox(result);
}

intptr_t CreateNamedPipe(const char *pipeName, uint32_t dwOpenMode, uint32_t dwPipeMode, uint32_t nMaxInstances,
                         uint32_t nOutBufferSize, uint32_t nInBufferSize, uint32_t nDefaultTimeOut, void *lpSecurityAttributes)
{
    pthread_mutex_lock(&lock);
    if (listener < 0) listener = listen_on(pipeName, nMaxInstances);
    pthread_mutex_unlock(&lock);
    if (listener < 0) return -1;
    return mono_open_handle();
}

int ConnectNamedPipe(intptr_t hNamedPipe, void *lpOverlapped)
{
    int client = accept(listener, NULL, NULL);
    int connected = client >= 0 && dup2(client, (int)hNamedPipe) >= 0;

    if (client >= 0) close(client);
    return connected;
}
