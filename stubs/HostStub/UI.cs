/*
 * Stand-in of the host's immediate-mode UI (Window, WindowStack, Widgets, Listing_Standard, Text,
 * FloatMenu). Nothing is drawn: each window's DoWindowContents is run once per frame and HostUI
 * records what it showed (labels, buttons, fields, checkboxes). A click or typed text that the
 * start queues is answered by the matching widget in the next frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public class UIElement
    {
        public string Kind;
        public string Text;
        public Rect Rect;
        public override string ToString() => Kind == "label" ? Text : $"[{Kind}] {Text}";
    }

    public static class HostUI
    {
        public static List<UIElement> Current = new List<UIElement>();
        private static string pendingClick;
        private static Rect? pendingRect;
        private static string pendingFieldLabel, pendingFieldText;
        private static string lastLabel;
        public static bool Consumed { get; private set; }

        internal static void BeginWindow() { Current = new List<UIElement>(); lastLabel = null; }

        public static void Record(string kind, string text, Rect rect = default)
        {
            text = text ?? "";
            if (kind == "label")
            {
                var invisible = Current.LastOrDefault(e => e.Kind == "button" && e.Text == "" && e.Rect.Equals(rect) && rect.width > 0);
                if (invisible != null) { invisible.Text = text; return; }
                lastLabel = text;
            }
            Current.Add(new UIElement { Kind = kind, Text = text, Rect = rect });
        }

        /// <summary>Queues a click on the button showing this text in the given window's last frame.</summary>
        public static bool QueueClick(IEnumerable<UIElement> lastFrame, string text)
        {
            var target = Find(lastFrame.Where(e => e.Kind == "button" || e.Kind == "checkbox"), text);
            if (target == null) return false;
            pendingClick = target.Text;
            pendingRect = target.Rect;
            Consumed = false;
            return true;
        }

        public static bool QueueText(IEnumerable<UIElement> lastFrame, string label, string text)
        {
            var target = Find(lastFrame.Where(e => e.Kind == "field"), label);
            if (target == null) return false;
            pendingFieldLabel = target.Text;
            pendingFieldText = text;
            Consumed = false;
            return true;
        }

        private static UIElement Find(IEnumerable<UIElement> elements, string text)
        {
            var list = elements.ToList();
            return list.FirstOrDefault(e => string.Equals(e.Text.Trim(), text, StringComparison.OrdinalIgnoreCase))
                ?? list.FirstOrDefault(e => e.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static void ClearPending() { pendingClick = null; pendingRect = null; pendingFieldLabel = null; }

        internal static bool Button(string text, Rect rect = default, bool invisible = false)
        {
            Record("button", invisible ? "" : text, rect);
            bool hit = pendingClick != null && GUI.enabled &&
                (invisible ? pendingRect.HasValue && pendingRect.Value.Equals(rect) : text == pendingClick && (!pendingRect.HasValue || pendingRect.Value.Equals(rect)));
            if (hit) { pendingClick = null; pendingRect = null; Consumed = true; }
            return hit;
        }

        internal static bool Checkbox(string label, bool value, Rect rect = default)
        {
            Record("checkbox", $"{label}: {(value ? "on" : "off")}", rect);
            var text = Current.Last().Text;
            if (pendingClick != null && pendingClick == text) { pendingClick = null; pendingRect = null; Consumed = true; return !value; }
            return value;
        }

        internal static string Field(string value, string kind = "field")
        {
            string label = lastLabel ?? "field";
            Record("field", $"{label} = {value}");
            var key = Current.Last().Text;
            if (pendingFieldLabel != null && pendingFieldLabel == key)
            {
                pendingFieldLabel = null;
                Consumed = true;
                return pendingFieldText;
            }
            return null;
        }
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        public static bool WordWrap = true;
        /// <summary>
        /// Returns a new style on every read, so changes made to it are lost at once. The host
        /// hands back a shared style for the current font.
        /// </summary>
        public static GUIStyle CurFontStyle => new GUIStyle();
        public static float LineHeight => 22f;
        /// <summary>
        /// Width is seven per character and height is always 22, not a measure of the font as in
        /// the host.
        /// </summary>
        public static Vector2 CalcSize(string text) => new Vector2((text?.Length ?? 0) * 7f, 22f);
        /// <summary>
        /// Gives one line's height whatever the width or text, where the host wraps the text to the
        /// width.
        /// </summary>
        public static float CalcHeight(string text, float width) => 22f;
    }

    public static class Mouse
    {
        /// <summary>
        /// Always false here, so hover effects never show. The host tests the real mouse position.
        /// </summary>
        public static bool IsOver(Rect rect) => false;
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label) => HostUI.Record("label", label, rect);
        /// <summary>
        /// A queued click is still taken and marked consumed when active is false, and only the
        /// return value becomes false. The host's inactive button does not react.
        /// </summary>
        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
            => HostUI.Button(label, rect) && active;
        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true) => HostUI.Button(null, butRect, true);
        /// <summary>
        /// Returns typed text only when a queued text matches this field's record, and otherwise
        /// the text unchanged. The host reads the keyboard.
        /// </summary>
        public static string TextField(Rect rect, string text) => HostUI.Field(text) ?? text;
        /// <summary>
        /// There is no dragging: the value changes only through queued text, clamped to min and
        /// max, and roundTo and the labels are ignored, unlike the host's slider.
        /// </summary>
        public static float HorizontalSlider(Rect rect, float value, float min, float max, bool middleAlignment = false, string label = null, string leftAlignedLabel = null, string rightAlignedLabel = null, float roundTo = -1f)
            => Slide(value, min, max);
        internal static float Slide(float value, float min, float max)
        {
            var typed = HostUI.Field(value.ToString("0.###", CultureInfo.InvariantCulture));
            return typed != null && float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? Mathf.Clamp(v, min, max) : value;
        }
        /// <summary>
        /// The disabled flag is ignored here, so a queued click still toggles the box. The host
        /// leaves a disabled checkbox as it is.
        /// </summary>
        public static void Checkbox(Vector2 topLeft, ref bool checkOn, float size = 24f, bool disabled = false)
            => checkOn = HostUI.Checkbox("checkbox", checkOn, new Rect(topLeft.x, topLeft.y, size, size));
        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn, bool disabled = false)
            => checkOn = HostUI.Checkbox(label, checkOn, rect);
        public static void DrawBox(Rect rect, int thickness = 1) { }
        public static void DrawBoxSolid(Rect rect, Color color) { }
        public static void DrawHighlight(Rect rect) { }
        public static void DrawLineHorizontal(float x, float y, float length) { }
        /// <summary>
        /// Does nothing, so scrollPosition never moves and content is not clipped to outRect.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) { }
        public static void EndScrollView() { }
    }

    public class Listing_Standard
    {
        private Rect rect;
        private float curY;
        public float ColumnWidth => rect.width;
        public float CurHeight => curY;
        public void Begin(Rect rect) { this.rect = rect; curY = 0; }
        public void End() { }
        public Rect GetRect(float height, float widthPct = 1f)
        {
            var r = new Rect(rect.x, rect.y + curY, rect.width * widthPct, height);
            curY += height;
            return r;
        }
        public void Gap(float gapHeight = 12f) => curY += gapHeight;
        public void GapLine(float gapHeight = 12f) => curY += gapHeight;
        public Rect Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            var r = GetRect(Text.LineHeight);
            Widgets.Label(r, label);
            return r;
        }
        public bool ButtonText(string label, string highlightTag = null, float widthPct = 1f) => Widgets.ButtonText(GetRect(30f, widthPct), label);
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null, float height = 0f, float labelPct = 1f)
            => Widgets.CheckboxLabeled(GetRect(Text.LineHeight), label, ref checkOn);
        public float Slider(float val, float min, float max) { GetRect(22f); return Widgets.Slide(val, min, max); }
        public string TextEntry(string text, int lineCount = 1) => Widgets.TextField(GetRect(Text.LineHeight * lineCount), text);
    }

    public abstract class Window
    {
        public bool doCloseX, doCloseButton, forcePause, absorbInputAroundWindow, closeOnClickedOutside, draggable, resizeable, preventCameraMotion;
        public string optionalTitle;
        public Rect windowRect;
        public List<UIElement> LastDrawn = new List<UIElement>();
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public bool IsOpen => Find.WindowStack.IsOpen(this);
        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreOpen() { windowRect = new Rect(0, 0, InitialSize.x, InitialSize.y); }
        public virtual void PostOpen() { }
        public virtual void PreClose() { }
        public virtual void PostClose() { }
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);
        public virtual void WindowUpdate() { }
        public virtual void OnAcceptKeyPressed() { }
        public virtual void OnCancelKeyPressed() => Close();
    }

    public class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();
        public IEnumerable<Window> Windows => windows.ToList();
        public int Count => windows.Count;
        public bool IsOpen(Window w) => windows.Contains(w);
        public bool IsOpen<T>() => windows.OfType<T>().Any();
        public T WindowOfType<T>() where T : Window => windows.OfType<T>().FirstOrDefault();
        public void Add(Window window)
        {
            window.PreOpen();
            windows.Add(window);
            window.PostOpen();
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!windows.Contains(window)) return false;
            window.PreClose();
            windows.Remove(window);
            window.PostClose();
            return true;
        }

        /// <summary>One frame: every open window draws its contents into its record.</summary>
        public void DrawAll()
        {
            foreach (var w in windows.ToList())
            {
                if (!windows.Contains(w)) continue;
                HostUI.BeginWindow();
                GUI.color = Color.white;
                GUI.enabled = true;
                Text.Font = GameFont.Small;
                try { w.DoWindowContents(new Rect(0, 0, w.InitialSize.x - 36f, w.InitialSize.y - 36f)); }
                catch (Exception ex) { Log.Error($"Exception drawing {w.GetType().Name}: {ex}"); }
                w.LastDrawn = HostUI.Current;
                w.WindowUpdate();
            }
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public bool Disabled => action == null;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
        public void Chosen() => action?.Invoke();
    }

    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
                if (HostUI.Button(options[i].Label, new Rect(0, i * 30, 300, 30)) && !options[i].Disabled)
                {
                    Close();
                    options[i].Chosen();
                    return;
                }
        }
    }

    /// <summary>The host's mod settings dialog: draws the mod's page and writes its settings on close.</summary>
    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;
        public Dialog_ModSettings(Mod mod) { this.mod = mod; doCloseButton = true; }
        public override Vector2 InitialSize => new Vector2(900f, 700f);
        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0, 0, inRect.width, 30), mod.SettingsCategory());
            mod.DoSettingsWindowContents(new Rect(0, 40, inRect.width, inRect.height - 80));
            if (Widgets.ButtonText(new Rect(0, inRect.height - 35, 120, 35), "Close")) Close();
        }
        public override void PreClose() => mod.WriteSettings();
    }

    public static class TranslatorFormattedStringExtensions
    {
        /// <summary>
        /// Returns the key itself, where the host looks the key up in its loaded translations.
        /// </summary>
        public static string Translate(this string key) => key;
    }
}
