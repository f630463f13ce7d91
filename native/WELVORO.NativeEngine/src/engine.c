/* Library identity (ABI, version, build flavor, capabilities), the build identity and machine
 * fingerprint of this process and machine, and licence validation. This library holds no key
 * that could verify a licence proof, so every validation ends refused; sessions and live
 * admission follow the refused status. */
#define _GNU_SOURCE
#include "welvoro_native.h"

#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>

#define ABI_VERSION 13u
#define BUILD_FLAVOR_CUSTOMER 0

enum {
    CAP_ACCOUNTING_DECIMAL = 2, CAP_POSITION_TRANSITIONS = 3, CAP_BACKTEST_CORE_STATE = 4, CAP_AMMB_DECODE = 5,
    CAP_AMMB_CONSOLIDATION = 6, CAP_AMMB_TICK_STREAM = 7, CAP_OPTIMIZATION_CORE = 8, CAP_PROVIDER_HELPERS = 9,
    CAP_AMMB_METADATA_SCAN = 10, CAP_LICENSE_ENFORCEMENT = 11, CAP_PORTFOLIO_CORE = 12, CAP_CURRENCY_CONVERSION = 13,
    CAP_COMMISSION_SCHEDULES = 14, CAP_DYNAMIC_LEVERAGE = 15, CAP_TOTAL_MARGIN = 16, CAP_COMMISSION_SCOPES = 17,
    CAP_CORPORATE_ACTION_ACCOUNTING = 18, CAP_OPTIMIZATION_EQUITY_VOLATILITY = 21, CAP_HISTORICAL_QUOTE_DRAIN = 24,
    CAP_CORPORATE_ACTIONS = 25
};

typedef struct { wn_text machine_guid_hash, smbios_uuid_hash, system_drive_hash; } wn_fingerprint;

typedef struct {
    int32_t host_bound, managed_assembly_bound, dll_bound, host_signature_valid, dll_signature_valid;
    wn_text host_file_hash, managed_assembly_file_hash, dll_file_hash, host_signing_thumbprint,
        dll_signing_thumbprint, error_code;
    int32_t package_bound;
    wn_text package_manifest_hash;
} wn_build_identity;

typedef struct {
    int32_t has_entitlement, is_valid, offline_allowed, developer_override_active, active_sessions;
    int64_t issued_at_ticks, refresh_required_at_ticks, expires_at_ticks;
    int32_t required_hardware_matches, matched_hardware_components, host_signature_valid, dll_signature_valid,
        build_manifest_valid;
    wn_text license_id, installation_id, edition, error_code;
} wn_license_status;

static pthread_mutex_t license_lock = PTHREAD_MUTEX_INITIALIZER;
static wn_license_status license_state;
static int license_validated;

WN_EXPORT uint32_t welvoro_native_get_abi_version(void)
{
    return ABI_VERSION;
}

WN_EXPORT const char *welvoro_native_get_version_text(void)
{
    return "WELVORO.NativeEngine " WELVORO_NATIVE_VERSION;
}

WN_EXPORT int32_t welvoro_native_get_build_flavor(void)
{
    return BUILD_FLAVOR_CUSTOMER;
}

WN_EXPORT uint64_t welvoro_native_get_capabilities(void)
{
    static const int bits[] = {
        CAP_ACCOUNTING_DECIMAL, CAP_POSITION_TRANSITIONS, CAP_BACKTEST_CORE_STATE, CAP_AMMB_DECODE,
        CAP_AMMB_CONSOLIDATION, CAP_AMMB_TICK_STREAM, CAP_OPTIMIZATION_CORE, CAP_PROVIDER_HELPERS,
        CAP_AMMB_METADATA_SCAN, CAP_LICENSE_ENFORCEMENT, CAP_PORTFOLIO_CORE, CAP_CURRENCY_CONVERSION,
        CAP_COMMISSION_SCHEDULES, CAP_DYNAMIC_LEVERAGE, CAP_TOTAL_MARGIN, CAP_COMMISSION_SCOPES,
        CAP_CORPORATE_ACTION_ACCOUNTING, CAP_OPTIMIZATION_EQUITY_VOLATILITY, CAP_HISTORICAL_QUOTE_DRAIN,
        CAP_CORPORATE_ACTIONS};
    uint64_t mask = 0;
    for (size_t i = 0; i < sizeof bits / sizeof bits[0]; i++) mask |= 1ULL << bits[i];
    return mask;
}

/* Reads a whole file (at most 256 MiB); the caller frees the buffer. */
static uint8_t *read_file(const char *path, size_t *length)
{
    FILE *f = fopen(path, "rb");
    uint8_t *data = NULL;
    size_t size = 0, capacity = 0;
    if (!f) return NULL;
    for (;;) {
        if (size == capacity) {
            uint8_t *grown;
            capacity = capacity ? capacity * 2 : 65536;
            if (capacity > ((size_t)256 << 20) || !(grown = realloc(data, capacity))) {
                free(data);
                fclose(f);
                return NULL;
            }
            data = grown;
        }
        size_t n = fread(data + size, 1, capacity - size, f);
        size += n;
        if (n == 0) break;
    }
    fclose(f);
    *length = size;
    return data;
}

