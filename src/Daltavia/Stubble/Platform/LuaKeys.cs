namespace Platform.Windows
{
    /// <summary>
    /// Key codes for platform.input.is_key_down: the Windows virtual-key values that the input
    /// source records. Lua reads them from the global table keys.
    /// </summary>
    public static class LuaKeys
    {
        public const int A = 0x41;
        public const int B = 0x42;
        public const int C = 0x43;
    }
}
