using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Ixveren.Common.Windows
{
    /// <summary>
    /// A Win32Exception that names the Windows function that failed. Without a message it takes
    /// the last Win32 error of the calling thread.
    /// </summary>
    public class Win32ExceptionWithFunction : Win32Exception
    {
        public string Function { get; private set; }

        public Win32ExceptionWithFunction(string function)
            : base(Marshal.GetLastWin32Error())
        {
            Function = function;
        }

        public Win32ExceptionWithFunction(string function, string message)
            : base(message)
        {
            Function = function;
        }

        public override string Message
        {
            get { return Function + ": " + base.Message; }
        }
    }
}
