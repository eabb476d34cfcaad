/*
 * Deep-copies mail data objects by compiling one copier per type on first use and caching it in a
 * generic static class. Strings and value types are returned as they are. Arrays, List<T> and
 * Dictionary<K,V> are rebuilt with each element copied recursively through Copy. Any other class
 * must belong to the PowerDesktop namespace and have public instance fields; it gets a new
 * instance with each public field copied the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace PowerDesktop
{
    internal static class MailCopy
    {
        internal static T Copy<T>(T value) { return Copier<T>.Run(value); }

        /// <summary>
        /// Build finds List, Map and Array by name through reflection, so renaming them breaks
        /// copying when such a type is first used. Map copies the values but reuses the keys, and
        /// keeps the source comparer.
        /// </summary>
        static List<T> List<T>(List<T> source)
        {
            return source == null ? null : source.Select(Copy).ToList();
        }
        static Dictionary<K, V> Map<K, V>(Dictionary<K, V> source)
        {
            if (source == null) return null;
            var dest = new Dictionary<K, V>(source.Count, source.Comparer);
            foreach (var pair in source) dest.Add(pair.Key, Copy(pair.Value));
            return dest;
        }
        static T[] Array<T>(T[] source)
        {
            return source == null ? null : source.Select(Copy).ToArray();
        }

        static class Copier<T>
        {
            /// <summary>
            /// Built once per closed T by the type initializer. If Build throws, the exception
            /// arrives wrapped in TypeInitializationException, and every later use of that T fails
            /// again.
            /// </summary>
            internal static readonly Func<T, T> Run = Build();

            static Func<T, T> Build()
            {
                var type = typeof(T);
                if (type.IsValueType || type == typeof(string)) {
                    return x => x;
                }
                var source = Expression.Parameter(type, "source");
                Expression body;
                if (type.IsArray) body = Expression.Call(typeof(MailCopy)
                    .GetMethod("Array", BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(type.GetElementType()), source);
                else if (type.IsGenericType && type.GetGenericTypeDefinition() ==
                    typeof(List<>)) body = Expression.Call(typeof(MailCopy)
                    .GetMethod("List", BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(type.GetGenericArguments()), source);
                else if (type.IsGenericType && type.GetGenericTypeDefinition() ==
                    typeof(Dictionary<,>)) body = Expression.Call(typeof(MailCopy)
                    .GetMethod("Map", BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(type.GetGenericArguments()), source);
                else {
                    // Only public instance fields are copied; properties and non-public fields
                    // keep what the parameterless constructor sets. Expression.New throws for a
                    // type without such a constructor.
                    var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
                    if (type.Namespace != "PowerDesktop" || fields.Length == 0)
                        throw new InvalidOperationException("Unsupported mail DTO: " + type.FullName);
                    var copy = typeof(MailCopy).GetMethod("Copy",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    // null maps to null. Each field goes through Copy<FieldType>, whose copier is
                    // built only when first called, so self-referencing types do not recurse while
                    // building.
                    body = Expression.Condition(Expression.Equal(source,
                        Expression.Constant(null, type)), Expression.Constant(
                        null, type), Expression.MemberInit(Expression.New(type),
                        fields.Select(f => Expression.Bind(f,
                            Expression.Call(copy.MakeGenericMethod(f.FieldType),
                            Expression.Field(source, f))))));
                }
                return Expression.Lambda<Func<T, T>>(body, source).Compile();
            }
        }
    }
}
