/*
 * Hooks the class into SolidWorks as a COM add-in. On connect it registers itself for callbacks,
 * writes a small bitmap to disk, opens a task pane with that icon and embeds a StudioHost window
 * in it. On disconnect it removes the pane and releases that state. Register and Unregister write
 * and delete the registry keys that list the add-in under its GUID.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace SelvaRia
{
    [ComVisible(true)]
    [Guid("AC08AA01-8BBE-4F3B-9317-3E76634919B4")]
    [ProgId("SelvaRia.SwAddin")]
    public sealed class SwAddin : ISwAddin
    {
        /// <summary>
        /// Set by ConnectToSW and cleared by DisconnectFromSW; held as object and reached through
        /// dynamic calls.
        /// </summary>
        private object _sw;
        private object _taskpane;
        private StudioHost _host;

        public bool ConnectToSW(object ThisSW, int cookie)
        {
            try
            {
                _sw = ThisSW;
                dynamic app = _sw;
                // Hands this instance and the cookie to SolidWorks before any task pane is
                // created.
                app.SetAddinCallbackInfo2(0, this, cookie);
                // CreateTaskpaneView2 takes an image path, so the bitmap is saved to disk first.
                string icon = CreateIcon();
                _taskpane = app.CreateTaskpaneView2(icon, "quavoto AI CAD");
                _host = new StudioHost(ThisSW);
                dynamic pane = _taskpane;
                // The host window must exist before its 64-bit handle can be placed in the pane.
                pane.DisplayWindowFromHandlex64(_host.Handle.ToInt64());
                pane.ShowView();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("quavoto AI CAD 加载失败：" + ex.Message, "quavoto AI CAD", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returning false tells SolidWorks the add-in did not load.
                return false;
            }
        }

        public bool DisconnectFromSW()
        {
            try
            {
                if (_taskpane != null)
                {
                    dynamic pane = _taskpane;
                    pane.DeleteView();
                }
            }
            catch { }
            _host?.Dispose();
            _host = null;
            _taskpane = null;
            _sw = null;
            return true;
        }

        /// <summary>
        /// Draws a 20x20 bitmap and overwrites taskpane.bmp under local application data on each
        /// call, then returns its path.
        /// </summary>
        private static string CreateIcon()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaRia");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "taskpane.bmp");
            using (var bmp = new Bitmap(20, 20))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(9, 34, 49));
                using (var pen = new Pen(Color.FromArgb(55, 212, 189), 2))
                {
                    // The circle spans pixels 3 to 17 around centre 10, and the vertical line at
                    // x=10 crosses it.
                    g.DrawEllipse(pen, 3, 3, 14, 14);
                    g.DrawLine(pen, 10, 1, 10, 19);
                }
                bmp.Save(file, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            return file;
        }

        [ComRegisterFunction]
        public static void Register(Type type)
        {
            string key = @"SOFTWARE\SolidWorks\Addins\{" + type.GUID.ToString().ToUpperInvariant() + "}";
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(key))
            {
                if (rk == null)
                    throw new InvalidOperationException("无法写入 SolidWorks 插件注册表。");

                rk.SetValue(null, 0, RegistryValueKind.DWord);
                rk.SetValue("Title", "quavoto AI CAD");
                rk.SetValue("Description", "quavoto AI 驱动 SolidWorks 原生零件、装配、BOM 与工程图");
            }
            using (RegistryKey startup = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SolidWorks\AddInsStartup\{" + type.GUID.ToString().ToUpperInvariant() + "}"))
            {
                // The machine key throws when it cannot be written, but a failed startup key is
                // skipped.
                if (startup != null) startup.SetValue(null, 0, RegistryValueKind.DWord);
            }
        }

        [ComUnregisterFunction]
        public static void Unregister(Type type)
        {
            string g = "{" + type.GUID.ToString().ToUpperInvariant() + "}";
            // Passing false means a missing key does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\SolidWorks\Addins\" + g, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\SolidWorks\AddInsStartup\" + g, false);
        }
    }
}
