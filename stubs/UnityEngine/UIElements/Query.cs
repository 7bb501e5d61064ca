// Stand-in for UI Toolkit's UQuery (Q / Query): elements of the tree, the queried element first, matched by runtime type, name and classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements {
    /// <summary>Unity's parameter names (name, className, classes): callers pass them by name.</summary>
    public static class UQueryExtensions {
        public static T Q<T>(this VisualElement _e, string name = null, params string[] classes) where T : VisualElement => _e.Query<T>(name, classes).First();
        public static T Q<T>(this VisualElement _e, string name = null, string className = null) where T : VisualElement => _e.Query<T>(name, className).First();
        public static VisualElement Q(this VisualElement _e, string name = null, params string[] classes) => _e.Query<VisualElement>(name, classes).First();
        public static VisualElement Q(this VisualElement _e, string name = null, string className = null) => _e.Query<VisualElement>(name, className).First();

        public static UQueryBuilder<VisualElement> Query(this VisualElement _e, string name = null, params string[] classes) => _e.Query<VisualElement>(name, classes);
        public static UQueryBuilder<VisualElement> Query(this VisualElement _e, string name = null, string className = null) => _e.Query<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement _e, string name = null, params string[] classes) where T : VisualElement {
            var q = new UQueryBuilder<T>(_e);
            if (name != null) q = q.Name(name);
            if (classes != null) foreach (string c in classes) q = q.Class(c);
            return q;
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement _e, string name = null, string className = null) where T : VisualElement {
            var q = new UQueryBuilder<T>(_e);
            if (name != null) q = q.Name(name);
            if (className != null) q = q.Class(className);
            return q;
        }
    }

    /// <summary>A query over an element and everything below it in the hierarchy (depth first, in child order).</summary>
    public struct UQueryBuilder<T> : IEquatable<UQueryBuilder<T>> where T : VisualElement {
        readonly VisualElement root;
        readonly List<Func<VisualElement, bool>> rules;

        public UQueryBuilder(VisualElement _visualElement) {
            root = _visualElement;
            rules = new List<Func<VisualElement, bool>>();
        }

        UQueryBuilder(VisualElement _root, List<Func<VisualElement, bool>> _rules) { root = _root; rules = _rules; }

        UQueryBuilder<T> With(Func<VisualElement, bool> _rule) => new UQueryBuilder<T>(root, new List<Func<VisualElement, bool>>(rules) { _rule });

        public UQueryBuilder<T> Name(string _name) => With(_e => _e.name == _name);
        public UQueryBuilder<T> Class(string _className) => With(_e => _e.ClassListContains(_className));
        public UQueryBuilder<T> Where(Func<T, bool> _selectorPredicate) => With(_e => _e is T t && _selectorPredicate(t));
        public UQueryBuilder<T> Visible() => With(_e => _e.visible);

        public UQueryState<T> Build() => new UQueryState<T>(Matches().ToList());

        IEnumerable<T> Matches() {
            var found = new List<T>();
            if (root != null) Walk(root, found, rules);
            return found;
        }

        static void Walk(VisualElement _e, List<T> _found, List<Func<VisualElement, bool>> _rules) {
            if (_e is T t && _rules.All(_r => _r(_e))) _found.Add(t);
            for (int i = 0; i < _e.hierarchy.childCount; i++) Walk(_e.hierarchy[i], _found, _rules);
        }

        public T First() {
            T hit = null;
            if (root != null) FirstOf(root, rules, ref hit);
            return hit;
        }

        static bool FirstOf(VisualElement _e, List<Func<VisualElement, bool>> _rules, ref T _hit) {
            if (_e is T t && _rules.All(_r => _r(_e))) { _hit = t; return true; }
            for (int i = 0; i < _e.hierarchy.childCount; i++)
                if (FirstOf(_e.hierarchy[i], _rules, ref _hit)) return true;
            return false;
        }

        public T Last() => Matches().LastOrDefault();
        public T AtIndex(int _index) => Matches().ElementAtOrDefault(_index);
        public List<T> ToList() => Matches().ToList();
        public void ToList(List<T> _results) => _results.AddRange(Matches());
        public void ForEach(Action<T> _funcCall) { foreach (T t in Matches()) _funcCall(t); }
        public void ForEach<T2>(List<T2> _result, Func<T, T2> _funcCall) { foreach (T t in Matches()) _result.Add(_funcCall(t)); }
        public List<T2> ForEach<T2>(Func<T, T2> _funcCall) => Matches().Select(_funcCall).ToList();

        public bool Equals(UQueryBuilder<T> _other) => root == _other.root && rules == _other.rules;
        public override bool Equals(object _obj) => _obj is UQueryBuilder<T> q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(root, rules);
    }

    /// <summary>
    /// This UQueryState keeps the list of matches taken when Build ran, so elements added, removed
    /// or renamed later are not reflected. Unity's UQueryState runs its query against the tree
    /// again on each call such as First or ForEach.
    /// </summary>
    public struct UQueryState<T> : IEnumerable<T> where T : VisualElement {
        readonly List<T> matches;
        internal UQueryState(List<T> _matches) { matches = _matches; }

        public T First() => matches.FirstOrDefault();
        public T Last() => matches.LastOrDefault();
        public T AtIndex(int _index) => matches.ElementAtOrDefault(_index);
        public List<T> ToList() => new List<T>(matches);
        public void ToList(List<T> _results) => _results.AddRange(matches);
        public void ForEach(Action<T> _funcCall) { foreach (T t in matches.ToArray()) _funcCall(t); }
        public IEnumerator<T> GetEnumerator() => matches.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
