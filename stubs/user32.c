/* Stand-in for the keyboard behind Windows' user32.dll: not the real library, only the call the mod
 * makes (GetAsyncKeyState) and one the host uses to hold or release a key. Built as user32.dll.so,
 * the name .NET on Linux looks for when code imports "user32.dll". */
static int held[256];

/* High bit set while key vk is held, as user32 answers. */
short GetAsyncKeyState(int vKey)
{
    return (vKey > 0 && vKey < 256 && held[vKey]) ? (short)0x8000 : 0;
}

/* Host side (example, tests): down != 0 holds key vk, 0 releases it. */
void SetKeyHeld(int vKey, int down)
{
    if (vKey > 0 && vKey < 256)
        held[vKey] = down != 0;
}
