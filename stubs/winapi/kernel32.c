/* Stand-in for the Windows API (kernel32.dll), for running on Linux: the user's nation
 * is the territory of the process locale (LC_ALL, else LANG: ja_JP.UTF-8 gives JP).
 * Built as kernel32.dll.so by winapi.targets. */
#include <ctype.h>
#include <stdlib.h>
#include <string.h>

#define GEOCLASS_NATION 16
#define GEO_ISO2 4

/* the geo id is the territory's two letters packed into an int, -1 when the locale names none */
int GetUserGeoID(int geoClass)
{
    const char *locale = getenv("LC_ALL");
    if (locale == NULL || *locale == '\0') {
        locale = getenv("LANG");
    }
    const char *territory = locale == NULL ? NULL : strchr(locale, '_');
    if (geoClass != GEOCLASS_NATION || territory == NULL
        || !isalpha((unsigned char)territory[1]) || !isalpha((unsigned char)territory[2])) {
        return -1;
    }
    return toupper((unsigned char)territory[1]) << 8 | toupper((unsigned char)territory[2]);
}

/* writes the two letters and a terminating zero; 0 on failure, as Windows does */
int GetGeoInfo(int geoId, int geoType, char *data, int cchData, int langId)
{
    (void)langId;
    if (geoType != GEO_ISO2 || geoId <= 0 || cchData < 3) {
        return 0;
    }
    data[0] = (char)(geoId >> 8);
    data[1] = (char)(geoId & 0xff);
    data[2] = '\0';
    return 3;
}
