/*
 * Stand-in for libdatachannel.dll (the WebRTC library the agent loads) and, through the messages
 * it fakes, for the remote operator's browser. It is not WebRTC: nothing is sent over a network.
 * It keeps peers, tracks and data channels with their user pointers and callbacks, and calls the
 * callbacks from its own thread, never inside the caller's call. A local description is built
 * from the added tracks and channel and reported with one local candidate (relay under the relay
 * policy); a remote answer makes the peer connect and opens its tracks and channels. Sent media is
 * counted per track. Lines appended to the file named by MIRORIX_STANDIN_INPUT are delivered as
 * messages on the open data channel, with $SEQ and $NOW replaced by a rising sequence and the
 * current Unix time in milliseconds, so input can be sent as the operator would.
 */
#include <windows.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __declspec(dllexport)
#define RTC_ERR_SUCCESS 0
#define RTC_ERR_INVALID -1
#define RTC_ERR_FAILURE -2
#define RTC_ERR_NOT_AVAIL -3
#define RTC_ERR_TOO_SMALL -4

typedef void (*description_cb)(int pc, const char *sdp, const char *type, void *ptr);
typedef void (*candidate_cb)(int pc, const char *candidate, const char *mid, void *ptr);
typedef void (*state_cb)(int pc, int state, void *ptr);
typedef void (*child_cb)(int pc, int id, void *ptr);
typedef void (*open_cb)(int id, void *ptr);
typedef void (*message_cb)(int id, const char *message, int size, void *ptr);
typedef void (*pli_cb)(int track, void *ptr);

typedef struct {
    const char **iceServers;
    int iceServersCount;
    const char *proxyServer;
    const char *bindAddress;
    int certificateType;
    int iceTransportPolicy; /* 1: relay only */
    bool enableIceTcp, enableIceUdpMux, disableAutoNegotiation, forceMediaTransport;
    uint16_t portRangeBegin, portRangeEnd;
    int mtu;
    int maxMessageSize;
} rtcConfiguration;

typedef struct {
    bool unordered, unreliable;
    unsigned int maxPacketLifeTime, maxRetransmits;
} rtcReliability;

typedef struct {
    uint32_t ssrc;
    const char *cname;
    uint8_t payloadType;
    uint32_t clockRate;
    uint16_t sequenceNumber;
    uint32_t timestamp;
    uint16_t maxFragmentSize;
    int nalSeparator;
    int obuPacketization;
    uint8_t playoutDelayId;
    uint16_t playoutDelayMin, playoutDelayMax;
    uint8_t colorSpaceId, colorChromaSitingHorz, colorChromaSitingVert, colorRange, colorPrimaries, colorTransfer, colorMatrix;
} rtcPacketizerInit;

enum kind { PEER = 1, TRACK, CHANNEL };
enum { STATE_CONNECTING = 1, STATE_CONNECTED = 2, STATE_CLOSED = 5 };

typedef struct {
    int kind, pc;
    void *user;
    bool open, connected, relay, remote_offer, closed;
    description_cb on_description;
    candidate_cb on_candidate;
    state_cb on_state;
    open_cb on_open, on_closed;
    message_cb on_message;
    char *media;
    char label[64], mid[64];
    uint32_t timestamp;
    uint64_t messages, bytes;
} entity;

enum event_kind { EV_DESCRIPTION, EV_CANDIDATE, EV_STATE, EV_OPEN, EV_CLOSED, EV_MESSAGE };
typedef struct event {
    struct event *next;
    int kind, id, value;
    char *a, *b;
} event;

#define MAX_ENTITIES 256
static entity *entities[MAX_ENTITIES];
static int next_id = 1;
static CRITICAL_SECTION lock;
static HANDLE wakeup;
static HANDLE worker;
static event *queue_head, *queue_tail;
static long long input_offset;
static long input_sequence;

static entity *get(int id, int kind)
{
    if (id <= 0 || id >= MAX_ENTITIES || !entities[id]) return NULL;
    return kind == 0 || entities[id]->kind == kind ? entities[id] : NULL;
}

