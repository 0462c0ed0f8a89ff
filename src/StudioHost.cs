/*
 * Hosts the studio web page in a WebView2 control with a status label above it, and turns plan
 * messages from that page into SolidWorks modelling runs. At startup it reads the studio address
 * and output root from a JSON config next to the assembly. After that it accepts only navigations
 * and messages whose scheme, host, port and path match that address. A valid apply-plan message is
 * parsed, marks the host busy, and is run later on the UI thread. Each outcome, success or error,
 * is posted back to the page as an apply-result message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelvaRia
{
    internal sealed class StudioHost : UserControl
    {
        private readonly object _solidWorks;
        private readonly WebView2 _browser;
        private readonly Label _status;
        private Uri _studio;
        private bool _busy;
        private string _outputRoot = "";

        public StudioHost(object solidWorks)
        {
            _solidWorks = solidWorks;
            Dock = DockStyle.Fill;
            _status = new Label { Dock = DockStyle.Top, Height = 42, Text = "青枢 AI CAD 正在启动…", Padding = new Padding(10), ForeColor = Color.FromArgb(18, 62, 74) };
            _browser = new WebView2 { Dock = DockStyle.Fill };
            // The browser is added before the label, so the browser fills whatever space the
            // top-docked label leaves.
            Controls.Add(_browser);
            Controls.Add(_status);
            // Initialisation runs on Load; InitializeAsync catches its own errors and shows them
            // in the status label.
            Load += async (_, __) => await InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                var configPath = Path.Combine(Path.GetDirectoryName(typeof(StudioHost).Assembly.Location), "SelvaRia.Addin.config.json");
                var config = JObject.Parse(File.ReadAllText(configPath));
                var source = config.Value<string>("studioUrl");
                _outputRoot = config.Value<string>("outputRoot") ?? "";
                // Only an absolute HTTPS address is accepted, and it becomes the reference that
                // IsAllowedSource compares against.
                if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                    throw new InvalidOperationException("请在插件配置中填入已发布的 HTTPS 青枢 AI CAD 工作台地址。");
                if (!Path.IsPathRooted(_outputRoot)) throw new InvalidOperationException("请配置绝对路径项目输出目录。");
                _studio = uri;
                var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaRia", "WebView2");
                var environment = await CoreWebView2Environment.CreateAsync(null, userData);
                await _browser.EnsureCoreWebView2Async(environment);
                _browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                // The handlers are attached before Source is set, so the first navigation is
                // already filtered.
                _browser.CoreWebView2.NavigationStarting += OnNavigationStarting;
                _browser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                _browser.Source = uri;
                _status.Text = "已连接青枢工作台 · 模型输出：" + _outputRoot;
            }
            catch (Exception error)
            {
                _status.Text = "启动失败：" + error.Message;
            }
        }

        private bool IsAllowedSource(string source)
        {
            // Returns false until startup has stored the studio address. The query and fragment
            // are not compared, so any query on the studio path passes.
            if (_studio == null || !Uri.TryCreate(source, UriKind.Absolute, out var candidate)) return false;
            return candidate.Scheme == Uri.UriSchemeHttps && candidate.Host.Equals(_studio.Host, StringComparison.OrdinalIgnoreCase)
                && candidate.Port == _studio.Port && candidate.AbsolutePath.Equals(_studio.AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (!IsAllowedSource(args.Uri)) args.Cancel = true;
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (!IsAllowedSource(args.Source)) return;
            try
            {
                var envelope = JObject.Parse(args.WebMessageAsJson);
                if (envelope.Value<string>("type") != "selvaria:apply-plan") return;
                // Only one run can happen at a time, so a message that arrives while busy gets an
                // error reply. Parse runs before _busy is set, so an invalid plan is rejected
                // without blocking later requests.
                if (_busy) throw new InvalidOperationException("SolidWorks 正在执行上一项建模任务。");
                var plan = CadPlan.Parse(envelope["plan"]);
                _busy = true;
                try
                {
                    _status.Text = "SolidWorks 正在创建原生模型…";
                    // BeginInvoke queues the run on the UI thread and returns immediately. If
                    // queuing throws, _busy is reset and the error is sent back as a reply.
                    BeginInvoke(new Action(() => ExecutePlan(plan)));
                }
                catch { _busy = false; throw; }
            }
            catch (Exception error) { Reply(false, error.Message); }
        }

        /// <summary>
        /// Runs on the UI thread. _busy is cleared in finally whatever the outcome, so the next
        /// plan can be accepted.
        /// </summary>
        private void ExecutePlan(CadPlan plan)
        {
            try
            {
                var modeler = new SolidWorksModeler(_solidWorks, _outputRoot);
                var result = modeler.Execute(plan);
                _status.Text = "模型已保存：" + result.OutputDirectory;
                Reply(true, "SolidWorks 已生成 " + result.PartPaths.Count + " 个零件、" + result.ComponentCount + " 个装配实例、" + result.DrawingPaths.Count + " 张工程图，并从模型导出 BOM 与工艺草案。目录：" + result.OutputDirectory);
            }
            catch (Exception error)
            {
                _status.Text = "建模失败：" + error.Message;
                Reply(false, "SolidWorks 建模失败：" + error.Message + "。已生成的文件请在输出目录检查。");
            }
            finally { _busy = false; }
        }

        private void Reply(bool ok, string message)
        {
            // Drops the reply without error if the WebView2 core was never created.
            if (_browser.CoreWebView2 == null) return;
            _browser.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(new { type = "selvaria:apply-result", ok, message }));
        }
    }
}
