/* Stand-in for winscard.dll (Windows' smart-card service), its readers and the NHI
 * cards in them; not project code. gcc builds it into libwinscard.dll.so beside the
 * test and example assemblies. The readers come from the file named by WINSCARD_CARDS,
 * else winscard.txt in the working directory, one reader a line (ASCII, '#' comments):
 * reader name[|card name|T0 or T1|card number|holder's name|ID number|birth date|sex|issue date]
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef int32_t LONG;

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE 0x80100003
#define SCARD_E_NO_MEMORY 0x80100006
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_UNKNOWN_READER 0x80100009
#define SCARD_E_TIMEOUT 0x8010000A
#define SCARD_E_SHARING_VIOLATION 0x8010000B
#define SCARD_E_PROTO_MISMATCH 0x8010000F
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_W_REMOVED_CARD 0x80100069
#define SCARD_STATE_CHANGED 0x02
#define SCARD_STATE_EMPTY 0x10
#define SCARD_STATE_PRESENT 0x20
#define MAX_READERS 16
#define RECORD_LEN 57

typedef struct
{
    const uint16_t *szReader;
    void *pvUserData;
    DWORD dwCurrentState, dwEventState, cbAtr;
    uint8_t rgbAtr[36];
} SCARD_READERSTATE;

typedef struct
{
    DWORD dwProtocol, cbPciLength;
} SCARD_IO_REQUEST;

struct reader
{
    char name[128], card[128];
    DWORD protocol;             /* 0 for an empty reader, else 1 (T0) or 2 (T1) */
    uint8_t record[RECORD_LEN]; /* the card's basic record, as GET DATA gives it */
    DWORD handle, context;      /* the card's connection, 0 when there is none */
    int selected;               /* the NHI application is selected */
    uint8_t held[256];          /* what GET RESPONSE gives next */
    int heldLength;
};

static struct reader readers[MAX_READERS];
static int readerCount;
static DWORD contexts[MAX_READERS];
static DWORD lastHandle;

static int load(struct reader *r)
{
    static const int widths[] = { 12, 20, 10, 7, 1, 7 };
    const char *path = getenv("WINSCARD_CARDS");
    FILE *f = fopen(path ? path : "winscard.txt", "r");
    char line[1024];
    int n = 0;
    if (!f)
        return 0;
    while (n < MAX_READERS && fgets(line, sizeof line, f))
    {
        char *field[9] = { 0 }, *p = line;
        int k = 0, i, at = 0;
        line[strcspn(line, "\r\n")] = 0;
        if (!*line || *line == '#')
            continue;
        for (field[k++] = p; k < 9 && (p = strchr(p, '|')); field[k++] = p)
            *p++ = 0;
        memset(&r[n], 0, sizeof r[n]);
        snprintf(r[n].name, sizeof r[n].name, "%.127s", field[0]);
        if (field[1] && *field[1])
        {
            snprintf(r[n].card, sizeof r[n].card, "%.127s", field[1]);
            r[n].protocol = field[2] && !strcmp(field[2], "T0") ? 1 : 2;
            memset(r[n].record, ' ', RECORD_LEN);
            for (i = 0; i < 6; at += widths[i++])
                if (field[3 + i])
                    memcpy(r[n].record + at, field[3 + i], strnlen(field[3 + i], widths[i]));
        }
        n++;
    }
    fclose(f);
    return n;
}

static int contextSlot(DWORD h)
{
    for (int i = 0; i < MAX_READERS; i++)
        if (contexts[i] == h)
            return i;
    return -1;
}

static int validContext(DWORD h)
{
    return h && contextSlot(h) >= 0;
}

static struct reader *readerNamed(const uint16_t *name)
{
    for (int i = 0; name && i < readerCount; i++)
    {
        const char *c = readers[i].name;
        const uint16_t *w = name;
        while (*c && *w == (uint8_t)*c)
            c++, w++;
        if (!*c && !*w)
            return &readers[i];
    }
    return NULL;
}

static struct reader *readerOfCard(DWORD hCard)
{
    for (int i = 0; hCard && i < readerCount; i++)
        if (readers[i].handle == hCard)
            return &readers[i];
    return NULL;
}

/* Writes names as a UTF-16 multi-string, or only its length when buf is NULL. */
static LONG multiString(const char **names, int count, uint16_t *buf, DWORD *pcch)
{
    DWORD need = 1, at = 0;
    for (int i = 0; i < count; i++)
        need += strlen(names[i]) + 1;
    if (buf && *pcch < need)
        return SCARD_E_INSUFFICIENT_BUFFER;
    for (int i = 0; buf && i < count; i++)
    {
        const char *c = names[i];
        do
            buf[at++] = (uint8_t)*c;
        while (*c++);
    }
    if (buf)
        buf[at] = 0;
    *pcch = need;
    return SCARD_S_SUCCESS;
}

LONG SCardEstablishContext(DWORD dwScope, const void *pvReserved1, const void *pvReserved2, DWORD *phContext)
{
    int i = contextSlot(0);
    if (i < 0)
        return SCARD_E_NO_MEMORY;
    readerCount = load(readers);
    contexts[i] = *phContext = ++lastHandle;
    return SCARD_S_SUCCESS;
}

LONG SCardReleaseContext(DWORD hContext)
{
    if (!validContext(hContext))
        return SCARD_E_INVALID_HANDLE;
    contexts[contextSlot(hContext)] = 0;
    for (int i = 0; i < readerCount; i++)
        if (readers[i].context == hContext)
            readers[i].handle = readers[i].context = 0;
    return SCARD_S_SUCCESS;
}

