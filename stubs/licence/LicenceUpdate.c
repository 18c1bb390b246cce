/*
 * Náhrada (stand-in) nativní knihovny výrobce LicenceUpdate.dll (licence evsalix, Windows)
 * pouze pro běh testů na Linuxu. Vždy odmítá: licence neexistuje.
 * AktualizaceLicence vrací rluLicNotExists (3) bez ohledu na vstup; žádný klíč, nastavení
 * ani datum nezpůsobí platný výsledek.
 * Překlad: gcc -shared -fPIC -o LicenceUpdate.dll LicenceUpdate.c
 */
#include <uchar.h>

unsigned char AktualizaceLicence(const char16_t *aLicSoubor, const char16_t *aAppKey,
                                 const char16_t *aAppKey2, const char16_t *aLicKey,
                                 const char16_t *aVerze, const char16_t *aOrganizace,
                                 const char16_t *aICO, const char16_t *aSoubor2IfSaveErr)
{
    (void)aLicSoubor; (void)aAppKey; (void)aAppKey2; (void)aLicKey;
    (void)aVerze; (void)aOrganizace; (void)aICO; (void)aSoubor2IfSaveErr;
    return 3; /* TResultLicUpd.rluLicNotExists */
}
