/*
 * Stand-in for MediaManagerCore2.dll, the vendor's native core of Media Manager (MTP and ADFU
 * device access, firmware upgrade, the video transcoder, the players' playlist formats and the
 * HTTP downloader), which cannot be had. MediaManagerCore2.def exports the functions the program
 * calls, under the decorated names MediaManagerCoreWrapper.cs binds.
 *
 * Devices, the transcoder and the device playlist formats are not rebuilt: those functions answer
 * "nothing there / not done". RegisterMTPDevice still numbers a device, so it gets its node, and
 * UpgradeDevice reports a failed upgrade. The downloader does the real work with WinINet: it
 * downloads a URL to a file on a thread of its own and posts WM_CURSIZE while it runs and WM_FIN
 * when the file is complete (WM_THREADSTOP when it fails or ends short of the length the server
 * gave), each with a _down_msg that GetParameters hands over and frees. A store's media download
 * (BeginDownloadMediaFile) also does the store server's part: it reads the store's list at the
 * server URL, takes the <item> whose <guid> is the download ID and downloads that item's
 * <enclosure url="...">; an ID the list does not hold ends with WM_THREADSTOP.
 */
#include <windows.h>
#include <wininet.h>
#include <shellapi.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WM_CURSIZE (WM_USER + 1100)
#define WM_FIN (WM_USER + 1200)
#define WM_THREADSTOP (WM_USER + 1400)
#define WM_NEWFILENAME (WM_USER + 1500)
#define WM_UPGRADE_ONEFINISH (WM_USER + 110)
#define MAX_DOWNLOADERS 256
#define MAX_MTP_DEVICES 32

typedef struct _down_msg
{
    int nDownloadID;
    int nCurSize;
    int nTotalSize;
    int nSpeed;
} DOWN_MSG;

typedef struct
{
    int bUsed;
    int nID;
    HWND hReceiver;
    char szServerFileName[MAX_PATH];
} DOWNLOADER;

typedef struct
{
    int nID;
    HWND hReceiver;
    int bFromList;
    char szUrl[2048];
    char szFile[MAX_PATH];
    char szTime[64];
} DOWNLOAD_JOB;

static CRITICAL_SECTION g_Lock;
static DOWNLOADER g_Downloaders[MAX_DOWNLOADERS];
static char g_MTPDevices[MAX_MTP_DEVICES][MAX_PATH];
static HWND g_hUpgradeReceiver = NULL;

BOOL WINAPI DllMain(HINSTANCE hInstance, DWORD nReason, LPVOID pReserved)
{
    if (nReason == DLL_PROCESS_ATTACH)
    {
        InitializeCriticalSection(&g_Lock);
    }
    return TRUE;
}

static void Lock(void)
{
    EnterCriticalSection(&g_Lock);
}

static void Unlock(void)
{
    LeaveCriticalSection(&g_Lock);
}

static void CopyText(char *pszTarget, const char *pszSource)
{
    if (pszTarget != NULL)
    {
        lstrcpynA(pszTarget, pszSource, 256);
    }
}

/* ---------------------------------------------------------------- downloader */

static DOWNLOADER *FindDownloader(int nID)
{
    int i;
    for (i = 0; i < MAX_DOWNLOADERS; i++)
    {
        if (g_Downloaders[i].bUsed && g_Downloaders[i].nID == nID)
        {
            return &g_Downloaders[i];
        }
    }
    return NULL;
}

static void PostDownloadMessage(HWND hReceiver, UINT nMessage, int nID, int nCurSize, int nTotalSize, int nSpeed)
{
    DOWN_MSG *pMsg = (DOWN_MSG *)malloc(sizeof(DOWN_MSG));
    if (pMsg == NULL)
    {
        return;
    }
    pMsg->nDownloadID = nID;
    pMsg->nCurSize = nCurSize;
    pMsg->nTotalSize = nTotalSize;
    pMsg->nSpeed = nSpeed;
    if (!PostMessageA(hReceiver, nMessage, (WPARAM)pMsg, 0))
    {
        free(pMsg);
    }
}

