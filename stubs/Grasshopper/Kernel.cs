// STAND-IN for the Grasshopper kernel (not served by any registry): the types the Robohopper
// plug-in uses, a component server that loads libraries for real, and a document holding objects
// and wires. No drawing, no solver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel.Undo;

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction { Proceed, Abort }

    public enum GH_LibraryLicense { unset, free, opensource, commercial }

    public enum GH_ObjectType { CompiledObject, UserObject }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => "";
        public virtual System.Drawing.Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string Version => "";
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual GH_LibraryLicense License => GH_LibraryLicense.unset;
        public virtual bool IsCoreLibrary => false;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_InstanceDescription
    {
        string Name { get; }
        string NickName { get; set; }
        string Description { get; }
        string Category { get; }
        string SubCategory { get; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        // The component owning this parameter; null for a floating parameter.
        IGH_Component Owner { get; }
        List<IGH_Param> Sources { get; }
    }

    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nick, string description, string category, string subCategory)
        {
            Name = name; NickName = nick; Description = description; Category = category; SubCategory = subCategory;
        }

        public string Name { get; }
        public string NickName { get; set; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public Guid InstanceGuid { get; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
    }

    public abstract class GH_Param : GH_DocumentObject, IGH_Param
    {
        protected GH_Param(string name, string nick, string description, string category, string subCategory)
            : base(name, nick, description, category, subCategory) { }

        public IGH_Component Owner { get; internal set; }
        public List<IGH_Param> Sources { get; } = new List<IGH_Param>();
    }

    public abstract class GH_Component : GH_DocumentObject, IGH_Component
    {
        protected GH_Component(string name, string nick, string description, string category, string subCategory)
            : base(name, nick, description, category, subCategory) { }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        protected void AddInput(string name) => Params.Input.Add(new GH_ComponentParam(name, this));
        protected void AddOutput(string name) => Params.Output.Add(new GH_ComponentParam(name, this));
    }

    /// <summary>A component's own input or output.</summary>
    public sealed class GH_ComponentParam : GH_Param
    {
        internal GH_ComponentParam(string name, IGH_Component owner)
            : base(name, name, "", owner.Category, owner.SubCategory) { Owner = owner; }

        public override Guid ComponentGuid => Guid.Empty;
    }

    public interface IGH_ObjectProxy
    {
        IGH_InstanceDescription Desc { get; }
        Guid Guid { get; }
        Guid LibraryGuid { get; }
        GH_ObjectType Kind { get; }
        bool Obsolete { get; }
        IGH_DocumentObject CreateInstance();
    }

    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        public IGH_InstanceDescription Desc { get; set; }
        public Guid Guid { get; set; }
        public Guid LibraryGuid { get; set; }
        public GH_ObjectType Kind { get; set; }
        public bool Obsolete { get; set; }
        public Type Type { get; set; }
        // File a user object was read from.
        public string Location { get; set; }

        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }

    public class GH_ComponentServer
    {
        public List<IGH_ObjectProxy> ObjectProxies { get; } = new List<IGH_ObjectProxy>();
        public List<GH_AssemblyInfo> Libraries { get; } = new List<GH_AssemblyInfo>();

        /// <summary>
        /// Registers a library: its GH_AssemblyInfo, a proxy for each public document object,
        /// then runs each GH_AssemblyPriority.
        /// </summary>
        public void LoadLibrary(Assembly asm)
        {
            var types = asm.GetExportedTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            var infoType = types.FirstOrDefault(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t));
            var info = infoType != null ? (GH_AssemblyInfo)Activator.CreateInstance(infoType) : null;
            if (info != null) Libraries.Add(info);
            foreach (var t in types.Where(t => typeof(IGH_DocumentObject).IsAssignableFrom(t)))
            {
                var proto = (IGH_DocumentObject)Activator.CreateInstance(t);
                ObjectProxies.Add(new GH_ObjectProxy
                {
                    Desc = proto, Guid = proto.ComponentGuid, LibraryGuid = info?.Id ?? Guid.Empty, Type = t,
                });
            }
            foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
                ((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad();
        }

        /// <summary>Every *.gha in the folder, each fail-soft.</summary>
        public void LoadLibraries(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (var gha in Directory.GetFiles(folder, "*.gha"))
            {
                try { LoadLibrary(Assembly.LoadFrom(gha)); }
                catch (Exception ex) { Rhino.RhinoApp.WriteLine("Grasshopper: " + gha + " not loaded: " + ex.Message); }
            }
        }
    }

    public class GH_Document
    {
        public List<IGH_DocumentObject> Objects { get; } = new List<IGH_DocumentObject>();
        public GH_UndoServer UndoServer { get; }

        public GH_Document() { UndoServer = new GH_UndoServer(this); }

        /// <summary>
        /// In this stub, adding only appends to Objects. Grasshopper's GH_Document.AddObject also
        /// takes an update flag.
        /// </summary>
        public void AddObject(IGH_DocumentObject obj) => Objects.Add(obj);

        /// <summary>Removes the object and every wire that starts at it.</summary>
        public void RemoveObject(IGH_DocumentObject obj)
        {
            Objects.Remove(obj);
            var gone = obj is IGH_Component c ? c.Params.Output : new List<IGH_Param> { obj as IGH_Param };
            foreach (var p in AllParams()) p.Sources.RemoveAll(s => gone.Contains(s));
        }

        /// <summary>Every parameter in the document: floating ones and those of components.</summary>
        IEnumerable<IGH_Param> AllParams()
        {
            foreach (var o in Objects)
            {
                if (o is IGH_Param p) yield return p;
                else if (o is IGH_Component c)
                    foreach (var cp in c.Params.Input.Concat(c.Params.Output)) yield return cp;
            }
        }
    }
}

