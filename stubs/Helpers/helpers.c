/* Stand-in for Helpers.DLL's GetServiceAccount: instead of asking the service control manager, reads the
   file named by SP_SERVICE_ACCOUNTS (lines "ServiceName=Account") and answers the account a service runs as.
   Strings are UTF-16 (uint16_t, as wchar_t is 32-bit here). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Compares a UTF-16 string with an ASCII/UTF-8 byte range, ignoring ASCII case. */
static int same_name(const uint16_t *w, const char *s, size_t n)
{
    size_t i = 0;
    for (; i < n && w[i]; i++)
    {
        unsigned a = w[i], b = (unsigned char)s[i];
        if (a < 128 && a >= 'A' && a <= 'Z') a += 32;
        if (b >= 'A' && b <= 'Z') b += 32;
        if (a != b) return 0;
    }
    return i == n && w[i] == 0;
}

static uint16_t *copy_utf16(const uint16_t *s)
{
    size_t n = 0;
    uint16_t *out;
    while (s[n])
        n++;
    if ((out = malloc((n + 1) * sizeof *out)))
        memcpy(out, s, (n + 1) * sizeof *out);
    return out;
}

/* Returns 1 and stores a malloc'ed UTF-16 copy of the account in *account; returns 0 when the file or the service
   is missing. Mono passes the caller's string in place (not a copy) and frees *account with free() after the call,
   so *account is always replaced by a malloc'ed string: on failure a copy of the string passed in. */
int GetServiceAccount(const uint16_t *name, uint16_t **account)
{
    const char *path = getenv("SP_SERVICE_ACCOUNTS");
    FILE *f = name && account && path ? fopen(path, "r") : NULL;
    char line[1024];
    uint16_t *out = NULL;
    while (f && !out && fgets(line, sizeof line, f))
    {
        char *eq = strchr(line, '=');
        size_t n, i;
        if (!eq || !same_name(name, line, (size_t)(eq - line)))
            continue;
        n = strcspn(eq + 1, "\r\n");
        if ((out = malloc((n + 1) * sizeof *out)))
        {
            for (i = 0; i < n; i++)
                out[i] = (unsigned char)eq[1 + i];
            out[n] = 0;
        }
    }
    if (f)
        fclose(f);
    if (!account)
        return 0;
    *account = out ? out : *account ? copy_utf16(*account) : NULL;
    return out != NULL;
}
