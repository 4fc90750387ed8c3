/* A stand-in for the Windows user32 library, for running MixSwitch on Linux: the installed
   Russian and US English layouts, a low-level keyboard hook, thread message queues and one
   foreground window with one text field, typed into from a key script and from SendInput. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef uint32_t DWORD, UINT; typedef int32_t LONG, BOOL; typedef uint16_t WORD, WCHAR;
typedef uintptr_t WPARAM, ULONG_PTR; typedef intptr_t LPARAM, LRESULT; typedef void *HWND, *HKL, *HANDLE, *HHOOK;
typedef LRESULT (*HOOKPROC)(int code, WPARAM message, LPARAM data);
typedef BOOL (*WNDENUMPROC)(HWND window, LPARAM parameter);
typedef struct { DWORD vkCode, scanCode, flags, time; ULONG_PTR dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { HWND hwnd; UINT message; WPARAM wParam; LPARAM lParam; DWORD time; LONG x, y; } MSG;
typedef struct { DWORD cbSize, flags; HWND hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret; LONG left, top, right, bottom; } GUITHREADINFO;
typedef struct { DWORD type, pad; WORD wVk, wScan; DWORD dwFlags, time; ULONG_PTR dwExtraInfo; DWORD pad2[2]; } INPUT;

#define WINDOW ((HWND)(uintptr_t)0x10010)
#define FIELD ((HWND)(uintptr_t)0x10020)
#define SECOND_FIELD ((HWND)(uintptr_t)0x10030)
#define HOOK ((HHOOK)(uintptr_t)0x4001)
#define MOUSE_HOOK ((HHOOK)(uintptr_t)0x4002)
#define FIELD_THREAD 0x7FFF0001u
#define RU ((HKL)(uintptr_t)0x04190419)
#define EN ((HKL)(uintptr_t)0x04090409)
#define GAP 15
enum { VK_BACK = 0x08, VK_TAB = 0x09, VK_RETURN = 0x0D, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12,
    VK_PAUSE = 0x13, VK_CAPITAL = 0x14, VK_SPACE = 0x20, VK_APPS = 0x5D, VK_SCROLL = 0x91, VK_LSHIFT = 0xA0,
    VK_RSHIFT = 0xA1, VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_LMENU = 0xA4, VK_RMENU = 0xA5, VK_PACKET = 0xE7 };
enum { LLKHF_EXTENDED = 0x01, LLKHF_INJECTED = 0x10, LLKHF_ALTDOWN = 0x20, LLKHF_UP = 0x80 };

/* The standard Windows "US" and "Russian" tables: key, set-1 scan code, plain and shifted characters. */
static const struct key { uint8_t vk, scan; uint16_t en[2], ru[2]; } keys[] = {
    {0xC0, 0x29, {'`', '~'}, {u'ё', u'Ё'}}, {'1', 0x02, {'1', '!'}, {'1', '!'}}, {'2', 0x03, {'2', '@'}, {'2', '"'}},
    {'3', 0x04, {'3', '#'}, {'3', u'№'}}, {'4', 0x05, {'4', '$'}, {'4', ';'}}, {'5', 0x06, {'5', '%'}, {'5', '%'}},
    {'6', 0x07, {'6', '^'}, {'6', ':'}}, {'7', 0x08, {'7', '&'}, {'7', '?'}}, {'8', 0x09, {'8', '*'}, {'8', '*'}},
    {'9', 0x0A, {'9', '('}, {'9', '('}}, {'0', 0x0B, {'0', ')'}, {'0', ')'}}, {0xBD, 0x0C, {'-', '_'}, {'-', '_'}},
    {0xBB, 0x0D, {'=', '+'}, {'=', '+'}}, {'Q', 0x10, {'q', 'Q'}, {u'й', u'Й'}}, {'W', 0x11, {'w', 'W'}, {u'ц', u'Ц'}},
    {'E', 0x12, {'e', 'E'}, {u'у', u'У'}}, {'R', 0x13, {'r', 'R'}, {u'к', u'К'}}, {'T', 0x14, {'t', 'T'}, {u'е', u'Е'}},
    {'Y', 0x15, {'y', 'Y'}, {u'н', u'Н'}}, {'U', 0x16, {'u', 'U'}, {u'г', u'Г'}}, {'I', 0x17, {'i', 'I'}, {u'ш', u'Ш'}},
    {'O', 0x18, {'o', 'O'}, {u'щ', u'Щ'}}, {'P', 0x19, {'p', 'P'}, {u'з', u'З'}}, {0xDB, 0x1A, {'[', '{'}, {u'х', u'Х'}},
    {0xDD, 0x1B, {']', '}'}, {u'ъ', u'Ъ'}}, {'A', 0x1E, {'a', 'A'}, {u'ф', u'Ф'}}, {'S', 0x1F, {'s', 'S'}, {u'ы', u'Ы'}},
    {'D', 0x20, {'d', 'D'}, {u'в', u'В'}}, {'F', 0x21, {'f', 'F'}, {u'а', u'А'}}, {'G', 0x22, {'g', 'G'}, {u'п', u'П'}},
    {'H', 0x23, {'h', 'H'}, {u'р', u'Р'}}, {'J', 0x24, {'j', 'J'}, {u'о', u'О'}}, {'K', 0x25, {'k', 'K'}, {u'л', u'Л'}},
    {'L', 0x26, {'l', 'L'}, {u'д', u'Д'}}, {0xBA, 0x27, {';', ':'}, {u'ж', u'Ж'}}, {0xDE, 0x28, {'\'', '"'}, {u'э', u'Э'}},
    {0xDC, 0x2B, {'\\', '|'}, {'\\', '/'}}, {'Z', 0x2C, {'z', 'Z'}, {u'я', u'Я'}}, {'X', 0x2D, {'x', 'X'}, {u'ч', u'Ч'}},
    {'C', 0x2E, {'c', 'C'}, {u'с', u'С'}}, {'V', 0x2F, {'v', 'V'}, {u'м', u'М'}}, {'B', 0x30, {'b', 'B'}, {u'и', u'И'}},
    {'N', 0x31, {'n', 'N'}, {u'т', u'Т'}}, {'M', 0x32, {'m', 'M'}, {u'ь', u'Ь'}}, {0xBC, 0x33, {',', '<'}, {u'б', u'Б'}},
    {0xBE, 0x34, {'.', '>'}, {u'ю', u'Ю'}}, {0xBF, 0x35, {'/', '?'}, {'.', ','}},
    /* The numeric keypad's signs: the same with Shift; its decimal key types the Russian comma. */
    {0x6A, 0x37, {'*', '*'}, {'*', '*'}}, {0x6B, 0x4E, {'+', '+'}, {'+', '+'}}, {0x6D, 0x4A, {'-', '-'}, {'-', '-'}},
    {0x6E, 0x53, {'.', '.'}, {',', ','}},
};
static const struct other { uint8_t vk, scan, extended; uint16_t c; } others[] = {
    {VK_BACK, 0x0E, 0, '\b'}, {VK_TAB, 0x0F, 0, '\t'}, {VK_RETURN, 0x1C, 0, '\r'}, {VK_SPACE, 0x39, 0, ' '},
    {VK_LSHIFT, 0x2A, 0, 0}, {VK_CAPITAL, 0x3A, 0, 0}, {VK_PAUSE, 0x45, 0, 0}, {VK_SCROLL, 0x46, 0, 0}, {VK_APPS, 0x5D, 1, 0},
};

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake;
static HKL layouts[2], layout;
static int nlayouts;
static uint8_t held[256], caps;
static WCHAR text[1 << 16];
static int length, selected, password;
static HWND focus = FIELD;
static DWORD sequence = 1;
static HOOKPROC hook, mouse;
static DWORD hook_thread;
static struct { DWORD thread; MSG m; } queue[256];
static int queued;
static char *script;
static size_t at;
static int scripted;
static long due;
static struct { uint8_t vk, up; } events[4];
static int nevents, next;

