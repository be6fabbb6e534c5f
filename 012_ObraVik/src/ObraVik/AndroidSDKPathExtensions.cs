namespace ObraVik
{
    public static class AndroidSDKPathExtensions
    {
        /// <summary>
        /// The Android Debug Bridge inside an Android SDK directory: the file whose presence
        /// tells that the directory holds a usable SDK.
        /// </summary>
        public static string Bs(this string sdkPath)
        {
            return System.IO.Path.Combine(sdkPath, "platform-tools\\adb.exe");
        }
    }
}
