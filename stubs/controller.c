/* Stand-in for the touch controller's side of the protocol (not the real firmware): answers
   application-mode request frames and bootloader writes. */
#include <string.h>
#include "controller.h"

#define STX 2
#define ETX 3
#define SLAVE_RESPONSE 106      /* PacketType.SlaveResponse */
#define ACKNOWLEDGE 6           /* MsgRpt.Acknowledge */
#define NOT_ACKNOWLEDGE 21      /* MsgRpt.NotAcknowledge */
#define ECHO 72                 /* MsgCmd.ECHO and MsgRpt.Echo */
#define START_BOOTLOADER 99     /* MsgCmd.START_BOOTLOADER_FROM_APPLICATION */
#define BOOTLOADER_RESET 0x02   /* the bootloader's reset command */
#define COMMAND_OK 0x01         /* ResponseCode.COMMAND_OK */

/* CRC-16, polynomial 0x1021, initial value 0, most significant bit first. */
static unsigned short crc16(const unsigned char *p, int n)
{
    unsigned short crc = 0;
    for (int i = 0; i < n; i++) {
        crc ^= (unsigned short)(p[i] << 8);
        for (int b = 0; b < 8; b++)
            crc = (crc & 0x8000) ? (unsigned short)((crc << 1) ^ 0x1021) : (unsigned short)(crc << 1);
    }
    return crc;
}

/* A reply frame: STX, length, SlaveResponse, command, data, CRC over length to data, ETX. */
static int frame(unsigned char *out, int command, const unsigned char *data, int n)
{
    if (n > 57)
        n = 57;
    out[0] = STX;
    out[1] = (unsigned char)(5 + n);
    out[2] = SLAVE_RESPONSE;
    out[3] = (unsigned char)command;
    memcpy(out + 4, data, n);
    unsigned short crc = crc16(out + 1, 3 + n);
    out[4 + n] = crc & 0xff;
    out[5 + n] = crc >> 8;
    out[6 + n] = ETX;
    return 7 + n;
}

int controller_answer(int mode, const unsigned char *req, int len, unsigned char *reply, int *next)
{
    *next = mode;
    if (mode == MODE_BOOTLOADER) {
        if (len < 1)
            return 0;
        if (req[0] == BOOTLOADER_RESET)
            *next = MODE_APPLICATION;
        reply[0] = COMMAND_OK;
        return 1;
    }

    if (len < 7 || req[0] != STX)
        return 0;
    int length = req[1];
    if (length < 5 || length + 2 > len || req[length + 1] != ETX)
        return 0;
    unsigned char command = req[3];
    int n = length - 5;
    unsigned short crc = req[length - 1] | (req[length] << 8);
    if (crc != crc16(req + 1, length - 2))
        return frame(reply, NOT_ACKNOWLEDGE, &command, 1);
    if (command == ECHO)
        return frame(reply, ECHO, req + 4, n);
    if (command == START_BOOTLOADER)
        *next = MODE_BOOTLOADER;
    return frame(reply, ACKNOWLEDGE, &command, 1);
}