static int add(entity *e)
{
    for (int tries = 0; tries < MAX_ENTITIES - 1; tries++) {
        int id = next_id;
        next_id = next_id % (MAX_ENTITIES - 1) + 1;
        if (!entities[id]) { entities[id] = e; return id; }
    }
    free(e);
    return RTC_ERR_FAILURE;
}

static char *copy(const char *text) { return text ? _strdup(text) : NULL; }

/* Called with the lock held; the worker delivers it later. */
static void post(int kind, int id, int value, const char *a, const char *b)
{
    event *ev = calloc(1, sizeof *ev);
    ev->kind = kind; ev->id = id; ev->value = value; ev->a = copy(a); ev->b = copy(b);
    if (queue_tail) queue_tail->next = ev; else queue_head = ev;
    queue_tail = ev;
    SetEvent(wakeup);
}

static void deliver(event *ev)
{
    EnterCriticalSection(&lock);
    entity *e = get(ev->id, 0);
    /* Events of deleted handles are dropped, so no callback sees a freed user pointer. */
    description_cb on_description = e ? e->on_description : NULL;
    candidate_cb on_candidate = e ? e->on_candidate : NULL;
    state_cb on_state = e ? e->on_state : NULL;
    open_cb on_open = e ? e->on_open : NULL, on_closed = e ? e->on_closed : NULL;
    message_cb on_message = e ? e->on_message : NULL;
    void *user = e ? e->user : NULL;
    if (e && ev->kind == EV_STATE) e->connected = ev->value == STATE_CONNECTED;
    if (e && ev->kind == EV_OPEN) { if (e->closed) on_open = NULL; else e->open = true; }
    LeaveCriticalSection(&lock);
    switch (ev->kind) {
    case EV_DESCRIPTION: if (on_description) on_description(ev->id, ev->a, ev->b, user); break;
    case EV_CANDIDATE: if (on_candidate) on_candidate(ev->id, ev->a, ev->b, user); break;
    case EV_STATE: if (on_state) on_state(ev->id, ev->value, user); break;
    case EV_OPEN: if (on_open) on_open(ev->id, user); break;
    case EV_CLOSED: if (on_closed) on_closed(ev->id, user); break;
    case EV_MESSAGE: if (on_message) on_message(ev->id, ev->a, ev->value, user); break;
    }
}

static long long unix_milliseconds(void)
{
    FILETIME now;
    GetSystemTimeAsFileTime(&now);
    ULARGE_INTEGER ticks = { .LowPart = now.dwLowDateTime, .HighPart = now.dwHighDateTime };
    return (long long)((ticks.QuadPart - 116444736000000000ULL) / 10000);
}

/* Replaces $SEQ and $NOW in one input line. */
static void expand(const char *line, char *out, size_t size)
{
    size_t used = 0;
    while (*line && used + 24 < size) {
        if (strncmp(line, "$SEQ", 4) == 0) { used += sprintf(out + used, "%ld", ++input_sequence); line += 4; }
        else if (strncmp(line, "$NOW", 4) == 0) { used += sprintf(out + used, "%lld", unix_milliseconds()); line += 4; }
        else out[used++] = *line++;
    }
    out[used] = 0;
}

/* Delivers new complete lines of the input file once a data channel is open. */
static void poll_input(void)
{
    const char *path = getenv("MIRORIX_STANDIN_INPUT");
    if (!path || !*path) return;
    EnterCriticalSection(&lock);
    int channel = 0;
    for (int id = 1; id < MAX_ENTITIES && !channel; id++)
        if (entities[id] && entities[id]->kind == CHANNEL && entities[id]->open && entities[id]->on_message) channel = id;
    if (!channel) { LeaveCriticalSection(&lock); return; }
    FILE *file = fopen(path, "rb");
    if (file) {
        char line[4096], expanded[8192];
        _fseeki64(file, input_offset, SEEK_SET);
        while (fgets(line, sizeof line, file)) {
            size_t length = strlen(line);
            if (length == 0 || line[length - 1] != '\n') break;
            input_offset += (long long)length;
            while (length && (line[length - 1] == '\n' || line[length - 1] == '\r')) line[--length] = 0;
            if (!length) continue;
            expand(line, expanded, sizeof expanded);
            /* A negative size marks a string message: -(length + 1). */
            post(EV_MESSAGE, channel, -(int)strlen(expanded) - 1, expanded, NULL);
        }
        fclose(file);
    }
    LeaveCriticalSection(&lock);
}