static DWORD tid(void) { return (DWORD)syscall(SYS_gettid); }
static long now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000L + t.tv_nsec / 1000000; }

__attribute__((constructor)) static void start(void) {
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&wake, &a);
    const char *list = getenv("MIXSWITCH_STUB_LAYOUTS");
    if (!list || strstr(list, "0419")) layouts[nlayouts++] = RU;
    if (!list || strstr(list, "0409")) layouts[nlayouts++] = EN;
    layout = nlayouts && layouts[nlayouts - 1] != EN ? layouts[0] : EN;
    /* Mono's system configuration sends kernel32.dll calls to its own symbols, so the kernel32
       stand-in beside this library is made visible there. */
    Dl_info self;
    char path[4096];
    if (dladdr((void *)start, &self) && strrchr(self.dli_fname, '/')) {
        snprintf(path, sizeof path, "%.*s/libkernel32.so", (int)(strrchr(self.dli_fname, '/') - self.dli_fname), self.dli_fname);
        dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    }
}

static uint32_t decode(const unsigned char *s, size_t *i) {
    uint32_t c = s[(*i)++];
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (more) c &= 0x3F >> more;
    while (more-- && (s[*i] & 0xC0) == 0x80) c = c << 6 | (s[(*i)++] & 0x3F);
    return c;
}
static int from_utf8(const char *s, size_t n, WCHAR *out, int max) {
    int count = 0;
    for (size_t i = 0; i < n && count + 2 <= max;) {
        uint32_t c = decode((const unsigned char *)s, &i);
        if (c >= 0x10000) { out[count++] = 0xD800 + ((c - 0x10000) >> 10); c = 0xDC00 + (c & 0x3FF); }
        out[count++] = c;
    }
    return count;
}
static size_t to_utf8(const WCHAR *s, int n, char *out) {
    size_t k = 0;
    for (int i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[k++] = c;
        else if (c < 0x800) { out[k++] = 0xC0 | c >> 6; out[k++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[k++] = 0xE0 | c >> 12; out[k++] = 0x80 | (c >> 6 & 0x3F); out[k++] = 0x80 | (c & 0x3F); }
        else { out[k++] = 0xF0 | c >> 18; out[k++] = 0x80 | (c >> 12 & 0x3F); out[k++] = 0x80 | (c >> 6 & 0x3F); out[k++] = 0x80 | (c & 0x3F); }
    }
    out[k] = 0;
    return k;
}

static int letter(uint16_t c) { return (c >= 'a' && c <= 'z') || (c >= 0x430 && c <= 0x451); }
static uint16_t translate(HKL hkl, unsigned vk, int shift, int capslock) {
    unsigned language = (uintptr_t)hkl & 0xFFFF;
    if (language != 0x0419 && language != 0x0409) return 0;
    for (size_t i = 0; i < sizeof keys / sizeof *keys; i++)
        if (keys[i].vk == vk) {
            const uint16_t *c = language == 0x0419 ? keys[i].ru : keys[i].en;
            return c[(capslock && letter(c[0])) ? !shift : shift];
        }
    for (size_t i = 0; i < sizeof others / sizeof *others; i++) if (others[i].vk == vk) return others[i].c;
    return 0;
}

int ToUnicodeEx(UINT vk, UINT scan, const uint8_t *state, WCHAR *buffer, int size, UINT flags, HKL hkl) {
    uint16_t c = translate(hkl, vk, (state[VK_SHIFT] & 0x80) != 0, state[VK_CAPITAL] & 1);
    if (!c || size < 1) return 0;
    buffer[0] = c;
    if (size > 1) buffer[1] = 0;
    return 1;
}

int GetKeyboardLayoutList(int count, HKL *list) {
    if (count == 0) return nlayouts;
    int n = count < nlayouts ? count : nlayouts;
    memcpy(list, layouts, n * sizeof(HKL));
    return n;
}

static int down(unsigned vk) {
    if (vk == VK_SHIFT) return held[VK_SHIFT] || held[VK_LSHIFT] || held[VK_RSHIFT];
    if (vk == VK_CONTROL) return held[VK_CONTROL] || held[VK_LCONTROL] || held[VK_RCONTROL];
    if (vk == VK_MENU) return held[VK_MENU] || held[VK_LMENU] || held[VK_RMENU];
    return vk < 256 && held[vk];
}
short GetAsyncKeyState(int vk) {
    pthread_mutex_lock(&mu);
    short r = down(vk) ? (short)0x8000 : 0;
    pthread_mutex_unlock(&mu);
    return r;
}
short GetKeyState(int vk) {
    pthread_mutex_lock(&mu);
    short r = (down(vk) ? (short)0x8000 : 0) | (vk == VK_CAPITAL ? caps : 0);
    pthread_mutex_unlock(&mu);
    return r;
}

static void save(void) {
    const char *path = getenv("MIXSWITCH_STUB_FIELD");
    if (!path) return;
    static char utf8[sizeof text / 2 * 3 + 1];
    char temp[4096];
    snprintf(temp, sizeof temp, "%s.tmp", path);
    FILE *f = fopen(temp, "wb");
    if (!f) return;
    fwrite(utf8, 1, to_utf8(text, length, utf8), f);
    fclose(f);
    rename(temp, path);
}
static void insert(const WCHAR *s, int n) {
    length -= selected;
    selected = 0;
    if (length + n > (int)(sizeof text / sizeof *text)) n = sizeof text / sizeof *text - length;
    memcpy(text + length, s, n * sizeof(WCHAR));
    length += n;
    save();
}
static char copied[sizeof text / 2 * 3 + 1];
static size_t copied_length;
static void copy(void) {
    if (!selected) return;
    copied_length = to_utf8(text + length - selected, selected, copied);
    FILE *p = popen("xclip -selection clipboard -i >/dev/null 2>&1", "w");
    if (!p) return;
    fwrite(copied, 1, copied_length, p);
    pclose(p);
    sequence++;
}
static void paste(void) {
    static char utf8[sizeof text / 2 * 3 + 1];
    static WCHAR pasted[sizeof text / 2];
    size_t n = 0;
    /* The program's new clipboard ownership may not have reached the X server yet, which then
       answers with nothing or with this stand-in's own copy: ask again shortly. */
    for (int tries = 0; tries < 10; tries++) {
        FILE *p = popen("timeout 2 xclip -selection clipboard -o 2>/dev/null", "r");
        if (!p) return;
        n = fread(utf8, 1, sizeof utf8 - 1, p);
        if (pclose(p) == 0 && (n != copied_length || memcmp(utf8, copied, n))) break;
        usleep(50000);
    }
    utf8[n] = 0;
    insert(pasted, from_utf8(utf8, n, pasted, sizeof pasted / sizeof *pasted));
}
/* A key down that reached the field. */
static void type(unsigned vk) {
    if (down(VK_CONTROL)) {
        if (vk == 'C') copy();
        else if (vk == 'V') paste();
        return;
    }
    if (down(VK_MENU)) return;
    if (vk == VK_BACK) {
        if (selected) { length -= selected; selected = 0; }
        else if (length) length--;
        save();
        return;
    }
    WCHAR c = translate(layout, vk, down(VK_SHIFT), caps);
    if (c) insert(&c, 1);
}

/* Passes one key event through the hook (with the lock released) and, unless the hook swallows
   it, to the keyboard state and the field. Called with the lock held. */
static void key(DWORD vk, DWORD scan, DWORD flags, DWORD time, ULONG_PTR extra) {
    int up = flags & LLKHF_UP, alt_key = vk == VK_LMENU || vk == VK_RMENU || vk == VK_MENU;
    int alt = alt_key ? !up : down(VK_MENU);
    KBDLLHOOKSTRUCT k = { vk, scan, flags | (alt ? LLKHF_ALTDOWN : 0), time ? time : (DWORD)now(), extra };
    HOOKPROC proc = hook;
    LRESULT swallowed = 0;
    if (proc) {
        pthread_mutex_unlock(&mu);
        swallowed = proc(0, (alt ? 0x104 : 0x100) + (up ? 1 : 0), (LPARAM)&k);
        pthread_mutex_lock(&mu);
    }
    if (swallowed) return;
    if (vk == VK_PACKET) {
        WCHAR c = scan;
        if (!up) insert(&c, 1);
        return;
    }
    if (up) { held[vk & 0xFF] = 0; return; }
    if (vk == VK_CAPITAL && !held[vk]) caps ^= 1;
    held[vk & 0xFF] = 1;
    type(vk);
}

unsigned SendInput(unsigned count, const INPUT *inputs, int size) {
    pthread_mutex_lock(&mu);
    for (unsigned i = 0; i < count; i++) {
        const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * size);
        if (in->type != 1) continue;
        DWORD flags = LLKHF_INJECTED | (in->dwFlags & 1 ? LLKHF_EXTENDED : 0) | (in->dwFlags & 2 ? LLKHF_UP : 0);
        DWORD vk = in->wVk;
        if (in->dwFlags & 4) vk = VK_PACKET;
        else if (vk == VK_SHIFT) vk = in->wScan == 0x36 ? VK_RSHIFT : VK_LSHIFT;
        else if (vk == VK_CONTROL) vk = in->dwFlags & 1 ? VK_RCONTROL : VK_LCONTROL;
        else if (vk == VK_MENU) vk = in->dwFlags & 1 ? VK_RMENU : VK_LMENU;
        key(vk, in->wScan, flags, in->time, in->dwExtraInfo);
    }
    pthread_mutex_unlock(&mu);
    return count;
}

