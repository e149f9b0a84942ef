/*
 * Stand-in for the Windows "Microsoft dBase Driver (*.dbf)": a small ODBC driver for unixODBC,
 * so that Dbf2DataTableLoader runs on this machine. It is not the Windows driver.
 *
 * It takes DBQ (the folder) from the connection string, answers SQL_IDENTIFIER_QUOTE_CHAR, and
 * runs only `SELECT * FROM <name>`, where the name, bare or quoted, is a .dbf path, absolute or
 * relative to DBQ. It reads the dBase III file itself: every record that is not deleted, with the
 * file's column names; C -> VARCHAR (trailing blanks trimmed), N and F -> INTEGER when they have no
 * decimals and fit, else DOUBLE, D -> TYPE_DATE, L -> BIT, any other type -> VARCHAR of its raw
 * text. Blank N, F, D and L fields are NULL. Text is handed on byte for byte (Latin-1 as wide
 * characters). Only the ODBC calls that unixODBC and Mono's System.Data.Odbc make on that path are
 * here.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sql.h>
#include <sqlext.h>

typedef struct {
    char state[6];
    char message[512];
} Diag;

typedef struct {
    Diag diag;
} Env;

typedef struct {
    Diag diag;
    char dbq[4096];
} Dbc;

typedef struct {
    char name[12];
    char type;
    int length;
    int decimals;
    int offset;
    SQLSMALLINT sqlType;
} Field;

typedef struct {
    Diag diag;
    Dbc *dbc;
    unsigned char *file;
    int fieldCount;
    Field *fields;
    long recordCount;
    int headerLength;
    int recordLength;
    long row;          /* index of the current record, -1 before the first fetch */
    int getDataColumn; /* column read in parts by SQLGetData, and how far */
    long getDataOffset;
} Stmt;

/* One field of the current record, as the driver hands it on. */
typedef struct {
    int isNull;
    char text[256];
    long long integer;
    double real;
    int year, month, day;
} Value;

static SQLRETURN fail(Diag *diag, const char *state, const char *message)
{
    strcpy(diag->state, state);
    snprintf(diag->message, sizeof diag->message, "[dBase stand-in]%s", message);
    return SQL_ERROR;
}

static void clearDiag(Diag *diag)
{
    diag->state[0] = 0;
}

static SQLRETURN warnTruncated(Diag *diag)
{
    strcpy(diag->state, "01004");
    strcpy(diag->message, "[dBase stand-in]String data, right truncated");
    return SQL_SUCCESS_WITH_INFO;
}

/* Copies text into an ODBC string buffer of max bytes; the length is the whole text's. */
static SQLRETURN putShortString(Diag *diag, const char *text, SQLPOINTER buffer, SQLSMALLINT max, SQLSMALLINT *length)
{
    size_t size = strlen(text);
    if (length) *length = (SQLSMALLINT)size;
    if (!buffer || max <= 0) return size ? SQL_SUCCESS_WITH_INFO : SQL_SUCCESS;
    if (size < (size_t)max) {
        memcpy(buffer, text, size + 1);
        return SQL_SUCCESS;
    }
    memcpy(buffer, text, max - 1);
    ((char *)buffer)[max - 1] = 0;
    return warnTruncated(diag);
}

SQLRETURN SQL_API SQLAllocHandle(SQLSMALLINT type, SQLHANDLE input, SQLHANDLE *output)
{
    size_t size = type == SQL_HANDLE_ENV ? sizeof(Env) : type == SQL_HANDLE_DBC ? sizeof(Dbc)
                : type == SQL_HANDLE_STMT ? sizeof(Stmt) : 0;
    if (!size || !output) return SQL_ERROR;
    *output = calloc(1, size);
    if (!*output) return SQL_ERROR;
    if (type == SQL_HANDLE_STMT) {
        ((Stmt *)*output)->dbc = (Dbc *)input;
        ((Stmt *)*output)->row = -1;
    }
    return SQL_SUCCESS;
}

static void closeCursor(Stmt *stmt)
{
    free(stmt->file);
    free(stmt->fields);
    stmt->file = NULL;
    stmt->fields = NULL;
    stmt->fieldCount = 0;
    stmt->recordCount = 0;
    stmt->row = -1;
}