static DWORD WINAPI run_worker(void *unused)
{
    (void)unused;
    for (;;) {
        WaitForSingleObject(wakeup, 50);
        for (;;) {
            EnterCriticalSection(&lock);
            event *ev = queue_head;
            if (ev) { queue_head = ev->next; if (!queue_head) queue_tail = NULL; }
            LeaveCriticalSection(&lock);
            if (!ev) break;
            deliver(ev);
            free(ev->a); free(ev->b); free(ev);
        }
        poll_input();
    }
    return 0;
}

BOOL WINAPI DllMain(HINSTANCE instance, DWORD reason, void *reserved)
{
    (void)instance; (void)reserved;
    if (reason == DLL_PROCESS_ATTACH) {
        InitializeCriticalSection(&lock);
        wakeup = CreateEventA(NULL, FALSE, FALSE, NULL);
    }
    return TRUE;
}

EXPORT int rtcCreatePeerConnection(const rtcConfiguration *config)
{
    if (!config) return RTC_ERR_INVALID;
    entity *peer = calloc(1, sizeof *peer);
    peer->kind = PEER;
    peer->relay = config->iceTransportPolicy == 1;
    EnterCriticalSection(&lock);
    if (!worker) worker = CreateThread(NULL, 0, run_worker, NULL, 0, NULL);
    int id = add(peer);
    LeaveCriticalSection(&lock);
    return id;
}

/* Runs body on the entity e under the lock; unknown or wrong-kind ids are RTC_ERR_INVALID. */
#define WITH(id, kind, body) do { EnterCriticalSection(&lock); entity *e = get(id, kind); int result = RTC_ERR_INVALID; \
    if (e) { result = RTC_ERR_SUCCESS; body; } LeaveCriticalSection(&lock); return result; } while (0)

EXPORT void rtcSetUserPointer(int id, void *ptr)
{
    EnterCriticalSection(&lock);
    if (get(id, 0)) entities[id]->user = ptr;
    LeaveCriticalSection(&lock);
}

EXPORT int rtcSetLocalDescriptionCallback(int pc, description_cb cb) { WITH(pc, PEER, e->on_description = cb); }
EXPORT int rtcSetLocalCandidateCallback(int pc, candidate_cb cb) { WITH(pc, PEER, e->on_candidate = cb); }
EXPORT int rtcSetStateChangeCallback(int pc, state_cb cb) { WITH(pc, PEER, e->on_state = cb); }
/* The stand-in operator never opens channels or tracks of its own, so these are only kept. */
EXPORT int rtcSetDataChannelCallback(int pc, child_cb cb) { (void)cb; WITH(pc, PEER, (void)e); }
EXPORT int rtcSetTrackCallback(int pc, child_cb cb) { (void)cb; WITH(pc, PEER, (void)e); }
EXPORT int rtcSetOpenCallback(int id, open_cb cb) { WITH(id, 0, e->on_open = cb); }
EXPORT int rtcSetClosedCallback(int id, open_cb cb) { WITH(id, 0, e->on_closed = cb); }
EXPORT int rtcSetMessageCallback(int id, message_cb cb) { WITH(id, 0, e->on_message = cb); }

static int add_child(int pc, int kind, const char *media, const char *label)
{
    EnterCriticalSection(&lock);
    int id = RTC_ERR_INVALID;
    if (get(pc, PEER)) {
        entity *child = calloc(1, sizeof *child);
        child->kind = kind; child->pc = pc; child->media = copy(media);
        snprintf(child->label, sizeof child->label, "%s", label ? label : "");
        const char *mid = media ? strstr(media, "a=mid:") : NULL;
        snprintf(child->mid, sizeof child->mid, "%.*s", mid ? (int)strcspn(mid + 6, "\r\n") : 4, mid ? mid + 6 : "data");
        id = add(child);
    }
    LeaveCriticalSection(&lock);
    return id;
}

