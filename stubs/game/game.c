/*
 * Stand-in for the game executable (RimWorldWin64.exe), used by the launcher's
 * runs and tests on Linux. It is NOT the game and rebuilds none of it: it only
 * records how it was started, creates the UserData files the launcher reads
 * afterwards, and stays alive for a few seconds so the launcher sees a running
 * process under <profile>/Game (via /proc/<pid>/exe).
 *
 * The same binary also serves as UnityCrashHandler64.exe, ProcessProbe27.exe
 * and LaunchPolicyProbe.exe; the behaviour is chosen by argv[0]'s base name.
 * Plain C99 + POSIX, no external libraries. Build with build.sh.
 */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <netdb.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

static volatile sig_atomic_t stop_requested;
static void on_signal(int sig) { (void)sig; stop_requested = 1; }

static void mkdirs(const char *path) /* mkdir -p */
{
    char buf[4096];
    snprintf(buf, sizeof buf, "%s", path);
    for (char *p = buf + 1; *p; p++)
        if (*p == '/') { *p = '\0'; mkdir(buf, 0755); *p = '/'; }
    mkdir(buf, 0755);
}

static FILE *open_in(const char *dir, const char *name, const char *mode)
{
    char path[4096];
    mkdirs(dir);
    snprintf(path, sizeof path, "%s/%s", dir, name);
    if (mode[0] == 'x') { if (access(path, F_OK) == 0) return NULL; mode = "w"; }
    return fopen(path, mode);
}

static void write_text(const char *dir, const char *name, const char *mode, const char *text)
{
    FILE *f = open_in(dir, name, mode);
    if (f) { fputs(text, f); fclose(f); }
}

static void json_str(FILE *f, const char *s)
{
    fputc('"', f);
    for (; *s; s++) {
        if (*s == '"' || *s == '\\') fprintf(f, "\\%c", *s);
        else if ((unsigned char)*s < 0x20) fprintf(f, "\\u%04x", (unsigned char)*s);
        else fputc(*s, f);
    }
    fputc('"', f);
}

static void write_log(FILE *f, int argc, char **argv, const char *sid,
                      const char *connect, const char *user)
{
    fprintf(f, "RimWorld stand-in (not the game) started, pid %ld\n", (long)getpid());
    fputs("args:", f);
    for (int i = 1; i < argc; i++) fprintf(f, " %s", argv[i]);
    fprintf(f, "\nsession: %s\nconnect: %s\nusername: %s\n", sid, connect ? connect : "-", user);
}

static void send_join(const char *target, const char *user) /* one UDP datagram */
{
    char host[512], msg[256];
    snprintf(host, sizeof host, "%s", target);
    char *colon = strrchr(host, ':');
    if (!colon) return;
    *colon = '\0';
    struct addrinfo hints = {0}, *res = NULL;
    hints.ai_socktype = SOCK_DGRAM;
    if (getaddrinfo(host, colon + 1, &hints, &res) != 0 || !res) return;
    int fd = socket(res->ai_family, res->ai_socktype, res->ai_protocol);
    if (fd >= 0) {
        int n = snprintf(msg, sizeof msg, "join %s", user);
        sendto(fd, msg, (size_t)n, 0, res->ai_addr, res->ai_addrlen);
        close(fd);
    }
    freeaddrinfo(res);
}

static void stay(double seconds) /* until time is up or SIGTERM/SIGINT */
{
    struct timespec step = {0, 100000000L};
    for (double t = 0; t < seconds && !stop_requested; t += 0.1) nanosleep(&step, NULL);
}

int main(int argc, char **argv)
{
    const char *base = strrchr(argv[0], '/') ? strrchr(argv[0], '/') + 1 : argv[0];
    struct sigaction sa;
    memset(&sa, 0, sizeof sa);
    sa.sa_handler = on_signal;
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);

    if (strcmp(base, "UnityCrashHandler64.exe") == 0) {
        while (!stop_requested) pause(); /* sleep until killed */
        return 0;
    }

    const char *savedata = getenv("TELSATEC_RIMWORLD_SAVEDATA");
    const char *sid = getenv("TELSATEC_RIMWORLD_SESSION");
    const char *logfile = NULL, *connect = NULL, *user = "Player";
    if (!sid || !*sid) sid = "nosession";
    for (int i = 1; i < argc; i++) {
        if (strncmp(argv[i], "-savedatafolder=", 16) == 0) savedata = argv[i] + 16;
        else if (strcmp(argv[i], "-logFile") == 0 && i + 1 < argc) logfile = argv[++i];
        else if (strncmp(argv[i], "-connect=", 9) == 0) connect = argv[i] + 9;
        else if (strncmp(argv[i], "-username=", 10) == 0 && argv[i][10]) user = argv[i] + 10;
    }
    if (savedata && !*savedata) savedata = NULL;
    char dir[4096], name[512];

    if (strcmp(base, "ProcessProbe27.exe") == 0) {
        if (savedata) {
            snprintf(name, sizeof name, "started-%s.txt", sid);
            snprintf(dir, sizeof dir, "started %s pid %ld\n", sid, (long)getpid());
            write_text(savedata, name, "w", dir);
        }
        stay(3);
        return 0;
    }
    if (strcmp(base, "LaunchPolicyProbe.exe") == 0) {
        snprintf(name, sizeof name, "probe-%s.json", sid);
        FILE *f = savedata ? open_in(savedata, name, "w") : NULL;
        if (f) {
            fputs("{\"session\":", f);
            json_str(f, sid);
            fputs(",\"args\":[", f);
            for (int i = 1; i < argc; i++) { if (i > 1) fputc(',', f); json_str(f, argv[i]); }
            fputs("]}\n", f);
            fclose(f);
        }
        stay(2);
        return 0;
    }

    /* Normal game stand-in. */
    if (logfile) {
        char ldir[4096];
        snprintf(ldir, sizeof ldir, "%s", logfile);
        char *slash = strrchr(ldir, '/');
        if (slash && slash != ldir) { *slash = '\0'; mkdirs(ldir); }
        FILE *f = fopen(logfile, "w");
        if (f) { write_log(f, argc, argv, sid, connect, user); fclose(f); }
    }
    if (savedata) {
        snprintf(dir, sizeof dir, "%s/Logs", savedata);
        FILE *f = open_in(dir, "Player.log", "w");
        if (f) { write_log(f, argc, argv, sid, connect, user); fclose(f); }
        snprintf(dir, sizeof dir, "%s/Config/Users/%s", savedata, user);
        mkdirs(dir);
        snprintf(dir, sizeof dir, "%s/Config", savedata);
        write_text(dir, "Prefs.xml", "x",
                   "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<PrefsData>\n</PrefsData>\n");
        write_text(dir, "ModsConfig.xml", "x",
                   "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ModsConfigData>\n"
                   "  <version>1.6</version>\n  <activeMods>\n    <li>ludeon.rimworld</li>\n"
                   "  </activeMods>\n</ModsConfigData>\n");
    }
    if (connect) send_join(connect, user);

    const char *secs = getenv("TELSATEC_GAME_STUB_SECONDS");
    double seconds = secs && *secs ? strtod(secs, NULL) : 5.0;
    stay(seconds);
    return 0;
}
