/*
 * Holds one output resolution; ToString shows it as width × height, for example "1920 × 1080".
 */
namespace HybridVTube.App.ViewModels;

public sealed record OutputSize(int Width, int Height)
{
	public override string ToString() => $"{Width} × {Height}";
}
