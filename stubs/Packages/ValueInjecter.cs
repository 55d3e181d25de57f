// A small stand-in for the NuGet package Omu.ValueInjecter (which no registry here serves).
// It holds only the members this project calls, written from the callers:
// target.InjectFrom(source) and StaticValueInjecter.InjectFrom(target, source).
//
// Rule: every readable public instance property of the source is copied to the writable
// public instance property of the target that has the same name (ordinal, case-sensitive)
// and exactly the same type. Other properties are left alone. A null source leaves the
// target as it is. The target is returned (as object).

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace Omu.ValueInjecter
{
    public static class ValueInjecterExtensions
    {
        public static object InjectFrom(this object target, object source)
        {
            return PropertyCopier.Copy(target, source);
        }
    }

    public static class StaticValueInjecter
    {
        public static object InjectFrom(object target, object source)
        {
            return PropertyCopier.Copy(target, source);
        }
    }

    internal static class PropertyCopier
    {
        private static readonly ConcurrentDictionary<Tuple<Type, Type>, KeyValuePair<PropertyInfo, PropertyInfo>[]> Pairs =
            new ConcurrentDictionary<Tuple<Type, Type>, KeyValuePair<PropertyInfo, PropertyInfo>[]>();

        internal static object Copy(object target, object source)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (source == null) return target;

            var key = Tuple.Create(source.GetType(), target.GetType());
            var pairs = Pairs.GetOrAdd(key, k => FindPairs(k.Item1, k.Item2));

            foreach (var pair in pairs)
            {
                pair.Value.SetValue(target, pair.Key.GetValue(source, null), null);
            }
            return target;
        }

        private static KeyValuePair<PropertyInfo, PropertyInfo>[] FindPairs(Type sourceType, Type targetType)
        {
            var sources = ByName(sourceType, true);
            var targets = ByName(targetType, false);
            var result = new List<KeyValuePair<PropertyInfo, PropertyInfo>>();

            foreach (var target in targets.Values)
            {
                PropertyInfo source;
                if (sources.TryGetValue(target.Name, out source) && source.PropertyType == target.PropertyType)
                {
                    result.Add(new KeyValuePair<PropertyInfo, PropertyInfo>(source, target));
                }
            }
            return result.ToArray();
        }

        // Public instance, non-indexed properties that can be read (or written) publicly.
        // When a derived class hides a property with "new", the most derived one wins.
        private static Dictionary<string, PropertyInfo> ByName(Type type, bool forReading)
        {
            var map = new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length != 0) continue;
                var accessor = forReading ? p.GetGetMethod(false) : p.GetSetMethod(false);
                if (accessor == null) continue;

                PropertyInfo existing;
                if (map.TryGetValue(p.Name, out existing) && !p.DeclaringType.IsSubclassOf(existing.DeclaringType))
                {
                    continue;
                }
                map[p.Name] = p;
            }
            return map;
        }
    }
}
