// The host's part: plays the Unity player's role for the game assembly. Standard input stands in for the
// screen, mouse and keyboard: screen, click <label>, type <text>, key <name>, hold <key>, release <key>, wait <seconds>, quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Standard input is read on its own background thread into this queue, so the frame
            // tick only calls TryTake and never blocks waiting for a line.
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                // Marking the end of input lets IsCompleted become true once the queue is drained,
                // which ends the tick loop below.
                lines.CompleteAdding();
            }) { IsBackground = true };

            StandInPlayer.Paced = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            reader.Start();

            // The realtime second before which the tick reads no commands. 0 means there is no
            // pending wait.
            double waitUntil = 0;
            // A key pressed by "key" is released on the next tick, so the game sees it held for
            // exactly one tick before it is let go.
            string releaseKey = null;
            StandInPlayer.Run(() =>
            {
                if (releaseKey != null) { StandInInput.ReleaseKey(releaseKey); releaseKey = null; return true; }
                // While a wait runs, typed lines stay queued and are handled once the wait is
                // over.
                if (Time.realtimeSinceStartupAsDouble < waitUntil) return true;
                while (lines.TryTake(out var line))
                {
                    // The split stops at the first space, so "click Start Game" gives the command
                    // "click" and the argument "Start Game". A blank line trims to "" and is
                    // skipped.
                    var parts = line.Trim().Split(new[] { ' ' }, 2);
                    string arg = parts.Length > 1 ? parts[1].Trim() : "";
                    switch (parts[0])
                    {
                        // Screen output, empty lines and error messages use break, so draining
                        // continues in the same tick. Commands that act on the game return at
                        // once, so at most one acts per tick and the game gets a frame to respond.
                        case "": break;
                        case "quit": return false;
                        case "screen": Console.Write(Screen()); break;
                        case "click": Console.WriteLine(Click(arg) ? $"clicked {arg}" : $"no button \"{arg}\""); return true;
                        case "touch": Console.WriteLine(Touch(arg, true) ? $"touched {arg}" : $"nothing to touch \"{arg}\""); return true;
                        case "untouch": Console.WriteLine(Touch(arg, false) ? $"untouched {arg}" : $"nothing to touch \"{arg}\""); return true;
                        case "drag": Console.WriteLine(Drag(arg) ? $"dragged {arg}" : "usage: drag <label> <dx> <dy> (on something to touch)"); return true;
                        case "type": Console.WriteLine(Type(arg) ? $"typed {arg}" : "no input field"); return true;
                        case "key":
                            // An unknown key is reported and draining continues, with no release
                            // scheduled.
                            if (!StandInInput.PressKey(arg)) { Console.WriteLine($"no key \"{arg}\""); break; }
                            releaseKey = arg;
                            return true;
                        case "hold":
                        case "release":
                            // Unlike "key", a hold lasts until a matching release, across any
                            // number of ticks.
                            if (!(parts[0] == "hold" ? StandInInput.PressKey(arg) : StandInInput.ReleaseKey(arg))) Console.WriteLine($"no key \"{arg}\"");
                            return true;
                        case "wait":
                            // The invariant culture makes "0.5" parse the same whatever the
                            // machine's locale. For example, "wait 2" at realtime 10.3 sets the
                            // wait to end at 12.3.
                            if (double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
                            {
                                waitUntil = Time.realtimeSinceStartupAsDouble + s;
                                return true;
                            }
                            Console.WriteLine("usage: wait <seconds>");
                            break;
                        default: Console.WriteLine($"unknown command: {parts[0]}"); break;
                    }
                }
                // The tick returns false on quit or once input has ended and the queue is empty,
                // and true otherwise, so an idle but open stdin keeps the game running.
                return !lines.IsCompleted;
            });
            // The same exit code goes to Application.Quit and back to the process.
            Application.Quit(StandInPlayer.ExitCode);
            return StandInPlayer.ExitCode;
        }

        // The active UI, canvas by canvas: texts, [buttons and toggles] and {fields} in hierarchy order.
        public static string Screen()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var canvas in Canvases())
            {
                var content = new System.Text.StringBuilder();
                Walk(canvas.transform, content);
                // A canvas with nothing to show gets no "==" header at all.
                if (content.Length > 0) sb.Append($"== {canvas.name}\n").Append(content);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only root canvases are listed, because nested ones are reached by walking the hierarchy.
        /// OrderBy is stable, so canvases with equal sorting order keep their instance-ID order.
        /// </summary>
        static IEnumerable<Canvas> Canvases() =>
            UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID)
                .Where(c => c.isActiveAndEnabled && c.rootCanvas == c).OrderBy(c => c.sortingOrder);

        static void Walk(Transform t, System.Text.StringBuilder sb)
        {
            // An inactive object or a CanvasGroup at zero alpha hides its whole subtree.
            if (!t.gameObject.activeInHierarchy) return;
            if (t.TryGetComponent(out CanvasGroup group) && group.alpha <= 0f) return;
            if (t.TryGetComponent(out TMP_InputField field))
            {
                // An input field prints as {name: text} and stops there, so its placeholder and
                // inner text are not printed again.
                sb.AppendLine($"{{{field.name}: {field.text}}}");
                return;
            }
            // A disabled button or toggle prints nothing yet still hides its children. Other
            // Selectables, such as sliders, fall through and their texts are walked.
            if (t.TryGetComponent(out Selectable button) && Clickable(button))
            {
                if (button.interactable) sb.AppendLine($"[{Label(button)}]");
                return;
            }
            if (t.TryGetComponent(out TMP_Text text) && text.enabled && !string.IsNullOrWhiteSpace(text.GetParsedText()))
                sb.AppendLine(text.GetParsedText().Trim());
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), sb);
        }

        static string Label(Component c)
        {
            // Takes the first non-empty parsed text on the component or its descendants, in
            // hierarchy order, and falls back to the GameObject name.
            var text = c.GetComponentsInChildren<TMP_Text>().Select(t => t.GetParsedText().Trim()).FirstOrDefault(t => t.Length > 0);
            return text ?? c.name;
        }

        // Buttons and toggles take a click.
        static bool Clickable(Selectable s) => s is Button || s is Toggle;

        /// <summary>
        /// A selectable counts as visible only if it is active, interactable and has no ancestor
        /// CanvasGroup at zero alpha.
        /// </summary>
        static IEnumerable<T> Visible<T>() where T : Selectable =>
            Canvases().SelectMany(c => c.GetComponentsInChildren<T>())
                .Where(s => s.IsActive() && s.IsInteractable() && s.GetComponentsInParent<CanvasGroup>().All(g => g.alpha > 0f));

        public static bool Click(string label)
        {
            var buttons = Visible<Selectable>().Where(Clickable).ToList();
            // An exact case-insensitive label match wins first, then a substring match. For
            // example, "start" picks a button labelled "Start Game" only if no button's label is
            // exactly "start". Ties go to canvas sorting order.
            var button = buttons.FirstOrDefault(b => string.Equals(Label(b), label, StringComparison.OrdinalIgnoreCase))
                ?? buttons.FirstOrDefault(b => Label(b).IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
            if (button == null) return false;
            // Only a click event is sent, on a fresh pointer, with no down or up events before it.
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            return true;
        }

        // Pointers the host holds down, one per element: touch presses it, drag presses it first, untouch lifts it.
        static readonly Dictionary<GameObject, PointerEventData> held = new Dictionary<GameObject, PointerEventData>();
        /// <summary>
        /// A counter for pointer IDs that is never reset, so every new press gets an ID no held
        /// pointer has.
        /// </summary>
        static int pointers;

        // The visible element with a pointer handler whose text is the label (accents and case aside), else whose
        // name is, else whose text or name holds it.
        static GameObject Touchable(string label)
        {
            var compare = CultureInfo.InvariantCulture.CompareInfo;
            // IgnoreNonSpace makes accents irrelevant, so "cafe" matches a label "Café".
            var options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
            // An element with several pointer handlers appears once because of Distinct.
            var targets = Canvases().SelectMany(c => c.GetComponentsInChildren<Behaviour>())
                .Where(b => b.isActiveAndEnabled && (b is IPointerDownHandler || b is IDragHandler)).Select(b => b.gameObject).Distinct().ToList();
            // An element with no text compares null against the label, which is never equal, so it
            // can match only by name or in the substring tier.
            return targets.FirstOrDefault(g => compare.Compare(g.GetComponentsInChildren<TMP_Text>().Select(t => t.GetParsedText().Trim()).FirstOrDefault(t => t.Length > 0), label, options) == 0)
                ?? targets.FirstOrDefault(g => compare.Compare(g.name, label, options) == 0)
                ?? targets.FirstOrDefault(g => compare.IndexOf(Label(g.transform), label, options) >= 0);
        }

        static PointerEventData Press(GameObject target)
        {
            if (held.TryGetValue(target, out var pointer)) return pointer;
            // A null camera makes WorldToScreenPoint take the world position as screen pixels, as
            // on an overlay canvas.
            pointer = held[target] = new PointerEventData(EventSystem.current)
            {
                pointerId = pointers++, pointerPress = target, position = RectTransformUtility.WorldToScreenPoint(null, target.transform.position)
            };
            ExecuteEvents.Execute(target, pointer, ExecuteEvents.pointerDownHandler);
            return pointer;
        }

        public static bool Touch(string label, bool down)
        {
            var target = Touchable(label);
            if (target == null) return false;
            if (down) Press(target);
            else if (held.Remove(target, out var pointer)) ExecuteEvents.Execute(target, pointer, ExecuteEvents.pointerUpHandler);
            return true;
        }

        // drag <label> <dx> <dy>: moves the element's pointer by (dx, dy) screen pixels; it stays down until untouch.
        public static bool Drag(string arg)
        {
            var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The last two tokens are dx and dy, and the rest is the label. For example, "Volume
            // Slider 40 -10" drags "Volume Slider" by (40, -10).
            if (parts.Length < 3 || !float.TryParse(parts[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out var dx)
                || !float.TryParse(parts[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dy)) return false;
            var target = Touchable(string.Join(" ", parts.Take(parts.Length - 2)));
            if (target == null) return false;
            // An element that is not yet held gets a pointer-down first. Only drag events follow,
            // with no begin-drag.
            var pointer = Press(target);
            pointer.delta = new Vector2(dx, dy);
            // The position accumulates across drags, so two drags of (10, 0) leave the pointer 20
            // pixels right of where it was pressed.
            pointer.position += pointer.delta;
            ExecuteEvents.Execute(target, pointer, ExecuteEvents.dragHandler);
            return true;
        }

        // Into the selected input field while it is empty, else the first empty one on screen, else the selected one;
        // ends the edit as leaving the field does.
        public static bool Type(string value)
        {
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
            // A selected field that is no longer active is ignored.
            if (field != null && !field.IsActive()) field = null;
            if (field == null || !string.IsNullOrEmpty(field.text))
                field = Visible<TMP_InputField>().FirstOrDefault(f => string.IsNullOrEmpty(f.text)) ?? field;
            if (field == null) return false;
            field.Select();
            field.text = value;
            // Ending the edit right after setting the text lets onEndEdit listeners act on the new
            // value, as they would after leaving the field.
            field.onEndEdit.Invoke(field.text);
            return true;
        }
    }
}
