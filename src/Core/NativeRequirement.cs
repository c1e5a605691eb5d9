/*
 * Describes a type, or a field, property or method on it, that must exist, and checks it by
 * reflection through a resolver the caller supplies. Value, return and parameter types are
 * compared by FullName.
 */
using System;
using System.Linq;
using System.Reflection;

namespace BeyondMastery.Core
{
    internal sealed class NativeRequirement
    {
        internal readonly string Type, Kind, Name, ValueType;
        internal readonly string[] Parameters;
        internal NativeRequirement(string type, string kind = "type", string name = "", string valueType = "", params string[] parameters) { Type = type; Kind = kind; Name = name; ValueType = valueType; Parameters = parameters; }
        internal string Description => Type + (Name == "" ? "" : "." + Name);
        internal bool Matches(Func<string, Type> resolve)
        {
            // A type that can't be resolved fails; the "type" kind needs nothing more.
            var reflected = resolve(Type); if (reflected == null) return false;
            if (Kind == "type") return true;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            // Walks the base types with DeclaredOnly, so each level is searched once, including
            // private members a derived type can't see.
            for (var owner = reflected; owner != null; owner = owner.BaseType) {
                if (Kind == "field" && owner.GetField(Name, flags)?.FieldType.FullName == ValueType) return true;
                var prop = owner.GetProperty(Name, flags);
                if (Kind == "property" && prop?.GetGetMethod(true) != null && prop.PropertyType.FullName == ValueType) return true;
                // Parameter type names must match in count and order; any unrecognised Kind falls
                // through to false.
                if (Kind == "method" && owner.GetMethods(flags).Any(m => m.Name == Name && m.ReturnType.FullName == ValueType && m.GetParameters().Select(p => p.ParameterType.FullName).SequenceEqual(Parameters))) return true;
            }
            return false;
        }
    }
}
