/*
 * Caches one derived object per collectible, computing it from the item's attributes on first
 * request.
 */
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace LHArmory
{
    /// <summary>
    /// Кэш производных свойств предмета, вычисляемых из его JSON-атрибутов; слабая ссылка — кэш не держит
    /// прототипы и не мешает горячей перезагрузке.
    /// </summary>
    public static class LHPropsCache<T> where T : class
    {
        static readonly ConditionalWeakTable<CollectibleObject, Box> table = new();
        sealed class Box { public T V; }

        public static T Get(CollectibleObject obj, Func<CollectibleObject, T> make)
        {
            if (obj == null) return null;
            // A null result is cached inside its Box as well, so make runs once per collectible
            // even when it yields nothing.
            if (table.TryGetValue(obj, out Box box)) return box.V;
            box = new Box { V = make(obj) };
            table.AddOrUpdate(obj, box);
            return box.V;
        }
    }
}
