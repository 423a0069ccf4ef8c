/* Stand-in for InternetGetConnectedState of Windows' wininet.dll, which Linux lacks. Built as
   libwininet.so, which Mono finds for [DllImport("wininet.dll")] in the calling assembly's folder.
   It answers true when a network interface other than loopback is up; flags are not reported. */
#include <ifaddrs.h>
#include <net/if.h>

int InternetGetConnectedState(int *description, int reserved)
{
    struct ifaddrs *list, *ifa;
    int connected = 0;

    if (description)
        *description = 0;
    if (getifaddrs(&list) != 0)
        return 0;
    for (ifa = list; ifa; ifa = ifa->ifa_next)
        if ((ifa->ifa_flags & IFF_UP) && !(ifa->ifa_flags & IFF_LOOPBACK))
            connected = 1;
    freeifaddrs(list);
    return connected;
}
