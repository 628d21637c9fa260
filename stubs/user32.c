/* Stand-in for Windows' user32.dll, which Linux lacks. Built to libuser32.so beside TalkCode.exe,
   where Mono finds it for user32.dll. Its one function answers TalkCode's question whether a
   screen reader is running with "none", the truth on these machines. */
#define SPI_GETSCREENREADER 0x0046

int SystemParametersInfoW(unsigned action, unsigned param, void *value, unsigned winIni)
{
    if (action != SPI_GETSCREENREADER) return 0;
    *(int *)value = 0;
    return 1;
}