EXPORT int rtcCreateDataChannel(int pc, const char *label) { return label ? add_child(pc, CHANNEL, NULL, label) : RTC_ERR_INVALID; }
EXPORT int rtcAddTrack(int pc, const char *media) { return media ? add_child(pc, TRACK, media, NULL) : RTC_ERR_INVALID; }

/* Present for the ABI probe; the agent adds tracks from SDP with rtcAddTrack. */
EXPORT int rtcAddTrackEx(int pc, const void *init) { (void)pc; (void)init; return RTC_ERR_NOT_AVAIL; }

/* Reports a description built from the peer's tracks and channel, then its one candidate. */
static void describe(int pc, entity *peer, const char *type)
{
    size_t size = 256;
    for (int id = 1; id < MAX_ENTITIES; id++)
        if (entities[id] && entities[id]->pc == pc && entities[id]->media) size += strlen(entities[id]->media) + 8;
    char *sdp = calloc(size + 128, 1);
    int used = sprintf(sdp, "v=0\r\no=- %lu 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n", GetTickCount());
    const char *first_mid = NULL;
    bool channel = false;
    for (int id = 1; id < MAX_ENTITIES; id++) {
        entity *child = entities[id];
        if (!child || child->pc != pc) continue;
        if (child->kind == CHANNEL) { channel = true; continue; }
        used += sprintf(sdp + used, "m=%s", child->media);
        if (!first_mid) first_mid = child->mid;
    }
    if (channel) {
        sprintf(sdp + used, "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\na=mid:data\r\na=sctp-port:5000\r\n");
        if (!first_mid) first_mid = "data";
    }
    post(EV_DESCRIPTION, pc, 0, sdp, type);
    free(sdp);
    post(EV_CANDIDATE, pc, 0, peer->relay
        ? "candidate:2 1 UDP 16777215 127.0.0.1 50200 typ relay raddr 0.0.0.0 rport 0"
        : "candidate:1 1 UDP 2122260223 127.0.0.1 50100 typ host", first_mid ? first_mid : "0");
}

/* Connecting, connected, then every track and channel of the peer opens. */
static void connect_peer(int pc, entity *peer)
{
    if (peer->connected || peer->closed) return;
    peer->connected = true;
    post(EV_STATE, pc, STATE_CONNECTING, NULL, NULL);
    post(EV_STATE, pc, STATE_CONNECTED, NULL, NULL);
    for (int id = 1; id < MAX_ENTITIES; id++)
        if (entities[id] && entities[id]->pc == pc) post(EV_OPEN, id, 0, NULL, NULL);
}

EXPORT int rtcSetLocalDescription(int pc, const char *type)
{
    WITH(pc, PEER, {
        bool answer = e->remote_offer || (type && strcmp(type, "answer") == 0);
        describe(pc, e, answer ? "answer" : "offer");
        if (answer) { e->remote_offer = false; connect_peer(pc, e); }
    });
}

EXPORT int rtcSetRemoteDescription(int pc, const char *sdp, const char *type)
{
    if (!sdp || !type) return RTC_ERR_INVALID;
    WITH(pc, PEER, {
        if (strcmp(type, "offer") == 0) e->remote_offer = true;
        else if (strcmp(type, "answer") == 0) connect_peer(pc, e);
        else result = RTC_ERR_INVALID;
    });
}

EXPORT int rtcAddRemoteCandidate(int pc, const char *candidate, const char *mid)
{
    (void)mid;
    if (!candidate) return RTC_ERR_INVALID;
    WITH(pc, PEER, (void)e);
}

EXPORT int rtcGetSelectedCandidatePair(int pc, char *local, int local_size, char *remote, int remote_size)
{
    WITH(pc, PEER, {
        if (!e->connected) result = RTC_ERR_NOT_AVAIL;
        else if (snprintf(local, local_size, "127.0.0.1:%d typ %s", e->relay ? 50200 : 50100, e->relay ? "relay" : "host") >= local_size ||
                 snprintf(remote, remote_size, "127.0.0.1:50000 typ host") >= remote_size)
            result = RTC_ERR_TOO_SMALL;
        else result = (int)strlen(local) + 1;
    });
}

