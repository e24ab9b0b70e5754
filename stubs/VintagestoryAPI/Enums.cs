/*
 * Stand-in for the game: the enums that this mod's code names, written from its calls.
 */
namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
    public enum EnumHand { Left, Right }
    public enum EnumHandInteract { None, HeldItemAttack, HeldItemInteract, BlockInteract }
    public enum EnumItemUseCancelReason { ReleasedMouse, MovedAway, Destroyed, Death }
    public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Suicide, Internal, Entity, Explosion, Machine, Unknown, Weather }
    public enum EnumDamageType { Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury }
    public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }
    public enum EnumClientState { Offline, Connecting, Connected, Playing, Queued }
    public enum EnumEntityAction { None, Forward, Backward, Left, Right, Jump, Sneak, Sprint, Glide, FloorSit, LeftMouseDown, RightMouseDown, CtrlKey, ShiftKey }
    public enum EnumAnimationBlendMode { Add, Average, AddAverage }
    public enum EnumMouseButton { Left, Middle, Right, None }
    public enum EnumChatType { Notification, OwnMessage, OthersMessage, CommandSuccess, CommandError, AllGroups }
    public enum EnumItemRenderTarget { Gui, HandFp, HandTp, HandTpOff, Ground }
    public enum EnumCharacterDressType { Unknown = -1, Foot, Hand, Shoulder, UpperBody, LowerBody, Neck, Emblem, Face, Arm, Head, Waist, UpperBodyOver, ArmorHead, ArmorBody, ArmorLegs }
    public enum EnumHabitat { Sea, Land, Air, Underwater }
}

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }
}

namespace Vintagestory.GameContent
{
    public enum EnumDamageOverTimeEffectType { Unknown, Poison, Bleeding }
}

namespace Vintagestory.API
{
    /// <summary>Stand-in: the root namespace that the mod's usings name.</summary>
    public static class ApiInfo { public const string Version = "stand-in"; }
}
