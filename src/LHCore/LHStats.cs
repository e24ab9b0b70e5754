/*
 * Timed and change-only stat modifiers. SetFor sets a modifier for some seconds and removes it
 * after, unless a later call for the same stat and code moved the end; the end is kept in the
 * entity's Attributes. SetIfChanged writes a modifier only when its value differs.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace LHCore
{
    public static class LHStats
    {
        static string EndKey(string stat, string code) => "lhstatUntil-" + stat + "-" + code;

        public static void SetFor(ICoreAPI api, Entity e, string stat, string code, float value, float seconds)
        {
            if (api == null || e?.Stats == null) return;
            int ms = (int)(seconds * 1000f);
            long end = api.World.ElapsedMilliseconds + ms;
            e.Stats.Set(stat, code, value, false);
            e.Attributes.SetLong(EndKey(stat, code), end);
            api.Event.RegisterCallback(_ =>
            {
                // a later call moved the end further out: its own callback lifts the modifier
                if (e.Attributes.GetLong(EndKey(stat, code)) > end) return;
                e.Stats?.Remove(stat, code);
                e.Attributes.RemoveAttribute(EndKey(stat, code));
            }, ms);
        }

        public static void SetIfChanged(Entity e, string stat, string code, float value)
        {
            if (e?.Stats == null) return;
            if (e.Stats[stat].ValuesByKey.TryGetValue(code, out var cur) && cur.Value == value) return;
            e.Stats.Set(stat, code, value, false);
        }
    }
}
