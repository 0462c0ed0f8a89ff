/*
 * Turns a JSON plan into a CadPlan of parts and placed instances, throwing
 * InvalidOperationException with a user-facing message at the first rule that fails. Parse checks
 * the root header, then each part's id, name, quantity, material, kind-specific dimensions and
 * flange geometry, then each instance's part reference and coordinates. Last, it checks that each
 * part has exactly as many instances as its quantity. The id set built in the part pass is reused
 * to check instance references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SelvaRia
{
    internal sealed class CadPlan
    {
        public string Title { get; private set; } = "";
        public List<CadPart> Parts { get; } = new List<CadPart>();
        public List<CadInstance> Instances { get; } = new List<CadInstance>();
        /// <summary>
        /// Either returns a complete plan or throws. The limits are 1 to 12 parts and at most 64
        /// instances. Zero instances passes the count check but then fails the final quantity
        /// match, because every part needs a quantity of at least 1.
        /// </summary>
        public static CadPlan Parse(JToken token)
        {
            var root = token as JObject;
            if (root == null || root.Value<int?>("schemaVersion") != 1 || root.Value<string>("units") != "mm")
                throw new InvalidOperationException("仅支持毫米单位的 CAD 计划 v1。");
            var title = root.Value<string>("title")?.Trim();
            if (string.IsNullOrWhiteSpace(title) || title.Length > 80)
                throw new InvalidOperationException("设计标题无效。");
            var parts = root["parts"] as JArray;
            var instances = root["instances"] as JArray;
            if (parts == null || parts.Count < 1 || parts.Count > 12 || instances == null || instances.Count > 64)
                throw new InvalidOperationException("零件或实例数量超出范围。");
            var plan = new CadPlan { Title = title };
            // This ordinal id set rejects duplicate part ids during the part pass, and later
            // confirms that each instance's partId names a known part.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in parts)
            {
                var row = item as JObject;
                if (row == null) throw new InvalidOperationException("零件格式无效。");
                var id = row.Value<string>("id") ?? "";
                var name = row.Value<string>("name")?.Trim() ?? "";
                var kind = row.Value<string>("kind") ?? "";
                var material = row.Value<string>("material") ?? "";
                var quantity = row.Value<int?>("quantity") ?? 0;
                // An id starts with a lowercase letter, followed by up to 31 lowercase letters,
                // digits, underscores or hyphens, so it is 1 to 32 characters long.
                if (!Regex.IsMatch(id, "^[a-z][a-z0-9_-]{0,31}$") || !seen.Add(id))
                    throw new InvalidOperationException("零件标识无效或重复。");
                if (name.Length < 1 || name.Length > 80 || quantity < 1 || quantity > 32)
                    throw new InvalidOperationException("零件名称或数量无效。");
                if (!new[] { "45钢", "Q235", "304不锈钢", "6061铝合金" }.Contains(material))
                    throw new InvalidOperationException("材料不在白名单中。");
                // The kind selects which dimension keys are required, and every listed key must be
                // present. An unknown kind leaves keys null and fails just below. Shaft and bolt
                // share the diameter and length set.
                var keys = kind == "flange" ? new[] { "diameter", "boreDiameter", "thickness", "boltCircleDiameter", "holeDiameter", "holeCount" }
                         : kind == "plate" ? new[] { "width", "height", "thickness" }
                         : kind == "shaft" || kind == "bolt" ? new[] { "diameter", "length" } : null;
                var dims = row["dimensions"] as JObject;
                if (keys == null || dims == null) throw new InvalidOperationException("不支持的零件形状或尺寸。");
                var part = new CadPart(id, name, kind, material, quantity);
                foreach (var key in keys)
                {
                    var value = dims.Value<double?>(key);
                    // Each dimension must be a finite number greater than 0 and at most 2000.
                    // Extra keys in the input are ignored, because only the listed keys are
                    // copied.
                    if (value == null || double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value <= 0 || value.Value > 2000)
                        throw new InvalidOperationException(name + " 的 " + key + " 尺寸无效。");
                    part.Dimensions[key] = value.Value;
                }
                if (kind == "flange")
                {
                    var d = part.Dimensions;
                    // Each bolt hole must lie wholly between the bore edge and the outer edge. For
                    // example, diameter 200, bore 60, bolt circle 150 and hole 18 give 75 + 9 = 84
                    // < 100 and 75 − 9 = 66 > 30, so the flange passes. The % 1 test rejects
                    // fractional counts such as 4.5, and the count must be 2 to 16.
                    if (d["boreDiameter"] >= d["diameter"] || d["boltCircleDiameter"] >= d["diameter"] ||
                        d["boltCircleDiameter"] / 2 + d["holeDiameter"] / 2 >= d["diameter"] / 2 ||
                        d["boltCircleDiameter"] / 2 - d["holeDiameter"] / 2 <= d["boreDiameter"] / 2 ||
                        d["holeCount"] < 2 || d["holeCount"] > 16 || d["holeCount"] % 1 != 0)
                        throw new InvalidOperationException("法兰孔径、节圆或孔数无效。");
                }
                plan.Parts.Add(part);
            }
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var item in instances)
            {
                var row = item as JObject; if (row == null) throw new InvalidOperationException("装配实例格式无效。");
                var partId = row.Value<string>("partId") ?? "";
                if (!seen.Contains(partId)) throw new InvalidOperationException("装配引用了不存在的零件。");
                var x = GetCoordinate(row, "x"); var y = GetCoordinate(row, "y"); var z = GetCoordinate(row, "z");
                plan.Instances.Add(new CadInstance(partId, x, y, z));
                counts[partId] = counts.TryGetValue(partId, out var c) ? c + 1 : 1;
            }
            // A part with quantity 2 needs exactly two instances naming it; one or three instances
            // fail here.
            if (plan.Parts.Any(part => !counts.TryGetValue(part.Id, out var c) || c != part.Quantity))
                throw new InvalidOperationException("装配实例与零件数量不一致。");
            return plan;
        }
        private static double GetCoordinate(JObject row, string key)
        {
            var value = row.Value<double?>(key);
            // Coordinates must be finite with an absolute value of at most 10000. They are stored
            // unchanged.
            if (value == null || double.IsNaN(value.Value) || double.IsInfinity(value.Value) || Math.Abs(value.Value) > 10000)
                throw new InvalidOperationException("装配坐标无效。");
            return value.Value;
        }
    }

    internal sealed class CadPart
    {
        public string Id { get; }
        public string Name { get; }
        public string Kind { get; }
        public string Material { get; }
        public int Quantity { get; }
        public Dictionary<string, double> Dimensions { get; } = new Dictionary<string, double>(StringComparer.Ordinal);
        public CadPart(string id, string name, string kind, string material, int quantity) { Id = id; Name = name; Kind = kind; Material = material; Quantity = quantity; }
        /// <summary>
        /// Looks up a dimension by key. A key that the part's kind did not require throws
        /// KeyNotFoundException.
        /// </summary>
        public double D(string key) => Dimensions[key];
    }

    internal sealed class CadInstance
    {
        public string PartId { get; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public CadInstance(string partId, double x, double y, double z) { PartId = partId; X = x; Y = y; Z = z; }
    }
}