/* Waits until a start time "yyyy-MM-dd HH:mm:ss" (local time); other text starts at once. */
static void WaitForStartTime(const char *pszTime)
{
    SYSTEMTIME start, now;
    FILETIME ftStart, ftNow;
    int nYear, nMonth, nDay, nHour, nMinute, nSecond;
    ULARGE_INTEGER uStart, uNow;
    if (sscanf(pszTime, "%d-%d-%d %d:%d:%d", &nYear, &nMonth, &nDay, &nHour, &nMinute, &nSecond) != 6)
    {
        return;
    }
    memset(&start, 0, sizeof(start));
    start.wYear = (WORD)nYear;
    start.wMonth = (WORD)nMonth;
    start.wDay = (WORD)nDay;
    start.wHour = (WORD)nHour;
    start.wMinute = (WORD)nMinute;
    start.wSecond = (WORD)nSecond;
    GetLocalTime(&now);
    if (!SystemTimeToFileTime(&start, &ftStart) || !SystemTimeToFileTime(&now, &ftNow))
    {
        return;
    }
    uStart.LowPart = ftStart.dwLowDateTime;
    uStart.HighPart = ftStart.dwHighDateTime;
    uNow.LowPart = ftNow.dwLowDateTime;
    uNow.HighPart = ftNow.dwHighDateTime;
    if (uStart.QuadPart > uNow.QuadPart)
    {
        Sleep((DWORD)((uStart.QuadPart - uNow.QuadPart) / 10000));
    }
}

/* The file name a server gives in Content-Disposition, if any. */
static void ReadServerFileName(HINTERNET hUrl, int nID, HWND hReceiver)
{
    char szHeader[1024];
    DWORD nSize = sizeof(szHeader) - 1;
    char *pszName;
    char *pszEnd;
    DOWNLOADER *pDownloader;
    memset(szHeader, 0, sizeof(szHeader));
    if (!HttpQueryInfoA(hUrl, HTTP_QUERY_CONTENT_DISPOSITION, szHeader, &nSize, NULL))
    {
        return;
    }
    pszName = strstr(szHeader, "filename=");
    if (pszName == NULL)
    {
        return;
    }
    pszName += strlen("filename=");
    if (*pszName == '"')
    {
        pszName++;
    }
    pszEnd = strpbrk(pszName, "\";");
    if (pszEnd != NULL)
    {
        *pszEnd = '\0';
    }
    if (*pszName == '\0')
    {
        return;
    }
    Lock();
    pDownloader = FindDownloader(nID);
    if (pDownloader != NULL)
    {
        lstrcpynA(pDownloader->szServerFileName, pszName, 256);
    }
    Unlock();
    PostMessageA(hReceiver, WM_NEWFILENAME, (WPARAM)nID, 0);
}

/* The URL opened for reading, or NULL when it cannot be reached or the server answers an error. */
static HINTERNET OpenUrl(HINTERNET hInternet, const char *pszUrl)
{
    DWORD nStatus = 0, nSize = sizeof(nStatus);
    HINTERNET hUrl = InternetOpenUrlA(hInternet, pszUrl, NULL, 0, INTERNET_FLAG_RELOAD | INTERNET_FLAG_NO_CACHE_WRITE, 0);
    if (hUrl != NULL && HttpQueryInfoA(hUrl, HTTP_QUERY_STATUS_CODE | HTTP_QUERY_FLAG_NUMBER, &nStatus, &nSize, NULL) && nStatus >= 400)
    {
        InternetCloseHandle(hUrl);
        hUrl = NULL;
    }
    return hUrl;
}

/* The store server's part of a media download: reads the store's list at szUrl, finds the <item>
   whose <guid> is the download ID and puts that item's <enclosure url="..."> in szUrl. */
