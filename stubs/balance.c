/* Stand-in for the phone's balance.dll: instead of sending the balance request for phoneNum
   to the operator, it reads the reply text from the UTF-8 file named by BSBALANCE_REPLY and
   hands it back as a NUL-terminated UTF-16LE buffer from malloc. */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>

int getBalance(const char *phoneNum, unsigned short **pstr) {
   const char *name = getenv("BSBALANCE_REPLY");
   FILE *f;
   char buf[65536], *in = buf, *out;
   size_t inLen, outLen;
   unsigned short *res;
   iconv_t cd;

   if (phoneNum == NULL || phoneNum[0] == 0 || name == NULL || (f = fopen(name, "rb")) == NULL)
      return 1;

   inLen = fread(buf, 1, sizeof(buf), f);
   fclose(f);

   outLen = inLen * 2;
   res = malloc(outLen + 2);
   out = (char *)res;

   cd = iconv_open("UTF-16LE", "UTF-8");
   if (cd == (iconv_t)-1 || iconv(cd, &in, &inLen, &out, &outLen) == (size_t)-1) {
      free(res);
      return 1;
   }
   iconv_close(cd);

   *(unsigned short *)out = 0;
   *pstr = res;
   return 0;
}
