/* Stand-in for the maker's convergecube library, which can't be had: only the functions the
 * code calls. The Blowfish cipher hands on to libcrypto (ECB, whole 8-byte blocks in place). */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <string.h>
#include <openssl/blowfish.h>

static BF_KEY bf_key;
static int abort_flag;

void Blowfish(const char *key)
{
    BF_set_key(&bf_key, (int)strlen(key), (const unsigned char *)key);
}

static void bf_blocks(unsigned char *data, int length, int enc)
{
    for (int i = 0; i + 8 <= length; i += 8)
        BF_ecb_encrypt(data + i, data + i, &bf_key, enc);
}

void BlowfishEncipher(unsigned char *data, int length) { bf_blocks(data, length, BF_ENCRYPT); }
void BlowfishDecipher(unsigned char *data, int length) { bf_blocks(data, length, BF_DECRYPT); }

void ConvergeAbort(int abort) { abort_flag = abort; }