static BOOL FindItemUrl(HINTERNET hInternet, DOWNLOAD_JOB *pJob)
{
    HINTERNET hList = OpenUrl(hInternet, pJob->szUrl);
    char *pszList = NULL, *pszMore, *pszItem, *pszEnd, *pszValue;
    DWORD nLength = 0, nRead = 0;
    int n = 0;
    char chQuote;
    char buffer[16384];
    if (hList == NULL)
    {
        return FALSE;
    }
    while (InternetReadFile(hList, buffer, sizeof(buffer), &nRead) && nRead > 0 && (pszMore = (char *)realloc(pszList, nLength + nRead + 1)) != NULL)
    {
        pszList = pszMore;
        memcpy(pszList + nLength, buffer, nRead);
        nLength += nRead;
        pszList[nLength] = '\0';
    }
    InternetCloseHandle(hList);
    for (pszItem = (pszList == NULL) ? NULL : strstr(pszList, "<item"); pszItem != NULL && n == 0; pszItem = strstr(pszEnd + 1, "<item"))
    {
        if ((pszEnd = strstr(pszItem, "</item>")) == NULL)
        {
            break;
        }
        *pszEnd = '\0';
        /* The guid is read as a number, as the window reads the ID: "<guid> 12 </guid>" is 12. */
        pszValue = strstr(pszItem, "<guid");
        if (pszValue == NULL || (pszValue = strchr(pszValue, '>')) == NULL || strtol(pszValue + 1, &pszValue, 10) != pJob->nID
            || pszValue[strspn(pszValue, " \t\r\n")] != '<')
        {
            continue;
        }
        pszValue = strstr(pszItem, "<enclosure");
        if (pszValue == NULL || (pszValue = strstr(pszValue, "url=")) == NULL)
        {
            continue;
        }
        /* The value ends at its own quote; "&amp;" is the one escape a URL holds in XML. */
        chQuote = pszValue[4];
        for (pszValue += 5; *pszValue != chQuote && *pszValue != '\0' && n < (int)sizeof(pJob->szUrl) - 1; n++)
        {
            pJob->szUrl[n] = *pszValue;
            pszValue += (strncmp(pszValue, "&amp;", 5) == 0) ? 5 : 1;
        }
        pJob->szUrl[n] = '\0';
    }
    free(pszList);
    return n > 0;
}

static DWORD WINAPI DownloadThread(LPVOID pParameter)
{
    DOWNLOAD_JOB *pJob = (DOWNLOAD_JOB *)pParameter;
    HINTERNET hInternet = NULL;
    HINTERNET hUrl = NULL;
    HANDLE hFile = INVALID_HANDLE_VALUE;
    DWORD nTotal = 0, nRead = 0, nWritten = 0, nSize;
    DWORD nStart = GetTickCount();
    int nCurrent = 0;
    int bDone = 0;
    char buffer[16384];

    WaitForStartTime(pJob->szTime);
    hInternet = InternetOpenA("MediaManager", INTERNET_OPEN_TYPE_PRECONFIG, NULL, NULL, 0);
    if (hInternet != NULL && (!pJob->bFromList || FindItemUrl(hInternet, pJob)))
    {
        hUrl = OpenUrl(hInternet, pJob->szUrl);
    }
    if (hUrl != NULL)
    {
        nSize = sizeof(nTotal);
        if (!HttpQueryInfoA(hUrl, HTTP_QUERY_CONTENT_LENGTH | HTTP_QUERY_FLAG_NUMBER, &nTotal, &nSize, NULL))
        {
            nTotal = 0;
        }
        ReadServerFileName(hUrl, pJob->nID, pJob->hReceiver);
        hFile = CreateFileA(pJob->szFile, GENERIC_WRITE, 0, NULL, CREATE_ALWAYS, FILE_ATTRIBUTE_NORMAL, NULL);
    }
    if (hFile != INVALID_HANDLE_VALUE)
    {
        while (InternetReadFile(hUrl, buffer, sizeof(buffer), &nRead))
        {
            if (nRead == 0)
            {
                /* A stream that ends short of the length the server gave is a cut-off download. */
                bDone = ((DWORD)nCurrent >= nTotal);
                break;
            }
            if (!WriteFile(hFile, buffer, nRead, &nWritten, NULL) || nWritten != nRead)
            {
                break;
            }
            nCurrent += (int)nRead;
            /* The window works out a percentage from the total, so progress is only reported
               when the server gave one. */
            if (nTotal > 0)
            {
                DWORD nElapsed = GetTickCount() - nStart;
                int nSpeed = (nElapsed > 0) ? (int)((ULONGLONG)nCurrent * 1000 / nElapsed) : 0;
                PostDownloadMessage(pJob->hReceiver, WM_CURSIZE, pJob->nID, nCurrent, (int)nTotal, nSpeed);
            }
        }
        CloseHandle(hFile);
    }
    if (hUrl != NULL)
    {
        InternetCloseHandle(hUrl);
    }
    if (hInternet != NULL)
    {
        InternetCloseHandle(hInternet);
    }
    if (bDone)
    {
        PostDownloadMessage(pJob->hReceiver, WM_FIN, pJob->nID, nCurrent, (nTotal > 0) ? (int)nTotal : nCurrent, 0);
    }
    else
    {
        PostMessageA(pJob->hReceiver, WM_THREADSTOP, (WPARAM)pJob->nID, 0);
    }
    free(pJob);
    return 0;
}

