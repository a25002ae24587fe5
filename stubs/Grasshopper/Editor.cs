// STAND-IN for the Grasshopper application: Instances, the canvas, the editor window, the small
// core library, and the Rhino plug-in with the Grasshopper command that opens it all.
using System;
using System.IO;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        public static GH_Canvas ActiveCanvas { get; private set; }
        public static event Action<GH_Canvas> CanvasCreated;

        static Form _editor;

        /// <summary>
        /// First call: loads the core library and every *.gha in the Libraries folder, opens the
        /// editor window on a new document and raises CanvasCreated. Later calls bring it forward.
        /// </summary>
        public static void ShowEditor()
        {
            if (_editor != null && !_editor.IsDisposed) { _editor.Activate(); return; }
            if (ActiveCanvas == null)
            {
                ComponentServer.LoadLibrary(typeof(Instances).Assembly);
                ComponentServer.LoadLibraries(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "Libraries"));
            }
            var canvas = new GH_Canvas { Document = ActiveCanvas?.Document ?? new GH_Document(), Dock = DockStyle.Fill };
            _editor = new Form { Text = "Grasshopper", Width = 800, Height = 600, KeyPreview = true };
            _editor.Controls.Add(canvas);
            // Ctrl+Z takes back the last undo record.
            _editor.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.Z) { canvas.Document.UndoServer.Undo(); canvas.Invalidate(); }
            };
            _editor.Show();
            ActiveCanvas = canvas;
            CanvasCreated?.Invoke(canvas);
        }
    }

    public class GrasshopperPlugIn : PlugIn
    {
    }

    public class GrasshopperCommand : Command
    {
        public override string EnglishName => "Grasshopper";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Instances.ShowEditor();
            return Result.Success;
        }
    }

    /// <summary>The core library.</summary>
    public class GrasshopperInfo : GH_AssemblyInfo
    {
        public override string Name => "Grasshopper";
        public override Guid Id => new Guid("00000000-6a5e-4c4f-9e00-000000000001");
        public override bool IsCoreLibrary => true;
    }
}

namespace Grasshopper.GUI.Canvas
{
    /// <summary>A plain control holding the document; nothing is drawn.</summary>
    public class GH_Canvas : Control
    {
        public GH_Document Document { get; set; }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_Param
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("00000000-6a5e-4c4f-9e00-000000000010");
    }
}

namespace Grasshopper.Kernel.Components
{
    public class GH_AdditionComponent : GH_Component
    {
        public GH_AdditionComponent() : base("Addition", "A+B", "Mathematical addition", "Maths", "Operators")
        {
            AddInput("A"); AddInput("B"); AddOutput("Result");
        }
        public override Guid ComponentGuid => new Guid("00000000-6a5e-4c4f-9e00-000000000020");
    }

    public class GH_ScriptComponent : GH_Component
    {
        public GH_ScriptComponent() : base("C# Script", "C#", "A C# script component", "Maths", "Script")
        {
            AddInput("x"); AddInput("y"); AddOutput("a");
        }
        public override Guid ComponentGuid => new Guid("00000000-6a5e-4c4f-9e00-000000000030");
        public string ScriptSource { get; set; } = "";
    }
}
