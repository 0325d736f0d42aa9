using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
#if IL2CPP
using Il2CppInterop.Runtime.InteropTypes;
#endif

namespace SoDLorradexslist
{
    /// <summary>
    /// Printing on a computer's printer: an ad or a copy of a document. The sheet is a real object
    /// in the world (an Interactable made by the game's normal object creator). It is left on the
    /// printer for the player to take.
    /// </summary>
    internal static class Printer
    {
        internal static Interactable last;

        internal static Quaternion lastRot;

        /// <summary>Until when a fresh printout is held in place (unscaled time).</summary>
        internal static float holdUntil;

        /// <summary>When to remove our printout again if nobody took it - unscaled time, 0 = wait without end.</summary>
        internal static float expireAt;

        internal static ComputerController lastC;

        internal static Vector3 lastPos;

        static bool loggedFlat;

        static readonly HashSet<string> Ours = new HashSet<string>();

        /// <summary>In an inventory, removed, or moved away from where it was printed.</summary>
        static bool Taken(Interactable doc)
        {
            try
            {
                return doc.inInventory != null || doc.rem
                    || (last != null && doc.Pointer == last.Pointer && (doc.wPos - lastPos).sqrMagnitude > 0.25f);
            }
            catch { return true; }
        }

        /// <summary>Keeps our last printout at the rotation it was printed with.</summary>
        internal static void KeepFlat()
        {
            Interactable doc = last;
            if (doc == null) return;
            try
            {
                Transform t = doc.controller?.transform;
                if (t == null) return;
                if (Quaternion.Angle(t.rotation, lastRot) > 1f)
                {
                    if (!loggedFlat)
                    {
                        loggedFlat = true;
                        Plugin.L.LogInfo($"[KL] print turned to {t.eulerAngles}, putting it flat at {lastRot.eulerAngles}");
                    }
                    t.rotation = lastRot;
                    doc.wEuler = lastRot.eulerAngles;
                }
            }
            catch { }
        }

