/*
 * Stand-in for AviEncrypt.dll, the licence digest decoder that 004_LicenseRegister calls through
 * EncryptWrapper. The real decoder is not available here, so this stand-in always refuses:
 * initialisation answers, but no digest is ever decoded and no permission is ever granted.
 * Return values are ENUM_FENSAVAN_STATUS codes.
 */
#define FENSAVAN_STATUS_SUCCESS 0
#define FENSAVAN_STATUS_FAILED 1
#define FENSAVAN_STATUS_NO_LICENSE_DATA 9
#define FENSAVAN_STATUS_NO_PERMISSON_DATA 10

int FensaVan_Init(void) { return FENSAVAN_STATUS_SUCCESS; }

int FensaVan_DeInit(void) { return FENSAVAN_STATUS_SUCCESS; }

/* The digest cannot be decoded without the licence key: szResult is left untouched. */
int FensaVan_DecodeDigest(void *pstDigestInfo) { (void)pstDigestInfo; return FENSAVAN_STATUS_FAILED; }

int FensaVan_CheckDigestInfo(const char *strDigest, const char *strData) { (void)strDigest; (void)strData; return FENSAVAN_STATUS_FAILED; }

int FensaVan_CheckRecognizePermission(const void *strProfilePath) { (void)strProfilePath; return FENSAVAN_STATUS_NO_PERMISSON_DATA; }

int FensaVan_CheckKeyPermission(const void *strKey) { (void)strKey; return FENSAVAN_STATUS_NO_PERMISSON_DATA; }

int FensaVan_CheckProfilePermissionOfAP(const void *strProfilePath, unsigned int uiAP) { (void)strProfilePath; (void)uiAP; return FENSAVAN_STATUS_NO_PERMISSON_DATA; }

int FensaVan_CheckLicenseInfo(const void *strApplactionName) { (void)strApplactionName; return FENSAVAN_STATUS_NO_LICENSE_DATA; }