/* The key script, read on the first hook and fed to the hook while the hooking thread pumps. */
static void press(uint8_t vk, int shift) {
    nevents = next = 0;
    if (shift) { events[nevents].vk = VK_LSHIFT; events[nevents++].up = 0; }
    events[nevents].vk = vk; events[nevents++].up = 0;
    events[nevents].vk = vk; events[nevents++].up = 1;
    if (shift) { events[nevents].vk = VK_LSHIFT; events[nevents++].up = 1; }
}
static int find(uint32_t c, uint8_t *vk, int *shift) {
    for (size_t i = 0; i < sizeof keys / sizeof *keys; i++)
        for (int s = 0; s < 2; s++)
            if (translate(layout, keys[i].vk, s, caps) == c) { *vk = keys[i].vk; *shift = s; return 1; }
    for (size_t i = 0; i < sizeof others / sizeof *others; i++)
        if (others[i].c == c && c != '\b') { *vk = others[i].vk; *shift = 0; return 1; }
    return 0;
}
static void item(const char *name) {
    int n = 0;
    char language[8];
    if (sscanf(name, "wait %d", &n) == 1) due = now() + n;
    else if (sscanf(name, "select %d", &n) == 1) selected = n < length ? n : length;
    else if (sscanf(name, "layout %7s", language) == 1) {
        HKL wanted = strcmp(language, "ru") == 0 ? RU : EN;
        for (int i = 0; i < nlayouts; i++) if (layouts[i] == wanted) layout = wanted;
    }
    else if (strcmp(name, "password") == 0) password = 1;
    /* The focus moves to a second field of the same window; it shows the same text. */
    else if (strcmp(name, "focus") == 0) focus = SECOND_FIELD;
    else if (strcmp(name, "click") == 0 && mouse) {
        /* A left click in the field: WM_LBUTTONDOWN and WM_LBUTTONUP through the mouse hook. */
        struct { LONG x, y; DWORD data, flags, time; ULONG_PTR extra; } m = { 0 };
        HOOKPROC proc = mouse;
        pthread_mutex_unlock(&mu);
        proc(0, 0x201, (LPARAM)&m);
        proc(0, 0x202, (LPARAM)&m);
        pthread_mutex_lock(&mu);
    }
    else if (strcmp(name, "Pause") == 0) press(VK_PAUSE, 0);
    else if (strcmp(name, "Shift+Pause") == 0) press(VK_PAUSE, 1);
    else if (strcmp(name, "ScrollLock") == 0) press(VK_SCROLL, 0);
    else if (strcmp(name, "Apps") == 0) press(VK_APPS, 0);
    else if (strcmp(name, "Backspace") == 0) press(VK_BACK, 0);
    else if (strcmp(name, "Enter") == 0) press(VK_RETURN, 0);
    else if (strcmp(name, "Tab") == 0) press(VK_TAB, 0);
    else if (strcmp(name, "CapsLock") == 0) press(VK_CAPITAL, 0);
    else fprintf(stderr, "user32 stand-in: unknown script item {%s}\n", name);
}
/* One step of the script that is due: the next key event, or the next item. Lock held. */
static void step(void) {
    if (next < nevents) {
        uint8_t vk = events[next].vk;
        int up = events[next++].up;
        for (size_t i = 0; i < sizeof others / sizeof *others; i++) if (others[i].vk == vk) {
            due = now() + GAP;
            key(vk, others[i].scan, (others[i].extended ? LLKHF_EXTENDED : 0) | (up ? LLKHF_UP : 0), 0, 0);
            return;
        }
        for (size_t i = 0; i < sizeof keys / sizeof *keys; i++) if (keys[i].vk == vk) {
            due = now() + GAP;
            key(vk, keys[i].scan, up ? LLKHF_UP : 0, 0, 0);
            return;
        }
        return;
    }
    while (script[at] == '\n' || script[at] == '\r') at++;
    if (!script[at]) { scripted = 0; return; }
    if (script[at] == '{') {
        char name[64];
        size_t end = at + 1;
        while (script[end] && script[end] != '}') end++;
        snprintf(name, sizeof name, "%.*s", (int)(end - at - 1), script + at + 1);
        at = script[end] ? end + 1 : end;
        item(name);
        return;
    }
    uint32_t c = decode((const unsigned char *)script, &at);
    uint8_t vk;
    int shift;
    if (find(c, &vk, &shift)) press(vk, shift && !down(VK_SHIFT));
    else fprintf(stderr, "user32 stand-in: no key gives U+%04X in the current layout\n", c);
}
static int pumping(void) { return scripted && hook && tid() == hook_thread; }
static void pump(void) { while (pumping() && due <= now()) step(); }
static void wait_until(long when) {
    if (when < 0) { pthread_cond_wait(&wake, &mu); return; }
    struct timespec t = { when / 1000, when % 1000 * 1000000 };
    pthread_cond_timedwait(&wake, &mu, &t);
}

