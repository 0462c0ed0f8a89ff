/*
 * Runs the modeler end to end against a live SldWorks instance, writing under a temp folder, and
 * checks both the produced files and the text of the BOM and the process draft. A second test
 * points the default part template at a missing file and expects Execute to fail with a message
 * naming that setting.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xunit;

namespace SelvaRia.Tests
{
    public class SolidWorksModelerTests
    {
        private static readonly string OutputRoot = Path.Combine(Path.GetTempPath(), "SelvaRia.Tests");

        [Fact]
        public void ExecuteSavesModelsAndWritesBomAndProcessDraftFromThem()
        {
            // The shared plan has four distinct parts and six placements, hence four part files,
            // four drawings and six components.
            var result = new SolidWorksModeler(new SldWorks(), OutputRoot).Execute(CadPlan.Parse(JObject.Parse(CadPlanTests.Plan)));
            Assert.StartsWith(Path.Combine(OutputRoot, "传动组件_"), result.OutputDirectory);
            Assert.Equal(4, result.PartPaths.Count);
            Assert.Equal(4, result.DrawingPaths.Count);
            Assert.All(result.PartPaths.Concat(result.DrawingPaths).Concat(new[] { result.AssemblyPath, result.BomPath, result.ProcessPath }), path => Assert.True(File.Exists(path), path));
            Assert.Equal(6, result.ComponentCount);
            var bom = File.ReadAllLines(result.BomPath);
            Assert.Contains("\"flange\",\"flange.SLDPRT\",\"法兰\",\"Q235\",\"2\"", bom);
            Assert.Contains("\"plate\",\"plate.SLDPRT\",\"底板\",\"304不锈钢\",\"1\"", bom);
            Assert.Contains("\"bolt\",\"bolt.SLDPRT\",\"螺栓\",\"6061铝合金\",\"2\"", bom);
            var process = File.ReadAllText(result.ProcessPath);
            // Carriage returns are stripped so the multi-line match holds whatever line ending the
            // writer used; the flange box comes from its 200 diameter and 20 thickness.
            Assert.Contains("## flange · flange.SLDPRT\n- 数量：2\n- 模型包围盒：200 × 200 × 20\n", process.Replace("\r", ""));
            Assert.Contains("- 模型包围盒：300 × 200 × 10", process);
            Assert.Contains("- 模型包围盒：40 × 40 × 300", process);
        }

        [Fact]
        public void ExecuteFailsWithoutDefaultPartTemplate()
        {
            var solidWorks = new SldWorks();
            solidWorks.SetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplatePart, Path.Combine(OutputRoot, "missing.prtdot"));
            var error = Assert.Throws<InvalidOperationException>(() => new SolidWorksModeler(solidWorks, OutputRoot).Execute(CadPlan.Parse(JObject.Parse(CadPlanTests.Plan))));
            Assert.StartsWith("SolidWorks 默认swDefaultTemplatePart模板未配置或文件不存在", error.Message);
        }
    }
}
