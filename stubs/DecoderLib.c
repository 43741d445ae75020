/* Stand-in for the gateway's native DecoderLib.dll audio codec library.
 * Implements only PCM decode (16-bit LE copy, type 0x1002) and
 * G.711 mu-law encode (type 0x1003). Plain C, cdecl, C ABI.
 * Build: gcc -shared -fPIC -O2 -Wall -o libDecoderLib.so DecoderLib.c */
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define API __declspec(dllexport)
#else
#define API __attribute__((visibility("default")))
#endif

#define DEC_PCM   0x1002
#define DEC_G711U 0x1003
#define DEC_MAGIC 0x44454341 /* "DECA" */

typedef struct { int magic; int type; } DecHandle;

static DecHandle *as_handle(void *h, int type)
{
    DecHandle *d = (DecHandle *)h;
    return (d && d->magic == DEC_MAGIC && d->type == type) ? d : NULL;
}

API void *DEC_CreateAudio(int nDecType)
{
    DecHandle *d;
    if (nDecType != DEC_PCM && nDecType != DEC_G711U) return NULL;
    d = (DecHandle *)malloc(sizeof *d);
    if (d) { d->magic = DEC_MAGIC; d->type = nDecType; }
    return d;
}

API void DEC_Release(void *h)
{
    if (h) { ((DecHandle *)h)->magic = 0; free(h); }
}

API int DEC_DecodeAudio(void *h, int nKbps, int nHz, unsigned char *pIn,
                        int nInLen, unsigned char *pOut, int *pnOutLen)
{
    (void)nKbps; (void)nHz;
    if (!as_handle(h, DEC_PCM) || !pnOutLen || nInLen < 0 ||
        (nInLen > 0 && (!pIn || !pOut))) return -1;
    if (nInLen > 0) memmove(pOut, pIn, (size_t)nInLen);
    *pnOutLen = nInLen;
    return 0;
}

/* ITU-T G.711 mu-law, 16-bit linear input: bias 0x84, clip 32635. */
static unsigned char lin2ulaw(int s)
{
    int sign = 0, exp = 7, mant;
    if (s < 0) { sign = 0x80; s = -s; }
    if (s > 32635) s = 32635;
    s += 0x84;
    while (exp > 0 && !(s & (0x4000 >> (7 - exp)))) exp--; /* segment search */
    mant = (s >> (exp + 3)) & 0x0F;
    return (unsigned char)~(sign | (exp << 4) | mant);
}

API int DEC_EncodeAudio(void *h, unsigned char *pIn, int nInLen,
                        unsigned char *pOut, int *pnOutLen)
{
    int i, n;
    if (!as_handle(h, DEC_G711U) || !pnOutLen || nInLen < 0) return -1;
    n = nInLen / 2;
    if (n > 0 && (!pIn || !pOut)) return -1;
    for (i = 0; i < n; i++)
        pOut[i] = lin2ulaw((short)(pIn[2 * i] | (pIn[2 * i + 1] << 8)));
    *pnOutLen = n;
    return 0;
}