namespace Grasshopper.Kernel.Undo
{
    public interface IGH_UndoAction
    {
        void Undo(GH_Document doc);
    }

    public class GH_UndoRecord
    {
        readonly List<IGH_UndoAction> _actions = new List<IGH_UndoAction>();

        public GH_UndoRecord(string name) { Name = name; }

        public string Name { get; }

        public void AddAction(IGH_UndoAction action) => _actions.Add(action);

        // Last change first.
        public void Undo(GH_Document doc)
        {
            for (int i = _actions.Count - 1; i >= 0; i--) _actions[i].Undo(doc);
        }
    }

    public class GH_UndoServer
    {
        readonly GH_Document _doc;
        readonly List<GH_UndoRecord> _records = new List<GH_UndoRecord>();

        internal GH_UndoServer(GH_Document doc) { _doc = doc; }

        public int UndoCount => _records.Count;

        public void PushUndoRecord(GH_UndoRecord record) => _records.Add(record);

        /// <summary>
        /// The popped record is discarded, so this stub has no redo. Grasshopper's undo server also
        /// keeps undone records for Redo.
        /// </summary>
        public bool Undo()
        {
            if (_records.Count == 0) return false;
            var rec = _records[_records.Count - 1];
            _records.RemoveAt(_records.Count - 1);
            rec.Undo(_doc);
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Undo.Actions
{
    /// <summary>Undo removes the added object.</summary>
    public class GH_AddObjectAction : IGH_UndoAction
    {
        readonly IGH_DocumentObject _obj;
        public GH_AddObjectAction(IGH_DocumentObject obj) { _obj = obj; }
        public void Undo(GH_Document doc) => doc.RemoveObject(_obj);
    }

    /// <summary>Records a parameter's sources before a wire change; undo puts them back.</summary>
    public class GH_WireAction : IGH_UndoAction
    {
        readonly IGH_Param _param;
        readonly List<IGH_Param> _sources;
        public GH_WireAction(IGH_Param param) { _param = param; _sources = param.Sources.ToList(); }
        public void Undo(GH_Document doc) { _param.Sources.Clear(); _param.Sources.AddRange(_sources); }
    }

    /// <summary>Records an object's nickname and script body; undo puts them back.</summary>
    public class GH_ObjectStateAction : IGH_UndoAction
    {
        readonly IGH_DocumentObject _obj;
        readonly string _nick, _source;
        public GH_ObjectStateAction(IGH_DocumentObject obj)
        {
            _obj = obj; _nick = obj.NickName; _source = (obj as Components.GH_ScriptComponent)?.ScriptSource;
        }
        public void Undo(GH_Document doc)
        {
            _obj.NickName = _nick;
            if (_obj is Components.GH_ScriptComponent s) s.ScriptSource = _source;
        }
    }
}
