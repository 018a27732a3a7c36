using HybridVTube.Core;

namespace HybridVTube.Tests;

/// <summary>Which picture a PNG avatar shows for each frame.</summary>
public class SpriteAnimationTests
{
    [Fact]
    public void Png_model_switches_pictures_with_talk_level_and_state()
    {
        var model = new AvatarModel { Type = ModelType.SimplePng, Sequences = SpriteCatalog.Create(ModelType.SimplePng) };
        foreach (var sequence in model.Sequences) sequence.Frames = [new SpriteFrame { AssetPath = "assets/" + sequence.Name + ".png" }];
        string Id(SpriteSlot slot) => model.Sequences.Single(s => s.Slot == slot).Id;
        var controller = new SpriteAnimationController();

        Assert.Equal(Id(SpriteSlot.Idle), controller.Update(model, new AvatarFrame { Time = 0, State = BaseState.Idle }).SequenceId);
        var soft = controller.Update(model, new AvatarFrame { Time = .1, State = BaseState.Speaking, VoiceLevel = 300 });
        Assert.Equal(("TalkSoft", Id(SpriteSlot.TalkSoft), 0), (soft.Slot, soft.SequenceId, soft.FrameIndex));
        var loud = controller.Update(model, new AvatarFrame { Time = .2, State = BaseState.Speaking, VoiceLevel = 600 });
        Assert.Equal(("TalkLoud", Id(SpriteSlot.TalkLoud)), (loud.Slot, loud.SequenceId));
        Assert.Equal("Idle", controller.Update(model, new AvatarFrame { Time = .3, State = BaseState.Muted, VoiceLevel = 900 }).Slot);
        Assert.Equal("Idle", controller.Update(model, new AvatarFrame { Time = .4, State = BaseState.NoCamera, VoiceLevel = 900 }).Slot);

        model.Sequences.Single(s => s.Slot == SpriteSlot.TalkLoud).Frames.Clear();
        var fallback = controller.Update(model, new AvatarFrame { Time = .5, State = BaseState.Speaking, VoiceLevel = 900 });
        Assert.Equal((Id(SpriteSlot.TalkSoft), true), (fallback.SequenceId, fallback.Fallback));
    }

    [Fact]
    public void Legacy_layered_png_gets_its_three_pictures_from_body_and_mouth_layers()
    {
        var model = new AvatarModel
        {
            Type = ModelType.SimplePng,
            Layers = [new AvatarLayer { Role = LayerRole.Body, AssetPath = "assets/body.png" }, new AvatarLayer { Role = LayerRole.Mouth, AssetPath = "assets/mouth.png" }],
        };

        SpriteCatalog.Migrate(model);
        SpriteCatalog.Migrate(model);

        Assert.Equal(new[] { (SpriteSlot.Idle, "assets/body.png"), (SpriteSlot.TalkSoft, "assets/mouth.png"), (SpriteSlot.TalkLoud, "assets/mouth.png") },
            model.Sequences.Select(s => (s.Slot!.Value, s.Frames.Single().AssetPath)));
    }
}