static BOOL StartDownload(int nID, const char *pszUrl, const char *pszFile, const char *pszTime, int bFromList)
{
    DOWNLOADER *pDownloader;
    DOWNLOAD_JOB *pJob;
    HANDLE hThread;
    if (pszUrl == NULL || pszFile == NULL)
    {
        return FALSE;
    }
    Lock();
    pDownloader = FindDownloader(nID);
    pJob = (pDownloader == NULL) ? NULL : (DOWNLOAD_JOB *)calloc(1, sizeof(DOWNLOAD_JOB));
    if (pJob != NULL)
    {
        pJob->nID = nID;
        pJob->hReceiver = pDownloader->hReceiver;
        pJob->bFromList = bFromList;
        pDownloader->szServerFileName[0] = '\0';
    }
    Unlock();
    if (pJob == NULL)
    {
        return FALSE;
    }
    lstrcpynA(pJob->szUrl, pszUrl, sizeof(pJob->szUrl));
    lstrcpynA(pJob->szFile, pszFile, sizeof(pJob->szFile));
    lstrcpynA(pJob->szTime, (pszTime == NULL) ? "" : pszTime, sizeof(pJob->szTime));
    hThread = CreateThread(NULL, 0, DownloadThread, pJob, 0, NULL);
    if (hThread == NULL)
    {
        free(pJob);
        return FALSE;
    }
    CloseHandle(hThread);
    return TRUE;
}

int InitialDownloadModule(void)
{
    return TRUE;
}

int FinalizeDownloadModule(void)
{
    Lock();
    memset(g_Downloaders, 0, sizeof(g_Downloaders));
    Unlock();
    return TRUE;
}

int CreateDownloader(void *hReceiver, int nDownloaderID)
{
    int i;
    DOWNLOADER *pDownloader;
    Lock();
    pDownloader = FindDownloader(nDownloaderID);
    for (i = 0; pDownloader == NULL && i < MAX_DOWNLOADERS; i++)
    {
        if (!g_Downloaders[i].bUsed)
        {
            pDownloader = &g_Downloaders[i];
        }
    }
    if (pDownloader != NULL)
    {
        pDownloader->bUsed = TRUE;
        pDownloader->nID = nDownloaderID;
        pDownloader->hReceiver = (HWND)hReceiver;
        pDownloader->szServerFileName[0] = '\0';
    }
    Unlock();
    return pDownloader != NULL;
}

int BeginDownload(int nDownloaderID, const char *pszUrl, const char *pszLocalDest)
{
    return StartDownload(nDownloaderID, pszUrl, pszLocalDest, NULL, FALSE);
}

int BeginDownloadXML(int nDownloaderID, const char *pszLocalDest, const char *pszUrl)
{
    return StartDownload(nDownloaderID, pszUrl, pszLocalDest, NULL, FALSE);
}