static int hash_file(const char *path, wn_text *out)
{
    size_t length;
    char hex[65];
    uint8_t *data = read_file(path, &length);
    if (!data) return 0;
    wn_sha256_hex(data, length, hex);
    free(data);
    wn_set_text(out, hex);
    return 1;
}

/* Hashes the first line of a file (identity files end in a newline). */
static int hash_first_line(const char *path, wn_text *out)
{
    size_t length;
    char hex[65];
    uint8_t *data = read_file(path, &length);
    if (!data) return 0;
    size_t end = 0;
    while (end < length && data[end] != '\n' && data[end] != '\r') end++;
    if (end == 0) {
        free(data);
        return 0;
    }
    wn_sha256_hex(data, end, hex);
    free(data);
    wn_set_text(out, hex);
    return 1;
}

static void collect_identity(wn_build_identity *r)
{
    Dl_info self;
    memset(r, 0, sizeof *r);
    r->host_bound = hash_file("/proc/self/exe", &r->host_file_hash);
    if (dladdr((void *)&collect_identity, &self) && self.dli_fname)
        r->dll_bound = hash_file(self.dli_fname, &r->dll_file_hash);
    /* Linux builds carry no code signature, so neither signature can be valid. */
    wn_set_text(&r->error_code, r->host_bound && r->dll_bound ? "unsigned_build" : "identity_unreadable");
}

WN_EXPORT int welvoro_native_collect_build_identity(const char *integrity_heartbeat, const void *package_override,
                                                    int32_t package_override_length, wn_build_identity *result)
{
    (void)integrity_heartbeat;
    WN_REQUIRE(package_override_length >= 0 && (package_override || package_override_length == 0));
    collect_identity(result);
    if (package_override_length > 0) {
        char hex[65];
        wn_sha256_hex(package_override, (size_t)package_override_length, hex);
        wn_set_text(&result->package_manifest_hash, hex);
    }
    return WN_OK;
}

/* The machine id (or the file the override names), the SMBIOS UUID when readable, and the root
 * file system's device and id, each as SHA-256 hex. */
WN_EXPORT int welvoro_native_get_machine_fingerprint(const char *identity_override, wn_fingerprint *result)
{
    struct stat root;
    struct statvfs root_fs;
    memset(result, 0, sizeof *result);
    if (identity_override && *identity_override) {
        if (!hash_first_line(identity_override, &result->machine_guid_hash)) return WN_IO_ERROR;
    } else if (!hash_first_line("/etc/machine-id", &result->machine_guid_hash) &&
               !hash_first_line("/var/lib/dbus/machine-id", &result->machine_guid_hash)) {
        return WN_IO_ERROR;
    }
    hash_first_line("/sys/class/dmi/id/product_uuid", &result->smbios_uuid_hash);
    if (stat("/", &root) == 0 && statvfs("/", &root_fs) == 0) {
        char text[64], hex[65];
        snprintf(text, sizeof text, "%llx:%lx", (unsigned long long)root.st_dev, (unsigned long)root_fs.f_fsid);
        wn_sha256_hex((const uint8_t *)text, strlen(text), hex);
        wn_set_text(&result->system_drive_hash, hex);
    }
    return WN_OK;
}

/* No trusted proof key is built into this library, so a proof can never be verified: a missing
 * proof is reported as license_missing, any other as license_invalid. A developer override is
 * never honoured by the customer build. */
WN_EXPORT int welvoro_native_license_validate(int64_t validation_ticks, int32_t developer_override, const char *channel,
                                              const char *product_version, const char *integrity_heartbeat,
                                              const char *machine_override, const char *installation_id,
                                              const char *install_root, const char *proof_algorithm,
                                              const char *proof_key_id, const char *proof_payload,
                                              const char *proof_signature, int32_t *result)
{
    wn_license_status status;
    wn_fingerprint fingerprint;
    (void)validation_ticks; (void)developer_override; (void)channel; (void)product_version;
    (void)integrity_heartbeat; (void)install_root; (void)proof_algorithm; (void)proof_key_id;
    memset(&status, 0, sizeof status);
    status.required_hardware_matches = 2;
    status.matched_hardware_components = 0;
    if (welvoro_native_get_machine_fingerprint(machine_override, &fingerprint) != WN_OK)
        wn_set_text(&status.error_code, "hardware_unreadable");
    else if (!*proof_payload || !*proof_signature)
        wn_set_text(&status.error_code, "license_missing");
    else
        wn_set_text(&status.error_code, "license_invalid");
    wn_set_text(&status.installation_id, installation_id);
    pthread_mutex_lock(&license_lock);
    license_state = status;
    license_validated = 1;
    pthread_mutex_unlock(&license_lock);
    *result = 0;
    return WN_OK;
}

WN_EXPORT int welvoro_native_license_get_status(wn_license_status *result)
{
    pthread_mutex_lock(&license_lock);
    *result = license_state;
    if (!license_validated) wn_set_text(&result->error_code, "license_not_validated");
    pthread_mutex_unlock(&license_lock);
    return WN_OK;
}
