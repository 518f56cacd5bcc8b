/* Stand-in for Windows' DIFxAPI.dll (driver package install), with only the two functions that
 * TH2_Downloader.InstallActions.InstallerCustomAction calls. Nothing is installed: the package's
 * inf file is looked up (backslashes taken as separators) and what happens is reported through
 * the log callback, as DIFxAPI does. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
enum { DIFXAPI_SUCCESS, DIFXAPI_INFO, DIFXAPI_WARNING, DIFXAPI_ERROR };

typedef void (*log_callback)(int eventType, int errorCode, const char *description, void *context);
static log_callback callback;
static void *callback_context;

void SetDifxLogCallback(log_callback cb, void *context)
{
    callback = cb;
    callback_context = context;
}

static void report(int type, int code, const char *text, const char *path)
{
    char message[4200];
    snprintf(message, sizeof message, "%s '%s'", text, path);
    if (callback) callback(type, code, message, callback_context);
}

int DriverPackageInstall(const char *infPath, int flags, void *installerInfo, int *needReboot)
{
    char path[4096];
    snprintf(path, sizeof path, "%s", infPath ? infPath : "");
    for (char *p = path; *p; p++)
        if (*p == '\\') *p = '/';
    if (needReboot) *needReboot = 0;
    report(DIFXAPI_INFO, 0, "Installing driver package", path);
    if (access(path, R_OK) != 0) {
        report(DIFXAPI_ERROR, ERROR_FILE_NOT_FOUND, "Driver package inf file not found", path);
        return ERROR_FILE_NOT_FOUND;
    }
    report(DIFXAPI_SUCCESS, 0, "Driver package installed", path);
    return 0;
}
