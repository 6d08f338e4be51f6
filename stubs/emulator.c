/* Stand-in for the running emulator: while it runs, one calculator exists in shared memory
   (calc.h), and it prints a line each time a key goes down or up.
   Usage: emulator [LCD-FILE], where the file holds the LCD's 8,192 bytes. */
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <sys/mman.h>
#include <unistd.h>
#include "calc.h"

static volatile sig_atomic_t stopped;

static void stop(int sig)
{
	stopped = 1;
}

int main(int argc, char **argv)
{
	int fd = shm_open(CALC_NAME, O_RDWR | O_CREAT | O_TRUNC, 0600);
	Calc *calc;
	uint32_t seen = 0;

	if (fd < 0 || ftruncate(fd, sizeof(Calc)) < 0) { perror(CALC_NAME); return 1; }
	calc = mmap(NULL, sizeof(Calc), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
	close(fd);
	if (calc == MAP_FAILED) { perror(CALC_NAME); shm_unlink(CALC_NAME); return 1; }
	if (argc > 1) {
		FILE *file = fopen(argv[1], "rb");
		size_t read = file ? fread(calc->lcd, 1, sizeof(calc->lcd), file) : 0;
		if (file) fclose(file);
		if (read != sizeof(calc->lcd)) {
			fprintf(stderr, "%s: expected %zu bytes of LCD\n", argv[1], sizeof(calc->lcd));
			shm_unlink(CALC_NAME);
			return 1;
		}
	}
	signal(SIGINT, stop);
	signal(SIGTERM, stop);
	printf("running\n");
	fflush(stdout);
	while (!stopped) {
		for (; seen != __atomic_load_n(&calc->events, __ATOMIC_ACQUIRE); seen++) {
			uint16_t event = calc->log[seen % 256];
			printf("key %d %s\n", event & 0xFF, event & 0x100 ? "down" : "up");
		}
		fflush(stdout);
		usleep(1000);
	}
	shm_unlink(CALC_NAME);
	return 0;
}
