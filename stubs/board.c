/*
 * Stand-in for the cabinet's controller board (lift, door, UV lamp, vibration/fan, sensing).
 * Usage: board v2|v1 /dev/ttyUSB<n>
 * It opens a pseudo-terminal pair and links the far end as the given name (needs root), where
 * Mono's SerialPort.GetPortNames() lists it, then speaks the frames as NORDALIO builds them:
 *  v2 (NORDALIOApi, NORDALIOApi2): AA AA | len hi, lo | payload | sum hi, lo | EE EE; each F6
 *     poll is answered with one status frame (byte 6 lift state, 7 head, 9 door, 11 sense).
 *  v1 (NORDALIOApi1): pushes an 11-byte status frame every half second and takes 12-byte
 *     commands (the status frame with one byte set, plus an XOR byte).
 * Each command it accepts is printed in hex on stdout. Lines on stdin: "close" shuts the door,
 * "someone" / "nobody" tell the board's own sensor, "f7" sends a V2 package with F7 at byte 4.
 */
#define _XOPEN_SOURCE 600
#define _DEFAULT_SOURCE
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

static int v1, master, head = 0x05, target = 0x05, travel, door_open, sensing, someone, uv, fan;
static const char *link_name;

static void quit(int sig)
{
    unlink(link_name);
    _exit(0);
}

static void send_v2(const unsigned char *payload, int n)
{
    unsigned char f[64];
    int len = n + 4, sum = (len >> 8) + (len & 0xff), i;
    f[0] = f[1] = 0xAA;
    f[2] = len >> 8;
    f[3] = len & 0xff;
    for (i = 0; i < n; i++) {
        f[4 + i] = payload[i];
        sum += payload[i];
    }
    f[4 + n] = (sum >> 8) & 0xff;
    f[5 + n] = sum & 0xff;
    f[6 + n] = f[7 + n] = 0xEE;
    write(master, f, n + 8);
}

static void send_status(void)
{
    if (v1) {
        unsigned char f[11] = {0xAA, 0, head, 0, 0, 0, door_open ? 0x32 : 0x31, 0,
                               sensing && someone ? 0x52 : 0x51, 0, 0xEE};
        write(master, f, sizeof f);
    } else {
        unsigned char p[8] = {0xF6, 0xA1, travel ? 3 : 0, head, 0xC3, door_open ? 0x01 : 0x02,
                              0xD4, sensing && someone ? 0x01 : 0x02};
        send_v2(p, sizeof p);
    }
}

static void move_lift(int to)
{
    target = to;
    head = 0x07;
    travel = 20; /* tenths of a second */
}

static void print_hex(const unsigned char *b, int n)
{
    for (int i = 0; i < n; i++)
        printf(i ? " %02X" : "%02X", b[i]);
    printf("\n");
    fflush(stdout);
}

/* Takes the complete commands at the start of buf; gives the count of bytes used. */
static int take(const unsigned char *b, int n)
{
    int used = 0;
    while (n - used >= 2) {
        const unsigned char *c = b + used;
        int left = n - used, i;
        if (v1) {
            if (c[0] != 0xAA) {
                used++;
                continue;
            }
            if (left < 12)
                break;
            int x = 0;
            for (i = 0; i < 11; i++)
                x ^= c[i];
            if (c[10] != 0xEE || x != c[11]) {
                used++;
                continue;
            }
            print_hex(c, 12);
            if (c[1] == 1 || c[1] == 2)
                move_lift(c[1] == 1 ? 0x06 : 0x05);
            if (c[3])
                uv = c[3];
            if (c[4])
                fan = c[4];
            if (c[5] == 51)
                door_open = 1;
            if (c[7] == 84 || c[7] == 83)
                sensing = c[7] == 84;
            used += 12;
            continue;
        }
        if (c[0] != 0xAA || c[1] != 0xAA) {
            used++;
            continue;
        }
        if (left < 4)
            break;
        int len = (c[2] << 8) | c[3], total = len + 4, sum = 0;
        if (len < 5 || total > 64) {
            used++;
            continue;
        }
        if (left < total)
            break;
        for (i = 2; i < total - 4; i++)
            sum += c[i];
        if (((sum >> 8) & 0xff) != c[total - 4] || (sum & 0xff) != c[total - 3] ||
            c[total - 2] != 0xEE || c[total - 1] != 0xEE) {
            used++;
            continue;
        }
        print_hex(c, total);
        const unsigned char *p = c + 4;
        if (p[0] == 0xF6)
            send_status();
        else if (p[0] == 0xA1 && (p[1] == 1 || p[1] == 2))
            move_lift(p[1] == 2 ? 0x06 : 0x05);
        else if (p[0] == 0xC3 && p[1] == 1)
            door_open = 1;
        else if (p[0] == 0xD4)
            sensing = p[1] == 1;
        else if (p[0] == 0xB2)
            uv = p[1];
        else if (p[0] == 0xE5)
            fan = p[1];
        used += total;
    }
    return used;
}

int main(int argc, char **argv)
{
    unsigned char in[4096];
    char line[256];
    int n = 0, ticks = 0;
    struct termios t;
    if (argc != 3 || (strcmp(argv[1], "v1") && strcmp(argv[1], "v2"))) {
        fprintf(stderr, "usage: board v2|v1 /dev/ttyUSB<n>\n");
        return 2;
    }
    v1 = !strcmp(argv[1], "v1");
    link_name = argv[2];
    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master)) {
        perror("posix_openpt");
        return 1;
    }
    /* the far end stays open here too, raw, so the link lives across the host's open and close */
    int slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    tcgetattr(slave, &t);
    cfmakeraw(&t);
    tcsetattr(slave, TCSANOW, &t);
    unlink(link_name);
    if (symlink(ptsname(master), link_name)) {
        perror(link_name);
        return 1;
    }
    signal(SIGTERM, quit);
    signal(SIGINT, quit);
    printf("%s -> %s\n", link_name, ptsname(master));
    fflush(stdout);
    setvbuf(stdin, NULL, _IONBF, 0);
    struct pollfd fds[2] = {{master, POLLIN, 0}, {0, POLLIN, 0}};
    struct timespec last, now;
    clock_gettime(CLOCK_MONOTONIC, &last);
    for (;;) {
        poll(fds, 2, 100);
        if (fds[0].revents & POLLIN) {
            int r = read(master, in + n, sizeof in - n);
            if (r > 0) {
                n += r;
                int used = take(in, n);
                memmove(in, in + used, n - used);
                n -= used;
                if (n == sizeof in)
                    n = 0;
            }
        }
        if (fds[1].revents & (POLLIN | POLLHUP)) {
            if (!fgets(line, sizeof line, stdin))
                fds[1].fd = -1; /* end of input: keep running */
            else if (!strncmp(line, "close", 5))
                door_open = 0;
            else if (!strncmp(line, "someone", 7))
                someone = 1;
            else if (!strncmp(line, "nobody", 6))
                someone = 0;
            else if (!strncmp(line, "f7", 2)) {
                unsigned char p[1] = {0xF7};
                send_v2(p, 1);
            }
        }
        clock_gettime(CLOCK_MONOTONIC, &now);
        while ((now.tv_sec - last.tv_sec) * 1000 + (now.tv_nsec - last.tv_nsec) / 1000000 >= 100) {
            last.tv_nsec += 100000000;
            if (last.tv_nsec >= 1000000000) {
                last.tv_nsec -= 1000000000;
                last.tv_sec++;
            }
            if (travel && --travel == 0)
                head = target;
            if (v1 && ++ticks % 5 == 0)
                send_status();
        }
    }
}
