/* Stand-in for the Windows calls of the deployment service (msi.dll, advapi32.dll, Mpr.dll,
 * Netapi32.dll) on a non-Windows build; Deployment.exe.config maps them here.
 * msi hands on to libmsi, which edits the package file for real. advapi32, Netapi32 and Mpr are
 * a plain stand-in of the target computers, kept in memory for the process: a service table whose
 * services run nothing (a started one-shot service reports stopped), a share table per server, and
 * network connections that always succeed. Handles are multiples of 2^32, pointers that don't fit
 * in 32 bits as on 64-bit Windows; errno stands for SetLastError; ANSI strings arrive as UTF-8 and
 * LPWStr ones as UTF-16. */
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <libmsi.h>

#define MAX_HANDLES 1024
#define HANDLE_STEP ((intptr_t)1 << 32)

enum kind { FREE, MSI_OBJECT, SERVICE_MANAGER, SERVICE };

struct service
{
    char *machine;
    char *name;
    int deleted;
    struct service *next;
};

struct share
{
    uint16_t *server;
    uint16_t *netname;
    uint16_t *path;
    uint32_t type;
    struct share *next;
};

/* SHARE_INFO_502 as NetShareEnum returns it. */
struct share_info_502
{
    uint16_t *netname;
    uint32_t type;
    uint16_t *remark;
    int32_t permissions;
    int32_t max_uses;
    int32_t current_uses;
    uint16_t *path;
    uint16_t *passwd;
    int32_t reserved;
    void *security_descriptor;
};

