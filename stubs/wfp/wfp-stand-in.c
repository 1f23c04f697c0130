/*
 * Stand-in for the Windows Filtering Platform (fwpuclnt.dll) and IP helper (iphlpapi.dll) calls
 * that WindowsKillSwitch makes, for running the service on Linux. It filters no traffic: it keeps
 * the dynamic session's sublayer and filters in memory, with transactions that commit or abort,
 * prints each change on stderr, and answers GetBestInterface and ConvertInterfaceIndexToLuid from
 * this machine's real interfaces. WfpStandInDescribe lists the filters in force, for tests.
 * Built twice by DravoRio.Service.csproj, as fwpuclnt.dll and iphlpapi.dll.
 */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define ERROR_SUCCESS 0u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_NETWORK_UNREACHABLE 1231u
#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_TXN_IN_PROGRESS 0x8032000Bu
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define FWP_E_INVALID_PARAMETER 0x80320035u
#define MAX_FILTERS 256

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } guid_t;
typedef struct { uint16_t *name, *description; } display_data_t;
typedef struct { uint32_t type; union { uint8_t u8; uint32_t u32; void *pointer; } value; } value_t;
typedef struct { guid_t field; uint32_t match; value_t value; } condition_t;
typedef struct { uint32_t size; uint8_t *data; } blob_t;
typedef struct {
    guid_t key; display_data_t display; uint32_t flags; uint32_t wait; uint32_t pid;
    void *sid; uint16_t *user; int32_t kernel;
} session_t;
typedef struct { guid_t key; display_data_t display; uint32_t flags; guid_t *provider; blob_t data; uint16_t weight; } sublayer_t;
typedef struct { uint32_t type; guid_t filter_type; } action_t;
typedef struct {
    guid_t key; display_data_t display; uint32_t flags; guid_t *provider; blob_t data;
    guid_t layer, sublayer; value_t weight; uint32_t condition_count; condition_t *conditions;
    action_t action; union { uint64_t raw; guid_t key; } context; guid_t *reserved;
    uint64_t id; value_t effective_weight;
} filter_t;
_Static_assert(sizeof(filter_t) == 200, "FWPM_FILTER0 is 200 bytes on 64-bit");
_Static_assert(sizeof(condition_t) == 40, "FWPM_FILTER_CONDITION0 is 40 bytes on 64-bit");

/* One kept filter, described in text when it is added. */
typedef struct { uint64_t id; char text[160]; } rule_t;
typedef struct {
    int has_sublayer; guid_t sublayer; rule_t rules[MAX_FILTERS]; int count;
} state_t;
typedef struct { state_t live, saved; int in_transaction; uint64_t next_id; } engine_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static engine_t *engines[16];
static char description[MAX_FILTERS * 170];

static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++) out[i] = wide[i] < 128 ? (char)wide[i] : '?';
    out[i] = 0;
}

static int find_rule(state_t *state, uint64_t id)
{
    for (int i = 0; i < state->count; i++) if (state->rules[i].id == id) return i;
    return -1;
}

static void describe_condition(const condition_t *condition, char *out, size_t size)
{
    char address[INET6_ADDRSTRLEN];
    if (condition->value.type == 3 && condition->field.a == 0xb235ae9a) {
        struct in_addr v4 = { htonl(condition->value.value.u32) };
        snprintf(out, size, " remote=%s", inet_ntop(AF_INET, &v4, address, sizeof address));
    } else if (condition->value.type == 11 && condition->value.value.pointer) {
        snprintf(out, size, " remote=%s", inet_ntop(AF_INET6, condition->value.value.pointer, address, sizeof address));
    } else if (condition->value.type == 4 && condition->value.value.pointer) {
        snprintf(out, size, " interface-luid=%llu", (unsigned long long)*(uint64_t *)condition->value.value.pointer);
    } else if (condition->value.type == 3) {
        snprintf(out, size, " flags=0x%x", condition->value.value.u32);
    } else {
        snprintf(out, size, " condition-type=%u", condition->value.type);
    }
}

