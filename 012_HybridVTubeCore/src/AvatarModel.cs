/*
 * Enumerations shared by the avatar core for model kinds, layer roles, easing curves, sprite
 * slots, talk levels and combinable gesture parts; they hold values only, with no behavior of
 * their own.
 */
namespace HybridVTube.Core;

public enum ModelType
{
    SimplePng,
    HybridLayered,
    Advanced25D,
    FramePng,
    Live2D
}

public enum LayerRole
{
    Body, Head, BackHair, FrontHair,
    LeftEye, RightEye, LeftEyebrow, RightEyebrow,
    Mouth, Accessory,
    Idle, Speaking, Muted, Deafened,
    LeftArm, RightArm
}

public enum Easing
{
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut,
    Spring,
    Bounce
}

public enum SpriteSlot
{
    /// <summary>
    /// Every slot has an explicit integer, so renaming or reordering members leaves each stored
    /// value unchanged.
    /// </summary>
    Idle = 0, Speaking = 1, TalkSoft = 2, TalkLoud = 3,
    Laugh = 4, Happy = 5, Sad = 6, Angry = 7,
    Shy = 8, Blink = 9, TiltLeft = 10, TiltRight = 11, Playful = 12
}

/// <summary>
/// Sprite-swap intensity derived from mouth-open value.
/// </summary>
public enum TalkLevel
{
    Silent = 0,
    Soft = 1,     // small open
    Normal = 2,
    Loud = 3      // wide open (e.g., loud AY)
}

[Flags]
public enum GestureParts
{
    None = 0,
    Face = 1 << 0,
    Torso = 1 << 1,
    LeftArm = 1 << 2,
    RightArm = 1 << 3,
    LeftHand = 1 << 4,
    RightHand = 1 << 5,
    /// <summary>
    /// Each part takes its own bit, so parts combine with bitwise OR; All sets all six bits,
    /// 1+2+4+8+16+32 = 63.
    /// </summary>
    All = Face | Torso | LeftArm | RightArm | LeftHand | RightHand
}