HHOOK SetWindowsHookEx(int id, HOOKPROC proc, void *module, DWORD thread) {
    if (id == 14) { mouse = proc; return MOUSE_HOOK; }
    if (id != 13) return NULL;
    pthread_mutex_lock(&mu);
    hook = proc;
    hook_thread = tid();
    const char *path = getenv("MIXSWITCH_STUB_SCRIPT");
    FILE *f = !script && path ? fopen(path, "rb") : NULL;
    if (f) {
        fseek(f, 0, SEEK_END);
        long n = ftell(f);
        fseek(f, 0, SEEK_SET);
        script = calloc(n + 1, 1);
        n = fread(script, 1, n, f);
        fclose(f);
        scripted = 1;
        due = now();
    }
    pthread_cond_broadcast(&wake);
    pthread_mutex_unlock(&mu);
    return HOOK;
}
BOOL UnhookWindowsHookEx(HHOOK h) {
    pthread_mutex_lock(&mu);
    if (h == HOOK) hook = NULL;
    if (h == MOUSE_HOOK) mouse = NULL;
    pthread_mutex_unlock(&mu);
    return h == HOOK || h == MOUSE_HOOK;
}
LRESULT CallNextHookEx(HHOOK h, int code, WPARAM message, LPARAM data) { return 0; }

