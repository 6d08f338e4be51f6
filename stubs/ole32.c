/* Stand-in for ole32.dll's CoCreateInstance and for the IWabbitemu COM object that the running
   emulator serves: each object works on the stand-in emulator's calculator (calc.h). The stand-in
   holds one calculator, so every slot names it. */
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>
#include "calc.h"

typedef int32_t HRESULT;
#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

static const GUID CLSID_Wabbitemu = { 0x8cc953bc, 0xa879, 0x492b, { 0xad, 0x22, 0xa2, 0xf4, 0xdf, 0xcd, 0x0e, 0x19 } };
static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };
static const GUID IID_IWabbitemu = { 0x13b5c004, 0x4377, 0x4c94, { 0xa8, 0xf9, 0xef, 0xc1, 0xfd, 0xae, 0xb3, 0x1c } };

typedef struct {
	const void *const *vtbl;
	uint32_t refs;
	Calc *calc;
} Wabbitemu;

static uint32_t AddRef(Wabbitemu *self)
{
	return __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
}

static HRESULT QueryInterface(Wabbitemu *self, const GUID *iid, void **object)
{
	if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_IWabbitemu, sizeof(GUID))) {
		*object = NULL;
		return E_NOINTERFACE;
	}
	AddRef(self);
	*object = self;
	return S_OK;
}

static uint32_t Release(Wabbitemu *self)
{
	uint32_t refs = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
	if (refs == 0) {
		munmap(self->calc, sizeof(Calc));
		free(self);
	}
	return refs;
}

static HRESULT GetState(Wabbitemu *self, uint32_t slot, void **state)
{
	if (!(*state = malloc(sizeof(self->calc->state)))) return E_OUTOFMEMORY;
	memcpy(*state, self->calc->state, sizeof(self->calc->state));
	return S_OK;
}

static HRESULT SetState(Wabbitemu *self, uint32_t slot, const void *state)
{
	memcpy(self->calc->state, state, sizeof(self->calc->state));
	return S_OK;
}

static HRESULT SetKey(Calc *calc, uint32_t vk, int down)
{
	uint32_t events = calc->events;
	if (vk > 0xFF) return E_INVALIDARG;
	calc->keys[vk] = down;
	calc->log[events % 256] = vk | (down ? 0x100 : 0);
	__atomic_store_n(&calc->events, events + 1, __ATOMIC_RELEASE);
	return S_OK;
}

static HRESULT KeyPress(Wabbitemu *self, uint32_t slot, uint32_t vk)
{
	return SetKey(self->calc, vk, 1);
}

static HRESULT KeyRelease(Wabbitemu *self, uint32_t slot, uint32_t vk)
{
	return SetKey(self->calc, vk, 0);
}

static HRESULT ReadMem(Wabbitemu *self, uint32_t slot, uint16_t address, uint8_t *value)
{
	*value = self->calc->mem[address];
	return S_OK;
}

static HRESULT WriteMem(Wabbitemu *self, uint32_t slot, uint16_t address, uint8_t value)
{
	self->calc->mem[address] = value;
	return S_OK;
}

static HRESULT DrawScreen(Wabbitemu *self, uint32_t slot, uint8_t *data)
{
	memcpy(data, self->calc->lcd, sizeof(self->calc->lcd));
	return S_OK;
}

/* IUnknown's three, then IWabbitemu's in its declaration order; nothing calls ShowMessage. */
static const void *const vtbl[] = {
	QueryInterface, AddRef, Release,
	NULL, GetState, SetState, KeyPress, KeyRelease, ReadMem, WriteMem, DrawScreen,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **object)
{
	int fd;
	Wabbitemu *self;
	HRESULT hr;

	*object = NULL;
	if (memcmp(clsid, &CLSID_Wabbitemu, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
	/* Only a running emulator has made the calculator. */
	if ((fd = shm_open(CALC_NAME, O_RDWR, 0)) < 0) return REGDB_E_CLASSNOTREG;
	if (!(self = malloc(sizeof(Wabbitemu)))) { close(fd); return E_OUTOFMEMORY; }
	self->vtbl = vtbl;
	self->refs = 1;
	self->calc = mmap(NULL, sizeof(Calc), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
	close(fd);
	if (self->calc == MAP_FAILED) { free(self); return E_OUTOFMEMORY; }
	hr = QueryInterface(self, iid, object);
	Release(self);
	return hr;
}
