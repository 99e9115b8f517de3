/*
 * Stand-in for Windows' shell32.dll SHGetKnownFolderPath, so that DortaVia.exe can
 * find its folders under Mono on Linux. Not part of the product: DortaVia.exe.config
 * maps shell32.dll here only where the OS is not Windows.
 *
 * Each known folder the program asks for is a folder under one root, named by the
 * environment variable DORTAVIA_KNOWN_FOLDER_ROOT. The path is returned as UTF-16
 * in memory from malloc, which Mono's Marshal.FreeCoTaskMem frees. An unknown id
 * fails with E_INVALIDARG, a missing or relative root with E_FAIL, as Windows does
 * for an id without a path.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define E_INVALIDARG ((int32_t)0x80070057)

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid;

static const struct { const char *id; const char *folder; } known[] = {
    { "62AB5D82-FDC1-4DC3-A9DD-070D1D495D97", "ProgramData" },
    { "905E63B6-C1BF-494E-B29C-65B732D3D21A", "Program Files" },
    { "7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E", "Program Files (x86)" },
    { "5E6C858F-0E22-4760-9AFE-EA3317B67173", "Users/user" },
    { "F1B32785-6FBA-4FCF-9D55-7B8E7F157091", "Users/user/AppData/Local" },
    { "3EB685DB-65F9-4CF6-A03A-E3EF65729F3D", "Users/user/AppData/Roaming" },
};

int32_t SHGetKnownFolderPath(const guid *id, uint32_t flags, void *token, uint16_t **path)
{
    char text[37], full[4096];
    const char *folder = NULL, *root = getenv("DORTAVIA_KNOWN_FOLDER_ROOT");
    size_t i;
    (void)flags; (void)token;
    if (path == NULL || id == NULL) return E_INVALIDARG;
    *path = NULL;
    snprintf(text, sizeof text, "%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X",
        id->data1, id->data2, id->data3, id->data4[0], id->data4[1], id->data4[2],
        id->data4[3], id->data4[4], id->data4[5], id->data4[6], id->data4[7]);
    for (i = 0; i < sizeof known / sizeof known[0]; i++)
        if (strcmp(text, known[i].id) == 0) folder = known[i].folder;
    if (folder == NULL) return E_INVALIDARG;
    if (root == NULL || root[0] != '/') return E_FAIL;
    if ((size_t)snprintf(full, sizeof full, "%s/%s", root, folder) >= sizeof full) return E_FAIL;

    size_t in_left = strlen(full), out_size = (in_left + 1) * 4, out_left = out_size;
    char *in = full, *out, *result = malloc(out_size);
    iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
    if (result == NULL || convert == (iconv_t)-1) { free(result); return E_OUTOFMEMORY; }
    out = result;
    size_t converted = iconv(convert, &in, &in_left, &out, &out_left);
    iconv_close(convert);
    if (converted == (size_t)-1 || out_left < 2) { free(result); return E_FAIL; }
    out[0] = out[1] = 0;
    *path = (uint16_t *)result;
    return S_OK;
}
