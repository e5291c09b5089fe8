/* Stand-in, not the Windows API: the few kernel32 and Ws2_32 calls that
 * src/Module.cs makes and Linux has no library for, built by setup.sh into libwinapi.so for a
 * 32-bit process. The other Winsock names (socket, shutdown, inet_addr, htons, ...) resolve to
 * glibc through this library's own link to the C library. */
#include <pthread.h>
#include <unistd.h>

#define WINAPI __attribute__((stdcall))

static int startups;

/* The caller's 24-byte CRITICAL_SECTION holds a recursive mutex, as a critical section is
 * re-entrant for its owning thread. */
void WINAPI InitializeCriticalSection(pthread_mutex_t *section)
{
    pthread_mutexattr_t attributes;
    pthread_mutexattr_init(&attributes);
    pthread_mutexattr_settype(&attributes, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(section, &attributes);
    pthread_mutexattr_destroy(&attributes);
}

long WINAPI InterlockedIncrement(long volatile *addend)
{
    return __atomic_add_fetch(addend, 1, __ATOMIC_SEQ_CST);
}

long WINAPI InterlockedDecrement(long volatile *addend)
{
    return __atomic_sub_fetch(addend, 1, __ATOMIC_SEQ_CST);
}

/* Sockets need no start-up here; only the count of startups is kept, so that each WSACleanup
 * has one to undo. */
int WINAPI WSAStartup(unsigned short version, void *data)
{
    __atomic_add_fetch(&startups, 1, __ATOMIC_SEQ_CST);
    return 0;
}

/* Returns SOCKET_ERROR when no WSAStartup is outstanding. */
int WINAPI WSACleanup(void)
{
    int left = __atomic_load_n(&startups, __ATOMIC_SEQ_CST);
    while (left > 0)
    {
        if (__atomic_compare_exchange_n(&startups, &left, left - 1, 0, __ATOMIC_SEQ_CST, __ATOMIC_SEQ_CST))
            return 0;
    }
    return -1;
}

int WINAPI closesocket(unsigned int s)
{
    return close((int)s);
}
