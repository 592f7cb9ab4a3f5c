using System.Runtime.InteropServices;
namespace BCUsignature
{
    //Interface declaration
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IMyClass
    {
        string SignBCUstring(string name, string OneTime, string AR, string UUID, string Pkey, string PkeyPwd);
        bool GetHashSha256(string filename);
    }

    public static class Exports
    {
        /// <summary>
        /// This function creates an instance of the MyClass
        /// </summary>
        /// <param name="pInterface">The new instance</param>
        public static void GetClass([MarshalAs(UnmanagedType.Interface)] out IMyClass pInterface)
        {
            // Each call creates a new MyClass, so a hash stored by GetHashSha256 can be used only
            // through the same returned instance.
            pInterface = new MyClass();
        }
    }
}
