/*
 * Stand-in for Windows' Crypt32.dll on Linux: the functions that SignedCmsHelper calls, and only
 * those, written over OpenSSL. Mono loads it for "Crypt32.dll" as libCrypt32.so and for
 * "crypt32.dll" as libcrypt32.so, a link to the same file. It decodes a CMS message for real,
 * hands a signed message's content to the stream callback and checks one signer's signature
 * over that content. A failure returns FALSE or NULL with a Crypt32 error code in errno, which
 * Mono gives to Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/cms.h>
#include <openssl/err.h>
#include <openssl/x509.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef unsigned char BYTE;

#define TRUE 1
#define FALSE 0

#define ERROR_MORE_DATA 234
#define E_INVALIDARG ((int)0x80070057)
#define E_OUTOFMEMORY ((int)0x8007000E)
#define NTE_BAD_SIGNATURE ((int)0x80090006)
#define CRYPT_E_INVALID_MSG_TYPE ((int)0x80091004)
#define CRYPT_E_INVALID_INDEX ((int)0x80091008)
#define CRYPT_E_STREAM_MSG_NOT_READY ((int)0x80091010)
#define CRYPT_E_NOT_FOUND ((int)0x80092004)
#define CRYPT_E_ASN1_BADTAG ((int)0x8009310B)

#define CMSG_TYPE_PARAM 1
#define CMSG_SIGNER_COUNT_PARAM 5
#define CMSG_SIGNER_CERT_INFO_PARAM 7
#define CMSG_CTRL_VERIFY_SIGNATURE_EX 19
#define CMSG_VERIFY_SIGNER_CERT 2
#define CERT_STORE_PROV_MSG 1

typedef BOOL (*PFN_CMSG_STREAM_OUTPUT)(const void *pvArg, BYTE *pbData, DWORD cbData, BOOL fFinal);

typedef struct {
    DWORD cbContent;
    PFN_CMSG_STREAM_OUTPUT pfnStreamOutput;
    void *pvArg;
} CMSG_STREAM_INFO;

typedef struct { DWORD cbData; BYTE *pbData; } CRYPT_DATA_BLOB;
typedef struct { DWORD cbData; BYTE *pbData; DWORD cUnusedBits; } CRYPT_BIT_BLOB;
typedef struct { char *pszObjId; CRYPT_DATA_BLOB Parameters; } CRYPT_ALGORITHM_IDENTIFIER;
typedef struct { DWORD dwLowDateTime; DWORD dwHighDateTime; } FILETIME;

/* Laid out as Crypt32's; a signer's id fills SerialNumber and Issuer only. */
typedef struct {
    DWORD dwVersion;
    CRYPT_DATA_BLOB SerialNumber;   /* the serial's bytes, least significant first */
    CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
    CRYPT_DATA_BLOB Issuer;         /* the DER encoding of the issuer's name */
    FILETIME NotBefore;
    FILETIME NotAfter;
    CRYPT_DATA_BLOB Subject;
    CRYPT_ALGORITHM_IDENTIFIER SubjectPublicKeyAlgorithm;
    CRYPT_BIT_BLOB SubjectPublicKey;
    CRYPT_BIT_BLOB IssuerUniqueId;
    CRYPT_BIT_BLOB SubjectUniqueId;
    DWORD cExtension;
    void *rgExtension;
} CERT_INFO;

/* Crypt32's CERT_CONTEXT, followed by the OpenSSL certificate behind it. */
typedef struct {
    DWORD dwCertEncodingType;
    BYTE *pbCertEncoded;
    DWORD cbCertEncoded;
    CERT_INFO *pCertInfo;
    void *hCertStore;
    X509 *certificate;
} CERT_CONTEXT;

typedef struct {
    DWORD cbSize;
    uintptr_t hCryptProv;
    DWORD dwSignerIndex;
    DWORD dwSignerType;
    void *pvSigner;
} CMSG_CTRL_VERIFY_SIGNATURE_EX_PARA;

