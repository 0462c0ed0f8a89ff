/*
 * Drives SolidWorks through its COM interop to turn a CadPlan into native files and reports, and
 * collects their paths in a ModelResult. The helpers create documents from the user's default
 * templates, then sketch and extrude one solid per part. Saves are checked to confirm that the
 * file really exists on disk. The saved assembly's component tree is read back into BOM rows,
 * which are written out as a CSV file and a Markdown process draft. Plan lengths are in
 * millimetres and are multiplied by Mm to get the metres the API uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SelvaRia
{
    /// <summary>
    /// Holds the outcome of one modelling run. StudioHost reports OutputDirectory, ComponentCount
    /// and the counts of PartPaths and DrawingPaths back to the page.
    /// </summary>
    internal sealed class ModelResult
    {
        public string OutputDirectory { get; set; } = "";
        public string AssemblyPath { get; set; } = "";
        public string BomPath { get; set; } = "";
        public string ProcessPath { get; set; } = "";
        public int ComponentCount { get; set; }
        public List<string> PartPaths { get; } = new List<string>();
        public List<string> DrawingPaths { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
    }

    internal sealed partial class SolidWorksModeler
    {
        private readonly ISldWorks _sw;
        private readonly string _outputRoot;
        /// <summary>
        /// Converts millimetres to metres; for example, 50 mm × Mm = 0.05 m.
        /// </summary>
        private const double Mm = 0.001;

        /// <summary>
        /// sw must be an ISldWorks, or the cast throws. The output root must be absolute, and it is
        /// normalised with GetFullPath.
        /// </summary>
        public SolidWorksModeler(object sw, string outputRoot)
        {
            _sw = (ISldWorks)(sw ?? throw new ArgumentNullException(nameof(sw)));
            if (string.IsNullOrWhiteSpace(outputRoot) || !Path.IsPathRooted(outputRoot))
                throw new InvalidOperationException("输出目录必须是绝对路径。");
            _outputRoot = Path.GetFullPath(outputRoot);
        }

        /// <summary>
        /// Creates a document from the template path stored in the given user preference. A blank
        /// template path, or one whose file does not exist, fails before NewDocument is called.
        /// </summary>
        private ModelDoc2 NewModel(swUserPreferenceStringValue_e preference)
        {
            var template = _sw.GetUserPreferenceStringValue((int)preference);
            if (string.IsNullOrWhiteSpace(template) || !File.Exists(template))
                throw new InvalidOperationException("SolidWorks 默认" + preference.ToString() + "模板未配置或文件不存在，请在系统选项中设置默认模板。");
            var model = (ModelDoc2)_sw.NewDocument(template, 0, 0, 0);
            return model ?? throw new InvalidOperationException("SolidWorks 无法从模板创建文档：" + template);
        }

        /// <summary>
        /// Sketches on the first reference plane in the template's feature tree and extrudes one
        /// solid. A plate is a width × height rectangle centred on the origin, and a shaft or bolt
        /// is one circle. A flange adds a bore circle and holeCount holes on the bolt circle, so
        /// its nested contours extrude as a disc with openings.
        /// </summary>
        private static void BuildPart(ModelDoc2 model, CadPart part)
        {
            Feature plane = null;
            for (var f = (Feature)model.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
                if (string.Equals(f.GetTypeName2(), "RefPlane", StringComparison.OrdinalIgnoreCase)) { plane = f; break; }
            if (plane == null || !plane.Select2(false, 0)) throw new InvalidOperationException("零件模板中找不到可用基准面。");
            // This first InsertSketch opens a sketch on the selected plane; the second call below
            // closes it before the extrusion.
            model.SketchManager.InsertSketch(true);
            var sketch = model.SketchManager;
            if (part.Kind == "plate") sketch.CreateCornerRectangle(-part.D("width") * Mm / 2, -part.D("height") * Mm / 2, 0, part.D("width") * Mm / 2, part.D("height") * Mm / 2, 0);
            else
            {
                sketch.CreateCircleByRadius(0, 0, 0, part.D("diameter") * Mm / 2);
                if (part.Kind == "flange")
                {
                    sketch.CreateCircleByRadius(0, 0, 0, part.D("boreDiameter") * Mm / 2);
                    for (var i = 0; i < (int)part.D("holeCount"); i++)
                    {
                        // Holes are spaced evenly starting from the +X axis; a holeCount of 4
                        // places them at 0°, 90°, 180° and 270°.
                        var angle = 2 * Math.PI * i / part.D("holeCount");
                        var r = part.D("boltCircleDiameter") * Mm / 2;
                        sketch.CreateCircleByRadius(r * Math.Cos(angle), r * Math.Sin(angle), 0, part.D("holeDiameter") * Mm / 2);
                    }
                }
            }
            model.SketchManager.InsertSketch(true);
            // Flanges and plates extrude by thickness, shafts and bolts by length. A null feature
            // from FeatureExtrusion2 means the extrusion failed.
            var depth = (part.Kind == "flange" || part.Kind == "plate" ? part.D("thickness") : part.D("length")) * Mm;
            if (model.FeatureManager.FeatureExtrusion2(true, false, false, 0, 0, depth, depth, false, false, false, false, 0, 0, false, false, false, false, true, true, true, 0, 0, false) == null)
                throw new InvalidOperationException("SolidWorks 拉伸建模失败：" + part.Id);
        }

        private static void SaveNative(ModelDoc2 model, string path)
        {
            int status = 0, warnings = 0;
            model.ClearSelection2(true);
            // A save counts only when SaveAs returns true, status is 0, and a non-empty file
            // exists at the path.
            if (!model.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref status, ref warnings)
                || status != 0 || !File.Exists(path) || new FileInfo(path).Length == 0)
                throw new InvalidOperationException("SolidWorks 保存文件失败：" + path);
        }

        /// <summary>
        /// Builds BOM rows from what the saved assembly reports, not from the plan. Quantities are
        /// component counts per file path, compared case-insensitively, so three components from
        /// one file give quantity 3. After every part is matched, any extra distinct path means the
        /// tree holds a file that no part accounts for.
        /// </summary>
        private static List<BomRow> ReadAssemblyBom(AssemblyDoc assembly, List<CadPart> parts, Dictionary<string, string> paths, Dictionary<string, ModelDoc2> documents)
        {
            var components = assembly.GetComponents(false) as System.Array;
            if (components == null) throw new InvalidOperationException("SolidWorks 无法回读装配体组件树。");
            var files = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in components)
            {
                var component = (Component2)raw;
                var path = component.GetPathName();
                if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("装配体包含未保存的虚拟组件。");
                files[path] = files.TryGetValue(path, out var count) ? count + 1 : 1;
            }
            var rows = new List<BomRow>();
            foreach (var part in parts)
            {
                var path = paths[part.Id];
                if (!files.TryGetValue(path, out var quantity))
                    throw new InvalidOperationException("SolidWorks 装配体缺少零件：" + part.Id);
                var model = documents[part.Id];
                // The open document must report the same path the part was saved to; otherwise its
                // properties could belong to a different file.
                if (!string.Equals(model.GetPathName(), path, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("SolidWorks 零件文档保存路径回读不一致：" + part.Id);
                rows.Add(new BomRow
                {
                    PartId = part.Id,
                    FileName = Path.GetFileName(path),
                    Quantity = quantity,
                    Name = ReadProperty(model, "Description"),
                    Material = ReadProperty(model, "CallerelMaterial")
                });
            }
            if (files.Count != parts.Count) throw new InvalidOperationException("装配体组件树出现未知零件。");
            return rows;
        }
        private static string ReadProperty(ModelDoc2 model, string name)
        {
            // Prefers the resolved value of the custom property and falls back to the raw text. It
            // throws when both are blank.
            model.Extension.get_CustomPropertyManager("").Get2(name, out var raw, out var resolved);
            var value = string.IsNullOrWhiteSpace(resolved) ? raw : resolved;
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("SolidWorks 模型缺少自定义属性：" + name);
            return value;
        }
        private static void WriteBom(string path, IEnumerable<BomRow> rows)
        {
            // Every field, including the quantity, goes through Quote, and the file is written
            // with a UTF-8 byte order mark.
            var lines = new List<string> { "零件编号,模型文件,名称,材料,装配数量" }
                .Concat(rows.Select(row => string.Join(",", new[] { row.PartId, row.FileName, row.Name, row.Material, row.Quantity.ToString(CultureInfo.InvariantCulture) }.Select(Quote))));
            File.WriteAllLines(path, lines, new UTF8Encoding(true));
        }

        /// <summary>
        /// Writes one section per BOM row, in row order. Each bounding box holds the minimum X, Y,
        /// Z in elements 0 to 2 and the maximum in 3 to 5, in metres. For example, {-0.05, -0.03,
        /// 0, 0.05, 0.03, 0.01} prints as 100 × 60 × 10.
        /// </summary>
        private static void WriteProcess(string path, CadPlan plan, Dictionary<string, double[]> bounds, IEnumerable<BomRow> rows)
        {
            var text = new StringBuilder();
            text.AppendLine("# " + plan.Title + " · 加工工艺草案").AppendLine();
            text.AppendLine("来源：SolidWorks 已保存零件模型的实体包围盒、模型材料属性与已保存装配体的组件树。尺寸单位：mm。");
            text.AppendLine("本文件是待审核草案；公差、表面粗糙度、热处理、机床、夹具、刀具、切削用量和检验标准须由工程师确定。");
            foreach (var row in rows)
            {
                var box = bounds[row.PartId];
                var size = string.Join(" × ", Enumerable.Range(0, 3).Select(i => ((box[i + 3] - box[i]) / Mm).ToString("0.###", CultureInfo.InvariantCulture)));
                var kind = plan.Parts.First(p => p.Id == row.PartId).Kind;
                text.AppendLine().AppendLine("## " + row.PartId + " · " + row.FileName);
                text.AppendLine("- 数量：" + row.Quantity).AppendLine("- 模型包围盒：" + size).AppendLine("- 模型材料属性：" + row.Material);
                text.AppendLine("- 工序建议：下料 → 粗加工 → 精加工" + (kind == "flange" ? " → 中心孔及节圆孔加工" : kind == "plate" ? " → 边缘去毛刺" : " → 端面加工") + " → 尺寸检验 → 清洁与入库。");
            }
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }
        /// <summary>
        /// Wraps the value in double quotes and doubles any inner quotes, so a"b becomes "a""b".
        /// </summary>
        internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
        private sealed class BomRow { public string PartId { get; set; } = ""; public string FileName { get; set; } = ""; public string Name { get; set; } = ""; public string Material { get; set; } = ""; public int Quantity { get; set; } }
    }
}
