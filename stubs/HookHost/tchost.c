/* Stand-in for what the test tool brings into the tested process for tcClrHookHelpers, built for
 * Mono on Linux:
 * (a) the four kernel32 calls WinFormsInvoke makes (CreateEvent, SetEvent, WaitForSingleObject,
 *     CloseHandle), done with pthreads; tcClrHookHelpers.dll.config sends kernel32.dll here;
 * (b) the tool's two callback objects as real COM objects (QueryInterface/AddRef/Release plus the
 *     method): ItcWinFormsInvoke.DoCall(func, data) calls func as a native function pointer with
 *     data; ItcClrAppDomainEvents.OnAssemblyLoad passes the loaded assembly to the function pointer
 *     given when the object was made. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define WAIT_TIMEOUT 258u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
#define MAX_EVENTS 4096

/* Handles are ids that are never reused, so a closed handle stays unknown. */
typedef struct { uintptr_t id; int manual; int signalled; } event_t;

static event_t events[MAX_EVENTS];
static uintptr_t next_id = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

static event_t *find(void *handle)
{
    uintptr_t id = (uintptr_t)handle;
    for (int i = 0; id != 0 && i < MAX_EVENTS; i++)
        if (events[i].id == id) return &events[i];
    return NULL;
}

void *CreateEvent(void *attributes, int manual_reset, int initial_state, const void *name)
{
    void *handle = NULL;
    pthread_mutex_lock(&lock);
    event_t *e = NULL;
    for (int i = 0; i < MAX_EVENTS && !e; i++)
        if (events[i].id == 0) e = &events[i];
    if (e) {
        e->id = next_id++;
        e->manual = manual_reset;
        e->signalled = initial_state;
        handle = (void *)e->id;
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

int SetEvent(void *handle)
{
    pthread_mutex_lock(&lock);
    event_t *e = find(handle);
    if (e) {
        e->signalled = 1;
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    return e != NULL;
}

int CloseHandle(void *handle)
{
    pthread_mutex_lock(&lock);
    event_t *e = find(handle);
    if (e) {
        e->id = 0;
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    return e != NULL;
}

/* 0 when signalled (an auto-reset event is reset again), WAIT_TIMEOUT when the time runs out,
 * WAIT_FAILED for a handle that is closed or unknown. */
uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) { deadline.tv_sec++; deadline.tv_nsec -= 1000000000L; }
    uint32_t result;
    int timed_out = 0;
    pthread_mutex_lock(&lock);
    for (;;) {
        event_t *e = find(handle);
        if (!e) { result = WAIT_FAILED; break; }
        if (e->signalled) {
            if (!e->manual) e->signalled = 0;
            result = 0;
            break;
        }
        if (timed_out) { result = WAIT_TIMEOUT; break; }
        if (milliseconds == INFINITE) pthread_cond_wait(&changed, &lock);
        else timed_out = pthread_cond_timedwait(&changed, &lock, &deadline) == ETIMEDOUT;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* COM objects: a vtable of QueryInterface, AddRef, Release and the interface's one method. */
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } guid_t;
typedef struct com_object com_object;
typedef struct {
    int32_t (*QueryInterface)(com_object *self, const guid_t *iid, void **out);
    uint32_t (*AddRef)(com_object *self);
    uint32_t (*Release)(com_object *self);
    void *method;
} vtable_t;
struct com_object { const vtable_t *vtable; int refs; const guid_t *iid; void (*on_load)(void *); };

static const guid_t IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const guid_t IID_ItcWinFormsInvoke = { 0xC946A634, 0x4A8B, 0x4076, { 0xAC, 0x17, 0xBF, 0x24, 0x9B, 0x32, 0x4B, 0x8C } };
static const guid_t IID_ItcClrAppDomainEvents = { 0x960bf727, 0xbd92, 0x42ee, { 0xa3, 0xea, 0xae, 0xce, 0x3a, 0xe1, 0x07, 0xfb } };

static uint32_t add_ref(com_object *self) { return (uint32_t)__sync_add_and_fetch(&self->refs, 1); }

static uint32_t release(com_object *self)
{
    int refs = __sync_sub_and_fetch(&self->refs, 1);
    if (refs == 0) free(self);
    return (uint32_t)refs;
}

static int32_t query_interface(com_object *self, const guid_t *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(guid_t)) == 0 || memcmp(iid, self->iid, sizeof(guid_t)) == 0) {
        add_ref(self);
        *out = self;
        return 0;
    }
    *out = NULL;
    return (int32_t)0x80004002; /* E_NOINTERFACE */
}

static int32_t do_call(com_object *self, int64_t func, int64_t data)
{
    ((void (*)(int64_t))(intptr_t)func)(data);
    return 0;
}

static int32_t on_assembly_load(com_object *self, void *loaded_assembly)
{
    self->on_load(loaded_assembly);
    return 0;
}

static const vtable_t winforms_invoke_vtable = { query_interface, add_ref, release, (void *)do_call };
static const vtable_t appdomain_events_vtable = { query_interface, add_ref, release, (void *)on_assembly_load };

static com_object *new_object(const vtable_t *vtable, const guid_t *iid, void (*on_load)(void *))
{
    com_object *o = calloc(1, sizeof(com_object));
    o->vtable = vtable;
    o->refs = 1;
    o->iid = iid;
    o->on_load = on_load;
    return o;
}

void *tc_new_winforms_invoke(void)
{
    return new_object(&winforms_invoke_vtable, &IID_ItcWinFormsInvoke, NULL);
}

void *tc_new_appdomain_events(void (*on_load)(void *))
{
    return new_object(&appdomain_events_vtable, &IID_ItcClrAppDomainEvents, on_load);
}
