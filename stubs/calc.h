/* Stand-in for the emulator's calculator: what the stand-in emulator (emulator.c) keeps in POSIX
   shared memory while it runs, and what the stand-in ole32 (ole32.c) works on. */
#include <stdint.h>

#define CALC_NAME "/wabbitemu-calc"

typedef struct {
	uint8_t state[38];      /* the Z80 state, laid out as Z80State's FieldOffsets say */
	uint8_t mem[0x10000];
	uint8_t keys[256];      /* 1 while the key of that virtual-key code is down */
	uint8_t lcd[128 * 64];  /* one byte a pixel, 0 blank to 255 darkest */
	uint32_t events;        /* how many times a key went down or up */
	uint16_t log[256];      /* the last of those: the key's code, plus 0x100 when it went down */
} Calc;
