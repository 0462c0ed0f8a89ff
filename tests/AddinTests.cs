/*
 * Drives the add-in the way SolidWorks and the studio page do: each test connects a SwAddin to a
 * new SldWorks, finds the WebView2 inside the task pane, posts JSON as the page would, and reads
 * the host's answers from the browser's reply box. Start must run before any post, and replies are
 * collected by pumping window messages in WaitForReplies. The registration test reads the registry
 * directly. The config test rewrites the shared config file and puts the old text back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace SelvaRia.Tests
{
    public class AddinTests
    {
        private const string Studio = "https://studio.example.com/selvaria/";
        /// <summary>
        /// The config file beside the assembly that holds StudioHost;
        /// BadConfigShowsStartupErrorInStatusLine overwrites it, so it restores the original text
        /// in its finally block.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(Path.GetDirectoryName(typeof(StudioHost).Assembly.Location), "SelvaRia.Addin.config.json");

        [Fact]
        public void ConnectShowsStudioHostInTaskPaneAndDisconnectRemovesIt()
        {
            var solidWorks = new SldWorks();
            var addin = new SwAddin();
            Assert.True(addin.ConnectToSW(solidWorks, 7));
            // The panel's first control must be the StudioHost itself, which is kept so that its
            // disposal can be checked after disconnecting.
            var host = Assert.IsType<StudioHost>(solidWorks.Frame.Controls.OfType<TaskpaneView>().Single().Controls[0]);
            Assert.True(addin.DisconnectFromSW());
            Assert.Empty(solidWorks.Frame.Controls.OfType<TaskpaneView>());
            Assert.True(host.IsDisposed);
        }

        [Fact]
        public void RegisterWritesAddinKeysAndUnregisterRemovesThem()
        {
            const string addinKey = @"SOFTWARE\SolidWorks\Addins\{AC08AA01-8BBE-4F3B-9317-3E76634919B4}";
            const string startupKey = @"SOFTWARE\SolidWorks\AddInsStartup\{AC08AA01-8BBE-4F3B-9317-3E76634919B4}";
            SwAddin.Register(typeof(SwAddin));
            using (var key = Registry.LocalMachine.OpenSubKey(addinKey))
            {
                // Both keys must hold 0 as their default value, and Unregister must delete both of
                // them.
                Assert.Equal(0, key.GetValue(null));
                Assert.NotEmpty((string)key.GetValue("Title"));
                Assert.NotEmpty((string)key.GetValue("Description"));
            }
            using (var key = Registry.CurrentUser.OpenSubKey(startupKey)) Assert.Equal(0, key.GetValue(null));
            SwAddin.Unregister(typeof(SwAddin));
            Assert.Null(Registry.LocalMachine.OpenSubKey(addinKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(startupKey));
        }

        [Fact]
        public void PlanPostedFromStudioPageIsModeledAndAnswered()
        {
            var solidWorks = new SldWorks();
            using (solidWorks.Frame)
            {
                var browser = Start(solidWorks);
                var outputRoot = JObject.Parse(File.ReadAllText(ConfigPath)).Value<string>("outputRoot");
                // The status line must end with the outputRoot read from the config, so the
                // startup text reflects the configured folder.
                Assert.EndsWith("工作台 · 模型输出：" + outputRoot, Status(browser));
                browser.Controls["message"].Text = Message(JObject.Parse(CadPlanTests.Plan));
                ((Button)browser.Controls["post"]).PerformClick();
                var reply = WaitForReplies(browser, 1).Single();
                Assert.True(reply.Value<bool>("ok"), reply.Value<string>("message"));
                // The run folder is whatever follows "目录：" in the reply, and its parent must equal
                // outputRoot, so each run folder sits directly under it.
                var folder = reply.Value<string>("message").Split(new[] { "目录：" }, StringSplitOptions.None)[1];
                Assert.Equal(outputRoot, Path.GetDirectoryName(folder));
                Assert.Equal("模型已保存：" + folder, Status(browser));
                // Per run: one part file and one drawing per part (four parts give 4 and 4), plus
                // one assembly, one BOM csv and one process draft.
                Assert.Equal(new[] { 4, 4, 1, 1, 1 }, new[] { "*.SLDPRT", "*.SLDDRW", "*.SLDASM", "*.csv", "*.md" }.Select(pattern => Directory.GetFiles(folder, pattern).Length));
            }
        }

        /// <summary>
        /// The cases are an http address, a relative outputRoot and truncated JSON. The last one
        /// checks only the prefix, since the rest of that text comes from the parse error.
        /// </summary>
        [Theory]
        [InlineData("{ 'studioUrl': 'http://studio.example.com/selvaria/', 'outputRoot': '/tmp/SelvaRia' }", "启动失败：请在插件配置中填入已发布的 HTTPS ")]
        [InlineData("{ 'studioUrl': 'https://studio.example.com/selvaria/', 'outputRoot': 'SelvaRia' }", "启动失败：请配置绝对路径项目输出目录。")]
        [InlineData("{ 'studioUrl': 'https://studio.example.com/selvaria/'", "启动失败：")]
        public void BadConfigShowsStartupErrorInStatusLine(string config, string status)
        {
            var original = File.ReadAllText(ConfigPath);
            var solidWorks = new SldWorks();
            try
            {
                File.WriteAllText(ConfigPath, config);
                using (solidWorks.Frame) Assert.StartsWith(status, Status(Start(solidWorks)));
            }
            finally { File.WriteAllText(ConfigPath, original); }
        }

        [Fact]
        public void PanelAnswersInvalidAndConcurrentPlansAndIgnoresOtherPages()
        {
            var solidWorks = new SldWorks();
            using (solidWorks.Frame)
            {
                var browser = Start(solidWorks);
                var invalid = JObject.Parse(CadPlanTests.Plan);
                invalid["title"] = "";
                var plan = Message(JObject.Parse(CadPlanTests.Plan));
                browser.CoreWebView2.PostMessageFromPage(Studio, Message(invalid));
                // A page elsewhere gets no reply and queues nothing, so the next plan runs and the one after it is
                // refused while it is queued.
                browser.CoreWebView2.PostMessageFromPage("https://other.example.com/selvaria/", plan);
                // A query string still counts as the studio page, so this plan is accepted and
                // starts modelling.
                browser.CoreWebView2.PostMessageFromPage(Studio + "?session=2", plan);
                browser.CoreWebView2.PostMessageFromPage(Studio, plan);
                var replies = WaitForReplies(browser, 3);
                // Replies appear in the order they are answered, not the order they were posted:
                // the refused plan is answered at once, and the accepted one only after modelling
                // finishes, so it comes third.
                Assert.Equal(new[] { false, false, true }, replies.Select(reply => reply.Value<bool>("ok")));
                Assert.Equal("设计标题无效。", replies[0].Value<string>("message"));
                Assert.Equal("SolidWorks 正在执行上一项建模任务。", replies[1].Value<string>("message"));
            }
        }

        [Fact]
        public void NavigationAwayFromStudioPageIsCancelled()
        {
            var solidWorks = new SldWorks();
            using (solidWorks.Frame)
            {
                var browser = Start(solidWorks);
                // A different host and a different path on the same host are both cancelled,
                // leaving Source on the studio page, while a fragment on the studio page is let
                // through.
                browser.Source = new Uri("https://other.example.com/selvaria/");
                browser.Source = new Uri("https://studio.example.com/other/");
                Assert.Equal(Studio, browser.Source.AbsoluteUri);
                browser.Source = new Uri(Studio + "#plan");
                Assert.Equal(Studio + "#plan", browser.Source.AbsoluteUri);
            }
        }

        // Loads the add-in into the stand-in and shows its window, as SolidWorks does; returns the panel's browser.
        private static WebView2 Start(SldWorks solidWorks)
        {
            Assert.True(new SwAddin().ConnectToSW(solidWorks, 1));
            solidWorks.Frame.Show();
            // Lets the shown window process its pending messages before the browser and status
            // line are read.
            Application.DoEvents();
            return solidWorks.Frame.Controls.OfType<TaskpaneView>().Single().Controls[0].Controls.OfType<WebView2>().Single();
        }

        /// <summary>
        /// The status line is the single Label beside the browser in the host control.
        /// </summary>
        private static string Status(WebView2 browser) => browser.Parent.Controls.OfType<Label>().Single().Text;

        private static string Message(JObject plan) => new JObject { ["type"] = "selvaria:apply-plan", ["plan"] = plan }.ToString();

        // Pumps the window messages until the page shows the given number of replies from the host.
        private static List<JObject> WaitForReplies(WebView2 browser, int count)
        {
            // The 20-second limit returns whatever replies were read so far, so a missing reply
            // fails the caller's assertions instead of hanging the test.
            var clock = Stopwatch.StartNew();
            var replies = new List<JObject>();
            while (clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                Application.DoEvents();
                // Re-reads the whole reply box on each pass; blank lines are skipped because each
                // posted reply ends with a newline.
                replies = ((TextBox)browser.Controls["replies"]).Lines.Where(line => line.Length > 0).Select(JObject.Parse).ToList();
                if (replies.Count >= count) break;
            }
            return replies;
        }
    }
}