/* A message being decoded: the bytes given so far, and the decoded message after the last. */
typedef struct {
    CMSG_STREAM_INFO stream;
    BYTE *data;
    size_t length;
    size_t capacity;
    CMS_ContentInfo *cms;
} MESSAGE;

typedef struct {
    STACK_OF(X509) *certificates;
} STORE;

static BOOL fail(int code)
{
    ERR_clear_error();
    errno = code;
    return FALSE;
}

static void *fail_null(int code)
{
    fail(code);
    return NULL;
}

/* The size-then-fill protocol: no buffer asks for the size, a short one fails with it. */
static BOOL has_room(const void *pvData, DWORD *pcbData, DWORD size)
{
    DWORD given = *pcbData;
    *pcbData = size;
    if (pvData == NULL)
        return TRUE;
    return given < size ? fail(ERROR_MORE_DATA) : TRUE;
}

static BOOL give_dword(void *pvData, DWORD *pcbData, DWORD value)
{
    if (!has_room(pvData, pcbData, sizeof value))
        return FALSE;
    if (pvData != NULL)
        memcpy(pvData, &value, sizeof value);
    return TRUE;
}

/* Copies a serial number's bytes into out, least significant first, as Crypt32 orders them. */
static int serial_bytes(const ASN1_INTEGER *serial, BYTE *out)
{
    int length = ASN1_STRING_length(serial);
    const BYTE *bytes = ASN1_STRING_get0_data(serial);
    for (int i = 0; out != NULL && i < length; i++)
        out[i] = bytes[length - 1 - i];
    return length;
}

static CMS_SignerInfo *signer_at(const MESSAGE *message, DWORD index, int *error)
{
    STACK_OF(CMS_SignerInfo) *signers = CMS_get0_SignerInfos(message->cms);
    if (signers == NULL) {
        *error = CRYPT_E_INVALID_MSG_TYPE;
        return NULL;
    }
    if (index >= (DWORD)sk_CMS_SignerInfo_num(signers)) {
        *error = CRYPT_E_INVALID_INDEX;
        return NULL;
    }
    return sk_CMS_SignerInfo_value(signers, (int)index);
}

void *CryptMsgOpenToDecode(DWORD dwMsgEncodingType, DWORD dwFlags, DWORD dwMsgType, void *hCryptProv,
                           void *pRecipientInfo, const CMSG_STREAM_INFO *pStreamInfo)
{
    MESSAGE *message = calloc(1, sizeof *message);
    if (message == NULL)
        return fail_null(E_OUTOFMEMORY);
    /* The caller's structure lives only for this call, so it is copied. */
    if (pStreamInfo != NULL)
        message->stream = *pStreamInfo;
    return message;
}

BOOL CryptMsgUpdate(void *hCryptMsg, const BYTE *pbData, DWORD cbData, BOOL fFinal)
{
    MESSAGE *message = hCryptMsg;
    if (message == NULL || message->cms != NULL)
        return fail(E_INVALIDARG);

    if (message->length + cbData > message->capacity) {
        size_t capacity = (message->length + cbData) * 2;
        BYTE *data = realloc(message->data, capacity);
        if (data == NULL)
            return fail(E_OUTOFMEMORY);
        message->data = data;
        message->capacity = capacity;
    }
    memcpy(message->data + message->length, pbData, cbData);
    message->length += cbData;
    if (!fFinal)
        return TRUE;

    const BYTE *next = message->data;
    message->cms = d2i_CMS_ContentInfo(NULL, &next, (long)message->length);
    if (message->cms == NULL)
        return fail(CRYPT_E_ASN1_BADTAG);

    int type = OBJ_obj2nid(CMS_get0_type(message->cms));
    ASN1_OCTET_STRING **content = CMS_get0_content(message->cms);
    if (message->stream.pfnStreamOutput != NULL && (type == NID_pkcs7_signed || type == NID_pkcs7_data) &&
        content != NULL && *content != NULL) {
        return message->stream.pfnStreamOutput(message->stream.pvArg, (*content)->data,
                                               (DWORD)(*content)->length, TRUE);
    }
    return TRUE;
}

