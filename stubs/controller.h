/* Stand-in for the touch controller's side of the protocol (not the real firmware), shared by the
   USB stand-in (win32hid.c) and the serial stand-in (zxy-serial.c). */
#ifndef CONTROLLER_H
#define CONTROLLER_H

enum controller_mode { MODE_APPLICATION, MODE_BOOTLOADER };

/* Answers one request in the given mode: in application mode a frame as ProtocolPacketTX lays it
   out (STX, length, type, command, data, CRC low, CRC high, ETX), in bootloader mode the bytes of
   one bootloader write. Writes the reply to reply (64 bytes at most) and returns its length, 0
   when the request is not a frame. *next is the mode the controller is in once the reply is read. */
int controller_answer(int mode, const unsigned char *req, int len, unsigned char *reply, int *next);

#endif