static int take(MSG *m, UINT min, UINT max, int remove) {
    DWORD self = tid();
    for (int i = 0; i < queued; i++) {
        if (queue[i].thread != self || ((min || max) && (queue[i].m.message < min || queue[i].m.message > max))) continue;
        *m = queue[i].m;
        if (remove) memmove(queue + i, queue + i + 1, (--queued - i) * sizeof *queue);
        return 1;
    }
    return 0;
}
BOOL PostThreadMessage(DWORD thread, UINT message, WPARAM w, LPARAM l) {
    pthread_mutex_lock(&mu);
    int ok = queued < (int)(sizeof queue / sizeof *queue);
    if (ok) {
        queue[queued].thread = thread;
        queue[queued++].m = (MSG){ NULL, message, w, l, (DWORD)now(), 0, 0 };
        pthread_cond_broadcast(&wake);
    }
    pthread_mutex_unlock(&mu);
    return ok;
}
BOOL PeekMessage(MSG *m, HWND window, UINT min, UINT max, UINT remove) {
    pthread_mutex_lock(&mu);
    pump();
    int found = take(m, min, max, remove & 1);
    pthread_mutex_unlock(&mu);
    return found;
}
BOOL GetMessage(MSG *m, HWND window, UINT min, UINT max) {
    pthread_mutex_lock(&mu);
    for (;;) {
        pump();
        if (take(m, min, max, 1)) break;
        wait_until(pumping() ? due : -1);
    }
    pthread_mutex_unlock(&mu);
    return m->message != 0x12;
}
BOOL TranslateMessage(const MSG *m) { return 0; }
LRESULT DispatchMessage(const MSG *m) { return 0; }
DWORD MsgWaitForMultipleObjects(DWORD count, const HANDLE *handles, BOOL all, DWORD ms, DWORD mask) {
    pthread_mutex_lock(&mu);
    long end = ms == 0xFFFFFFFF ? -1 : now() + ms;
    DWORD result = 258;
    MSG m;
    for (;;) {
        if (take(&m, 0, 0, 0) || (pumping() && due <= now())) { result = count; break; }
        if (end >= 0 && now() >= end) break;
        long when = pumping() ? due : -1;
        wait_until(when < 0 || (end >= 0 && end < when) ? end : when);
    }
    pthread_mutex_unlock(&mu);
    return result;
}

