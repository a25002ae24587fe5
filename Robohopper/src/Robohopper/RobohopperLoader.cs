using System;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.GUI.Canvas;

namespace Robohopper
{
    public class RobohopperLoader : GH_AssemblyPriority
    {
        private static GH_CSharpBridge.CSharpBridgeComponent _csharpBridge;
        private static bool _started;

        /// <summary>
        /// Only subscribes here. The real start waits for the canvas so that loading is complete
        /// first.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            try { Grasshopper.Instances.CanvasCreated += OnCanvasCreated; } catch { }
            return GH_LoadingInstruction.Proceed;
        }

        private void OnCanvasCreated(GH_Canvas canvas)
        {
            // The _started flag together with the unsubscribe keeps startup to a single successful
            // run even if several canvases are created.
            if (_started) return;
            _started = true;
            try { Grasshopper.Instances.CanvasCreated -= OnCanvasCreated; } catch { }
            try 
            { 
                _csharpBridge = new GH_CSharpBridge.CSharpBridgeComponent();
                _csharpBridge.StartStandalone();
            } 
            catch (Exception ex)
            {
                // A failed start is logged and left to the next canvas.
                GH_CSharpBridge.CSharpBridgeComponent.Log("bridge start EX: " + ex.Message);
                _started = false;
                try { Grasshopper.Instances.CanvasCreated += OnCanvasCreated; } catch { }
            }
            // ComponentServer e gia popolato a questo punto (Grasshopper ha completato il load).
            try { CatalogService.EnsureFresh(); } catch { }
        }
    }
}