EXPORT int rtcGetDataChannelLabel(int dc, char *buffer, int size)
{
    WITH(dc, CHANNEL, {
        int length = (int)strlen(e->label);
        if (!buffer || size <= length) result = RTC_ERR_TOO_SMALL;
        else { memcpy(buffer, e->label, length + 1); result = length + 1; }
    });
}

/* The agent's input channel is ordered and reliable, libdatachannel's default. */
EXPORT int rtcGetDataChannelReliability(int dc, rtcReliability *reliability)
{
    if (!reliability) return RTC_ERR_INVALID;
    WITH(dc, CHANNEL, memset(reliability, 0, sizeof *reliability));
}

EXPORT int rtcSetH264Packetizer(int track, const rtcPacketizerInit *init) { WITH(track, TRACK, e->timestamp = init ? init->timestamp : 0); }
EXPORT int rtcSetOpusPacketizer(int track, const rtcPacketizerInit *init) { WITH(track, TRACK, e->timestamp = init ? init->timestamp : 0); }
EXPORT int rtcChainRtcpSrReporter(int track) { WITH(track, TRACK, (void)e); }
EXPORT int rtcChainRtcpNackResponder(int track, unsigned int max_stored) { (void)max_stored; WITH(track, TRACK, (void)e); }
/* No remote decoder asks for key frames here, so the handler is only kept. */
EXPORT int rtcChainPliHandler(int track, pli_cb cb) { (void)cb; WITH(track, TRACK, (void)e); }
EXPORT int rtcGetCurrentTrackTimestamp(int track, uint32_t *timestamp) { WITH(track, TRACK, if (timestamp) *timestamp = e->timestamp); }
EXPORT int rtcSetTrackRtpTimestamp(int track, uint32_t timestamp) { WITH(track, TRACK, e->timestamp = timestamp); }

EXPORT int rtcSendMessage(int id, const char *data, int size)
{
    if (!data) return RTC_ERR_INVALID;
    WITH(id, 0, {
        if (e->kind == PEER || !e->open) result = RTC_ERR_FAILURE;
        else { e->messages++; e->bytes += (uint64_t)(size < 0 ? -size - 1 : size); }
    });
}

EXPORT bool rtcIsOpen(int id)
{
    EnterCriticalSection(&lock);
    entity *e = get(id, 0);
    bool open = e && e->open;
    LeaveCriticalSection(&lock);
    return open;
}

static void close_child(int id, entity *e)
{
    if (e->open) post(EV_CLOSED, id, 0, NULL, NULL);
    e->open = false;
    e->closed = true;
}

EXPORT int rtcClose(int id) { WITH(id, 0, if (e->kind == PEER) result = RTC_ERR_INVALID; else if (!e->closed) close_child(id, e)); }

EXPORT int rtcClosePeerConnection(int pc)
{
    WITH(pc, PEER, {
        if (!e->closed) {
            for (int id = 1; id < MAX_ENTITIES; id++)
                if (entities[id] && entities[id]->pc == pc && !entities[id]->closed) close_child(id, entities[id]);
            e->closed = true;
            post(EV_STATE, pc, STATE_CLOSED, NULL, NULL);
        }
    });
}

static void release(int id)
{
    entity *e = entities[id];
    if (e->kind == TRACK)
        fprintf(stderr, "libdatachannel stand-in: track %s sent %llu messages, %llu bytes\n", e->mid,
                (unsigned long long)e->messages, (unsigned long long)e->bytes);
    free(e->media);
    free(e);
    entities[id] = NULL;
}

EXPORT int rtcDeleteTrack(int track) { WITH(track, TRACK, release(track)); }
EXPORT int rtcDeleteDataChannel(int dc) { WITH(dc, CHANNEL, release(dc)); }

EXPORT int rtcDeletePeerConnection(int pc)
{
    WITH(pc, PEER, {
        for (int id = 1; id < MAX_ENTITIES; id++)
            if (entities[id] && entities[id]->pc == pc && entities[id]->kind != PEER) release(id);
        release(pc);
    });
}