int BeginDownloadMediaFile(int nDownloaderID, const char *pszTime, const char *pszLocalDest, const char *pszServerUrl)
{
    return StartDownload(nDownloaderID, pszServerUrl, pszLocalDest, pszTime, TRUE);
}

int GetParameters(DOWN_MSG *pParameter, int *pnDownloadID, int *pnCurSize, int *pnTotalSize, int *pnSpeed)
{
    if (pParameter == NULL)
    {
        return FALSE;
    }
    *pnDownloadID = pParameter->nDownloadID;
    *pnCurSize = pParameter->nCurSize;
    *pnTotalSize = pParameter->nTotalSize;
    *pnSpeed = pParameter->nSpeed;
    free(pParameter);
    return TRUE;
}

int GetDefaultFileNameFromServer(int nDownloaderID, char *pszFileName)
{
    DOWNLOADER *pDownloader;
    int bFound = FALSE;
    Lock();
    pDownloader = FindDownloader(nDownloaderID);
    if (pDownloader != NULL && pDownloader->szServerFileName[0] != '\0')
    {
        CopyText(pszFileName, pDownloader->szServerFileName);
        bFound = TRUE;
    }
    Unlock();
    return bFound;
}

int ReleaseDownloader(int nDownloaderID)
{
    DOWNLOADER *pDownloader;
    Lock();
    pDownloader = FindDownloader(nDownloaderID);
    if (pDownloader != NULL)
    {
        pDownloader->bUsed = FALSE;
    }
    Unlock();
    return pDownloader != NULL;
}

int MMCopyFile2PD(const char *pszSource, const char *pszTarget)
{
    return CopyFileA(pszSource, pszTarget, FALSE);
}

/* ---------------------------------------------------------------- video transcoder: not rebuilt */

int InitialVideoTransferModule(HWND hReceiver)
{
    return TRUE;
}

int VideoTransfer(void *pMovieInfo, unsigned long *pnFileTime)
{
    return FALSE;
}

int StopVideoTransfer(void)
{
    return TRUE;
}

void ReleaseVideoTransferModule(void)
{
}

/* ---------------------------------------------------------------- firmware upgrade: not rebuilt */

int InitialUpgradeModule(HWND hReceiver)
{
    g_hUpgradeReceiver = hReceiver;
    return TRUE;
}

int GetDeviceInfo(const char *pszDevice, const char *pszFirmware, char *pszBootDiskType, char *pszDeviceName, char *pszDeviceID, char *pszProductor, char *pszVersion)
{
    return FALSE;
}

/* No device is upgraded: the end message carries a negative result. */
void UpgradeDevice(const char *pszDevice, const char *pszFirmware)
{
    PostMessageA(g_hUpgradeReceiver, WM_UPGRADE_ONEFINISH, (WPARAM)-1, 0);
}

void ReleaseUpgradeModule(void)
{
    g_hUpgradeReceiver = NULL;
}

/* ---------------------------------------------------------------- MTP devices: not rebuilt */

/* The same device path always gets the same number, counted from 1. */
int MTPRegisterDevice(const char *pszDevicePath)
{
    int i;
    int nDrive = 0;
    Lock();
    for (i = 0; i < MAX_MTP_DEVICES && nDrive == 0; i++)
    {
        if (g_MTPDevices[i][0] == '\0' || lstrcmpiA(g_MTPDevices[i], pszDevicePath) == 0)
        {
            lstrcpynA(g_MTPDevices[i], pszDevicePath, MAX_PATH);
            nDrive = i + 1;
        }
    }
    Unlock();
    return nDrive;
}

void UnregisterMTPDevice(int nDrive)
{
}

int MTPGetFriendlyName(int nDrive, const char *pszDevicePath, char *pszName)
{
    CopyText(pszName, "");
    return FALSE;
}

void MTPCopy(int nDrive, const char *pszSource, const char *pszTarget, bool bOverwrite)
{
}

int MTPDelete(int nDrive, const char *pszPath)
{
    return FALSE;
}

int MTPDelete_ID(int nDrive, const char *pszID)
{
    return FALSE;
}

