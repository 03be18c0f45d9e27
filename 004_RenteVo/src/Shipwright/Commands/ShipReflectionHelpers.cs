using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// Reflection helpers for reaching game code by name, operating on plain object
    /// references.
    /// </summary>
    internal static class ShipReflectionHelpers
    {
        /// <summary>
        /// Not thread safe; concurrent callers could race on this plain dictionary.
        /// </summary>
        private static readonly Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();

        /// <summary>
        /// Resolve a type by its full name.
        ///
        /// Resolution order:
        ///   1. Type.GetType qualified with this assembly's name.
        ///   2. An exact FullName match in any loaded assembly.
        /// The result, found or not, is cached.
        /// </summary>
        public static Type ResolveType(string fullName)
        {
            // Misses are cached as null too, so an unknown name is not searched again.
            if (_typeCache.TryGetValue(fullName, out Type cached))
                return cached;

            // Only this mod's assembly is tried by qualified name; other assemblies fall through
            // to the scan below.
            Type? result = Type.GetType($"{fullName}, {typeof(ShipReflectionHelpers).Assembly.GetName().Name}", throwOnError: false);

            if (result is null)
            {
                // Search all loaded assemblies for an exact FullName match.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The first loaded assembly holding the name wins, so a duplicate name
                    // resolves by load order.
                    result = asm.GetType(fullName, false);
                    if (result is not null)
                        break;
                }
            }

            _typeCache[fullName] = result!;
            return result;
        }

        /// <summary>
        /// Invoke a public static method, returning null if the type or method can't be found.
        /// Failures while invoking are rethrown as InvalidOperationException.
        /// </summary>
        public static object? InvokeStatic(Type? type, string methodName, params object?[] args)
        {
            if (type is null)
                return null;

            try
            {
                MethodInfo? method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
                // A missing method returns null, the same as a method that returns null.
                if (method is null)
                    return null;

                return method.Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                // The exception thrown by the invoked method arrives wrapped; its inner message is
                // surfaced.
                throw new InvalidOperationException(
                    $"{type.Name}.{methodName} threw: {ex.InnerException?.Message ?? ex.Message}");
            }
            catch (Exception ex)
            {
                // Covers binding failures such as wrong argument count or types, and overload
                // ambiguity from GetMethod.
                throw new InvalidOperationException(
                    $"{type.Name}.{methodName} could not be invoked: {ex.Message}");
            }
        }

        /// <summary>
        /// Read a public property value on an object, returning null on failure.
        /// Supports field access (GetField) as well.
        /// </summary>
        public static object? ReadProperty(object? instance, string memberName)
        {
            if (instance is null)
                return null;

            try
            {
                Type ht = instance.GetType();
                // A public property takes precedence over a public field of the same name.
                PropertyInfo? prop = ht.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance);
                if (prop is not null)
                    return prop.GetValue(instance);

                FieldInfo? field = ht.GetField(memberName, BindingFlags.Public | BindingFlags.Instance);
                return field?.GetValue(instance);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Read a live collection count through a public property (swallowing all errors).
        /// Returns -1 when the property could not be read, so callers can tell unreadable from empty.
        /// </summary>
        public static int ReadCollectionCount(object? instance, string propertyName)
        {
            object? value = ReadProperty(instance, propertyName);
            // A readable value that is not an ICollection also yields -1.
            return value is ICollection collection ? collection.Count : -1;
        }

        /// <summary>
        /// Find an entity behavior on an entity by its behavior name (e.g. "enginecontrol").
        /// Returns null when the behavior isn't present or the entity has no sided properties.
        /// </summary>
        public static EntityBehavior? FindBehaviorByName(Entity entity, string behaviorName)
        {
            List<EntityBehavior>? behaviors = entity.SidedProperties?.Behaviors;
            if (behaviors is null)
                return null;

            foreach (EntityBehavior b in behaviors)
            {
                // Returns the first behavior with the name; later ones with the same name are
                // ignored.
                if (b.PropertyName() == behaviorName)
                    return b;
            }

            return null;
        }
    }
}