BOOL CryptMsgGetParam(void *hCryptMsg, DWORD dwParamType, DWORD dwIndex, void *pvData, DWORD *pcbData)
{
    const MESSAGE *message = hCryptMsg;
    if (message == NULL || pcbData == NULL)
        return fail(E_INVALIDARG);
    if (message->cms == NULL)
        return fail(CRYPT_E_STREAM_MSG_NOT_READY);

    switch (dwParamType) {
    case CMSG_TYPE_PARAM:
        switch (OBJ_obj2nid(CMS_get0_type(message->cms))) {
        case NID_pkcs7_data: return give_dword(pvData, pcbData, 1);
        case NID_pkcs7_signed: return give_dword(pvData, pcbData, 2);
        case NID_pkcs7_enveloped: return give_dword(pvData, pcbData, 3);
        case NID_pkcs7_signedAndEnveloped: return give_dword(pvData, pcbData, 4);
        case NID_pkcs7_digest: return give_dword(pvData, pcbData, 5);
        default: return give_dword(pvData, pcbData, 0);
        }
    case CMSG_SIGNER_COUNT_PARAM: {
        STACK_OF(CMS_SignerInfo) *signers = CMS_get0_SignerInfos(message->cms);
        if (signers == NULL)
            return fail(CRYPT_E_INVALID_MSG_TYPE);
        return give_dword(pvData, pcbData, (DWORD)sk_CMS_SignerInfo_num(signers));
    }
    case CMSG_SIGNER_CERT_INFO_PARAM: {
        int error = E_INVALIDARG;
        CMS_SignerInfo *signer = signer_at(message, dwIndex, &error);
        if (signer == NULL)
            return fail(error);
        ASN1_OCTET_STRING *keyId;
        X509_NAME *issuer;
        ASN1_INTEGER *serial;
        /* Only signers named by issuer and serial number, the kind Crypt32 fills CERT_INFO for. */
        if (!CMS_SignerInfo_get0_signer_id(signer, &keyId, &issuer, &serial) || issuer == NULL)
            return fail(CRYPT_E_NOT_FOUND);

        int issuerLength = i2d_X509_NAME(issuer, NULL);
        int serialLength = serial_bytes(serial, NULL);
        if (issuerLength <= 0)
            return fail(CRYPT_E_NOT_FOUND);
        if (!has_room(pvData, pcbData, sizeof(CERT_INFO) + issuerLength + serialLength))
            return FALSE;
        if (pvData == NULL)
            return TRUE;

        /* The blobs point into the caller's buffer, behind the structure. */
        CERT_INFO *info = pvData;
        memset(info, 0, sizeof *info);
        info->Issuer.pbData = (BYTE *)pvData + sizeof *info;
        info->Issuer.cbData = (DWORD)issuerLength;
        BYTE *cursor = info->Issuer.pbData;
        i2d_X509_NAME(issuer, &cursor);
        info->SerialNumber.pbData = cursor;
        info->SerialNumber.cbData = (DWORD)serial_bytes(serial, cursor);
        return TRUE;
    }
    default:
        return fail(E_INVALIDARG);
    }
}

void *CertOpenStore(int lpszStoreProvider, DWORD dwMsgAndCertEncodingType, void *hCryptProv, DWORD dwFlags,
                    const void *pvPara)
{
    const MESSAGE *message = pvPara;
    if (lpszStoreProvider != CERT_STORE_PROV_MSG || message == NULL || message->cms == NULL)
        return fail_null(E_INVALIDARG);

    STORE *store = calloc(1, sizeof *store);
    if (store == NULL)
        return fail_null(E_OUTOFMEMORY);
    /* NULL when the message holds no certificates: the store is then empty. */
    store->certificates = CMS_get1_certs(message->cms);
    ERR_clear_error();
    return store;
}

