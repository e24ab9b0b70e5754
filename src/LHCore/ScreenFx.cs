/*
 * Client screen effects by slot: each slot's target strength (0 off, 1 full), which the effect
 * eases towards. Slot 13 is the fatigue effect.
 */
namespace LHCore
{
    public static class ScreenFx
    {
        public static readonly float[] Target = new float[16];
    }
}
