/* placeholder, replaced */
unsigned char AktualizaceLicence(const void *a, const void *b, const void *c, const void *d, const void *e, const void *f, const void *g, const void *h) { return 3; }
