/* Stand-in for Windows' shell32.dll: SHChangeNotify, the shell's refresh, has nothing to refresh here. */
void SHChangeNotify(unsigned int eventId, unsigned int flags, void *item1, void *item2)
{
}