LONG SCardListReadersW(DWORD hContext, const uint16_t *mszGroups, uint16_t *mszReaders, DWORD *pcchReaders)
{
    const char *names[MAX_READERS];
    if (!validContext(hContext))
        return SCARD_E_INVALID_HANDLE;
    if (!readerCount)
        return SCARD_E_NO_READERS_AVAILABLE;
    for (int i = 0; i < readerCount; i++)
        names[i] = readers[i].name;
    return multiString(names, readerCount, mszReaders, pcchReaders);
}

LONG SCardListCardsW(DWORD hContext, const uint8_t *pbAtr, const void *rgguidInterfaces,
    DWORD cguidInterfaceCount, uint16_t *mszCards, DWORD *pcchCards)
{
    struct reader found[MAX_READERS];
    const char *names[MAX_READERS];
    int n = load(found), count = 0, j;
    for (int i = 0; i < n; i++)
    {
        for (j = 0; j < count && strcmp(names[j], found[i].card); j++)
            ;
        if (found[i].protocol && j == count)
            names[count++] = found[i].card;
    }
    return multiString(names, count, mszCards, pcchCards);
}

LONG SCardGetStatusChangeW(DWORD hContext, DWORD dwTimeout, SCARD_READERSTATE *rgReaderStates, DWORD cReaders)
{
    int changed = 0;
    if (!validContext(hContext))
        return SCARD_E_INVALID_HANDLE;
    for (DWORD i = 0; i < cReaders; i++)
    {
        SCARD_READERSTATE *s = &rgReaderStates[i];
        struct reader *r = readerNamed(s->szReader);
        if (!r)
            return SCARD_E_UNKNOWN_READER;
        s->dwEventState = r->protocol ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY;
        if (s->dwEventState != (s->dwCurrentState & ~SCARD_STATE_CHANGED))
        {
            s->dwEventState |= SCARD_STATE_CHANGED;
            changed = 1;
        }
    }
    return changed ? SCARD_S_SUCCESS : SCARD_E_TIMEOUT;
}

LONG SCardConnectW(DWORD hContext, const uint16_t *szReader, DWORD dwShareMode,
    DWORD dwPreferredProtocols, DWORD *phCard, DWORD *pdwActiveProtocol)
{
    struct reader *r = readerNamed(szReader);
    if (!validContext(hContext))
        return SCARD_E_INVALID_HANDLE;
    if (!r)
        return SCARD_E_UNKNOWN_READER;
    if (!r->protocol)
        return SCARD_W_REMOVED_CARD;
    if (r->handle)
        return SCARD_E_SHARING_VIOLATION;
    if (!(r->protocol & dwPreferredProtocols))
        return SCARD_E_PROTO_MISMATCH;
    r->handle = *phCard = ++lastHandle;
    r->context = hContext;
    r->selected = r->heldLength = 0;
    *pdwActiveProtocol = r->protocol;
    return SCARD_S_SUCCESS;
}

LONG SCardDisconnect(DWORD hCard, DWORD dwDisposition)
{
    struct reader *r = readerOfCard(hCard);
    if (!r)
        return SCARD_E_INVALID_HANDLE;
    r->handle = r->context = 0;
    return SCARD_S_SUCCESS;
}

/* The card: CLA INS P1 P2 [P3 data] in, data and SW1 SW2 out. */
LONG SCardTransmit(DWORD hCard, const SCARD_IO_REQUEST *pioSendPci, const uint8_t *apdu, DWORD length,
    SCARD_IO_REQUEST *pioRecvPci, uint8_t *answer, DWORD *pcbRecvLength)
{
    static const uint8_t nhi[16] = { 0xD1, 0x58, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0x11, 0 };
    struct reader *r = readerOfCard(hCard);
    const uint8_t *data;
    DWORD sw = 0x9000, n = 0;
    if (!r)
        return SCARD_E_INVALID_HANDLE;
    data = r->record;
    if (length < 4)
        sw = 0x6700;
    else if (apdu[0] != 0x00 && apdu[0] != 0xA0 && apdu[0] != 0xFF)
        sw = 0x6E00;
    else if (apdu[1] == 0xC0)
    {
        data = r->held;
        n = length > 4 && apdu[4] && apdu[4] < r->heldLength ? apdu[4] : r->heldLength;
        if (!r->heldLength)
            sw = 0x6985;
    }
    else if (apdu[1] == 0xA4)
    {
        if (apdu[2] != 0x04)
            sw = 0x6B00;
        else if (length >= 5 + sizeof nhi && apdu[4] == sizeof nhi && !memcmp(apdu + 5, nhi, sizeof nhi))
            r->selected = 1;
        else
            sw = 0x6A82;
    }
    else if (apdu[1] == 0xCA)
    {
        if (apdu[2] != 0x11 || apdu[3] != 0x00)
            sw = 0x6A88;
        else if (!r->selected)
            sw = 0x6985;
        else
            n = RECORD_LEN;
    }
    else
        sw = 0x6D00;
    if (*pcbRecvLength < n + 2)
        return SCARD_E_INSUFFICIENT_BUFFER;
    r->heldLength = 0;
    if (n && r->protocol == 1 && apdu[1] != 0xC0)
    {
        memcpy(r->held, data, n);
        r->heldLength = n;
        sw = (apdu[0] == 0xA0 ? 0x9F00 : 0x6100) | n;
        n = 0;
    }
    memmove(answer, data, n);
    answer[n] = sw >> 8;
    answer[n + 1] = sw & 0xFF;
    *pcbRecvLength = n + 2;
    return SCARD_S_SUCCESS;
}
