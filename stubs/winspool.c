/*
 * Stand-in for the Windows print spooler (winspool.drv) under Mono, built by the project's build
 * as libwinspool.drv.so beside the program. Exports only what WindowsPrinterService calls.
 * Each printer is a folder under $NEXUS_SPOOL_DIR (default /tmp/nexus-spool); each document
 * printed to it is written there as raw bytes, one .prn file per document. The file "default"
 * in the spool folder, when present, names the default printer.
 */
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct {
    char *server, *name, *share, *port, *driver, *comment, *location;
    void *devmode;
    char *sepfile, *processor, *datatype, *parameters;
    void *security;
    unsigned attributes, priority, default_priority, start_time, until_time, status, jobs, average_ppm;
} PRINTER_INFO_2;

typedef struct { char *doc_name, *output_file, *datatype; } DOC_INFO_1;

typedef struct { char folder[4096]; FILE *document; } PRINTER;

static const char *spool(void) {
    const char *dir = getenv("NEXUS_SPOOL_DIR");
    return dir && *dir ? dir : "/tmp/nexus-spool";
}

static int printer_folder(const char *name, char *folder) {
    struct stat info;
    if (!name || !*name || strchr(name, '/')) return 0;
    snprintf(folder, 4096, "%s/%s", spool(), name);
    return stat(folder, &info) == 0 && S_ISDIR(info.st_mode);
}

int EnumPrintersA(unsigned flags, char *name, unsigned level, unsigned char *buffer, unsigned size, unsigned *needed, unsigned *returned) {
    char folder[4096];
    unsigned count = 0, strings = 0;
    struct dirent *entry;
    DIR *dir = opendir(spool());
    *needed = 0;
    *returned = 0;
    if (!dir) return 1;
    while ((entry = readdir(dir)))
        if (entry->d_name[0] != '.' && printer_folder(entry->d_name, folder)) {
            count++;
            strings += strlen(entry->d_name) + 1 + strlen(folder) + 1;
        }
    *needed = count * sizeof(PRINTER_INFO_2) + strings;
    if (size < *needed) { closedir(dir); errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(buffer, 0, *needed);
    PRINTER_INFO_2 *info = (PRINTER_INFO_2 *)buffer;
    char *text = (char *)(buffer + count * sizeof(PRINTER_INFO_2));
    rewinddir(dir);
    while ((entry = readdir(dir)) && *returned < count)
        if (entry->d_name[0] != '.' && printer_folder(entry->d_name, folder)) {
            PRINTER_INFO_2 *printer = &info[(*returned)++];
            printer->name = strcpy(text, entry->d_name);
            text += strlen(text) + 1;
            printer->port = strcpy(text, folder);
            text += strlen(text) + 1;
        }
    closedir(dir);
    return 1;
}

int GetDefaultPrinterA(char *buffer, unsigned *size) {
    char path[4096], name[1024] = "";
    snprintf(path, sizeof path, "%s/default", spool());
    FILE *file = fopen(path, "r");
    if (!file || !fgets(name, sizeof name, file)) { if (file) fclose(file); errno = ERROR_FILE_NOT_FOUND; return 0; }
    fclose(file);
    name[strcspn(name, "\r\n")] = 0;
    if (!buffer || *size < strlen(name) + 1) { *size = strlen(name) + 1; errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    strcpy(buffer, name);
    return 1;
}

int OpenPrinterA(char *name, PRINTER **handle, void *defaults) {
    char folder[4096];
    if (!printer_folder(name, folder)) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    *handle = calloc(1, sizeof(PRINTER));
    strcpy((*handle)->folder, folder);
    return 1;
}

int StartDocPrinterA(PRINTER *handle, unsigned level, DOC_INFO_1 *document) {
    static int job;
    char path[4200];
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    snprintf(path, sizeof path, "%s/%ld%09ld-%d-%d.prn", handle->folder, (long)now.tv_sec, now.tv_nsec, (int)getpid(), ++job);
    handle->document = fopen(path, "wb");
    return handle->document ? job : 0;
}

int StartPagePrinter(PRINTER *handle) { return 1; }

int WritePrinter(PRINTER *handle, void *data, unsigned count, unsigned *written) {
    *written = handle->document ? fwrite(data, 1, count, handle->document) : 0;
    return *written == count;
}

int EndPagePrinter(PRINTER *handle) { return 1; }

int EndDocPrinter(PRINTER *handle) {
    int ok = handle->document && fclose(handle->document) == 0;
    handle->document = NULL;
    return ok;
}

int ClosePrinter(PRINTER *handle) { free(handle); return 1; }