HWND GetForegroundWindow(void) { return WINDOW; }
static int field(HWND window) { return window == FIELD || window == SECOND_FIELD; }
DWORD GetWindowThreadProcessId(HWND window, DWORD *process) {
    int ours = window == WINDOW || field(window);
    if (process) *process = ours ? (DWORD)getppid() : 0;
    return ours ? FIELD_THREAD : 0;
}
BOOL GetGUIThreadInfo(DWORD thread, GUITHREADINFO *info) {
    if (thread != FIELD_THREAD && thread != 0) return 0;
    info->flags = 0;
    /* Read without the lock: a paste holds it until the program's clipboard has answered. */
    info->hwndActive = info->hwndFocus = info->hwndCaret = focus;
    info->hwndCapture = info->hwndMenuOwner = info->hwndMoveSize = NULL;
    info->left = info->top = 0; info->right = 1; info->bottom = 16;
    return 1;
}
HKL GetKeyboardLayout(DWORD thread) {
    pthread_mutex_lock(&mu);
    HKL r = layout;
    pthread_mutex_unlock(&mu);
    return r;
}
LRESULT SendMessageTimeout(HWND window, UINT message, WPARAM w, LPARAM l, UINT flags, UINT timeout, ULONG_PTR *result) {
    if (window != WINDOW && !field(window)) return 0;
    pthread_mutex_lock(&mu);
    if (message == 0x50) for (int i = 0; i < nlayouts; i++) if (layouts[i] == (HKL)l) layout = (HKL)l;
    pthread_mutex_unlock(&mu);
    if (result) *result = 0;
    return 1;
}
LONG GetWindowLongW(HWND window, int index) {
    if (index != -16) return 0;
    if (window == WINDOW) return 0x14CF0000;
    pthread_mutex_lock(&mu);
    LONG r = field(window) ? 0x50010080 | (password ? 0x20 : 0) : 0;
    pthread_mutex_unlock(&mu);
    return r;
}
UINT GetClipboardSequenceNumber(void) {
    pthread_mutex_lock(&mu);
    UINT r = sequence;
    pthread_mutex_unlock(&mu);
    return r;
}

BOOL EnumWindows(WNDENUMPROC callback, LPARAM parameter) { callback(WINDOW, parameter); return 1; }
BOOL IsWindowVisible(HWND window) { return window == WINDOW || field(window); }
int GetWindowTextW(HWND window, WCHAR *buffer, int max) {
    static const char title[] = "Stand-in text field";
    if (max <= 0) return 0;
    int n = 0;
    if (window == WINDOW) for (; title[n] && n < max - 1; n++) buffer[n] = title[n];
    buffer[n] = 0;
    return n;
}
int GetWindowText(HWND window, WCHAR *buffer, int max) __attribute__((alias("GetWindowTextW")));