uint32_t FwpmEngineOpen0(const uint16_t *server, uint32_t authn, void *identity, const session_t *session, void **handle)
{
    (void)server; (void)authn; (void)identity;
    if (!session || !handle || !(session->flags & 1u)) return FWP_E_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 16; i++) {
        if (!engines[i]) {
            engines[i] = calloc(1, sizeof(engine_t));
            engines[i]->next_id = 1000;
            *handle = engines[i];
            pthread_mutex_unlock(&lock);
            fprintf(stderr, "wfp: engine opened with a dynamic session\n");
            return ERROR_SUCCESS;
        }
    }
    pthread_mutex_unlock(&lock);
    return FWP_E_INVALID_PARAMETER;
}

static engine_t *engine_of(void *handle)
{
    for (int i = 0; i < 16; i++) if (handle && engines[i] == handle) return engines[i];
    return NULL;
}

uint32_t FwpmEngineClose0(void *handle)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 16; i++) {
        if (handle && engines[i] == handle) {
            fprintf(stderr, "wfp: engine closed, %d filters and the sublayer dropped\n", engines[i]->live.count);
            free(engines[i]);
            engines[i] = NULL;
            pthread_mutex_unlock(&lock);
            return ERROR_SUCCESS;
        }
    }
    pthread_mutex_unlock(&lock);
    return ERROR_INVALID_PARAMETER;
}

