/*
 * STAND-IN for Yubico's libu2f-host with one U2F key plugged in: no hardware key can be had here.
 * It exports the libu2f-host functions that Telbezo.Identity.TokenClient.U2F calls, discovers one
 * software device and answers registration and authentication from the given challenge, origin
 * and key handle, in libu2f-host's JSON. Its key bytes and signatures are digests of the input,
 * not ECDSA: the identity-server stand-in does not verify them. stubs/native.targets compiles it
 * with cc into the test and example output folders as libu2f-host.so (not on Windows).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { U2FH_OK = 0, U2FH_MEMORY_ERROR = -1, U2FH_JSON_ERROR = -3, U2FH_SIZE_ERROR = -8 };

typedef struct { unsigned count; } u2fh_devs;

static uint32_t counter;

int u2fh_global_init(int flags) { (void)flags; return U2FH_OK; }

void u2fh_global_done(void) {}

int u2fh_devs_init(u2fh_devs **devs)
{
    *devs = calloc(1, sizeof(u2fh_devs));
    return *devs ? U2FH_OK : U2FH_MEMORY_ERROR;
}

int u2fh_devs_discover(u2fh_devs *devs, unsigned *max_index)
{
    devs->count = 1;
    if (max_index) *max_index = 0;
    return U2FH_OK;
}

void u2fh_devs_done(u2fh_devs *devs) { free(devs); }

/* Copies the non-empty string value of "name" from a flat JSON object; 0 when it is missing. */
static int json_string(const char *json, const char *name, char *out, size_t size)
{
    char key[64];
    snprintf(key, sizeof key, "\"%s\"", name);
    const char *p = json ? strstr(json, key) : NULL;
    if (!p) return 0;
    p += strlen(key);
    while (*p == ' ') p++;
    if (*p++ != ':') return 0;
    while (*p == ' ') p++;
    if (*p++ != '"') return 0;
    const char *end = strchr(p, '"');
    if (!end || end == p || (size_t)(end - p) >= size) return 0;
    memcpy(out, p, end - p);
    out[end - p] = 0;
    return 1;
}

/* Websafe base64 without padding. */
static void b64url(const unsigned char *in, size_t len, char *out)
{
    static const char table[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
    unsigned v = 0;
    int bits = 0;
    for (size_t i = 0; i < len; i++) {
        v = (v << 8) | in[i];
        for (bits += 8; bits >= 6; bits -= 6) *out++ = table[(v >> (bits - 6)) & 63];
    }
    if (bits > 0) *out++ = table[(v << (6 - bits)) & 63];
    *out = 0;
}

/* The software key's bytes: an FNV-1a digest of the inputs, stretched to n bytes. */
static void derive(const char *a, const char *b, unsigned char *out, size_t n)
{
    uint64_t h = 1469598103934665603ULL;
    for (size_t i = 0; i < n; i++) {
        for (const char *s = a; *s; s++) h = (h ^ (unsigned char)*s) * 1099511628211ULL;
        for (const char *s = b; *s; s++) h = (h ^ (unsigned char)*s) * 1099511628211ULL;
        h = (h ^ i) * 1099511628211ULL;
        out[i] = (unsigned char)(h >> 32);
    }
}

/* response_len holds the buffer's size on the way in and the JSON's length on the way out. */
static int respond(char *response, size_t *response_len, const char *json)
{
    size_t len = strlen(json);
    if (!response || !response_len || len + 1 > *response_len) return U2FH_SIZE_ERROR;
    memcpy(response, json, len + 1);
    *response_len = len;
    return U2FH_OK;
}

int u2fh_register2(u2fh_devs *devs, const char *challenge, const char *origin, char *response, size_t *response_len, int flags)
{
    char ch[256], app[512], client[1024], client64[1400], reg64[400], out[2048];
    unsigned char reg[1 + 65 + 1 + 32 + 34 + 71];
    size_t n = 0;
    (void)devs; (void)flags;
    if (!json_string(challenge, "challenge", ch, sizeof ch) || !json_string(challenge, "appId", app, sizeof app)) return U2FH_JSON_ERROR;
    snprintf(client, sizeof client, "{\"typ\":\"navigator.id.finishEnrollment\",\"challenge\":\"%s\",\"origin\":\"%s\",\"cid_pubkey\":\"\"}", ch, origin);

    /* Registration message: 0x05, public key, key handle length, key handle, certificate, signature. */
    reg[n++] = 0x05;
    reg[n++] = 0x04;
    derive(app, "public key", reg + n, 64); n += 64;
    reg[n++] = 32;
    derive(app, "key handle", reg + n, 32); n += 32;
    reg[n++] = 0x30; reg[n++] = 32;
    derive(app, "certificate", reg + n, 32); n += 32;
    derive(client, "signature", reg + n, 71); n += 71;

    b64url(reg, n, reg64);
    b64url((const unsigned char *)client, strlen(client), client64);
    snprintf(out, sizeof out, "{\"registrationData\":\"%s\",\"clientData\":\"%s\"}", reg64, client64);
    return respond(response, response_len, out);
}

int u2fh_authenticate2(u2fh_devs *devs, const char *challenge, const char *origin, char *response, size_t *response_len, int flags)
{
    char ch[256], app[512], kh[512], client[1024], client64[1400], sig64[120], out[2048];
    unsigned char sig[1 + 4 + 71];
    (void)devs;
    if (!json_string(challenge, "challenge", ch, sizeof ch) || !json_string(challenge, "keyHandle", kh, sizeof kh) ||
        !json_string(challenge, "appId", app, sizeof app)) return U2FH_JSON_ERROR;
    snprintf(client, sizeof client, "{\"typ\":\"navigator.id.getAssertion\",\"challenge\":\"%s\",\"origin\":\"%s\",\"cid_pubkey\":\"\"}", ch, origin);

    /* Signature data: user presence, counter (big-endian), signature. */
    counter++;
    sig[0] = (flags & 1) ? 0x01 : 0x00;
    sig[1] = counter >> 24; sig[2] = counter >> 16; sig[3] = counter >> 8; sig[4] = counter;
    derive(client, kh, sig + 5, 71);

    b64url(sig, sizeof sig, sig64);
    b64url((const unsigned char *)client, strlen(client), client64);
    snprintf(out, sizeof out, "{\"signatureData\":\"%s\",\"clientData\":\"%s\",\"keyHandle\":\"%s\"}", sig64, client64, kh);
    return respond(response, response_len, out);
}
