/* Stand-in for ftcoreimc.dll, the controller maker's native SDK: simulates, in memory,
   controllers with four stepper drives each, for the tests and the example. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct {
    int addr, enabled;
    uint16_t accel, decel, regs[256];
    int32_t div;
    float pitch, vel, sw_p1, sw_p2;
    double from, target, t0; /* motion from position from at time t0 towards target */
} drive;

typedef struct controller {
    uint64_t handle;
    unsigned char limit_isnegative;
    drive drives[4];
    struct controller *next;
} controller;

static controller *controllers;
static uint64_t last_handle;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static controller **find(uint64_t handle)
{
    controller **c = &controllers;
    while (*c && (*c)->handle != handle) c = &(*c)->next;
    return c;
}

static int get(uint64_t handle, const char *axis, drive **d)
{
    controller *c = *find(handle);
    char text[12];
    if (!c) return 32769;
    for (int i = 0; i < 4; i++) {
        sprintf(text, "%d", c->drives[i].addr);
        if (!strcmp(text, axis)) return *d = &c->drives[i], 0;
    }
    return 32772;
}

#define AXIS drive *d; int r = get(handle, axis, &d); if (r) return r
#define REG(last) AXIS; if (reg_addr < 0 || reg_addr > last) return 112345691

static double pos(drive *d)
{
    double way = d->target - d->from, run = d->vel * (now() - d->t0);
    if (run >= fabs(way)) return d->from = d->target;
    return d->from + (way < 0 ? -run : run);
}

static int start(drive *d, double target)
{
    if (!d->enabled) return 32768;
    d->from = pos(d);
    d->t0 = now();
    d->target = d->sw_p1 < d->sw_p2 ? fmin(fmax(target, d->sw_p1), d->sw_p2) : target;
    return 0;
}

const char *fti_getsdkversion(void) { return "ftcoreimc stand-in 1.0"; }

static int open_controller(unsigned char limit_isnegative, uint64_t *handle)
{
    controller *c = calloc(1, sizeof *c);
    for (int i = 0; i < 4; i++)
        c->drives[i] = (drive){ .addr = i + 1, .enabled = 1, .accel = 100, .decel = 100, .div = 1600, .pitch = 5, .vel = 10 };
    c->handle = *handle = ++last_handle;
    c->limit_isnegative = limit_isnegative;
    c->next = controllers;
    controllers = c;
    return 0;
}

int fti_open_com(const char *port, int baud, unsigned char limit_isnegative, uint64_t *handle) { return open_controller(limit_isnegative, handle); }
int fti_open_tcp(const char *ip, int port, unsigned char limit_isnegative, uint64_t *handle) { return open_controller(limit_isnegative, handle); }

int fti_close(uint64_t handle)
{
    controller **c = find(handle), *gone = *c;
    if (!gone) return 32769;
    *c = gone->next;
    free(gone);
    return 0;
}

int fti_change_addr(uint64_t handle, const char *axis, uint16_t value)
{
    AXIS;
    drive *other;
    char text[12];
    sprintf(text, "%d", value);
    if (value < 1 || value > 247 || (!get(handle, text, &other) && other != d)) return 32772;
    d->addr = value;
    return 0;
}

int fti_get_motor_model(uint64_t handle, const char *axis, char *value) { AXIS; strcpy(value, "FT-SIM-57"); return 0; }
int fti_save_params_permanently(uint64_t handle, const char *axis) { AXIS; return 0; }

#define PARAM(name, type) \
    int fti_set_##name(uint64_t handle, const char *axis, type value) { AXIS; d->name = value; return 0; } \
    int fti_get_##name(uint64_t handle, const char *axis, type *value) { AXIS; *value = d->name; return 0; }
PARAM(accel, uint16_t)
PARAM(decel, uint16_t)
PARAM(div, int32_t)
PARAM(pitch, float)
PARAM(vel, float)
PARAM(sw_p1, float)
PARAM(sw_p2, float)

int fti_single_stop(uint64_t handle, const char *axis) { AXIS; d->from = d->target = pos(d); return 0; }
int fti_single_zero(uint64_t handle, const char *axis) { AXIS; double p = pos(d); d->from -= p; d->target -= p; return 0; }
int fti_single_home(uint64_t handle, const char *axis) { AXIS; return start(d, 0); }
int fti_single_move(uint64_t handle, const char *axis, float value) { AXIS; return start(d, pos(d) + value); }
int fti_single_moveabs(uint64_t handle, const char *axis, float value) { AXIS; return start(d, value); }
int fti_single_jogleft(uint64_t handle, const char *axis) { AXIS; return start(d, -INFINITY); }
int fti_single_jogright(uint64_t handle, const char *axis) { AXIS; return start(d, INFINITY); }
int fti_single_getpos(uint64_t handle, const char *axis, float *value) { AXIS; *value = pos(d); return 0; }

int fti_single_getstatus(uint64_t handle, const char *axis, uint32_t *value)
{
    AXIS;
    double p = pos(d);
    int limits = d->sw_p1 < d->sw_p2;
    *value = (p != d->target) | (limits && p <= d->sw_p1) << 1 | (limits && p >= d->sw_p2) << 2;
    return 0;
}

int fti_single_isrunning(uint32_t status, unsigned char *value) { *value = status & 1; return 0; }
int fti_single_getlimits(uint32_t status, unsigned char *value) { value[0] = status >> 1 & 1; value[1] = status >> 2 & 1; return 0; }

int fti_single_setenabled(uint64_t handle, const char *axis, unsigned char value)
{
    AXIS;
    if (!value) fti_single_stop(handle, axis);
    d->enabled = value;
    return 0;
}

int fti_set_uint16(uint64_t handle, const char *axis, int reg_addr, uint16_t value)
{
    REG(255);
    d->regs[reg_addr] = value;
    return 0;
}

int fti_get_uint16(uint64_t handle, const char *axis, int reg_addr, uint16_t *value)
{
    REG(255);
    *value = d->regs[reg_addr];
    return 0;
}

int fti_set_uint32(uint64_t handle, const char *axis, int reg_addr, uint32_t value)
{
    REG(254);
    d->regs[reg_addr] = value >> 16;
    d->regs[reg_addr + 1] = value & 0xffff;
    return 0;
}

int fti_get_uint32(uint64_t handle, const char *axis, int reg_addr, uint32_t *value)
{
    REG(254);
    *value = (uint32_t)d->regs[reg_addr] << 16 | d->regs[reg_addr + 1];
    return 0;
}
