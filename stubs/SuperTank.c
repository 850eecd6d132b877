/* Stand-in for SuperTank.exe, the game (a host program). It is built with gcc into a real binary
   of that name, so that Mono's Process.GetProcessesByName("SuperTank") finds it. With
   TEAM_SOLMEBEX_NICKNAME set it plays the game's helper module after its login: it writes
   <pid>.request holding that nickname into TEAM_SOLMEBEX_Helper/gate beside it, waits up to 20 s
   for <pid>.granted or <pid>.denied and prints the answer. Then it runs until it is ended. */
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int main(void) {
    char self[4096] = {0}, gate[4200], path[4300], request[4300], seconds[32];
    const char *nickname = getenv("TEAM_SOLMEBEX_NICKNAME");
    if (nickname && readlink("/proc/self/exe", self, sizeof self - 1) > 0) {
        snprintf(gate, sizeof gate, "%s/TEAM_SOLMEBEX_Helper/gate/%d", dirname(self), (int)getpid());
        /* Written under another name first, so the gate never reads half a request. */
        snprintf(path, sizeof path, "%s.tmp", gate);
        snprintf(request, sizeof request, "%s.request", gate);
        FILE *f = fopen(path, "wb");
        if (f) { fputs(nickname, f); fclose(f); rename(path, request); }
        int i;
        for (i = 0; i < 200; i++, usleep(100000)) {
            snprintf(path, sizeof path, "%s.granted", gate);
            if ((f = fopen(path, "rb"))) {
                char *got = fgets(seconds, sizeof seconds, f); fclose(f);
                if (got) { printf("granted %s\n", seconds); break; }
            }
            snprintf(path, sizeof path, "%s.denied", gate);
            if (access(path, F_OK) == 0) { puts("denied"); break; }
        }
        if (i == 200) puts("no answer");
        fflush(stdout);
    }
    for (;;) pause();
}
