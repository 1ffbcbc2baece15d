/* Stand-in for the touch controller on a serial line (not the real firmware): opens a
   pseudo-terminal, makes its slave reachable at the path given, and answers on it as the
   controller does, printing each frame or byte it got and what it answered.
   Usage: zxy-serial PATH [--bootloader] */
#define _XOPEN_SOURCE 600
#define _DEFAULT_SOURCE
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>
#include "controller.h"

static int mode;

/* Prints label and the bytes in hex on one line. */
static void print_bytes(const char *label, const unsigned char *data, int len)
{
    printf("%s", label);
    for (int i = 0; i < len; i++)
        printf(" %02x", data[i]);
    printf("\n");
    fflush(stdout);
}

static void answer(int master, const unsigned char *request, int length)
{
    unsigned char reply[64];
    int next;
    int n = controller_answer(mode, request, length, reply, &next);
    print_bytes(mode == MODE_BOOTLOADER ? "bootloader write:" : "frame:", request, length);
    if (n > 0 && write(master, reply, n) == n)
        print_bytes("answered:", reply, n);
    if (next != mode) {
        mode = next;
        printf("mode %s\n", mode == MODE_BOOTLOADER ? "bootloader" : "application");
        fflush(stdout);
    }
}

int main(int argc, char **argv)
{
    if (argc < 2) {
        fprintf(stderr, "usage: %s PATH [--bootloader]\n", argv[0]);
        return 2;
    }
    mode = argc > 2 && strcmp(argv[2], "--bootloader") == 0 ? MODE_BOOTLOADER : MODE_APPLICATION;

    int master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
        perror("pseudo-terminal");
        return 1;
    }
    /* Holding the slave open keeps the master readable while no port has it open. */
    int slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    struct termios tio;
    tcgetattr(slave, &tio);
    cfmakeraw(&tio);
    tcsetattr(slave, TCSANOW, &tio);
    unlink(argv[1]);
    if (symlink(ptsname(master), argv[1]) != 0) {
        perror(argv[1]);
        return 1;
    }
    printf("listening on %s (%s), mode %s\n", argv[1], ptsname(master), mode == MODE_BOOTLOADER ? "bootloader" : "application");
    fflush(stdout);

    unsigned char frame[300];
    int have = 0;
    for (;;) {
        unsigned char chunk[256];
        int n = read(master, chunk, sizeof chunk);
        if (n <= 0)
            break;
        for (int i = 0; i < n; i++) {
            if (mode == MODE_BOOTLOADER) {
                /* the rest of what was read is one bootloader write */
                answer(master, chunk + i, n - i);
                break;
            }
            if (have == 0 && chunk[i] != 2) {
                print_bytes("ignored:", &chunk[i], 1);
                continue;
            }
            frame[have++] = chunk[i];
            /* a frame is STX, then as many bytes as its length byte says, then ETX */
            if (have >= 2 && (frame[1] < 5 || have == frame[1] + 2)) {
                answer(master, frame, have);
                have = 0;
            }
        }
    }
    close(slave);
    return 0;
}
