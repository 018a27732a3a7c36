/*
 * Checks how a PNG avatar picks its picture: a loud voice falls back to the soft talk picture when
 * the loud slot has no frames, and an older model built from body and mouth layers is turned into
 * the three slot sequences.
 */
using HybridVTube.Core;

namespace HybridVTube.Tests;

/// <summary>Which picture a PNG avatar shows for each frame.</summary>
public class SpriteAnimationTests
{
    // The talk levels themselves are followed through the studio's frame loop (HybridVTube.App.Tests).
    [Fact]
    public void A_missing_loud_picture_falls_back_to_the_talk_picture()
    {
        var model = new AvatarModel { Type = ModelType.SimplePng, Sequences = SpriteCatalog.Create(ModelType.SimplePng) };
        foreach (var sequence in model.Sequences) sequence.Frames = [new SpriteFrame { AssetPath = "assets/" + sequence.Name + ".png" }];
        // Emptying only TalkLoud leaves the other two slots with frames, so the fallback has
        // somewhere to go.
        model.Sequences.Single(s => s.Slot == SpriteSlot.TalkLoud).Frames.Clear();

        // A voice level of 900 while speaking is meant to select the loud slot, which is now
        // empty.
        var fallback = new SpriteAnimationController().Update(model, new AvatarFrame { State = BaseState.Speaking, VoiceLevel = 900 });

        Assert.Equal((model.Sequences.Single(s => s.Slot == SpriteSlot.TalkSoft).Id, true), (fallback.SequenceId, fallback.Fallback));
    }

    [Fact]
    public void Legacy_layered_png_gets_its_three_pictures_from_body_and_mouth_layers()
    {
        var model = new AvatarModel
        {
            Type = ModelType.SimplePng,
            Layers = [new AvatarLayer { Role = LayerRole.Body, AssetPath = "assets/body.png" }, new AvatarLayer { Role = LayerRole.Mouth, AssetPath = "assets/mouth.png" }],
        };

        // Migrate is run twice to show that a second call does not add or change sequences: body
        // becomes Idle, and the mouth picture fills both talk slots.
        SpriteCatalog.Migrate(model);
        SpriteCatalog.Migrate(model);

        Assert.Equal(new[] { (SpriteSlot.Idle, "assets/body.png"), (SpriteSlot.TalkSoft, "assets/mouth.png"), (SpriteSlot.TalkLoud, "assets/mouth.png") },
            model.Sequences.Select(s => (s.Slot!.Value, s.Frames.Single().AssetPath)));
    }
}
