/*
 * Stand-in for Windows' wtsapi32.dll, built as libwtsapi32.so beside the agent. It answers the
 * WTS calls the agent makes from this machine's utmp records, or from the utmp file that the
 * WTSAPI32_UTMP environment variable names. Each USER_PROCESS record is one active session,
 * numbered from 1 in the order of the file; the domain is this machine's host name.
 */
#define _GNU_SOURCE
#include <paths.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <utmpx.h>
#include <sys/stat.h>
#include <sys/time.h>

typedef struct {
    int SessionId;
    char *pWinStationName;
    int State;
} WTS_SESSION_INFO;

typedef struct {
    int State;
    int SessionId;
    int Counters[6];
    char WinStationName[32];
    char Domain[17];
    char UserName[21];
    long long ConnectTime;
    long long DisconnectTime;
    long long LastInputTime;
    long long LogonTime;
    long long CurrentTime;
} WTSINFO;

enum { WTSUserName = 5, WTSDomainName = 7, WTSConnectState = 8, WTSSessionInfo = 24 };
enum { WTSActive = 0 };

#define MAX_SESSIONS 256
#define FILETIME_OF_UNIX_EPOCH 116444736000000000LL

static int read_sessions(struct utmpx *sessions)
{
    const char *file = getenv("WTSAPI32_UTMP");
    struct utmpx *record;
    int count = 0;

    if (utmpxname(file ? file : _PATH_UTMP) != 0)
        return 0;
    setutxent();
    while (count < MAX_SESSIONS && (record = getutxent()) != NULL)
        if (record->ut_type == USER_PROCESS)
            sessions[count++] = *record;
    endutxent();
    return count;
}

static long long to_filetime(time_t seconds)
{
    return (long long)seconds * 10000000LL + FILETIME_OF_UNIX_EPOCH;
}

static void copy_text(char *target, size_t size, const char *source, size_t source_size)
{
    size_t length = strnlen(source, source_size);
    if (length >= size)
        length = size - 1;
    memcpy(target, source, length);
    target[length] = '\0';
}

int WTSEnumerateSessions(void *server, int reserved, int version, WTS_SESSION_INFO **sessionInfo, int *count)
{
    struct utmpx *sessions = malloc(sizeof(struct utmpx) * MAX_SESSIONS);
    int found = read_sessions(sessions);
    WTS_SESSION_INFO *list = calloc(found > 0 ? found : 1, sizeof(WTS_SESSION_INFO) + sizeof(sessions->ut_line) + 1);
    char *names = (char *)(list + (found > 0 ? found : 1));

    for (int i = 0; i < found; i++) {
        char *name = names + i * (sizeof(sessions->ut_line) + 1);
        copy_text(name, sizeof(sessions->ut_line) + 1, sessions[i].ut_line, sizeof(sessions->ut_line));
        list[i].SessionId = i + 1;
        list[i].pWinStationName = name;
        list[i].State = WTSActive;
    }
    free(sessions);
    *sessionInfo = list;
    *count = found;
    return 1;
}

int WTSQuerySessionInformation(void *server, int sessionId, int infoClass, void **buffer, int *bytesReturned)
{
    struct utmpx *sessions = malloc(sizeof(struct utmpx) * MAX_SESSIONS);
    int found = read_sessions(sessions);
    struct utmpx *session = sessionId >= 1 && sessionId <= found ? &sessions[sessionId - 1] : NULL;
    char host[256] = "";
    void *result = NULL;
    int size = 0;

    gethostname(host, sizeof(host) - 1);
    if (session != NULL && infoClass == WTSUserName) {
        size = sizeof(session->ut_user) + 1;
        result = calloc(1, size);
        copy_text(result, size, session->ut_user, sizeof(session->ut_user));
    } else if (session != NULL && infoClass == WTSDomainName) {
        size = sizeof(host);
        result = calloc(1, size);
        copy_text(result, size, host, sizeof(host));
    } else if (session != NULL && infoClass == WTSConnectState) {
        size = sizeof(int);
        result = calloc(1, size);
        *(int *)result = WTSActive;
    } else if (session != NULL && infoClass == WTSSessionInfo) {
        WTSINFO *info = calloc(1, sizeof(WTSINFO));
        struct stat terminal;
        struct timeval now;
        char device[64] = "/dev/";

        info->State = WTSActive;
        info->SessionId = sessionId;
        copy_text(info->WinStationName, sizeof(info->WinStationName), session->ut_line, sizeof(session->ut_line));
        copy_text(info->Domain, sizeof(info->Domain), host, sizeof(host));
        copy_text(info->UserName, sizeof(info->UserName), session->ut_user, sizeof(session->ut_user));
        info->LogonTime = info->ConnectTime = to_filetime(session->ut_tv.tv_sec);
        strncat(device, session->ut_line, sizeof(session->ut_line) < 32 ? sizeof(session->ut_line) : 32);
        info->LastInputTime = stat(device, &terminal) == 0 ? to_filetime(terminal.st_atime) : info->LogonTime;
        gettimeofday(&now, NULL);
        info->CurrentTime = to_filetime(now.tv_sec);
        size = sizeof(WTSINFO);
        result = info;
    }
    free(sessions);
    *buffer = result;
    *bytesReturned = size;
    return result != NULL;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}
