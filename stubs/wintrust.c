/* Stand-in for Windows' WinTrust (wintrust.dll), built as libwintrust.so by stubs/build.
 * A stand-in signature is a PEM CERTIFICATE block in the file; the last block is the first
 * signer's certificate. WinVerifyTrust with StateAction 1 keeps that certificate in its state,
 * StateAction 2 frees it, and the WTHelper functions walk the state as WinTrust's do. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "utf16.h"

typedef struct { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile; void *pgKnownSubject; } WINTRUST_FILE_INFO;
typedef struct {
    uint32_t cbStruct; void *pPolicyCallbackData, *pSIPClientData; uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile; uint32_t dwStateAction; void *hWVTStateData; void *pwszURLReference; uint32_t dwProvFlags, dwUIContext; void *pSignatureSettings;
} WINTRUST_DATA;
typedef struct { uint32_t dwCertEncodingType; unsigned char *pbCertEncoded; uint32_t cbCertEncoded; void *pCertInfo, *hCertStore; } CERT_CONTEXT;
typedef struct { uint32_t cbStruct; CERT_CONTEXT *pCert; } CRYPT_PROVIDER_CERT;
typedef struct { uint32_t cbStruct; uint32_t csCertChain; CRYPT_PROVIDER_CERT *pasCertChain; } CRYPT_PROVIDER_SGNR;
typedef struct { uint32_t cbStruct; uint32_t csSigners; CRYPT_PROVIDER_SGNR *pasSigners; } CRYPT_PROVIDER_DATA;
/* Everything one verification keeps, freed by StateAction 2. */
typedef struct { CRYPT_PROVIDER_DATA provider; CRYPT_PROVIDER_SGNR signer; CRYPT_PROVIDER_CERT cert; CERT_CONTEXT context; unsigned char der[]; } STATE;

#define TRUST_E_NOSIGNATURE ((int)0x800B0100)
#define TRUST_E_PROVIDER_UNKNOWN ((int)0x800B0001)
static const char Begin[] = "-----BEGIN CERTIFICATE-----", End[] = "-----END CERTIFICATE-----";

/* Decodes base64 text (white space skipped) into out; returns the byte count. */
static size_t base64(const char *text, size_t length, unsigned char *out) {
    static const char digits[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    uint32_t bits = 0; int count = 0; size_t n = 0;
    for (size_t i = 0; i < length && text[i] != '='; i++) {
        const char *digit = text[i] ? strchr(digits, text[i]) : NULL;
        if (!digit) continue;
        bits = bits << 6 | (uint32_t)(digit - digits);
        if ((count += 6) >= 8) { count -= 8; out[n++] = (unsigned char)(bits >> count); }
    }
    return n;
}

/* Reads the file and returns a new state holding its last certificate, or NULL when it has none. */
static STATE *last_certificate(const char *path) {
    FILE *file = fopen(path, "rb");
    if (!file) return NULL;
    fseek(file, 0, SEEK_END); long size = ftell(file); rewind(file);
    char *text = malloc((size_t)size + 1);
    size_t read = fread(text, 1, (size_t)size, file); fclose(file); text[read] = 0;
    char *begin = NULL, *end = NULL;
    for (char *at = text; (at = memmem(at, read - (size_t)(at - text), Begin, sizeof Begin - 1)); at++) begin = at;
    if (begin) end = memmem(begin, read - (size_t)(begin - text), End, sizeof End - 1);
    STATE *state = NULL;
    if (end) {
        begin += sizeof Begin - 1;
        state = calloc(1, sizeof(STATE) + (size_t)(end - begin));
        state->context = (CERT_CONTEXT){ 1, state->der, (uint32_t)base64(begin, (size_t)(end - begin), state->der), NULL, NULL };
        state->cert = (CRYPT_PROVIDER_CERT){ sizeof(CRYPT_PROVIDER_CERT), &state->context };
        state->signer = (CRYPT_PROVIDER_SGNR){ sizeof(CRYPT_PROVIDER_SGNR), 1, &state->cert };
        state->provider = (CRYPT_PROVIDER_DATA){ sizeof(CRYPT_PROVIDER_DATA), 1, &state->signer };
    }
    free(text);
    return state;
}

int WinVerifyTrust(void *window, void *action, WINTRUST_DATA *data) {
    (void)window; (void)action;
    if (data->dwStateAction == 2) { free(data->hWVTStateData); data->hWVTStateData = NULL; return 0; }
    if (data->dwUnionChoice != 1 || !data->pFile) return TRUST_E_PROVIDER_UNKNOWN;
    char path[4096];
    utf16_to_utf8(data->pFile->pcwszFilePath, path, sizeof path);
    STATE *state = last_certificate(path);
    if (!state) return TRUST_E_NOSIGNATURE;
    if (data->dwStateAction == 1) data->hWVTStateData = state; else free(state);
    return 0;
}

CRYPT_PROVIDER_DATA *WTHelperProvDataFromStateData(void *state) { return state ? &((STATE *)state)->provider : NULL; }

CRYPT_PROVIDER_SGNR *WTHelperGetProvSignerFromChain(CRYPT_PROVIDER_DATA *data, uint32_t signer, int counterSigner, uint32_t index) {
    (void)index;
    return data && !counterSigner && signer < data->csSigners ? &data->pasSigners[signer] : NULL;
}

CRYPT_PROVIDER_CERT *WTHelperGetProvCertFromChain(CRYPT_PROVIDER_SGNR *signer, uint32_t index) {
    return signer && index < signer->csCertChain ? &signer->pasCertChain[index] : NULL;
}
