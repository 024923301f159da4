/*
 * Stand-in for wintrust.dll's WinVerifyTrust, for Mono on Linux. It reads the file path from the
 * WINTRUST_DATA and WINTRUST_FILE_INFO that the library marshals and answers from the file alone:
 * TRUST_E_SUBJECT_FORM_UNKNOWN for a file that is not a PE image, TRUST_E_NOSIGNATURE for a PE
 * image without a certificate table, and success for one that carries an embedded signature.
 * It checks no certificate chain, no signature bytes and no revocation.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define SUCCESS 0u
#define SUBJECT_FORM_UNKNOWN 0x800B0003u
#define FILE_NOT_SIGNED 0x800B0100u
#define SIGNATURE_OR_FILE_CORRUPT 0x80096010u

typedef struct {
    uint32_t structSize;
    void *filePath;
    void *file;
    void *knownSubject;
} WinTrustFileInfo;

typedef struct {
    uint32_t structSize;
    void *policyCallbackData;
    void *sipClientData;
    uint32_t uiChoice;
    uint32_t revocationChecks;
    uint32_t unionChoice;
    WinTrustFileInfo *fileInfo;
    uint32_t stateAction;
    void *stateData;
    void *urlReference;
    uint32_t provFlags;
    uint32_t uiContext;
} WinTrustData;

/* The path comes as UTF-16 on Windows and as a narrow string under Mono on Linux. */
static void read_path(const uint8_t *raw, char *path, size_t size)
{
    int wide = raw[0] && !raw[1];
    size_t i = 0;
    for (; i < size - 1; i++) {
        uint8_t c = wide ? raw[2 * i] : raw[i];
        if (!c) {
            break;
        }
        path[i] = (char)c;
    }
    path[i] = 0;
}

static uint32_t read32(const uint8_t *p)
{
    return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24);
}

uint32_t WinVerifyTrust(void *window, const void *action, const WinTrustData *data)
{
    char path[4096];
    uint8_t header[1024];
    if (!data || !data->fileInfo || !data->fileInfo->filePath) {
        return SUBJECT_FORM_UNKNOWN;
    }
    read_path(data->fileInfo->filePath, path, sizeof(path));

    FILE *file = fopen(path, "rb");
    if (!file) {
        return SUBJECT_FORM_UNKNOWN;
    }
    size_t length = fread(header, 1, sizeof(header), file);
    fseek(file, 0, SEEK_END);
    long fileSize = ftell(file);
    fclose(file);

    if (length < 0x40 || header[0] != 'M' || header[1] != 'Z') {
        return SUBJECT_FORM_UNKNOWN;
    }
    uint32_t pe = read32(header + 0x3C);
    if (pe > length - 24 || memcmp(header + pe, "PE\0\0", 4) != 0) {
        return SUBJECT_FORM_UNKNOWN;
    }
    /* Optional header after the 4-byte signature and 20-byte COFF header; the certificate table
     * is data directory 4, at 128 (PE32) or 144 (PE32+) bytes into it. */
    uint32_t optional = pe + 24;
    uint16_t magic = header[optional] | (header[optional + 1] << 8);
    uint32_t directory = optional + (magic == 0x20b ? 144 : 128);
    if ((magic != 0x10b && magic != 0x20b) || directory + 8 > length) {
        return SUBJECT_FORM_UNKNOWN;
    }
    uint32_t offset = read32(header + directory);
    uint32_t size = read32(header + directory + 4);
    if (!offset || !size) {
        return FILE_NOT_SIGNED;
    }
    return (long)offset + size <= fileSize ? SUCCESS : SIGNATURE_OR_FILE_CORRUPT;
}