uint32_t FwpmTransactionBegin0(void *handle, uint32_t flags)
{
    (void)flags;
    pthread_mutex_lock(&lock);
    engine_t *engine = engine_of(handle);
    uint32_t result = !engine ? ERROR_INVALID_PARAMETER : engine->in_transaction ? FWP_E_TXN_IN_PROGRESS : ERROR_SUCCESS;
    if (result == ERROR_SUCCESS) {
        engine->saved = engine->live;
        engine->in_transaction = 1;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

static uint32_t end_transaction(void *handle, int commit)
{
    pthread_mutex_lock(&lock);
    engine_t *engine = engine_of(handle);
    uint32_t result = !engine ? ERROR_INVALID_PARAMETER : !engine->in_transaction ? FWP_E_NO_TXN_IN_PROGRESS : ERROR_SUCCESS;
    if (result == ERROR_SUCCESS) {
        if (!commit) engine->live = engine->saved;
        engine->in_transaction = 0;
        fprintf(stderr, "wfp: transaction %s, %d filters in force\n", commit ? "committed" : "aborted", engine->live.count);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t FwpmTransactionCommit0(void *handle) { return end_transaction(handle, 1); }

uint32_t FwpmTransactionAbort0(void *handle) { return end_transaction(handle, 0); }

uint32_t FwpmSubLayerAdd0(void *handle, const sublayer_t *sublayer, void *descriptor)
{
    (void)descriptor;
    pthread_mutex_lock(&lock);
    engine_t *engine = engine_of(handle);
    if (!engine || !sublayer) {
        pthread_mutex_unlock(&lock);
        return ERROR_INVALID_PARAMETER;
    }
    engine->live.has_sublayer = 1;
    engine->live.sublayer = sublayer->key;
    fprintf(stderr, "wfp: + sublayer weight 0x%04x\n", sublayer->weight);
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

uint32_t FwpmFilterAdd0(void *handle, const filter_t *filter, void *descriptor, uint64_t *id)
{
    (void)descriptor;
    pthread_mutex_lock(&lock);
    engine_t *engine = engine_of(handle);
    uint32_t result = ERROR_SUCCESS;
    if (!engine || !filter || !id || engine->live.count == MAX_FILTERS) result = ERROR_INVALID_PARAMETER;
    else if (!engine->live.has_sublayer || memcmp(&engine->live.sublayer, &filter->sublayer, sizeof(guid_t)) != 0)
        result = FWP_E_SUBLAYER_NOT_FOUND;
    if (result == ERROR_SUCCESS) {
        char name[64], condition[80] = "";
        narrow(filter->display.name, name, sizeof name);
        if (filter->condition_count == 1) describe_condition(filter->conditions, condition, sizeof condition);
        rule_t *rule = &engine->live.rules[engine->live.count++];
        rule->id = *id = engine->next_id++;
        snprintf(rule->text, sizeof rule->text, "%s %s %s weight=%u%s",
            filter->action.type == 0x1001 ? "block" : filter->action.type == 0x1002 ? "permit" : "other",
            filter->layer.a == 0xc38d57d1 ? "v4" : filter->layer.a == 0x4a72393b ? "v6" : "layer?",
            name, filter->weight.value.u8, condition);
        fprintf(stderr, "wfp: + filter %llu %s\n", (unsigned long long)rule->id, rule->text);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t FwpmFilterDeleteById0(void *handle, uint64_t id)
{
    pthread_mutex_lock(&lock);
    engine_t *engine = engine_of(handle);
    int index = engine ? find_rule(&engine->live, id) : -1;
    uint32_t result = !engine ? ERROR_INVALID_PARAMETER : index < 0 ? FWP_E_FILTER_NOT_FOUND : ERROR_SUCCESS;
    if (result == ERROR_SUCCESS) {
        fprintf(stderr, "wfp: - filter %llu %s\n", (unsigned long long)id, engine->live.rules[index].text);
        engine->live.rules[index] = engine->live.rules[--engine->live.count];
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* The filters in force in every open engine, one line each; empty when none is open. */
const char *WfpStandInDescribe(void)
{
    pthread_mutex_lock(&lock);
    size_t used = 0;
    description[0] = 0;
    for (int i = 0; i < 16; i++) {
        for (int r = 0; engines[i] && r < engines[i]->live.count; r++) {
            used += (size_t)snprintf(description + used, sizeof description - used, "%s\n", engines[i]->live.rules[r].text);
        }
    }
    pthread_mutex_unlock(&lock);
    return description;
}

/* The interface that owns the source address the kernel picks for the destination. */
uint32_t GetBestInterface(uint32_t destination, uint32_t *index)
{
    struct sockaddr_in target = { .sin_family = AF_INET, .sin_port = htons(53), .sin_addr.s_addr = destination };
    struct sockaddr_in source;
    socklen_t length = sizeof source;
    int fd = socket(AF_INET, SOCK_DGRAM, 0);
    if (fd < 0) return ERROR_NETWORK_UNREACHABLE;
    int failed = connect(fd, (struct sockaddr *)&target, sizeof target) != 0
        || getsockname(fd, (struct sockaddr *)&source, &length) != 0;
    close(fd);
    if (failed || !index) return ERROR_NETWORK_UNREACHABLE;

    struct ifaddrs *list, *entry;
    if (getifaddrs(&list) != 0) return ERROR_NETWORK_UNREACHABLE;
    uint32_t found = 0;
    for (entry = list; entry && !found; entry = entry->ifa_next) {
        if (entry->ifa_addr && entry->ifa_addr->sa_family == AF_INET
            && ((struct sockaddr_in *)entry->ifa_addr)->sin_addr.s_addr == source.sin_addr.s_addr) {
            found = if_nametoindex(entry->ifa_name);
        }
    }
    freeifaddrs(list);
    *index = found;
    return found ? ERROR_SUCCESS : ERROR_NETWORK_UNREACHABLE;
}

uint32_t ConvertInterfaceIndexToLuid(uint32_t index, uint64_t *luid)
{
    char name[IF_NAMESIZE];
    if (!luid || !if_indextoname(index, name)) return ERROR_INVALID_PARAMETER;
    *luid = ((uint64_t)53 << 48) | index;
    return ERROR_SUCCESS;
}
