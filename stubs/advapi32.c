/* A stand-in for the Windows advapi32 library, for running MixSwitch on Linux: every process
   token has medium integrity. */
#include <stdint.h>
#include <string.h>

typedef struct { uint8_t revision, count, authority[6]; uint32_t rid; } SID;
typedef struct { void *sid; uint32_t attributes; } TOKEN_MANDATORY_LABEL;

int32_t OpenProcessToken(void *process, uint32_t access, void **token) {
    *token = process;
    return process != NULL;
}
int32_t GetTokenInformation(void *token, int type, void *buffer, uint32_t size, uint32_t *needed) {
    struct label { TOKEN_MANDATORY_LABEL label; SID sid; } *l = buffer;
    if (type != 25) return 0;
    *needed = sizeof *l;
    if (!buffer || size < sizeof *l) return 0;
    memset(l, 0, sizeof *l);
    l->label.sid = &l->sid;
    l->label.attributes = 0x20;
    l->sid = (SID){ 1, 1, { 0, 0, 0, 0, 0, 16 }, 0x2000 };
    return 1;
}
