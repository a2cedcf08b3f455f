/*
 * Stand-in for the Windows library userenv.dll, built off Windows as libuserenv.so beside the
 * program so that Mono resolves its DllImport of "userenv.dll". It holds the one member the
 * service calls. Windows reads the profiles folder from its registry; this stand-in reads it from
 * the environment variable PROFILES_DIRECTORY, else answers /home.
 */
#include <stdlib.h>
#include <string.h>

/* Fills path with the folder that holds the user profiles and returns nonzero when *size (in
 * characters, the terminating NUL included) is large enough; else sets *size to the size needed
 * and returns 0. */
int GetProfilesDirectory(char *path, int *size)
{
    const char *dir = getenv("PROFILES_DIRECTORY");
    int needed;

    if (dir == NULL || *dir == '\0')
        dir = "/home";
    needed = (int)strlen(dir) + 1;
    if (path == NULL || *size < needed)
    {
        *size = needed;
        return 0;
    }
    memcpy(path, dir, needed);
    *size = needed;
    return 1;
}
