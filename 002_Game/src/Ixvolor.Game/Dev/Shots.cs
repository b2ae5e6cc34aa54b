using System.IO;
using System.Threading.Tasks;
using Godot;

namespace Ixvolor.Game.Dev;

/// <summary>Screenshot helpers: let frames settle, then save the viewport as a PNG.</summary>
public static class Shots
{
    /// <summary>Save the current viewport to <c>path</c> (parent dirs created) after N frames.</summary>
    public static async Task Capture(Node from, string path, int settleFrames = 3)
    {
        // Waiting on FramePostDraw ensures the texture holds drawn frames. With zero settle
        // frames, the capture is immediate.
        for (int i = 0; i < settleFrames; i++) await from.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var img = from.GetViewport().GetTexture().GetImage();
        DirAccess.MakeDirRecursiveAbsolute(Path.GetDirectoryName(path)!);
        var err = img.SavePng(path);
        // Save failures are only logged, never thrown.
        GD.Print($"[shot] {path} {(err == Error.Ok ? "ok" : err.ToString())}");
    }

    /// <summary>
    /// Waits on process frames, not draws.
    /// </summary>
    public static async Task Frames(Node from, int n) { for (int i = 0; i < n; i++) await from.ToSignal(from.GetTree(), SceneTree.SignalName.ProcessFrame); }
}
