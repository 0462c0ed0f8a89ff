using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SelvaRia
{
    /// <summary>
    /// Does the hosts' part and no more: with register or unregister it calls the add-in's COM registration
    /// function as regasm does; otherwise it loads the add-in into the SolidWorks stand-in as SolidWorks does.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var type = typeof(SwAddin);
            if (args.Length == 1 && (args[0] == "register" || args[0] == "unregister"))
            {
                var attribute = args[0] == "register" ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
                type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Single(method => method.IsDefined(attribute, false)).Invoke(null, new object[] { type });
                return 0;
            }
            var solidWorks = new SldWorks();
            var addin = new SwAddin();
            if (!addin.ConnectToSW(solidWorks, 1)) return 1;
            Application.Run(solidWorks.Frame);
            addin.DisconnectFromSW();
            return 0;
        }
    }
}
