/*
 * STAND-IN for Windows' WinINet cookie store (wininet.dll), which can't be had off Windows. It
 * exports InternetSetCookie as TokenClientSucceededResultExtensions calls it (CharSet.Auto hands
 * UTF-8 strings off Windows) and stores the cookie for the URL's host and path in a plain text
 * file, one "host<TAB>path<TAB>name=value" line per cookie, replacing a cookie of the same name
 * for the same host and path. The file is $WININET_COOKIE_FILE, else wininet-cookies.txt in the working folder.
 * stubs/native.targets compiles it with cc into the test and example output folders as
 * wininet.dll (not on Windows).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int InternetSetCookie(const char *url, const char *name, const char *data)
{
    const char *path = getenv("WININET_COOKIE_FILE");
    char cookie[4096], temp[4096], line[8192], key[4096];
    if (!path || !*path) path = "wininet-cookies.txt";
    if (!url || !data) return 0;

    /* Without a name the name=value pair at the start of data is the cookie. */
    if (name) snprintf(cookie, sizeof cookie, "%s=%s", name, data);
    else snprintf(cookie, sizeof cookie, "%s", data);
    /* The cookie belongs to the URL's host, under the URL's path up to its last slash. */
    const char *host = strstr(url, "://");
    host = host ? host + 3 : url;
    int hostlen = (int)strcspn(host, ":/?#");
    const char *urlpath = host + strcspn(host, "/?#");
    int pathlen = (int)strcspn(urlpath, "?#");
    while (pathlen > 0 && urlpath[pathlen - 1] != '/') pathlen--;
    if (pathlen == 0) urlpath = "/", pathlen = 1;
    snprintf(key, sizeof key, "%.*s\t%.*s\t%.*s=", hostlen, host, pathlen, urlpath, (int)strcspn(cookie, "="), cookie);

    snprintf(temp, sizeof temp, "%s.tmp", path);
    FILE *out = fopen(temp, "w");
    if (!out) return 0;
    FILE *in = fopen(path, "r");
    if (in) {
        while (fgets(line, sizeof line, in))
            if (strncmp(line, key, strlen(key)) != 0) fputs(line, out);
        fclose(in);
    }
    fprintf(out, "%.*s\t%.*s\t%s\n", hostlen, host, pathlen, urlpath, cookie);
    if (fclose(out) != 0 || rename(temp, path) != 0) return 0;
    return 1;
}
