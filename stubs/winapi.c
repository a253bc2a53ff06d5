/*
 * Stand-in for the three Windows API functions the launcher calls (user32.dll:
 * ReleaseCapture, SendMessage; iphlpapi.dll: GetExtendedTcpTable). Built with gcc
 * into libuser32.so and libiphlpapi.so beside the launcher exe, where Mono looks
 * for "user32.dll" and "iphlpapi.dll".
 *
 * GetExtendedTcpTable does the real work from /proc/net/tcp and /proc/<pid>/fd:
 * a row count, then rows of state, local address, local port, remote address,
 * remote port, owning pid (TCP_TABLE_OWNER_PID_ALL), addresses and ports in
 * network byte order. ReleaseCapture returns without effect.
 *
 * SendMessage does what Windows does for the messages the launcher sends, on Mono's own
 * controls, through the embedding API of the Mono runtime that loaded this library (its
 * symbols come from the mono executable): EM_GETSCROLLPOS and EM_SETSCROLLPOS read and set
 * the vertical scroll bar inside Mono's TextBoxBase; WM_NCLBUTTONDOWN with HTCAPTION moves
 * the window with the pointer until the button is released. Other messages return 0. The
 * caller is managed code, so its thread is attached already, in the domain it runs in.
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <mono/metadata/class.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define EM_GETSCROLLPOS 1245
#define EM_SETSCROLLPOS 1246
#define WM_NCLBUTTONDOWN 0xA1
#define HTCAPTION 2

typedef struct {
    uint32_t state, local_addr, local_port, remote_addr, remote_port, pid;
} tcp_row;

int ReleaseCapture(void) { return 1; }

typedef struct { int32_t x, y; } point;

static MonoClass *forms_class(const char *name)
{
    return mono_class_from_name(mono_image_loaded("System.Windows.Forms"), "System.Windows.Forms", name);
}

/* A property of target, or a static one when target is NULL; values arrive boxed. */
static void *get(MonoObject *target, MonoClass *class, const char *property)
{
    MonoObject *value = mono_property_get_value(
        mono_class_get_property_from_name(class, property), target, NULL, NULL);
    return mono_object_unbox(value);
}

static void set(MonoObject *target, MonoClass *class, const char *property, void *value)
{
    void *args[] = { value };
    mono_property_set_value(mono_class_get_property_from_name(class, property), target, args, NULL);
}

/* Moves the window with the pointer until the mouse button is released. */
static void drag(MonoObject *window, MonoClass *control)
{
    MonoMethod *do_events = mono_class_get_method_from_name(forms_class("Application"), "DoEvents", 0);
    point start = *(point *)get(window, control, "Location");
    point pressed = *(point *)get(NULL, control, "MousePosition");
    for (;;) {
        mono_runtime_invoke(do_events, NULL, NULL, NULL);
        if (*(int32_t *)get(NULL, control, "MouseButtons") == 0) break;
        point now = *(point *)get(NULL, control, "MousePosition");
        point location = { start.x + now.x - pressed.x, start.y + now.y - pressed.y };
        set(window, control, "Location", &location);
        usleep(10000);
    }
}

intptr_t SendMessage(void *window, int message, intptr_t wparam, intptr_t lparam)
{
    int scroll = message == EM_GETSCROLLPOS || message == EM_SETSCROLLPOS;
    if (!scroll && !(message == WM_NCLBUTTONDOWN && wparam == HTCAPTION)) return 0;
    MonoClass *control = forms_class("Control");
    void *args[] = { &window };
    MonoObject *target = mono_runtime_invoke(
        mono_class_get_method_from_name(control, "FromHandle", 1), NULL, args, NULL);
    if (target == NULL) return 0;
    if (!scroll) {
        drag(target, control);
        return 0;
    }
    MonoObject *bar = NULL;
    MonoClass *bar_class = forms_class("ScrollBar");
    mono_field_get_value(target, mono_class_get_field_from_name(forms_class("TextBoxBase"), "vscroll"), &bar);
    point *position = (point *)lparam;
    if (message == EM_GETSCROLLPOS) {
        position->x = 0;
        position->y = *(int32_t *)get(bar, bar_class, "Value");
    } else {
        int32_t maximum = *(int32_t *)get(bar, bar_class, "Maximum");
        int32_t value = position->y < 0 ? 0 : position->y > maximum ? maximum : position->y;
        set(bar, bar_class, "Value", &value);
    }
    return 1;
}

/* Linux tcp_states (1 = ESTABLISHED ... 11 = CLOSING) to MIB_TCP_STATE values. */
static const uint32_t mib_state[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

/* The pid that holds the socket with this inode open, or 0. */
static uint32_t owner_of(unsigned long inode)
{
    char want[64], path[600], link[64];
    snprintf(want, sizeof want, "socket:[%lu]", inode);
    DIR *proc = opendir("/proc");
    struct dirent *p;
    uint32_t found = 0;
    while (proc && !found && (p = readdir(proc)) != NULL) {
        if (p->d_name[0] < '1' || p->d_name[0] > '9') continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        struct dirent *f;
        while (fds && (f = readdir(fds)) != NULL) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n <= 0) continue;
            link[n] = 0;
            if (strcmp(link, want) == 0) { found = (uint32_t)atoi(p->d_name); break; }
        }
        if (fds) closedir(fds);
    }
    if (proc) closedir(proc);
    return found;
}

uint32_t GetExtendedTcpTable(void *table, int32_t *size, int32_t order, int32_t ip_version,
                             int32_t table_class, uint32_t reserved)
{
    (void)order; (void)ip_version; (void)table_class; (void)reserved;
    tcp_row *rows = NULL;
    uint32_t count = 0, capacity = 0;
    char line[512];
    FILE *tcp = fopen("/proc/net/tcp", "r");
    if (tcp && fgets(line, sizeof line, tcp)) { /* header */
        unsigned int local_addr, local_port, remote_addr, remote_port, state;
        unsigned long inode;
        while (fgets(line, sizeof line, tcp)) {
            if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*d %lu",
                       &local_addr, &local_port, &remote_addr, &remote_port, &state, &inode) != 6)
                continue;
            if (count == capacity) {
                capacity = capacity ? capacity * 2 : 64;
                rows = realloc(rows, capacity * sizeof *rows);
            }
            /* /proc prints the address as the in-memory word, which is already network
               order; the ports are printed in host order. */
            rows[count].state = state < sizeof mib_state / sizeof *mib_state ? mib_state[state] : 0;
            rows[count].local_addr = local_addr;
            rows[count].local_port = htons((uint16_t)local_port);
            rows[count].remote_addr = remote_addr;
            rows[count].remote_port = htons((uint16_t)remote_port);
            rows[count].pid = inode ? owner_of(inode) : 0;
            count++;
        }
    }
    if (tcp) fclose(tcp);

    int32_t needed = (int32_t)(sizeof(uint32_t) + count * sizeof(tcp_row));
    if (table == NULL || *size < needed) {
        *size = needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    memcpy(table, &count, sizeof count);
    if (count) memcpy((char *)table + sizeof count, rows, count * sizeof(tcp_row));
    *size = needed;
    free(rows);
    return 0;
}
