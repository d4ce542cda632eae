/* Stand-in for IXVEVO.DynamicWallpaperWatchdog.exe, another program of the product: it waits until it is ended. */
#include <unistd.h>

int main(void)
{
    /* let go of the starter's standard streams, so that nothing waits on them */
    close(0);
    close(1);
    close(2);
    for (;;)
    {
        pause();
    }
}
