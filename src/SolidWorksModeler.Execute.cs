using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SelvaRia
{
    internal sealed partial class SolidWorksModeler
    {
        /// <summary>
        /// Builds and saves every part, the assembly and one drawing per part in a new folder, then writes the
        /// BOM and process draft from what SolidWorks reads back. Throws InvalidOperationException on the first
        /// failure; files saved before it stay in the folder.
        /// </summary>
        public ModelResult Execute(CadPlan plan)
        {
            // One folder per run, named from the title made safe for a file name and the time, so runs never
            // overwrite each other.
            var name = string.Concat(plan.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var result = new ModelResult { OutputDirectory = Path.Combine(_outputRoot, name + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)) };
            Directory.CreateDirectory(result.OutputDirectory);
            var paths = new Dictionary<string, string>(StringComparer.Ordinal);
            var documents = new Dictionary<string, ModelDoc2>(StringComparer.Ordinal);
            var bounds = new Dictionary<string, double[]>(StringComparer.Ordinal);
            foreach (var part in plan.Parts)
            {
                var model = NewModel(swUserPreferenceStringValue_e.swDefaultTemplatePart);
                BuildPart(model, part);
                // Stored under the names ReadAssemblyBom reads back for the BOM.
                var properties = model.Extension.get_CustomPropertyManager("");
                properties.Add3("Description", (int)swCustomInfoType_e.swCustomInfoText, part.Name, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                properties.Add3("CallerelMaterial", (int)swCustomInfoType_e.swCustomInfoText, part.Material, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                var path = Path.Combine(result.OutputDirectory, part.Id + ".SLDPRT");
                SaveNative(model, path);
                paths[part.Id] = path;
                documents[part.Id] = model;
                bounds[part.Id] = (double[])((PartDoc)model).GetPartBox(true);
                result.PartPaths.Add(path);
            }
            var assemblyModel = NewModel(swUserPreferenceStringValue_e.swDefaultTemplateAssembly);
            var assembly = (AssemblyDoc)assemblyModel;
            foreach (var instance in plan.Instances)
                if (assembly.AddComponent4(paths[instance.PartId], "", instance.X * Mm, instance.Y * Mm, instance.Z * Mm) == null)
                    throw new InvalidOperationException("SolidWorks 无法插入装配组件：" + instance.PartId);
            result.AssemblyPath = Path.Combine(result.OutputDirectory, name + ".SLDASM");
            SaveNative(assemblyModel, result.AssemblyPath);
            var rows = ReadAssemblyBom(assembly, plan.Parts, paths, documents);
            result.ComponentCount = rows.Sum(row => row.Quantity);
            result.BomPath = Path.Combine(result.OutputDirectory, name + "_BOM.csv");
            WriteBom(result.BomPath, rows);
            foreach (var part in plan.Parts)
            {
                var drawing = NewModel(swUserPreferenceStringValue_e.swDefaultTemplateDrawing);
                if (!((DrawingDoc)drawing).Create1stAngleViews2(paths[part.Id]))
                    throw new InvalidOperationException("SolidWorks 无法创建工程图视图：" + part.Id);
                var path = Path.Combine(result.OutputDirectory, part.Id + ".SLDDRW");
                SaveNative(drawing, path);
                result.DrawingPaths.Add(path);
            }
            result.ProcessPath = Path.Combine(result.OutputDirectory, name + "_加工工艺草案.md");
            WriteProcess(result.ProcessPath, plan, bounds, rows);
            return result;
        }
    }
}