SQLRETURN SQL_API SQLFreeHandle(SQLSMALLINT type, SQLHANDLE handle)
{
    if (type == SQL_HANDLE_STMT) closeCursor((Stmt *)handle);
    free(handle);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLFreeStmt(SQLHSTMT handle, SQLUSMALLINT option)
{
    if (option == SQL_DROP) return SQLFreeHandle(SQL_HANDLE_STMT, handle);
    if (option == SQL_CLOSE) closeCursor((Stmt *)handle);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLSetEnvAttr(SQLHENV env, SQLINTEGER attribute, SQLPOINTER value, SQLINTEGER length)
{
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLSetConnectAttr(SQLHDBC dbc, SQLINTEGER attribute, SQLPOINTER value, SQLINTEGER length)
{
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLSetStmtAttr(SQLHSTMT stmt, SQLINTEGER attribute, SQLPOINTER value, SQLINTEGER length)
{
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLDriverConnect(SQLHDBC handle, SQLHWND window, SQLCHAR *in, SQLSMALLINT inLength,
                                   SQLCHAR *out, SQLSMALLINT outMax, SQLSMALLINT *outLength,
                                   SQLUSMALLINT completion)
{
    Dbc *dbc = (Dbc *)handle;
    size_t length = inLength == SQL_NTS ? strlen((char *)in) : (size_t)inLength;
    char *text = strndup((char *)in, length);
    char *pair, *rest = text;
    clearDiag(&dbc->diag);
    dbc->dbq[0] = 0;
    while ((pair = strsep(&rest, ";")) != NULL) {
        while (isspace((unsigned char)*pair)) pair++;
        if (strncasecmp(pair, "DBQ=", 4) == 0) snprintf(dbc->dbq, sizeof dbc->dbq, "%s", pair + 4);
    }
    free(text);
    if (!dbc->dbq[0]) return fail(&dbc->diag, "HY000", "DBQ is missing from the connection string");
    if (out) {
        snprintf((char *)out, outMax, "%.*s", (int)length, (char *)in);
    }
    if (outLength) *outLength = (SQLSMALLINT)length;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLDisconnect(SQLHDBC dbc)
{
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLGetInfo(SQLHDBC handle, SQLUSMALLINT type, SQLPOINTER value, SQLSMALLINT max,
                             SQLSMALLINT *length)
{
    Dbc *dbc = (Dbc *)handle;
    const char *text = NULL;
    clearDiag(&dbc->diag);
    switch (type) {
    case SQL_IDENTIFIER_QUOTE_CHAR: text = "`"; break;
    case SQL_DRIVER_ODBC_VER: text = "03.00"; break;
    default:
        return fail(&dbc->diag, "HYC00", "Information type not supported");
    }
    return putShortString(&dbc->diag, text, value, max, length);
}

static unsigned readLittleEndian(const unsigned char *bytes, int count)
{
    unsigned value = 0;
    while (count--) value = (value << 8) | bytes[count];
    return value;
}

/* Takes the name after FROM: `quoted` (a doubled ` stands for one) or bare up to a blank or ';'. */
static char *tableName(const char *text)
{
    char *name = malloc(strlen(text) + 1), *end = name;
    if (*text == '`') {
        for (text++; *text; text++) {
            if (*text == '`' && *++text != '`') break;
            *end++ = *text;
        }
    } else {
        while (*text && !isspace((unsigned char)*text) && *text != ';') *end++ = *text++;
    }
    *end = 0;
    return name;
}

static SQLRETURN openTable(Stmt *stmt, const char *name)
{
    char path[8192];
    FILE *file;
    long fileSize;
    int i, offset = 1;
    if (name[0] == '/') snprintf(path, sizeof path, "%s", name);
    else snprintf(path, sizeof path, "%s/%s", stmt->dbc->dbq, name);
    file = fopen(path, "rb");
    if (!file) return fail(&stmt->diag, "42S02", "The .dbf file can't be opened");
    fseek(file, 0, SEEK_END);
    fileSize = ftell(file);
    rewind(file);
    stmt->file = malloc(fileSize > 0 ? fileSize : 1);
    if (fileSize < 32 || fread(stmt->file, 1, fileSize, file) != (size_t)fileSize) {
        fclose(file);
        return fail(&stmt->diag, "HY000", "The .dbf file is too short");
    }
    fclose(file);
    stmt->recordCount = readLittleEndian(stmt->file + 4, 4);
    stmt->headerLength = readLittleEndian(stmt->file + 8, 2);
    stmt->recordLength = readLittleEndian(stmt->file + 10, 2);
    if (stmt->headerLength > fileSize || stmt->recordLength < 1)
        return fail(&stmt->diag, "HY000", "The .dbf header is not valid");
    if (stmt->recordCount > (fileSize - stmt->headerLength) / stmt->recordLength)
        stmt->recordCount = (fileSize - stmt->headerLength) / stmt->recordLength;
    stmt->fields = calloc((stmt->headerLength - 32) / 32 + 1, sizeof(Field));
    for (i = 32; i + 32 <= stmt->headerLength && stmt->file[i] != 0x0D; i += 32) {
        const unsigned char *descriptor = stmt->file + i;
        Field *field = &stmt->fields[stmt->fieldCount++];
        memcpy(field->name, descriptor, 11);
        field->type = (char)toupper(descriptor[11]);
        field->length = descriptor[16];
        field->decimals = descriptor[17];
        field->offset = offset;
        offset += field->length;
        switch (field->type) {
        case 'N':
        case 'F':
            field->sqlType = field->decimals == 0 && field->length < 10 ? SQL_INTEGER : SQL_DOUBLE;
            break;
        case 'D': field->sqlType = SQL_TYPE_DATE; break;
        case 'L': field->sqlType = SQL_BIT; break;
        default: field->sqlType = SQL_VARCHAR; break;
        }
    }
    if (offset > stmt->recordLength) return fail(&stmt->diag, "HY000", "The .dbf fields overrun the record");
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLExecDirect(SQLHSTMT handle, SQLCHAR *text, SQLINTEGER length)
{
    Stmt *stmt = (Stmt *)handle;
    char *query = strndup((char *)text, length == SQL_NTS ? strlen((char *)text) : (size_t)length);
    char *cursor = query, *name;
    const char *words[] = { "SELECT", "*", "FROM" };
    int i;
    SQLRETURN rc;
    clearDiag(&stmt->diag);
    closeCursor(stmt);
    for (i = 0; i < 3; i++) {
        while (isspace((unsigned char)*cursor)) cursor++;
        if (strncasecmp(cursor, words[i], strlen(words[i])) != 0) {
            free(query);
            return fail(&stmt->diag, "42000", "Only SELECT * FROM <file> is supported");
        }
        cursor += strlen(words[i]);
    }
    while (isspace((unsigned char)*cursor)) cursor++;
    name = tableName(cursor);
    rc = openTable(stmt, name);
    free(name);
    free(query);
    if (rc != SQL_SUCCESS) closeCursor(stmt);
    return rc;
}

SQLRETURN SQL_API SQLNumResultCols(SQLHSTMT handle, SQLSMALLINT *count)
{
    *count = (SQLSMALLINT)((Stmt *)handle)->fieldCount;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLRowCount(SQLHSTMT handle, SQLLEN *count)
{
    *count = -1;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLMoreResults(SQLHSTMT handle)
{
    return SQL_NO_DATA;
}

static Field *column(Stmt *stmt, SQLUSMALLINT number)
{
    if (number < 1 || number > stmt->fieldCount) {
        fail(&stmt->diag, "07009", "Invalid descriptor index");
        return NULL;
    }
    return &stmt->fields[number - 1];
}

static SQLULEN columnSize(const Field *field)
{
    switch (field->sqlType) {
    case SQL_INTEGER: return 10;
    case SQL_DOUBLE: return 15;
    case SQL_TYPE_DATE: return 10;
    case SQL_BIT: return 1;
    default: return field->length;
    }
}

SQLRETURN SQL_API SQLColAttribute(SQLHSTMT handle, SQLUSMALLINT number, SQLUSMALLINT attribute,
                                  SQLPOINTER text, SQLSMALLINT max, SQLSMALLINT *length, SQLLEN *numeric)
{
    Stmt *stmt = (Stmt *)handle;
    Field *field;
    SQLLEN result;
    clearDiag(&stmt->diag);
    if (!(field = column(stmt, number))) return SQL_ERROR;
    switch (attribute) {
    case SQL_DESC_NAME:
        return putShortString(&stmt->diag, field->name, text, max, length);
    case SQL_DESC_CONCISE_TYPE:
        result = field->sqlType;
        break;
    case SQL_COLUMN_PRECISION:
        result = (SQLLEN)columnSize(field);
        break;
    case SQL_DESC_OCTET_LENGTH:
        result = field->sqlType == SQL_VARCHAR ? field->length : field->sqlType == SQL_INTEGER ? 4
               : field->sqlType == SQL_DOUBLE ? 8 : field->sqlType == SQL_TYPE_DATE ? 6 : 1;
        break;
    case SQL_COLUMN_SCALE:
        result = field->sqlType == SQL_DOUBLE ? field->decimals : 0;
        break;
    case SQL_DESC_NULLABLE:
        result = SQL_NULLABLE;
        break;
    case SQL_DESC_UNSIGNED:
        result = field->sqlType == SQL_INTEGER || field->sqlType == SQL_DOUBLE ? SQL_FALSE : SQL_TRUE;
        break;
    case SQL_DESC_UPDATABLE:
        result = SQL_ATTR_READONLY;
        break;
    default: /* SQL_DESC_AUTO_UNIQUE_VALUE */
        result = 0;
        break;
    }
    if (numeric) *numeric = result;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLFetch(SQLHSTMT handle)
{
    Stmt *stmt = (Stmt *)handle;
    clearDiag(&stmt->diag);
    stmt->getDataColumn = 0;
    stmt->getDataOffset = 0;
    while (++stmt->row < stmt->recordCount) {
        if (stmt->file[stmt->headerLength + stmt->row * stmt->recordLength] != '*') return SQL_SUCCESS;
    }
    stmt->row = stmt->recordCount;
    return SQL_NO_DATA;
}

static void readValue(Stmt *stmt, Field *field, Value *value)
{
    const char *raw = (const char *)stmt->file + stmt->headerLength + stmt->row * stmt->recordLength + field->offset;
    char *end;
    int length = field->length, start = 0;
    if (field->type != 'C') {
        while (start < length && raw[start] == ' ') start++;
    }
    while (length > start && (raw[length - 1] == ' ' || raw[length - 1] == 0)) length--;
    snprintf(value->text, sizeof value->text, "%.*s", length - start, raw + start);
    value->isNull = field->sqlType != SQL_VARCHAR && value->text[0] == 0;
    switch (field->sqlType) {
    case SQL_INTEGER:
    case SQL_DOUBLE:
        value->real = strtod(value->text, &end);
        value->integer = (long long)value->real;
        value->isNull = value->isNull || end == value->text;
        break;
    case SQL_TYPE_DATE:
        value->isNull = value->isNull || sscanf(value->text, "%4d%2d%2d", &value->year, &value->month, &value->day) != 3;
        if (!value->isNull) snprintf(value->text, sizeof value->text, "%04d-%02d-%02d", value->year, value->month, value->day);
        break;
    case SQL_BIT:
        value->integer = strchr("TtYy", value->text[0]) != NULL;
        value->isNull = value->isNull || strchr("TtYyFfNn", value->text[0]) == NULL;
        if (!value->isNull) strcpy(value->text, value->integer ? "1" : "0");
        break;
    }
}

/* Hands on text as wide characters in parts: each call goes on where the last one on this column
   stopped. */
static SQLRETURN putPart(Stmt *stmt, const char *text, SQLPOINTER buffer, SQLLEN max, SQLLEN *length)
{
    long total = (long)strlen(text), left = total - stmt->getDataOffset, fits, i, unit = sizeof(SQLWCHAR);
    if (stmt->getDataOffset > 0 && left <= 0) return SQL_NO_DATA;
    if (length) *length = left * unit;
    fits = max >= unit ? (max - unit) / unit : -1;
    if (fits < 0) return SQL_SUCCESS_WITH_INFO;
    if (fits > left) fits = left;
    for (i = 0; i < fits; i++) ((SQLWCHAR *)buffer)[i] = (unsigned char)text[stmt->getDataOffset + i];
    ((SQLWCHAR *)buffer)[fits] = 0;
    stmt->getDataOffset += fits > 0 ? fits : (left == 0 ? 1 : 0);
    return fits < left ? warnTruncated(&stmt->diag) : SQL_SUCCESS;
}

SQLRETURN SQL_API SQLGetData(SQLHSTMT handle, SQLUSMALLINT number, SQLSMALLINT target, SQLPOINTER buffer,
                             SQLLEN max, SQLLEN *length)
{
    Stmt *stmt = (Stmt *)handle;
    Field *field;
    Value value;
    clearDiag(&stmt->diag);
    if (stmt->row < 0 || stmt->row >= stmt->recordCount) return fail(&stmt->diag, "24000", "Invalid cursor state");
    if (!(field = column(stmt, number))) return SQL_ERROR;
    if (stmt->getDataColumn != number) {
        stmt->getDataColumn = number;
        stmt->getDataOffset = 0;
    }
    readValue(stmt, field, &value);
    if (value.isNull) {
        if (!length) return fail(&stmt->diag, "22002", "Indicator variable required but not supplied");
        *length = SQL_NULL_DATA;
        return SQL_SUCCESS;
    }
    if (target == SQL_C_WCHAR) return putPart(stmt, value.text, buffer, max, length);
    if (field->sqlType == SQL_VARCHAR) return fail(&stmt->diag, "07006", "Text converts only to wide character data");
    switch (target) {
    case SQL_C_SLONG:
        *(SQLINTEGER *)buffer = (SQLINTEGER)value.integer;
        if (length) *length = sizeof(SQLINTEGER);
        return SQL_SUCCESS;
    case SQL_C_DOUBLE:
        *(SQLDOUBLE *)buffer = field->sqlType == SQL_BIT ? value.integer : value.real;
        if (length) *length = sizeof(SQLDOUBLE);
        return SQL_SUCCESS;
    case SQL_C_BIT:
        *(SQLCHAR *)buffer = value.integer != 0;
        if (length) *length = 1;
        return SQL_SUCCESS;
    case SQL_C_TYPE_DATE:
        if (field->sqlType != SQL_TYPE_DATE) break;
        ((SQL_DATE_STRUCT *)buffer)->year = (SQLSMALLINT)value.year;
        ((SQL_DATE_STRUCT *)buffer)->month = (SQLUSMALLINT)value.month;
        ((SQL_DATE_STRUCT *)buffer)->day = (SQLUSMALLINT)value.day;
        if (length) *length = sizeof(SQL_DATE_STRUCT);
        return SQL_SUCCESS;
    }
    return fail(&stmt->diag, "07006", "Restricted data type attribute violation");
}

SQLRETURN SQL_API SQLGetDiagRec(SQLSMALLINT type, SQLHANDLE handle, SQLSMALLINT record, SQLCHAR *state,
                                SQLINTEGER *native, SQLCHAR *message, SQLSMALLINT max, SQLSMALLINT *length)
{
    Diag *diag = (Diag *)handle;
    Diag copy;
    if (record != 1 || !diag->state[0]) return SQL_NO_DATA;
    if (state) memcpy(state, diag->state, 6);
    if (native) *native = 0;
    return putShortString(&copy, diag->message, message, max, length);
}

/* unixODBC asks for diagnostics only from a driver that has both SQLGetDiagRec and this. */
SQLRETURN SQL_API SQLGetDiagField(SQLSMALLINT type, SQLHANDLE handle, SQLSMALLINT record, SQLSMALLINT field,
                                  SQLPOINTER value, SQLSMALLINT max, SQLSMALLINT *length)
{
    if (field != SQL_DIAG_NUMBER) return SQL_NO_DATA;
    *(SQLINTEGER *)value = ((Diag *)handle)->state[0] ? 1 : 0;
    return SQL_SUCCESS;
}
