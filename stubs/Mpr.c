/* Stand-in for Windows' Mpr.dll (network logon to a remote server), built into libMpr.so, where
   Mono finds it for "Mpr.dll". A server \\SERVER is there when the local folder /SERVER exists. */
#include <string.h>
#include <sys/stat.h>

#define NO_ERROR 0
#define ERROR_BAD_NETPATH 53

typedef struct
{
    int dwScope;
    int dwType;
    int dwDisplayType;
    int dwUsage;
    const char *lpLocalName;
    const char *lpRemoteName;
    const char *lpComment;
    const char *lpProvider;
} NETRESOURCE;

int WNetUseConnection(void *hwndOwner, NETRESOURCE *lpNetResource, const char *lpPassword,
                      const char *lpUserID, int dwFlags, const char *lpAccessName,
                      const char *lpBufferSize, const char *lpResult)
{
    char path[4096] = "/";
    const char *name = lpNetResource->lpRemoteName;
    struct stat st;
    size_t i;
    while (*name == '\\' || *name == '/')
        name++;
    strncat(path, name, sizeof(path) - 2);
    for (i = 0; path[i]; i++)
        if (path[i] == '\\')
            path[i] = '/';
    if (stat(path, &st) == 0 && S_ISDIR(st.st_mode))
        return NO_ERROR;
    return ERROR_BAD_NETPATH;
}

int WNetCancelConnection2(const char *lpName, int dwFlags, int fForce)
{
    return NO_ERROR;
}
