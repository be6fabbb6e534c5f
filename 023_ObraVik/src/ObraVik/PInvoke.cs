namespace ObraVik
{
    /// <summary>
    /// The HRESULT values that the package's COM objects return.
    /// </summary>
    public static class PInvoke
    {
        public const int S_OK = 0;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_NOTIMPL = unchecked((int)0x80004001);
    }
}