static struct { enum kind kind; void *object; } handles[MAX_HANDLES];
static struct service *services;
static struct share *shares;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static intptr_t new_handle(enum kind kind, void *object)
{
    intptr_t handle = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HANDLES && handle == 0; i++)
    {
        if (handles[i].kind == FREE)
        {
            handles[i].kind = kind;
            handles[i].object = object;
            handle = (i + 1) * HANDLE_STEP;
        }
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

static void *get_handle(intptr_t handle, enum kind kind)
{
    intptr_t i = handle / HANDLE_STEP - 1;
    return handle % HANDLE_STEP == 0 && i >= 0 && i < MAX_HANDLES && handles[i].kind == kind ? handles[i].object : NULL;
}

static void free_handle(intptr_t handle)
{
    pthread_mutex_lock(&lock);
    handles[handle / HANDLE_STEP - 1].kind = FREE;
    pthread_mutex_unlock(&lock);
}

/* msi.dll */

/* Windows' code for each LibmsiResultError, in the enum's order. */
static const int msi_codes[] = { 0, 5, 6, 8, 13, 14, 87, 110, 120, 234, 1168, 1246, 1608, 1615, 1616, 1627, 1628, 1629, 1804 };

static int msi_error(GError *error, int otherwise)
{
    int rc = otherwise;
    if (error != NULL && error->domain == LIBMSI_RESULT_ERROR && error->code < (int)G_N_ELEMENTS(msi_codes))
        rc = msi_codes[error->code];
    g_clear_error(&error);
    return rc;
}

static int msi_handle(void *object, intptr_t *handle, GError *error, int otherwise)
{
    if (object == NULL)
        return msi_error(error, otherwise);
    *handle = new_handle(MSI_OBJECT, object);
    return 0;
}

/* The program's paths are Windows paths; free the copy with g_free. */
static char *unix_path(const char *path)
{
    return g_strdelimit(g_strdup(path), "\\", '/');
}

/* The program opens its packages in direct mode only: libmsi keeps the changes in a transaction
 * that each commit writes to the file. */
int MsiOpenDatabase(const char *path, int persist, intptr_t *database)
{
    GError *error = NULL;
    char *file = unix_path(path);
    int rc = msi_handle(libmsi_database_new(file, LIBMSI_DB_FLAGS_TRANSACT, file, &error), database, error, 110);
    g_free(file);
    return rc;
}

int MsiDatabaseOpenView(intptr_t database, const char *query, intptr_t *view)
{
    GError *error = NULL;
    LibmsiDatabase *db = get_handle(database, MSI_OBJECT);
    if (db == NULL)
        return 6;
    return msi_handle(libmsi_query_new(db, query, &error), view, error, 1615);
}

intptr_t MsiCreateRecord(int count)
{
    return new_handle(MSI_OBJECT, libmsi_record_new(count));
}

int MsiRecordSetString(intptr_t record, int field, const char *value)
{
    LibmsiRecord *rec = get_handle(record, MSI_OBJECT);
    if (rec == NULL)
        return 6;
    return libmsi_record_set_string(rec, field, value) ? 0 : 87;
}

int MsiRecordSetStream(intptr_t record, int field, const char *path)
{
    LibmsiRecord *rec = get_handle(record, MSI_OBJECT);
    char *file = unix_path(path);
    int rc = rec == NULL ? 6 : libmsi_record_load_stream(rec, field, file) ? 0 : 110;
    g_free(file);
    return rc;
}

int MsiViewExecute(intptr_t view, intptr_t record)
{
    GError *error = NULL;
    LibmsiQuery *query = get_handle(view, MSI_OBJECT);
    if (query == NULL)
        return 6;
    return libmsi_query_execute(query, get_handle(record, MSI_OBJECT), &error) ? 0 : msi_error(error, 1627);
}

int MsiDatabaseCommit(intptr_t database)
{
    GError *error = NULL;
    LibmsiDatabase *db = get_handle(database, MSI_OBJECT);
    if (db == NULL)
        return 6;
    return libmsi_database_commit(db, &error) ? 0 : msi_error(error, 1627);
}

int MsiCloseHandle(intptr_t handle)
{
    GObject *object = get_handle(handle, MSI_OBJECT);
    if (object == NULL)
        return 6;
    free_handle(handle);
    g_object_unref(object);
    return 0;
}

/* advapi32.dll: the service manager of each computer. */

static char *machine_name(const char *machine)
{
    return strdup(machine != NULL ? machine : "");
}

static struct service *find_service(const char *machine, const char *name)
{
    struct service *service = services;
    while (service != NULL && (service->deleted || strcasecmp(service->machine, machine) != 0 || strcasecmp(service->name, name) != 0))
        service = service->next;
    return service;
}

intptr_t OpenSCManager(const char *machine, const char *database, int access)
{
    return new_handle(SERVICE_MANAGER, machine_name(machine));
}

intptr_t OpenService(intptr_t manager, const char *name, int access)
{
    const char *machine = get_handle(manager, SERVICE_MANAGER);
    struct service *service;
    if (machine == NULL)
    {
        errno = 6;   /* ERROR_INVALID_HANDLE */
        return 0;
    }
    pthread_mutex_lock(&lock);
    service = find_service(machine, name);
    pthread_mutex_unlock(&lock);
    if (service == NULL)
    {
        errno = 1060;   /* ERROR_SERVICE_DOES_NOT_EXIST */
        return 0;
    }
    return new_handle(SERVICE, service);
}

intptr_t CreateService(intptr_t manager, const char *name, const char *displayName, int access, int type, int start,
    int errorControl, const char *path, const char *group, int tag, const char *dependencies, const char *account,
    const char *password)
{
    const char *machine = get_handle(manager, SERVICE_MANAGER);
    struct service *service = NULL;
    if (machine == NULL)
    {
        errno = 6;   /* ERROR_INVALID_HANDLE */
        return 0;
    }
    pthread_mutex_lock(&lock);
    if (find_service(machine, name) == NULL)
    {
        service = calloc(1, sizeof(struct service));
        service->machine = machine_name(machine);
        service->name = strdup(name);
        service->next = services;
        services = service;
    }
    pthread_mutex_unlock(&lock);
    if (service == NULL)
    {
        errno = 1073;   /* ERROR_SERVICE_EXISTS */
        return 0;
    }
    return new_handle(SERVICE, service);
}

/* Nothing runs: the setup service is taken to have done its work at once. */
int StartService(intptr_t handle, int count, const char *arguments)
{
    if (get_handle(handle, SERVICE) == NULL)
    {
        errno = 6;   /* ERROR_INVALID_HANDLE */
        return 0;
    }
    return 1;
}

int QueryServiceStatus(intptr_t handle, uint32_t status[7])
{
    if (get_handle(handle, SERVICE) == NULL)
        return 0;
    memset(status, 0, 7 * sizeof(uint32_t));
    status[0] = 0x10;   /* SERVICE_WIN32_OWN_PROCESS */
    status[1] = 1;      /* SERVICE_STOPPED */
    return 1;
}

int DeleteService(intptr_t handle)
{
    struct service *service = get_handle(handle, SERVICE);
    if (service == NULL)
        return 0;
    service->deleted = 1;
    return 1;
}

int CloseServiceHandle(intptr_t handle)
{
    void *object = get_handle(handle, SERVICE_MANAGER);
    if (object == NULL && get_handle(handle, SERVICE) == NULL)
        return 0;
    free_handle(handle);
    free(object);
    return 1;
}

/* Netapi32.dll: the shares of each server. */

static size_t wide_length(const uint16_t *text)
{
    size_t length = 0;
    while (text != NULL && text[length] != 0)
        length++;
    return length;
}

/* Copies text to *to and moves *to past the copy; returns the copy. */
static uint16_t *wide_put(uint16_t **to, const uint16_t *text)
{
    uint16_t *copy = *to;
    size_t length = wide_length(text);
    memcpy(copy, text, length * sizeof(uint16_t));
    copy[length] = 0;
    *to += length + 1;
    return copy;
}

static uint16_t *wide_copy(const uint16_t *text)
{
    uint16_t *copy = malloc((wide_length(text) + 1) * sizeof(uint16_t));
    return wide_put(&copy, text);
}

static int wide_equal(const uint16_t *a, const uint16_t *b)
{
    size_t i = 0;
    while (a[i] != 0 && (a[i] < 128 ? tolower(a[i]) : a[i]) == (b[i] < 128 ? tolower(b[i]) : b[i]))
        i++;
    return a[i] == b[i];
}

/* The server's name with the leading \\ left out, so that "PC1" and "\\PC1" are one server. */
static const uint16_t *server_name(const uint16_t *server)
{
    static const uint16_t none[1];
    if (server == NULL)
        return none;
    return server[0] == '\\' && server[1] == '\\' ? server + 2 : server;
}

static struct share **find_share(const uint16_t *server, const uint16_t *netname)
{
    struct share **share = &shares;
    while (*share != NULL && !(wide_equal((*share)->server, server_name(server)) && wide_equal((*share)->netname, netname)))
        share = &(*share)->next;
    return share;
}

int NetShareEnum(const uint16_t *server, int level, void **buffer, int maximum, int *read, int *total, int *resume)
{
    const uint16_t *name = server_name(server);
    struct share *share;
    struct share_info_502 *info;
    uint16_t *strings;
    size_t count = 0, size = 0;
    pthread_mutex_lock(&lock);
    for (share = shares; share != NULL; share = share->next)
    {
        if (wide_equal(share->server, name))
        {
            count++;
            size += sizeof(struct share_info_502) + (wide_length(share->netname) + wide_length(share->path) + 2) * sizeof(uint16_t);
        }
    }
    /* One block, freed by NetApiBufferFree: the entries, then their strings. */
    info = calloc(1, size + 1);
    strings = (uint16_t *)(info + count);
    count = 0;
    for (share = shares; share != NULL; share = share->next)
    {
        if (wide_equal(share->server, name))
        {
            info[count].netname = wide_put(&strings, share->netname);
            info[count].path = wide_put(&strings, share->path);
            info[count].remark = strings - 1;   /* the path's terminator: no remark */
            info[count].type = share->type;
            info[count].max_uses = -1;
            count++;
        }
    }
    pthread_mutex_unlock(&lock);
    *buffer = info;
    *read = *total = count;
    return 0;
}

int NetShareAdd(const uint16_t *server, int level, const struct share_info_502 *info, int *parameterError)
{
    struct share **share;
    int rc = 0;
    pthread_mutex_lock(&lock);
    share = find_share(server, info->netname);
    if (*share != NULL)
    {
        rc = 2118;   /* NERR_DuplicateShare */
    }
    else
    {
        *share = calloc(1, sizeof(struct share));
        (*share)->server = wide_copy(server_name(server));
        (*share)->netname = wide_copy(info->netname);
        (*share)->path = wide_copy(info->path);
        (*share)->type = info->type;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int NetShareDel(const uint16_t *server, const uint16_t *netname, int reserved)
{
    struct share **share, *found;
    pthread_mutex_lock(&lock);
    share = find_share(server, netname);
    found = *share;
    if (found != NULL)
        *share = found->next;
    pthread_mutex_unlock(&lock);
    if (found == NULL)
        return 2310;   /* NERR_NetNameNotFound */
    free(found->server);
    free(found->netname);
    free(found->path);
    free(found);
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}

/* Mpr.dll */

int WNetAddConnection2(const void *resource, const uint16_t *password, const uint16_t *user, unsigned flags)
{
    return 0;
}

int WNetCancelConnection(const uint16_t *name, int force)
{
    return 0;
}
