/* Stand-in for user32.dll, the Windows desktop: SystemParametersInfo reports that the setting was applied. */
int SystemParametersInfo(int uiAction, int uiParam, const char *pvParam, int fWinIni)
{
    return 1;
}
