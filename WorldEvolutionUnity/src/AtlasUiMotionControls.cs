using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Buttons and toggles of the Atlas UI: a button sinks a little while it is held and eases
    /// back when released, and every click or toggle change queues the UI click sound. Windows
    /// that are fading out draw their controls with PresentationOnly set, so they look the same
    /// but take no input. Press states are kept per GUI window (Scope) and control.
    /// </summary>
    internal static class AtlasUiMotionControls
    {
        private const float PressSeconds = 0.08f;
        private const float ReleaseSeconds = 0.16f;
        private const float PressedScale = 0.97f;
        private const float PressedDrop = 1f;
        private static readonly int ButtonHint = "AtlasUiMotionButton".GetHashCode();
        private static readonly Dictionary<long, PressState> States = new Dictionary<long, PressState>();

        /// <summary>The GUI window id whose controls are drawn; 0 outside any window.</summary>
        internal static int Scope { get; set; }

        internal static bool PresentationOnly { get; set; }

        internal static void Clear()
        {
            States.Clear();
        }

        internal static void ReleaseScope(int scope)
        {
            var keys = new List<long>();
            foreach (long key in States.Keys)
                if ((int)(key >> 32) == scope) keys.Add(key);
            foreach (long key in keys) States.Remove(key);
        }

        /// <summary>
        /// Passes a toggle's new value through: a presentation-only toggle keeps its old value,
        /// and a changed value plays the click sound.
        /// </summary>
        internal static bool ToggleResult(bool previous, bool result)
        {
            if (PresentationOnly) return previous;
            if (result != previous) WorldEvolutionGame.QueueAtlasUiClick();
            return result;
        }

        /// <summary>
        /// Draws the button at its pressed-in rect (background first through
        /// <paramref name="drawBackground"/>, then the native control, then the display text) and
        /// returns whether it was clicked.
        /// </summary>
        internal static bool Button(Rect position, GUIContent content, GUIStyle style,
            GUIContent display, GUIStyle displayStyle, Action<Rect> drawBackground)
        {
            Event current = Event.current;
            int id = GUIUtility.GetControlID(ButtonHint, FocusType.Passive);
            long key = ((long)Scope << 32) | (uint)id;
            if (!States.TryGetValue(key, out PressState state)) States[key] = state = new PressState();
            bool held = !PresentationOnly && GUI.enabled && GUIUtility.hotControl != 0 && position.Contains(current.mousePosition);
            if (current.type == EventType.Repaint) state.Advance(held);
            Rect drawn = Pressed(position, state.amount);
            if (current.type == EventType.Repaint && drawBackground != null) drawBackground(drawn);
            bool text = AtlasText.ShouldDrawText(display);
            bool clicked = false;
            Color previousColor = GUI.contentColor;
            try
            {
                if (text) AtlasText.HideNativeText();
                // A presentation-only button is only painted, so it cannot take the mouse.
                if (PresentationOnly) GUI.Label(drawn, content, style);
                else clicked = GUI.Button(drawn, content, style);
            }
            finally
            {
                GUI.contentColor = previousColor;
            }
            if (text) AtlasText.Draw(drawn, display, displayStyle, !PresentationOnly, false);
            if (clicked) WorldEvolutionGame.QueueAtlasUiClick();
            return clicked;
        }

        private static Rect Pressed(Rect position, float amount)
        {
            if (amount <= 0f) return position;
            float scale = Mathf.Lerp(1f, PressedScale, amount);
            Vector2 size = position.size * scale;
            return new Rect(position.center - size * 0.5f + new Vector2(0f, PressedDrop * amount), size);
        }

        private sealed class PressState
        {
            internal float amount;
            internal float updated = -1f;

            /// <summary>Moves the press amount toward 1 while held and back to 0 after.</summary>
            internal void Advance(bool held)
            {
                float now = Time.unscaledTime;
                float elapsed = updated < 0f ? 0f : now - updated;
                updated = now;
                amount = held
                    ? Mathf.Min(1f, amount + elapsed / PressSeconds)
                    : Mathf.Max(0f, amount - elapsed / ReleaseSeconds);
            }
        }
    }
}
