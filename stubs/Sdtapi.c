/* Stand-in for Sdtapi.dll, the ID-card reader's SDK (a device), for machines without the reader.
 * The reader is the folder named by SDTAPI_CARD_DIR: no folder, no reader. The card on it is
 * card.txt in that folder, its nine fields one a line in ReadBaseInfos' order, with photo.bmp
 * beside it: no card.txt, no card. A read leaves the photo as photo.bmp beside this library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static int card_file(const char *name, char *path, size_t size)
{
    const char *dir = getenv("SDTAPI_CARD_DIR");
    struct stat st;
    if (dir == NULL || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
        return 0;
    snprintf(path, size, "%s/%s", dir, name);
    return 1;
}

int InitComm(int port)
{
    char path[4096];
    (void)port;
    return card_file("", path, sizeof path);
}

int Authenticate(void)
{
    char path[4096];
    return card_file("card.txt", path, sizeof path) && access(path, R_OK) == 0;
}

/* Copies a line into a caller's buffer: at most size bytes, cutting no UTF-8 character, then the
 * terminator (the marshaller gives a StringBuilder of capacity size a buffer of size + 1 bytes). */
static void put_field(char *out, int size, const char *line)
{
    int bytes = 0;
    while (line[bytes] && line[bytes] != '\n' && line[bytes] != '\r') {
        int n = 1;
        while ((line[bytes + n] & 0xC0) == 0x80)
            n++;
        if (bytes + n > size)
            break;
        bytes += n;
    }
    memcpy(out, line, bytes);
    out[bytes] = '\0';
}

static int copy_photo(const char *from)
{
    Dl_info info;
    char to[4096], buf[8192];
    size_t n;
    FILE *in, *out;
    if (!dladdr((void *)copy_photo, &info) || info.dli_fname == NULL)
        return 0;
    snprintf(to, sizeof to, "%s", info.dli_fname);
    strcpy(strrchr(to, '/') ? strrchr(to, '/') + 1 : to, "photo.bmp");
    if ((in = fopen(from, "rb")) == NULL)
        return 0;
    if ((out = fopen(to, "wb")) == NULL) {
        fclose(in);
        return 0;
    }
    while ((n = fread(buf, 1, sizeof buf, in)) > 0)
        fwrite(buf, 1, n, out);
    fclose(in);
    return fclose(out) == 0;
}

int ReadBaseInfos(char *name, char *gender, char *folk, char *birthDay, char *code,
                  char *address, char *agency, char *expireStart, char *expireEnd)
{
    char *fields[9] = { name, gender, folk, birthDay, code, address, agency, expireStart, expireEnd };
    static const int sizes[9] = { 31, 3, 10, 9, 19, 71, 31, 9, 9 };
    char path[4096], line[1024];
    int i;
    FILE *card;
    if (!card_file("card.txt", path, sizeof path) || (card = fopen(path, "r")) == NULL)
        return 0;
    for (i = 0; i < 9; i++)
        put_field(fields[i], sizes[i], fgets(line, sizeof line, card) ? line : "");
    fclose(card);
    card_file("photo.bmp", path, sizeof path);
    return copy_photo(path);
}

int CloseComm(void)
{
    return 1;
}
