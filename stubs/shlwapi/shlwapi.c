/*
 * Stand-in for the one Windows shell function the program uses from shlwapi.dll: StrCmpLogicalW,
 * the file-name comparison that orders runs of digits by their numeric value ("2.jpg" before
 * "10.jpg") and the rest without regard to case. It is not part of the product: NaturalNameComparer
 * (src/Datamodel.cs) P/Invokes "shlwapi.dll", and under Mono that name loads this library
 * (libshlwapi.dll.so beside Printer.exe). Strings are UTF-16, as the Windows API uses them.
 * Built by src/Printer.csproj: gcc -shared -fPIC shlwapi.c -o libshlwapi.dll.so
 */
#include <stdint.h>
#include <wctype.h>

typedef uint16_t WCHAR;

static int is_digit(WCHAR c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const WCHAR *a, const WCHAR *b)
{
    while (*a && *b) {
        if (is_digit(*a) && is_digit(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const WCHAR *ea = a, *eb = b;
            while (is_digit(*ea)) ea++;
            while (is_digit(*eb)) eb++;
            if (ea - a != eb - b) return ea - a < eb - b ? -1 : 1;   /* fewer digits, smaller number */
            for (; a < ea; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wint_t ca = towlower(*a), cb = towlower(*b);
        if (ca != cb) return ca < cb ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : (*b ? -1 : 0);
}
