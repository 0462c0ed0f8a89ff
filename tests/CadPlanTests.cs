/*
 * Checks the plan parser against one valid plan and a table of single edits to it. The parse test
 * reads back the title, parts, dimensions and placements. Each reject case changes or deletes one
 * JSON token and expects an InvalidOperationException with an exact message. The shared Plan
 * string is also reused by the SolidWorks modeler tests.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelvaRia.Tests
{
    public class CadPlanTests
    {
        // A plan with every kind; the flange and the bolt are placed twice.
        internal const string Plan = "{ 'schemaVersion': 1, 'units': 'mm', 'title': ' 传动组件 ', 'parts': [" +
            "{ 'id': 'flange', 'name': '法兰', 'kind': 'flange', 'material': 'Q235', 'quantity': 2, 'dimensions': { 'diameter': 200, 'boreDiameter': 60, 'thickness': 20, 'boltCircleDiameter': 140, 'holeDiameter': 18, 'holeCount': 6 } }," +
            "{ 'id': 'plate', 'name': '底板', 'kind': 'plate', 'material': '304不锈钢', 'quantity': 1, 'dimensions': { 'width': 300, 'height': 200, 'thickness': 10, 'radius': 5 } }," +
            "{ 'id': 'shaft', 'name': '传动轴', 'kind': 'shaft', 'material': '45钢', 'quantity': 1, 'dimensions': { 'diameter': 40, 'length': 300 } }," +
            "{ 'id': 'bolt', 'name': '螺栓', 'kind': 'bolt', 'material': '6061铝合金', 'quantity': 2, 'dimensions': { 'diameter': 16, 'length': 60 } } ]," +
            "'instances': [ { 'partId': 'flange', 'x': 0, 'y': 0, 'z': 0 }, { 'partId': 'flange', 'x': 0, 'y': 0, 'z': 320 }, { 'partId': 'plate', 'x': 0, 'y': -150, 'z': 0 }," +
            "{ 'partId': 'shaft', 'x': 0, 'y': 0, 'z': 20 }, { 'partId': 'bolt', 'x': 70, 'y': 0, 'z': -60 }, { 'partId': 'bolt', 'x': -70, 'y': 0, 'z': -60 } ] }";

        [Fact]
        public void ParsesPlanWithFlangePlateShaftAndBolt()
        {
            var plan = CadPlan.Parse(JObject.Parse(Plan));
            Assert.Equal("传动组件", plan.Title);
            Assert.Equal(new[] { "flange", "plate", "shaft", "bolt" }, plan.Parts.Select(part => part.Id));
            // The plate lists four dimensions but is expected to keep three, so its radius is not
            // among the values Parse retains.
            Assert.Equal(new[] { 6, 3, 2, 2 }, plan.Parts.Select(part => part.Dimensions.Count));
            Assert.Equal(140, plan.Parts[0].D("boltCircleDiameter"));
            // Instances keep document order, so index 2 below is the plate placed at y = -150.
            Assert.Equal(new[] { "flange", "flange", "plate", "shaft", "bolt", "bolt" }, plan.Instances.Select(instance => instance.PartId));
            Assert.Equal(-150, plan.Instances[2].Y);
        }

        /// <summary>
        /// Each row names a path, a replacement JSON literal (null deletes the whole property) and
        /// the expected message. The 82-character title and quantity 33 fall out of range, and
        /// holeCount 2.5 fails as a non-integer. An empty instances array passes the count check
        /// but trips the quantity match.
        /// </summary>
        [Theory]
        // Header and title.
        [InlineData("schemaVersion", "2", "仅支持毫米单位的 CAD 计划 v1。")]
        [InlineData("units", "'cm'", "仅支持毫米单位的 CAD 计划 v1。")]
        [InlineData("title", "'   '", "设计标题无效。")]
        [InlineData("title", "'1234567890123456789012345678901234567890123456789012345678901234567890123456789012'", "设计标题无效。")]
        [InlineData("parts", "[]", "零件或实例数量超出范围。")]
        [InlineData("instances", null, "零件或实例数量超出范围。")]
        // Part ids, names, quantities, materials, kinds and dimensions.
        [InlineData("parts[0]", "'flange'", "零件格式无效。")]
        [InlineData("parts[0].id", "'Flange'", "零件标识无效或重复。")]
        [InlineData("parts[1].id", "'flange'", "零件标识无效或重复。")]
        [InlineData("parts[0].name", "' '", "零件名称或数量无效。")]
        [InlineData("parts[1].quantity", "33", "零件名称或数量无效。")]
        [InlineData("parts[0].material", "'铜'", "材料不在白名单中。")]
        [InlineData("parts[0].kind", "'gear'", "不支持的零件形状或尺寸。")]
        [InlineData("parts[2].dimensions", null, "不支持的零件形状或尺寸。")]
        [InlineData("parts[1].dimensions.width", null, "底板 的 width 尺寸无效。")]
        [InlineData("parts[2].dimensions.length", "0", "传动轴 的 length 尺寸无效。")]
        [InlineData("parts[3].dimensions.diameter", "2001", "螺栓 的 diameter 尺寸无效。")]
        // Flange holes.
        [InlineData("parts[0].dimensions.boreDiameter", "200", "法兰孔径、节圆或孔数无效。")]
        [InlineData("parts[0].dimensions.holeDiameter", "60", "法兰孔径、节圆或孔数无效。")]
        [InlineData("parts[0].dimensions.boltCircleDiameter", "70", "法兰孔径、节圆或孔数无效。")]
        [InlineData("parts[0].dimensions.holeCount", "1", "法兰孔径、节圆或孔数无效。")]
        [InlineData("parts[0].dimensions.holeCount", "2.5", "法兰孔径、节圆或孔数无效。")]
        // Instances, coordinates and the quantity match.
        [InlineData("instances[0]", "7", "装配实例格式无效。")]
        [InlineData("instances[0].partId", "'gear'", "装配引用了不存在的零件。")]
        [InlineData("instances[0].x", "-10001", "装配坐标无效。")]
        [InlineData("instances[0].z", null, "装配坐标无效。")]
        [InlineData("instances[0].partId", "'bolt'", "装配实例与零件数量不一致。")]
        [InlineData("instances", "[]", "装配实例与零件数量不一致。")]
        public void RejectsPlanBreakingARuleWithItsMessage(string path, string value, string message)
        {
            var plan = JObject.Parse(Plan);
            var token = plan.SelectToken(path);
            // SelectToken returns the property value, so its Parent is the JProperty, and removing
            // that drops the key entirely rather than leaving a null value.
            if (value == null) token.Parent.Remove();
            else token.Replace(JToken.Parse(value));
            // Assert.Throws matches the exact exception type, so a subclass of
            // InvalidOperationException would fail the test.
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => CadPlan.Parse(plan)).Message);
        }
    }
}
