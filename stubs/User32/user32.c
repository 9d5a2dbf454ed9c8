/* Stand-in for the editor's window (see README): User32.dll's SendMessage, mapped for Mono by
   PWSHHelpCtrl.dll.config. Each message is written as one line "window message wParam text" to
   standard output, or appended to the file that PWSHHELP_WINDOW_LOG names; a line break or a
   backslash in the text is written as \n, \r or \\. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

unsigned int SendMessage(unsigned int window, unsigned int message, intptr_t wparam, const char *text)
{
    const char *log = getenv("PWSHHELP_WINDOW_LOG");
    FILE *out = log ? fopen(log, "a") : stdout;
    if (out == NULL)
        return 0;
    flockfile(out);
    fprintf(out, "%u %u %ld ", window, message, (long)wparam);
    for (; text != NULL && *text != '\0'; text++)
    {
        if (*text == '\n')
            fputs("\\n", out);
        else if (*text == '\r')
            fputs("\\r", out);
        else if (*text == '\\')
            fputs("\\\\", out);
        else
            fputc(*text, out);
    }
    fputc('\n', out);
    fflush(out);
    funlockfile(out);
    if (out != stdout)
        fclose(out);
    return 1;
}
