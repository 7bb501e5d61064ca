using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Host
{
    /// <summary>
    /// Text commands a person or a script types on standard input: the screen is printed as text,
    /// elements are clicked and typed into by name, input actions pressed by name.
    /// </summary>
    public class TextConsole
    {
        readonly TextWriter output;

        public TextConsole(TextWriter _output) { output = _output; }

        /// <summary>"wait [seconds]": true with the seconds (1 when none is given).</summary>
        public static bool WaitSeconds(string _line, out float _seconds)
        {
            string[] parts = _line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            _seconds = 1f;
            if (parts.Length == 0 || parts[0].ToLowerInvariant() != "wait") return false;
            if (parts.Length > 1) _seconds = float.Parse(parts[1], CultureInfo.InvariantCulture);
            return true;
        }

        public void Execute(string _line)
        {
            string[] parts = _line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "show":
                    output.Write(Screen());
                    break;
                case "click":
                    output.WriteLine(Click(argument));
                    break;
                case "type":
                    string[] field = argument.Split(' ', 2);
                    output.WriteLine(Type(field[0], field.Length > 1 ? field[1] : ""));
                    break;
                case "press":
                    output.WriteLine(Press(argument));
                    break;
                case "hold":
                    string[] held = argument.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    output.WriteLine(Hold(held.Length > 0 ? held[0] : "", held.Length > 1 ? held[1] : null));
                    break;
                case "release":
                    output.WriteLine(Hold(argument, "0"));
                    break;
                case "hover":
                    output.WriteLine(Hover(argument));
                    break;
                case "drag":
                    string[] ends = argument.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    output.WriteLine(Drag(ends.Length > 0 ? ends[0] : "", ends.Length > 1 ? ends[1] : ""));
                    break;
                case "quit":
                    Application.Quit();
                    if (!Headless.quitRequested) output.WriteLine("(the game holds the quit)");
                    break;
                case "help":
                    output.WriteLine("commands: show, click <name>, type <name> <text>, hover <name>, drag <name> <name>, press <action>, hold <action> [x [y]], release <action>, wait [seconds], quit");
                    break;
                default:
                    output.WriteLine($"unknown command '{parts[0]}' (help lists them)");
                    break;
            }
            output.Flush();
        }

        /// <summary>The visible screen: each shown document, top last, as an indented tree of named or texted elements.</summary>
        public static string Screen()
        {
            var text = new System.Text.StringBuilder();
            foreach (UIDocument doc in Documents().Reverse())
            {
                var lines = new System.Text.StringBuilder();
                for (int i = 0; i < doc.rootVisualElement.hierarchy.childCount; i++)
                    Describe(doc.rootVisualElement.hierarchy.ElementAt(i), 1, lines);
                // A document with nothing shown (an idle tooltip or loading screen) is left out.
                if (lines.Length > 0) text.AppendLine($"== {doc.gameObject.name}").Append(lines);
            }
            text.Append(World());
            return text.ToString();
        }

        /// <summary>The world as text: each unit (name, team, position, health / mana / stamina, statuses) and each loose object.</summary>
        public static string World()
        {
            var text = new System.Text.StringBuilder();
            var teams = chronicle.GameModeManager.Instance?.gameMode as chronicle.IGameMode_withTeams;
            foreach (chronicle.UnitBase unit in UnityEngine.Object.FindObjectsByType<chronicle.UnitBase>(FindObjectsSortMode.None))
            {
                if (unit.Object == null || !unit.Object.IsValid) continue;
                string name = unit is chronicle.UnitPlayer player ? player.GetNetworkName() : ((unit as chronicle.Unit)?.NameLabel is { } label ? chronicle.LabelManager.Translate(label) : unit.gameObject.name);
                string team = teams != null && unit.Object.InputAuthority != Fusion.PlayerRef.None ? " team " + teams.TeamOf(unit.Object.InputAuthority) : "";
                var statuses = new List<string>();
                for (int i = 0; i < unit.statusEffects.Length; i++)
                    if (unit.statusEffects[i].defId != 0) statuses.Add(chronicle.StatusCatalog.Get(unit.statusEffects[i].defId) is { } status ? chronicle.LabelManager.Translate(status.name) : unit.statusEffects[i].defId.ToString());
                text.Append($"  {unit.GetType().Name} \"{name}\"{team} at {Place(unit.transform.position)} facing {unit.transform.eulerAngles.y:0}")
                    .Append($" health {unit.networkCurHealth:0}/{unit.networkMaxHealth:0} mana {unit.networkCurMana:0}/{unit.networkMaxMana:0} stamina {unit.networkCurStamina:0}/{unit.networkMaxStamina:0}")
                    .AppendLine(statuses.Count > 0 ? " statuses " + string.Join(", ", statuses) : "");
            }
            foreach (chronicle.Interactable thing in UnityEngine.Object.FindObjectsByType<chronicle.Interactable>(FindObjectsSortMode.None))
                if (thing.Object != null && thing.Object.IsValid) text.AppendLine($"  {thing.GetType().Name} at {Place(thing.transform.position)}");
            return text.Length > 0 ? "== World\n" + text : "";
        }

        static string Place(Vector3 _v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", _v.x, _v.y, _v.z);

        static IEnumerable<UIDocument> Documents() =>
            UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .Where(_d => _d.isActiveAndEnabled && _d.rootVisualElement != null)
                .OrderByDescending(_d => _d.sortingOrder);

        static bool Shown(VisualElement _e) => _e.resolvedStyle.display != DisplayStyle.None && _e.resolvedStyle.visibility != Visibility.Hidden;

        static void Describe(VisualElement _e, int _depth, System.Text.StringBuilder _text)
        {
            if (!Shown(_e)) return;
            List<VisualElement> texts = Descendants(_e).Where(_d => _d is TextElement || IsField(_d)).ToList();
            // A control of the game's own wrapping one text (its Label, Button) is one line; one wrapping an empty text shows its parts.
            bool collapse = _e.GetType().Assembly != typeof(VisualElement).Assembly && texts.Count == 1 && Shown(texts[0]) && Content(texts[0]) != null;
            string own = collapse ? Content(texts[0]) : Content(_e);
            bool print = !string.IsNullOrEmpty(_e.name) || own != null;
            if (print)
            {
                _text.Append(' ', _depth * 2).Append(_e.GetType().Name);
                if (!string.IsNullOrEmpty(_e.name)) _text.Append(" #").Append(_e.name);
                if (own != null) _text.Append(' ').Append(own);
                if (!_e.enabledInHierarchy || collapse && !texts[0].enabledInHierarchy) _text.Append(" (disabled)");
                foreach (string state in new[] { "selected", "active" })
                    if (_e.GetClasses().Any(_c => _c.EndsWith("--" + state))) _text.Append(" (").Append(state).Append(')');
                _text.AppendLine();
            }
            if (collapse) return;
            for (int i = 0; i < _e.hierarchy.childCount; i++)
                Describe(_e.hierarchy.ElementAt(i), print ? _depth + 1 : _depth, _text);
        }

        static bool IsField(VisualElement _e) => _e is TextField || _e is Toggle || _e is Slider || _e is SliderInt || _e is DropdownField;

        static string Content(VisualElement _e) => _e switch
        {
            chronicle.UI.ActionButton a when a.Skill?.definition != null => $"[{chronicle.LabelManager.Translate(a.Skill.definition.name, a.Skill.definition.name)}]",
            // A category tab shows an icon; its category's name (its tooltip) stands for it.
            chronicle.UI.CategoryTab c when c.Category != null => $"\"{chronicle.LabelManager.Translate(c.Category.name)}\"",
            // A buff bar cell shows an icon and its time; the status it stands for (its tooltip) is named.
            _ when _e.ClassListContains("buffBar_buff") => BuffCell(_e),
            TextField f => $"[{(f.isPasswordField ? new string('*', f.value?.Length ?? 0) : f.value)}]",
            Toggle t => (t.value ? "[x]" : "[ ]") + (string.IsNullOrEmpty(t.text) ? "" : $" \"{t.text}\""),
            Slider s => $"<{s.value.ToString(CultureInfo.InvariantCulture)} of {s.lowValue.ToString(CultureInfo.InvariantCulture)}..{s.highValue.ToString(CultureInfo.InvariantCulture)}>",
            SliderInt s => $"<{s.value} of {s.lowValue}..{s.highValue}>",
            DropdownField d => $"<{d.value}>",
            TextElement t when !string.IsNullOrEmpty(t.text) => $"\"{t.text}\"",
            _ => null,
        };

        /// <summary>The status a buff bar cell shows, found through the bar's entry that holds the cell's time label.</summary>
        static string BuffCell(VisualElement _cell)
        {
            chronicle.UI.BuffBar bar = _cell.GetFirstAncestorOfType<chronicle.UI.BuffBar>();
            const System.Reflection.BindingFlags ALL = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            if (bar?.Player == null || typeof(chronicle.UI.BuffBar).GetField("entries", ALL)?.GetValue(bar) is not System.Collections.IEnumerable entries) return null;
            foreach (object entry in entries)
            {
                if ((entry.GetType().GetField("time", ALL)?.GetValue(entry) as VisualElement)?.hierarchy.parent != _cell) continue;
                byte id = bar.Player.statusEffects[(int)entry.GetType().GetField("slot", ALL).GetValue(entry)].defId;
                return chronicle.StatusCatalog.Get(id) is { } status ? $"[{chronicle.LabelManager.Translate(status.name)}]" : null;
            }
            return null;
        }

        static IEnumerable<VisualElement> Descendants(VisualElement _e)
        {
            for (int i = 0; i < _e.hierarchy.childCount; i++)
            {
                VisualElement child = _e.hierarchy.ElementAt(i);
                yield return child;
                foreach (VisualElement d in Descendants(child)) yield return d;
            }
        }

        /// <summary>The first shown element of that name (else showing that text), topmost document first; "Outer/Inner" is the Inner inside the shown Outer.</summary>
        public static VisualElement Find(string _name)
        {
            string[] path = _name.Split('/');
            foreach (UIDocument doc in Documents())
            {
                VisualElement found = doc.rootVisualElement;
                foreach (string step in path)
                    found = found == null ? null
                        : Descendants(found).FirstOrDefault(_d => _d.name == step && ShownInHierarchy(_d))
                        ?? Descendants(found).FirstOrDefault(_d => (_d is TextElement || _d is chronicle.UI.CategoryTab) && Content(_d) == $"\"{step}\"" && ShownInHierarchy(_d));
                if (found != null) return found;
            }
            return null;
        }

        static bool ShownInHierarchy(VisualElement _e)
        {
            for (VisualElement e = _e; e != null; e = e.hierarchy.parent)
                if (!Shown(e)) return false;
            return true;
        }

        /// <summary>Clicks the named element, or the button or toggle it wraps.</summary>
        public static string Click(string _name)
        {
            VisualElement e = Find(_name);
            if (e == null) return $"no shown element '{_name}'";
            VisualElement target = e is UnityEngine.UIElements.Button || e is Toggle ? e
                : Descendants(e).FirstOrDefault(_d => _d is UnityEngine.UIElements.Button || _d is Toggle) ?? e;
            if (!target.enabledInHierarchy) return $"'{_name}' is disabled";
            // A press, a release, then the click, as a mouse gives them.
            Pointer<PointerDownEvent, MouseDownEvent>(target, target.worldBound.center);
            Pointer<PointerUpEvent, MouseUpEvent>(target, target.worldBound.center);
            using (ClickEvent click = ClickEvent.GetPooled(target.worldBound.center)) target.SendEvent(click);
            return $"clicked {_name}";
        }

        /// <summary>Types into the named field (or the field it wraps): text, a number for a slider, a choice for a dropdown.</summary>
        public static string Type(string _name, string _text)
        {
            VisualElement e = Find(_name);
            if (e == null) return $"no shown element '{_name}'";
            VisualElement field = IsField(e) ? e : Descendants(e).FirstOrDefault(IsField);
            if (field == null) return $"'{_name}' takes no input";
            if (!field.enabledInHierarchy) return $"'{_name}' is disabled";
            switch (field)
            {
                case TextField t: t.value = _text; break;
                case Toggle t: t.value = bool.Parse(_text); break;
                case Slider s: s.value = float.Parse(_text, CultureInfo.InvariantCulture); break;
                case SliderInt s: s.value = int.Parse(_text, CultureInfo.InvariantCulture); break;
                case DropdownField d: d.value = _text; break;
            }
            return $"{_name} = {_text}";
        }

        static readonly List<VisualElement> hovered = new();

        /// <summary>Moves the pointer onto the named element: the elements it leaves get a leave event, those it enters (the element and its ancestors) an enter event.</summary>
        public static string Hover(string _name)
        {
            VisualElement e = Find(_name);
            if (e == null) return $"no shown element '{_name}'";
            var chain = new List<VisualElement>();
            for (VisualElement a = e; a != null; a = a.hierarchy.parent) chain.Insert(0, a);
            foreach (VisualElement left in hovered.Where(_h => !chain.Contains(_h)).Reverse().ToList())
                Pointer<PointerLeaveEvent, MouseLeaveEvent>(left, e.worldBound.center);
            foreach (VisualElement entered in chain.Where(_c => !hovered.Contains(_c)).ToList())
                Pointer<PointerEnterEvent, MouseEnterEvent>(entered, e.worldBound.center);
            hovered.Clear();
            hovered.AddRange(chain);
            return $"hovering {_name}";
        }

        /// <summary>Drags the named element (or the draggable it wraps) onto another (or the drop target it wraps): a press, a move to the other's centre, the release there.</summary>
        public static string Drag(string _from, string _to)
        {
            VisualElement from = Find(_from), to = Find(_to);
            if (from == null || to == null) return $"no shown element '{(from == null ? _from : _to)}'";
            VisualElement source = from is chronicle.UI.Draggable ? from : Descendants(from).FirstOrDefault(_d => _d is chronicle.UI.Draggable) ?? from;
            VisualElement target = to is chronicle.UI.DragTarget ? to : Descendants(to).FirstOrDefault(_d => _d is chronicle.UI.DragTarget) ?? to;
            Vector2 start = source.worldBound.center, end = target.worldBound.center;
            Pointer<PointerDownEvent, MouseDownEvent>(source, start);
            Pointer<PointerMoveEvent, MouseMoveEvent>(source, end);
            Pointer<PointerUpEvent, MouseUpEvent>(source, end);
            return $"dragged {_from} to {_to}";
        }

        /// <summary>A pointer event, then the compatibility mouse event Unity sends after it for a mouse.</summary>
        static void Pointer<TPointer, TMouse>(VisualElement _target, Vector2 _at)
            where TPointer : PointerEventBase<TPointer>, new() where TMouse : MouseEventBase<TMouse>, new()
        {
            using (TPointer p = PointerEventBase<TPointer>.GetPooled(_at)) _target.SendEvent(p);
            using (TMouse m = MouseEventBase<TMouse>.GetPooled(_at)) _target.SendEvent(m);
        }

        /// <summary>Holds an input action at a value until released: "1" when none is given, "x y" for a stick or the pointer's move.</summary>
        public static string Hold(string _action, string _value)
        {
            InputAction action = InputSystem.actions.FindAction(_action);
            if (action == null) return $"no input action '{_action}'";
            float[] v = (_value ?? "1").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(_s => float.Parse(_s, CultureInfo.InvariantCulture)).ToArray();
            if (v.Length > 1) action.SetValue(new Vector2(v[0], v[1]));
            else action.SetValue(v.Length > 0 ? v[0] : 0f);
            return $"{_action} = {string.Join(' ', v.Select(_f => _f.ToString(CultureInfo.InvariantCulture)))}";
        }

        /// <summary>Presses and releases an input action ("Map/Action" or "Action").</summary>
        public static string Press(string _action)
        {
            InputAction action = InputSystem.actions.FindAction(_action);
            if (action == null) return $"no input action '{_action}'";
            action.Press();
            action.Release();
            return $"pressed {_action}";
        }
    }
}
