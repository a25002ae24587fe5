using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;

namespace GH_CSharpBridge
{
    /// <summary>
    /// Bracket di UN comando per TUTTI gli envelope di una stessa esecuzione
    /// (logica "^Z unico"): se il chiamante lo apre, ogni envelope nidifica
    /// sullo stesso record e l'operatore ottiene UN ^Z per orchestrazione.
    /// </summary>
    internal static class UndoBracket
    {
        public static GH_UndoRecord Open;
        public static GH_Document Doc;
        public static string Name;
        public static int Actions;
        public static DateTime OpenedAt;

        // Chiude il record aperto e lo spinge se ha azioni registrate;
        // ritorna il nome del record o null se non c'era nulla registrato.
        public static string CloseAndPush()
        {
            string name = null;
            if (Open != null && Doc != null && Actions > 0)
            {
                // Pushed only when at least one action was recorded, so an orchestration that
                // changed nothing leaves no empty step on the undo stack.
                Doc.UndoServer.PushUndoRecord(Open);
                name = Name;
            }
            // The state is reset even when nothing was pushed, so a stale record or document can
            // never be reused by the next bracket.
            Open = null; Doc = null; Name = null; Actions = 0;
            return name;
        }
    }

    /// <summary>
    /// Raccoglitore atomico delle azioni canvas di un envelope. A fine scope,
    /// se almeno una azione registrata, spinge UN solo record nello stack undo
    /// di GH: un ^Z ripristina l'intero envelope.
    /// </summary>
    internal sealed class UndoScope : IDisposable
    {
        private readonly GH_Document _doc;
        private readonly GH_UndoRecord _rec;
        private readonly bool _owns; // true = envelope standalone (spinge in Dispose)
        public int Count { get; private set; }

        public UndoScope(GH_Document doc, string name, bool enabled)
        {
            _doc = doc;
            if (!enabled || doc == null) return; // rec == null -> Add/Dispose no-op
            // Nesting happens only when the open bracket belongs to this same document; for
            // another document the scope keeps its own record.
            if (UndoBracket.Open != null && UndoBracket.Doc == doc)
            {
                _rec = UndoBracket.Open; // record del bracket: nidifica
                _owns = false;
                return;
            }
            _rec = new GH_UndoRecord(name);
            _owns = true;
        }

        public void Add(IGH_UndoAction action)
        {
            if (_rec == null || action == null) return;
            _rec.AddAction(action);
            Count++;
            // The bracket counter is what lets CloseAndPush tell whether anything was registered.
            if (!_owns) UndoBracket.Actions++;
        }

        public void Dispose()
        {
            // A nested scope never pushes; the bracket's CloseAndPush does it once for all
            // envelopes.
            if (_owns && _rec != null && Count > 0) _doc.UndoServer.PushUndoRecord(_rec);
        }
    }
}
