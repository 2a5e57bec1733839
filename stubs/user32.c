/* A plain stand-in for Windows' user32.dll, which these machines lack: only the three calls that
   Core declares. The build compiles it to libuser32.so beside CursorShop.exe, where Mono finds it. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* A new non-zero handle when the file opens and starts as a cursor file does, else 0.
   .cur: reserved 0, type 2, at least one image; .ani: "RIFF", a size, "ACON". */
void *LoadCursorFromFile(const uint16_t *fileName)
{
    size_t units = 0;
    while (fileName[units]) units++;
    char path[4096] = { 0 };
    char *in = (char *)fileName, *out = path;
    size_t inLeft = units * 2, outLeft = sizeof path - 1;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t done = iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    if (done == (size_t)-1) return 0;
    unsigned char h[12] = { 0 };
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t n = fread(h, 1, sizeof h, f);
    fclose(f);
    int cur = n >= 6 && h[0] == 0 && h[1] == 0 && h[2] == 2 && h[3] == 0 && (h[4] || h[5]);
    int ani = n >= 12 && !memcmp(h, "RIFF", 4) && !memcmp(h + 8, "ACON", 4);
    return cur || ani ? malloc(1) : 0;
}

int DestroyCursor(void *hCursor)
{
    free(hCursor);
    return 1;
}

/* No pointers are shown here to reload: true for SPI_SETCURSORS (0x0057), false for any other action. */
int SystemParametersInfo(unsigned uiAction, unsigned uiParam, void *pvParam, unsigned fWinIni)
{
    return uiAction == 0x0057;
}
