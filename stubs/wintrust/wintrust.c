/* Stand-in for Windows' wintrust.dll, built as libwintrust.so and found through LD_LIBRARY_PATH for
   DllImport("wintrust.dll"). WinVerifyTrust reads the file path from the structures as UpdateSafety
   lays them out and returns 0 only when Debian's osslsigncode accepts the file's Authenticode
   signature against the stand-in publisher's certificate (WINTRUST_CAFILE). The closing call
   (StateAction 2) returns 0. */
#include <stdint.h>
#include <stdlib.h>
#include <fcntl.h>
#include <sys/wait.h>
#include <unistd.h>

typedef struct { uint32_t size; const uint16_t *path; void *file, *subject; } TrustFile;
typedef struct {
    uint32_t size; void *policy, *sip; uint32_t ui_choice, revocation, union_choice;
    TrustFile *file; uint32_t state_action; void *state, *url; uint32_t flags, context; void *signature;
} TrustData;

uint32_t WinVerifyTrust(void *window, void *action, TrustData *data)
{
    const uint32_t no_signature = 0x800B0100u;
    char path[4096];
    size_t n = 0;
    if (data->state_action == 2) return 0;
    const char *ca = getenv("WINTRUST_CAFILE");
    if (!ca || !data->file || !data->file->path) return no_signature;
    /* UTF-16 to UTF-8, for the characters of the basic plane. */
    for (const uint16_t *c = data->file->path; *c && n < sizeof path - 4; c++) {
        if (*c < 0x80) path[n++] = (char)*c;
        else if (*c < 0x800) { path[n++] = (char)(0xC0 | *c >> 6); path[n++] = (char)(0x80 | (*c & 0x3F)); }
        else { path[n++] = (char)(0xE0 | *c >> 12); path[n++] = (char)(0x80 | (*c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (*c & 0x3F)); }
    }
    path[n] = 0;
    pid_t child = fork();
    if (child == 0) {
        int null = open("/dev/null", O_WRONLY);
        dup2(null, 1); dup2(null, 2);
        execlp("osslsigncode", "osslsigncode", "verify", "-CAfile", ca, "-in", path, (char *)NULL);
        _exit(127);
    }
    int status;
    if (child < 0 || waitpid(child, &status, 0) < 0) return no_signature;
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : no_signature;
}