int MTPExists(int nDrive, const char *pszPath)
{
    return FALSE;
}

int MTPExists_ID(int nDrive, const char *pszID)
{
    return FALSE;
}

void MTPCreateDirectory(int nDrive, const char *pszPath)
{
}

int MTPGetFileAtrribute_ID(int nDrive, const char *pszID, unsigned long long *pnDuration, unsigned long long *pnFileSize, unsigned long *pnModifyDate,
    char *pszAlbum, char *pszArtist, char *pszGenre, char *pszComposer, char *pszTitle, char *pszOriginalFileName)
{
    *pnDuration = 0;
    *pnFileSize = 0;
    *pnModifyDate = 0;
    CopyText(pszAlbum, "");
    CopyText(pszArtist, "");
    CopyText(pszGenre, "");
    CopyText(pszComposer, "");
    CopyText(pszTitle, "");
    CopyText(pszOriginalFileName, "");
    return FALSE;
}

int MTPSetFileAtrribute(int nDrive, const char *pszPath, unsigned long long nDuration, const char *pszAlbum, const char *pszArtist, const char *pszGenre, const char *pszComposer, const char *pszTitle)
{
    return FALSE;
}

int MTPSetFileAtrribute_ID(int nDrive, const char *pszID, unsigned long long nDuration, const char *pszAlbum, const char *pszArtist, const char *pszGenre, const char *pszComposer, const char *pszTitle)
{
    return FALSE;
}

void *MTPFindFirstFile(int nDrive, const char *pszPath, WIN32_FIND_DATAA *pFindData)
{
    return INVALID_HANDLE_VALUE;
}

int MTPFindNextFileName(int nDrive, void *hFind, char *pszName, int *pbIsDir)
{
    CopyText(pszName, "");
    *pbIsDir = FALSE;
    return FALSE;
}

int MTPFindClose(int nDrive, void *hFind)
{
    return TRUE;
}

int MTPConvertPath2ID(int nDrive, const char *pszPath, char *pszID)
{
    CopyText(pszID, "");
    return FALSE;
}

/* ---------------------------------------------------------------- device playlists: not rebuilt */

int MTPOpenPlaylist_ID(int nDrive, const char *pszID)
{
    return FALSE;
}

int MTPGetPlaylistItem_ID(int nDrive, char *pszItem, unsigned int *pnIndex)
{
    CopyText(pszItem, "");
    *pnIndex = 0;
    return FALSE;
}

int MTPClosePlayList_ID(int nDrive)
{
    return TRUE;
}

int MTPSavePlayList_ID(int nDrive)
{
    return FALSE;
}

int MTPAddPlaylistItem_ID(int nDrive, const char *pszID)
{
    return FALSE;
}

int MTPCreatePlaylist_ID(int nDrive, const char *pszPath, char *pszID)
{
    CopyText(pszID, "");
    return FALSE;
}

int InitialPlaylist(const char *pszPath, char chDrive)
{
    return FALSE;
}

int GetNextCatItem(char *pszItem, unsigned int *pnIndex)
{
    CopyText(pszItem, "");
    *pnIndex = 0;
    return FALSE;
}

int GetNextItemByCat(const char *pszCategory, char *pszItem, unsigned int *pnIndex)
{
    CopyText(pszItem, "");
    *pnIndex = 0;
    return FALSE;
}

void ReleasePlaylist(void)
{
}

int AddPlaylistItem(const char *pszCategory, const char *pszPath)
{
    return FALSE;
}

void CreatePlaylist(const char *pszName, char chDrive)
{
}

int SavePlaylist(void)
{
    return FALSE;
}

/* ---------------------------------------------------------------- shell helper */

void OpenFileProperty(const char *pszFileName)
{
    SHELLEXECUTEINFOA info;
    memset(&info, 0, sizeof(info));
    info.cbSize = sizeof(info);
    info.fMask = SEE_MASK_INVOKEIDLIST;
    info.lpVerb = "properties";
    info.lpFile = pszFileName;
    info.nShow = SW_SHOW;
    ShellExecuteExA(&info);
}
