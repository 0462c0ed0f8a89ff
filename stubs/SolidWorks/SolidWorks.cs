// Stand-in for SolidWorks and its interop assemblies (SolidWorks.Interop.sldworks, .swconst, .swpublished):
// SolidWorks is a CAD host that is not rebuilt here. It holds only the members that SelvaRia calls. Documents
// come from the template files in templates/, keep what they are given and are written to their file as text by
// SaveAs; the part box is computed from the sketch and the extrusion depth; the task pane is a plain window.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.swconst
{
    public enum swUserPreferenceStringValue_e { swDefaultTemplatePart, swDefaultTemplateAssembly, swDefaultTemplateDrawing }
    public enum swSaveAsVersion_e { swSaveAsCurrentVersion }
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1 }
    public enum swFileSaveError_e { swGenericSaveError = 1 }
    public enum swCustomInfoType_e { swCustomInfoText = 30 }
    public enum swCustomPropertyAddOption_e { swCustomPropertyReplaceValue = 2 }
}

namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object thisSW, int cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        string GetUserPreferenceStringValue(int userPreference);
        object NewDocument(string templateName, int paperSize, double width, double height);
    }

    /// <summary>
    /// The application: its default templates are the files in templates/ beside this assembly, and task panes
    /// show in its plain window Frame.
    /// </summary>
    public sealed class SldWorks : ISldWorks
    {
        private readonly Dictionary<int, string> _preferences = new Dictionary<int, string>();

        public SldWorks()
        {
            var templates = Path.Combine(Path.GetDirectoryName(typeof(SldWorks).Assembly.Location), "templates");
            _preferences[(int)swUserPreferenceStringValue_e.swDefaultTemplatePart] = Path.Combine(templates, "part.prtdot");
            _preferences[(int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly] = Path.Combine(templates, "assembly.asmdot");
            _preferences[(int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing] = Path.Combine(templates, "drawing.drwdot");
        }

        public Form Frame { get; } = new Form { Text = "SolidWorks（替身）", Width = 520, Height = 760 };

        // The stand-in has no menus or toolbars to route back to the add-in, so only the callback object is checked.
        public bool SetAddinCallbackInfo2(long moduleHandle, object addinCallbacks, int cookie) => addinCallbacks != null;

        public TaskpaneView CreateTaskpaneView2(string bitmap, string toolTip)
        {
            if (!File.Exists(bitmap)) return null;
            var view = new TaskpaneView { Dock = DockStyle.Fill, Visible = false };
            Frame.Text = "SolidWorks（替身） · " + toolTip;
            Frame.Controls.Add(view);
            return view;
        }

        public string GetUserPreferenceStringValue(int userPreference) => _preferences.TryGetValue(userPreference, out var value) ? value : "";

        public bool SetUserPreferenceStringValue(int userPreference, string value)
        {
            _preferences[userPreference] = value;
            return true;
        }

        public object NewDocument(string templateName, int paperSize, double width, double height)
        {
            // A template names the document kind on its first line and one start feature (type, name) on each
            // further line; lines starting with # are comments.
            var lines = File.ReadAllLines(templateName).Where(line => line.Length > 0 && line[0] != '#').ToList();
            var model = lines[0] == "part" ? new PartDoc() : lines[0] == "assembly" ? new AssemblyDoc() : lines[0] == "drawing" ? (ModelDoc2)new DrawingDoc() : null;
            if (model == null) return null;
            model.Kind = lines[0];
            foreach (var line in lines.Skip(1))
                model.Features.Add(new Feature(model, line.Split(' ')[0], line.Substring(line.IndexOf(' ') + 1)));
            return model;
        }
    }

    /// <summary>
    /// A task pane: a panel of the application window that shows the control behind a window handle.
    /// </summary>
    public sealed class TaskpaneView : Panel
    {
        public bool DisplayWindowFromHandlex64(long handle)
        {
            var control = Control.FromHandle(new IntPtr(handle));
            if (control == null) return false;
            Controls.Add(control);
            return true;
        }

        public bool ShowView()
        {
            Show();
            return true;
        }

        public bool DeleteView()
        {
            Controls.Clear();
            Parent?.Controls.Remove(this);
            return true;
        }
    }

    public class ModelDoc2
    {
        internal string Kind = "";
        internal string PathName = "";
        internal readonly List<Feature> Features = new List<Feature>();
        internal readonly List<Feature> Selection = new List<Feature>();
        // What SaveAs writes after the features and properties: an assembly's components, a drawing's views.
        internal readonly List<string> Content = new List<string>();

        public ModelDoc2()
        {
            SketchManager = new SketchManager(this);
            FeatureManager = new FeatureManager(this);
            Extension = new ModelDocExtension(this);
        }

        public SketchManager SketchManager { get; }
        public FeatureManager FeatureManager { get; }
        public ModelDocExtension Extension { get; }
        public object FirstFeature() => Features.FirstOrDefault();
        public void ClearSelection2(bool all) => Selection.Clear();
        public string GetPathName() => PathName;
        internal int Count(string type) => Features.Count(feature => feature.Type == type);
    }

    public sealed class Feature
    {
        private readonly ModelDoc2 _model;
        internal readonly string Type;
        internal readonly string Name;
        // A sketch keeps its entities as text and the box around them in metres (min x, min y, max x, max y); an
        // extrusion keeps its profile sketch and depth.
        internal readonly List<string> Entities = new List<string>();
        internal readonly double[] Box = { double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity };
        internal Feature Profile;
        internal double Depth;

        internal Feature(ModelDoc2 model, string type, string name)
        {
            _model = model;
            Type = type;
            Name = name;
        }

        public string GetTypeName2() => Type;

        public object GetNextFeature()
        {
            var next = _model.Features.IndexOf(this) + 1;
            return next < _model.Features.Count ? _model.Features[next] : null;
        }

        public bool Select2(bool append, int mark)
        {
            if (!append) _model.Selection.Clear();
            _model.Selection.Add(this);
            return true;
        }

        internal IEnumerable<string> Lines()
        {
            var head = "feature " + Type + " " + Name + (Profile == null ? "" : " " + Profile.Name + " " + Depth.ToString(CultureInfo.InvariantCulture));
            return new[] { head }.Concat(Entities.Select(entity => "  " + entity));
        }
    }

    public sealed class SketchManager
    {
        private readonly ModelDoc2 _model;
        private Feature _sketch;

        internal SketchManager(ModelDoc2 model) { _model = model; }

        /// <summary>
        /// Opens a sketch on the selected plane, or closes the open one into the feature tree and leaves it
        /// selected for the next feature.
        /// </summary>
        public void InsertSketch(bool updateEditRebuild)
        {
            if (_sketch == null)
            {
                if (_model.Selection.Any(feature => feature.Type == "RefPlane"))
                    _sketch = new Feature(_model, "ProfileFeature", "草图" + (_model.Count("ProfileFeature") + 1));
                return;
            }
            _model.Features.Add(_sketch);
            _sketch.Select2(false, 0);
            _sketch = null;
        }

        public object CreateCircleByRadius(double xc, double yc, double zc, double radius) =>
            Add(Format("circle {0} {1} {2} {3}", xc, yc, zc, radius), xc - radius, yc - radius, xc + radius, yc + radius);

        public object CreateCornerRectangle(double x1, double y1, double z1, double x2, double y2, double z2) =>
            Add(Format("rectangle {0} {1} {2} {3} {4} {5}", x1, y1, z1, x2, y2, z2), Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));

        private object Add(string entity, params double[] box)
        {
            if (_sketch == null) return null;
            _sketch.Entities.Add(entity);
            for (var i = 0; i < 4; i++) _sketch.Box[i] = i < 2 ? Math.Min(_sketch.Box[i], box[i]) : Math.Max(_sketch.Box[i], box[i]);
            return entity;
        }

        internal static string Format(string format, params object[] values) => string.Format(CultureInfo.InvariantCulture, format, values);
    }

    public sealed class FeatureManager
    {
        private readonly ModelDoc2 _model;

        internal FeatureManager(ModelDoc2 model) { _model = model; }

        /// <summary>
        /// Extrudes the selected sketch blind by d1 in metres from its plane along +z; the other options are not
        /// modelled.
        /// </summary>
        public Feature FeatureExtrusion2(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2,
            double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool merge,
            bool useFeatScope, bool useAutoSelect, int t0, double startOffset, bool flipStartOffset)
        {
            var profile = _model.Selection.FirstOrDefault(feature => feature.Type == "ProfileFeature");
            if (profile == null || profile.Entities.Count == 0 || !(d1 > 0)) return null;
            var extrusion = new Feature(_model, "Extrusion", "凸台-拉伸" + (_model.Count("Extrusion") + 1)) { Profile = profile, Depth = d1 };
            _model.Features.Add(extrusion);
            return extrusion;
        }
    }

    public sealed class ModelDocExtension
    {
        private readonly ModelDoc2 _model;
        private readonly CustomPropertyManager _properties = new CustomPropertyManager();

        internal ModelDocExtension(ModelDoc2 model) { _model = model; }

        // The stand-in keeps one set of custom properties per document, whatever the configuration.
        public CustomPropertyManager get_CustomPropertyManager(string configName) => _properties;

        public bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings)
        {
            var lines = new[] { _model.Kind }.Concat(_model.Features.SelectMany(feature => feature.Lines()))
                .Concat(_properties.Values.Select(property => "property " + property.Key + "=" + property.Value)).Concat(_model.Content);
            try { File.WriteAllLines(name, lines); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                errors = (int)swFileSaveError_e.swGenericSaveError;
                return false;
            }
            _model.PathName = Path.GetFullPath(name);
            return true;
        }
    }

    public sealed class CustomPropertyManager
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns 0 when the value is stored; an existing property is only replaced when asked to.
        /// </summary>
        public int Add3(string fieldName, int fieldType, string fieldValue, int overwriteExisting)
        {
            if (Values.ContainsKey(fieldName) && overwriteExisting != (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue) return 1;
            Values[fieldName] = fieldValue;
            return 0;
        }

        // Values are plain text, so the resolved value is the value itself.
        public bool Get2(string fieldName, out string valOut, out string resolvedValOut)
        {
            var found = Values.TryGetValue(fieldName, out valOut);
            resolvedValOut = valOut = valOut ?? "";
            return found;
        }
    }

    public sealed class PartDoc : ModelDoc2
    {
        /// <summary>
        /// The box of all extrusions in metres, min x, y, z then max x, y, z; each extrudes its sketch from z = 0.
        /// </summary>
        public object GetPartBox(bool exact)
        {
            var solids = Features.Where(feature => feature.Profile != null).ToList();
            if (solids.Count == 0) return null;
            return new[] { solids.Min(f => f.Profile.Box[0]), solids.Min(f => f.Profile.Box[1]), 0, solids.Max(f => f.Profile.Box[2]), solids.Max(f => f.Profile.Box[3]), solids.Max(f => f.Depth) };
        }
    }

    public sealed class AssemblyDoc : ModelDoc2
    {
        private readonly List<Component2> _components = new List<Component2>();

        /// <summary>
        /// Places a saved model file at x, y, z in metres; returns null when the file is not there.
        /// </summary>
        public Component2 AddComponent4(string compName, string configName, double x, double y, double z)
        {
            if (!File.Exists(compName)) return null;
            var component = new Component2(Path.GetFullPath(compName));
            _components.Add(component);
            Content.Add(SketchManager.Format("component {0} {1} {2} {3}", component.GetPathName(), x, y, z));
            return component;
        }

        public object GetComponents(bool toplevelOnly) => _components.ToArray();
    }

    public sealed class Component2
    {
        private readonly string _path;
        internal Component2(string path) { _path = path; }
        public string GetPathName() => _path;
    }

    public sealed class DrawingDoc : ModelDoc2
    {
        /// <summary>
        /// Adds the front, top and left views of a saved model in first-angle projection.
        /// </summary>
        public bool Create1stAngleViews2(string modelName)
        {
            if (!File.Exists(modelName)) return false;
            Content.AddRange(new[] { "前视", "俯视", "左视" }.Select(view => "view " + view + " " + Path.GetFullPath(modelName)));
            return true;
        }
    }
}
