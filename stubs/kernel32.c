/* Stand-in for kernel32.dll's GetLocaleInfo, which Mono can't give: loaded with LD_PRELOAD,
 * it answers LOCALE_SENGCOUNTRY for the user's locale with the English name of its country
 * from the C library's locale data ("Japan" for ja_JP). Like the original it returns the
 * needed size, terminator included, when the buffer length is 0, and 0 when there is none. */
#define _GNU_SOURCE
#include <langinfo.h>
#include <locale.h>
#include <stdint.h>

int GetLocaleInfo(uint32_t locale, uint32_t type, uint16_t *data, int size)
{
	locale_t user = newlocale(LC_ALL_MASK, "", (locale_t)0);
	if (user == (locale_t)0)
		return 0;
	const char *country = nl_langinfo_l(_NL_IDENTIFICATION_TERRITORY, user);
	int length = 0;
	while (country[length] != '\0')
		length++;
	if (length == 0 || (size > 0 && size <= length)) {
		freelocale(user);
		return 0;
	}
	for (int i = 0; size > 0 && i <= length; i++)
		data[i] = (unsigned char)country[i];
	freelocale(user);
	return length + 1;
}
