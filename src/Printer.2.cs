using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Fields;

namespace SoDLorradexslist
{
    /// <summary>
    /// Prints little documents on the in-game office printer, placed at the printer's exit slot.
    /// Only one printout of ours sits in the slot at a time: if our previous one is still there it gets
    /// replaced; if some other document is waiting there we refuse and let the player know.
    /// </summary>
    internal static class Printer
    {
        // the most recently printed thing
        internal static Interactable last;
        /// <summary>
        /// Rotation and time recorded with the last printout, so later code can hold it still in
        /// the slot until holdUntil.
        /// </summary>
        internal static UnityEngine.Quaternion lastRot;
        internal static float holdUntil;

        // Before we print a new one: is there a document still sitting in the slot? Our own gets replaced.
        private static string Busy(ComputerController c)
        {
            // A null controller, an empty slot or any failure reading the slot all count as free,
            // so printing goes ahead.
            if (c == null) return null;
            try
            {
                var d = c.printedDocument;
                if (d == null) return null;
                // Our own previous printout is deleted and the slot cleared, so a new print
                // replaces it instead of being refused.
                if (last != null && d.Pointer == last.Pointer) { try { d.SafeDelete(); } catch { } c.printedDocument = null; return null; }
                return "Take the last printout from the printer first.";
            }
            catch { }
            return null;
        }

        private static void Place(ComputerController c, float tilt, out UnityEngine.Vector3 pos, out UnityEngine.Vector3 euler)
        {
            var style = c?.printerParent;
            if (style != null)
            {
                pos = style.position;
                // Faces the paper like the computer's interactable when there is one, else like
                // the printer object, then tilts it forward about its X axis.
                euler = ((c.ic != null ? c.ic.transform.rotation : style.rotation) * UnityEngine.Quaternion.Euler(tilt, 0f, 0f)).eulerAngles;
            }
            else // fallback (no printer object on this PC) - in front of the player, a bit up
            {
                var p = Player.Instance.transform;
                // With no printer object, the paper appears 0.6 units in front of the player and
                // 0.9 units up.
                pos = p.position + p.forward * 0.6f + UnityEngine.Vector3.up * 0.9f;
                euler = p.eulerAngles;
            }
        }

        private static string Done(ComputerController c, Interactable made, string what)
        {
            // A null result from the creator means nothing was spawned, so no slot state is
            // touched.
            if (made == null) return "The printer jammed.";
            if (c != null)
            {
                // Hand the box over like a freshly sent document: ownership and a short "printing" phase.
                try { c.printedDocument = made; c.printTimer = 1f; }
                catch { }
                // Only prints tied to a computer become "last", so only those get replaced by the
                // next print.
                Printer.last = made; Printer.lastRot = UnityEngine.Quaternion.Euler(made.wEuler); Printer.holdUntil = UnityEngine.Time.unscaledTime + 6f;
            }
            Plugin.L.LogInfo($"[KL] printed {made.preset?.name} at {made.wPos}");
            return "Printed: " + what + ". Take it from the printer.";
        }

        // Print a single item that belongs to an ad: one little paper with that value stored inside.
        internal static string Out(ComputerController c, InteractablePreset preset, Human owner, Interactable.PassedVarType type, float value, string what)
        {
            if (preset == null) return "Nothing to print for this ad.";
            string busy = Busy(c); if (busy != null) return busy;
            UnityEngine.Vector3 p, e; Place(c, Plugin.SaleTilt.Value, out p, out e);
            var pv = new Il2CppSystem.Collections.Generic.List<Interactable.Passed>();
            // The ad's value travels as the single passed variable, with no string part.
            pv.Add(new Interactable.Passed(type, value, null));
            return Done(c, InteractableCreator.Instance.CreateWorldInteractable(preset, owner, owner, null, p, e, pv, null, ""), what);
        }

        // Print a copy of another document, with the same values, owner, writer and receiver.
        internal static string Copy(ComputerController c, Interactable src, string what)
        {
            string busy = Busy(c); if (busy != null) return busy;
            UnityEngine.Vector3 p, e; Place(c, Plugin.PrintTilt.Value, out p, out e);
            var pv = new Il2CppSystem.Collections.Generic.List<Interactable.Passed>();
            // Each passed variable is copied into a new entry, so the copy keeps the source's
            // values.
            if (src.pv != null) foreach (var v in src.pv) pv.Add(new Interactable.Passed(v.varType, v.value, v.str));
            // A null dds is passed on as an empty string.
            var made = InteractableCreator.Instance.CreateWorldInteractable(src.preset, src.belongsTo, src.writer, src.reciever, p, e, pv, src.objectRef, src.dds ?? "");
            return Done(c, made, what);
        }
    }
}
