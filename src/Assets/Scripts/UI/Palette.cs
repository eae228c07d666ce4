/*
 * Reads and builds colour tokens, USS custom properties such as --name declared under :root, by
 * reaching into StyleSheet internals through reflection. Tokens walks a sheet's rules and collects
 * colour values from rules whose only selector is :root. Override creates a new in-memory sheet
 * with one :root rule holding the given colours. Hover sets or clears an element's hover
 * pseudo-state. Member and Method throw an exception naming the member when a lookup fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public static class Palette
    {
        public const string Resource = "AtelierPalette";
        private const System.Reflection.BindingFlags Members = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Loaded on each access; Resources.Load returns null when no asset has that name.
        /// </summary>
        public static StyleSheet Sheet => Resources.Load<StyleSheet>(Resource);

        public static List<(string Name, Color Value)> Tokens(StyleSheet sheet)
        {
            var found = new List<(string, Color)>();
            if (sheet == null) return found;
            foreach (var rule in (Array)Member(typeof(StyleSheet), "rules").GetValue(sheet))
            {
                var complexes = (Array)Member(rule.GetType(), "complexSelectors").GetValue(rule);
                // Rules with several selectors, such as ":root, .card", are skipped.
                if (complexes.Length != 1 || !IsRoot(complexes.GetValue(0))) continue;
                foreach (var property in (Array)Member(rule.GetType(), "properties").GetValue(rule))
                {
                    var type = property.GetType();
                    var name = (string)Member(type, "name").GetValue(property);
                    // Invoke writes the out Color back into args[1], which is read only when
                    // TryGetColor reports success; the "--" prefix is stripped from stored names.
                    object[] args = { sheet, null };
                    if (name.StartsWith("--") && (bool)Method(type, "TryGetColor", typeof(StyleSheet), typeof(Color).MakeByRefType()).Invoke(property, args))
                        found.Add((name.Substring(2), (Color)args[1]));
                }
            }
            return found;
        }

        public static StyleSheet Override(IEnumerable<(string Name, Color Value)> tokens)
        {
            var sheet = ScriptableObject.CreateInstance<StyleSheet>();
            sheet.name = "Palette override";
            // Folds each token in order: multiply by 31 and add the name hash, then XOR the colour
            // hash (+ binds tighter than ^), so both order and content change contentHash.
            var hash = 17;
            // One :root rule holds every token; names get the "--" prefix back, so the output of
            // Tokens can be fed straight in.
            var rule = Method(typeof(StyleSheet), "AddRule", typeof(string)).Invoke(sheet, new object[] { ":root" });
            var addProperty = Method(rule.GetType(), "AddProperty", typeof(string));
            foreach (var (name, value) in tokens)
            {
                var property = addProperty.Invoke(rule, new object[] { "--" + name });
                Method(property.GetType(), "SetColor", typeof(StyleSheet), typeof(Color)).Invoke(property, new object[] { sheet, value });
                hash = hash * 31 + name.GetHashCode() ^ value.GetHashCode();
            }
            sheet.contentHash = hash;
            return sheet;
        }

        public static void Hover(VisualElement element, bool on)
        {
            var member = Member(typeof(VisualElement), "pseudoStates");
            // pseudoStates is a flags enum read as an int, so the Hover bit can be OR-ed in or
            // masked out without touching other states.
            var states = Convert.ToInt32(member.GetValue(element));
            var hover = Convert.ToInt32(Enum.Parse(member.PropertyType, "Hover"));
            member.SetValue(element, Enum.ToObject(member.PropertyType, on ? states | hover : states & ~hover));
        }

        private static bool IsRoot(object complex)
        {
            // True only for a single selector made of one part, the pseudo-class root: exactly
            // ":root".
            var selectors = (Array)Member(complex.GetType(), "selectors").GetValue(complex);
            if (selectors.Length != 1) return false;
            var parts = (Array)Member(selectors.GetValue(0).GetType(), "parts").GetValue(selectors.GetValue(0));
            if (parts.Length != 1) return false;
            var part = parts.GetValue(0);
            return (string)Member(part.GetType(), "value").GetValue(part) == "root"
                && Member(part.GetType(), "type").GetValue(part).ToString() == "PseudoClass";
        }

        private static System.Reflection.PropertyInfo Member(Type type, string name)
        {
            // Throwing with the type and member name surfaces a renamed internal here instead of
            // as a null reference later.
            return type.GetProperty(name, Members)
                ?? throw new MissingMemberException(type.Name, name);
        }

        private static System.Reflection.MethodInfo Method(Type type, string name, params Type[] parameters)
        {
            return type.GetMethod(name, Members,
                null, parameters, null) ?? throw new MissingMethodException(type.Name, name);
        }
    }
}