        /// <summary>Our printout has to go after a while, so the printer frees up again.</summary>
        internal static void Expire()
        {
            if (expireAt <= 0f || Time.unscaledTime < expireAt) return;
            expireAt = 0f;
            if (Remove(lastC, "time is up", false)) return;
            Interactable doc = last;
            last = null;
            lastC = null;
            try
            {
                if (doc != null && !Taken(doc))
                {
                    doc.SafeDelete(false);
                    Plugin.L.LogInfo("[KL] removed our printout (time is up)");
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes the printout off the printer: ours always, any other one only with anyPaper.
        /// Returns whether it removed anything.
        /// </summary>
        internal static bool Remove(ComputerController c, string why, bool anyPaper = false)
        {
            if (c == null) return false;
            try
            {
                Interactable doc = c.printedDocument;
                if (doc == null) return false;
                bool ours = last != null && doc.Pointer == last.Pointer;
                if (!ours)
                {
                    string name = null;
                    try { name = doc.preset?.name; }
                    catch { }
                    ours = name != null && Ours.Contains(name);
                }
                if (!ours && !anyPaper) return false;
                if (!Taken(doc)) { try { doc.SafeDelete(false); } catch { } }
                c.printedDocument = null;
                c.printTimer = 0f;
                if (last != null && doc.Pointer == last.Pointer) { last = null; lastC = null; expireAt = 0f; }
                Plugin.L.LogInfo($"[KL] removed {(ours ? "our" : "the game's")} printout from the printer ({why})");
                return true;
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[KL] could not remove the printout: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Once our printout is taken, the printer is free again and the printout is forgotten.
        /// </summary>
        internal static void ReleaseTaken()
        {
            ComputerController c = lastC;
            Interactable doc = last;
            if (c == null || doc == null) return;
            try
            {
                Interactable placed = c.printedDocument;
                if (placed == null || placed.Pointer != doc.Pointer) { last = null; lastC = null; return; }
                if (!Taken(doc)) return;
                c.printedDocument = null;
                last = null;
                lastC = null;
                expireAt = 0f;
                Plugin.L.LogInfo("[KL] printout taken, printer free again");
            }
            catch
            {
                try { c.printedDocument = null; } catch { }
                last = null;
                lastC = null;
            }
        }

        /// <summary>
        /// Frees the printer for a new print: forgets a sheet that was taken and removes one still
        /// lying on it. Never refuses.
        /// </summary>
        private static string Busy(ComputerController c)
        {
            if (c == null) return null;
            try
            {
                Interactable doc = c.printedDocument;
                if (doc == null) return null;
                if (Taken(doc)) { c.printedDocument = null; if (last != null && doc.Pointer == last.Pointer) last = null; return null; }
                Remove(c, "a new print", true); // still on the tray -> take it off.
            }
            catch { }
            return null;
        }

        /// <summary>Where a printed copy comes out: at the printer, turned with the computer -
        /// or in front of the player if this computer has no printer parent.</summary>
        private static void Place(ComputerController c, float tilt, out Vector3 pos, out Vector3 euler)
        {
            Transform parent = c?.printerParent;
            if (parent != null)
            {
                pos = parent.position;
                Quaternion planar = Quaternion.Euler(0f, c.ic != null ? c.ic.transform.rotation.eulerAngles.y : parent.rotation.eulerAngles.y, 0f);
                euler = (planar * Quaternion.Euler(tilt, 0f, 0f)).eulerAngles;
            }
            else
            {
                Transform pl = Player.Instance.transform;
                pos = pl.position + pl.forward * 0.6f + Vector3.up * 0.9f;
                euler = pl.eulerAngles;
            }
        }

        private static string Done(ComputerController c, Interactable made, string what, bool sale = false)
        {
            if (made == null) return "The printer jammed.";
            if (c != null)
            {
                try
                {
                    c.printedDocument = made;
                    c.printTimer = 1f;
                }
                catch { }
                last = made;
                lastC = c;
                expireAt = (Plugin.RemoveAfter.Value > 0f) ? Time.unscaledTime + Plugin.RemoveAfter.Value : 0f;
                try
                {
                    string n = made.preset?.name;
                    if (n != null) Ours.Add(n);
                }
                catch { }
                lastRot = Quaternion.Euler(made.wEuler);
                lastPos = made.wPos;
                holdUntil = Time.unscaledTime + 6f;
            }
            Plugin.L.LogInfo($"[KL] printed {made.preset?.name} at {made.wPos}");
            return "Printed: " + what + ". Take it from the printer.";
        }

        /// <summary>A printed sheet for one of our own ads: its preset with one passed value.</summary>
        internal static string Out(ComputerController c, InteractablePreset preset, Human owner,
            Interactable.PassedVarType type, float value, string what)
        {
            if (preset == null) return "Nothing to print for this ad.";
            string busy = Busy(c);
            if (busy != null) return busy;
            Place(c, Plugin.SaleTilt.Value, out var pos, out var euler);
            var passed = new Il2CppSystem.Collections.Generic.List<Interactable.Passed>();
            passed.Add(new Interactable.Passed(type, value, null));
            Interactable made = InteractableCreator.Instance.CreateWorldInteractable(preset,
                owner, owner, null, pos, euler, passed, null, "");
            return Done(c, made, what, true);
        }

        /// <summary>A printed copy of an interactable through the game's own creation path,
        /// with the same preset, people, passed values, object reference and text.</summary>
        internal static string Copy(ComputerController c, Interactable src, string what)
        {
            string busy = Busy(c);
            if (busy != null) return busy;
            Place(c, Plugin.PrintTilt.Value, out var pos, out var euler);
            var passed = new Il2CppSystem.Collections.Generic.List<Interactable.Passed>();
            if (src.pv != null)
                foreach (Interactable.Passed p in src.pv)
                    passed.Add(new Interactable.Passed(p.varType, p.value, p.str));
            Interactable made = InteractableCreator.Instance.CreateWorldInteractable(src.preset,
                src.belongsTo, src.writer, src.reciever, pos, euler, passed, src.objectRef, src.dds ?? "");
            return Done(c, made, what);
        }
    }
}
