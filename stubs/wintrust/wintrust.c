/* Stand-in for Windows' wintrust.dll: WinVerifyTrust checks a file's Authenticode signature with
   `osslsigncode verify` against the trusted certificates in the PEM file that WINTRUST_CAFILE names
   (the system bundle when unset). Build: gcc -shared -fPIC -o libwintrust.so wintrust.c */
#include <fcntl.h>
#include <iconv.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>

#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004)

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

extern char **environ;

static int verify(const char *path) {
    const char *ca = getenv("WINTRUST_CAFILE");
    char *argv[] = { "osslsigncode", "verify", "-in", (char *)path,
                     "-CAfile", (char *)(ca && *ca ? ca : "/etc/ssl/certs/ca-certificates.crt"), NULL };
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_adddup2(&fa, 1, 2);
    pid_t pid;
    int status = -1;
    if (posix_spawnp(&pid, "osslsigncode", &fa, NULL, argv, environ) == 0)
        waitpid(pid, &status, 0);
    posix_spawn_file_actions_destroy(&fa);
    return WIFEXITED(status) && WEXITSTATUS(status) == 0;
}

int32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data) {
    (void)hwnd; (void)action;
    if (data->dwStateAction != 1) return 0;
    size_t n = 0;
    while (data->pFile->pcwszFilePath[n]) n++;
    char path[4096] = { 0 };
    char *in = (char *)data->pFile->pcwszFilePath, *out = path;
    size_t inleft = n * 2, outleft = sizeof path - 1;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t r = iconv(cd, &in, &inleft, &out, &outleft);
    iconv_close(cd);
    if (r == (size_t)-1) return TRUST_E_SUBJECT_NOT_TRUSTED;
    return verify(path) ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