void *CertGetSubjectCertificateFromStore(void *hCertStore, DWORD dwCertEncodingType, const CERT_INFO *pCertId)
{
    const STORE *store = hCertStore;
    if (store == NULL || pCertId == NULL)
        return fail_null(E_INVALIDARG);

    for (int i = 0; i < sk_X509_num(store->certificates); i++) {
        X509 *certificate = sk_X509_value(store->certificates, i);
        BYTE *issuer = NULL;
        int issuerLength = i2d_X509_NAME(X509_get_issuer_name(certificate), &issuer);
        BYTE serial[64];
        const ASN1_INTEGER *serialNumber = X509_get0_serialNumber(certificate);
        int serialLength = ASN1_STRING_length(serialNumber) <= (int)sizeof serial ? serial_bytes(serialNumber, serial) : -1;
        int found = issuerLength == (int)pCertId->Issuer.cbData && serialLength == (int)pCertId->SerialNumber.cbData &&
                    memcmp(issuer, pCertId->Issuer.pbData, issuerLength) == 0 &&
                    memcmp(serial, pCertId->SerialNumber.pbData, serialLength) == 0;
        OPENSSL_free(issuer);
        if (!found)
            continue;

        CERT_CONTEXT *context = calloc(1, sizeof *context);
        if (context == NULL)
            return fail_null(E_OUTOFMEMORY);
        context->dwCertEncodingType = dwCertEncodingType;
        int encodedLength = i2d_X509(certificate, &context->pbCertEncoded);
        context->cbCertEncoded = encodedLength > 0 ? (DWORD)encodedLength : 0;
        context->hCertStore = hCertStore;
        context->certificate = certificate;
        X509_up_ref(certificate);
        return context;
    }
    return fail_null(CRYPT_E_NOT_FOUND);
}

BOOL CryptMsgControl(void *hCryptMsg, DWORD dwFlags, DWORD dwCtrlType, const CMSG_CTRL_VERIFY_SIGNATURE_EX_PARA *pvCtrlPara)
{
    const MESSAGE *message = hCryptMsg;
    if (message == NULL || message->cms == NULL || dwCtrlType != CMSG_CTRL_VERIFY_SIGNATURE_EX ||
        pvCtrlPara == NULL || pvCtrlPara->dwSignerType != CMSG_VERIFY_SIGNER_CERT || pvCtrlPara->pvSigner == NULL)
        return fail(E_INVALIDARG);

    int error = E_INVALIDARG;
    CMS_SignerInfo *signer = signer_at(message, pvCtrlPara->dwSignerIndex, &error);
    if (signer == NULL)
        return fail(error);
    const CERT_CONTEXT *context = pvCtrlPara->pvSigner;
    CMS_SignerInfo_set1_signer_cert(signer, context->certificate);

    /* Reading the content through this chain computes its digests. */
    BIO *content = CMS_dataInit(message->cms, NULL);
    if (content == NULL)
        return fail(NTE_BAD_SIGNATURE);
    char buffer[4096];
    while (BIO_read(content, buffer, sizeof buffer) > 0) {
    }

    /* With signed attributes, the signature covers them and they hold the content's digest. */
    int verified = (CMS_signed_get_attr_count(signer) < 0 || CMS_SignerInfo_verify(signer) > 0) &&
                   CMS_SignerInfo_verify_content(signer, content) > 0;
    BIO_free_all(content);
    return verified ? TRUE : fail(NTE_BAD_SIGNATURE);
}

BOOL CertFreeCertificateContext(void *pCertContext)
{
    CERT_CONTEXT *context = pCertContext;
    if (context != NULL) {
        X509_free(context->certificate);
        OPENSSL_free(context->pbCertEncoded);
        free(context);
    }
    return TRUE;
}

BOOL CertCloseStore(void *hCertStore, DWORD dwFlags)
{
    STORE *store = hCertStore;
    if (store != NULL) {
        sk_X509_pop_free(store->certificates, X509_free);
        free(store);
    }
    return TRUE;
}

BOOL CryptMsgClose(void *hCryptMsg)
{
    MESSAGE *message = hCryptMsg;
    if (message != NULL) {
        CMS_ContentInfo_free(message->cms);
        free(message->data);
        free(message);
    }
    return TRUE;
}
