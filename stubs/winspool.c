/* Stand-in for the Windows print spooler (winspool.drv) and the printer behind it.
   Exports the seven functions RawPrinterHelper imports; each print job's bytes are
   appended to the file named by WINSPOOL_OUT (default: printer.out in the working folder).
   Any printer name is taken. */
#include <stdio.h>
#include <stdlib.h>

int OpenPrinterW(const void *name, FILE **printer, void *defaults)
{
    const char *path = getenv("WINSPOOL_OUT");
    *printer = fopen(path && *path ? path : "printer.out", "ab");
    return *printer != NULL;
}

int StartDocPrinterW(FILE *printer, int level, void *docInfo) { return 1; }
int StartPagePrinter(FILE *printer) { return 1; }
int EndPagePrinter(FILE *printer) { return 1; }
int EndDocPrinter(FILE *printer) { return fflush(printer) == 0; }

int WritePrinter(FILE *printer, const void *bytes, int count, int *written)
{
    *written = (int)fwrite(bytes, 1, count, printer);
    return *written == count;
}

int ClosePrinter(FILE *printer) { return fclose(printer) == 0; }
