/* Stand-in for the client service RemoteDeskCpp.exe, a C++ program that is not part of this code.
   As the service does, it runs the updater beside it in its host modes with its own process id:
     --host-check            mono RemoteDeskUpdater.exe --host-check --service-pid PID
     --host-install V        mono RemoteDeskUpdater.exe --host-install --service-pid PID --expected-version V
     --configure-installed-agent 0|1   does nothing and succeeds
   and returns the updater's exit code. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char folder[4096], updater[4200], pid[16];
    if (argc == 3 && strcmp(argv[1], "--configure-installed-agent") == 0) return 0;
    int check = argc == 2 && strcmp(argv[1], "--host-check") == 0;
    if (!check && !(argc == 3 && strcmp(argv[1], "--host-install") == 0)) return 2;
    ssize_t n = readlink("/proc/self/exe", folder, sizeof folder - 1);
    if (n <= 0) return 1;
    folder[n] = 0;
    *strrchr(folder, '/') = 0;
    snprintf(updater, sizeof updater, "%s/RemoteDeskUpdater.exe", folder);
    snprintf(pid, sizeof pid, "%d", (int)getpid());
    pid_t child = fork();
    if (child == 0) {
        if (check) execlp("mono", "mono", updater, "--host-check", "--service-pid", pid, (char *)NULL);
        else execlp("mono", "mono", updater, "--host-install", "--service-pid", pid, "--expected-version", argv[2], (char *)NULL);
        _exit(127);
    }
    int status;
    if (child < 0 || waitpid(child, &status, 0) < 0) return 1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
