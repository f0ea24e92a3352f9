/* Sample game of the release host's stand-in, built with cc by publish into each sample game's payload. It keeps a
   save in its folder and runs for about 40 seconds, past the launcher's 30-second health check; with --background (the release's background plan) it runs until
   its standard input closes and then prints "advanced <minutes>" (a game minute per second). */
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* Stands for the game's assets, so that a download takes visible time. */
const char assets[12 << 20] = {1};

int main(int argc, char **argv)
{
    time_t start = time(NULL);
    char buffer[256];
    FILE *save;
    mkdir("saves", 0700);
    if ((save = fopen("saves/played.txt", "a")) != NULL) fprintf(save, "%ld\n", (long)start), fclose(save);
    if (argc > 1 && strcmp(argv[1], "--background") == 0)
    {
        while (read(0, buffer, sizeof buffer) > 0) {}
        printf("advanced %ld\n", (long)(time(NULL) - start));
        return 0;
    }
    printf("%s running\n", argv[0]);
    fflush(stdout);
    sleep(40);
    return 0;
}
