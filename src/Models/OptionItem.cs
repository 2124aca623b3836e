/*
 * A selectable option from Launcher.ini (HUD, cursor, particle colour) with its preview image.
 */
namespace GameLauncher.Models;

public sealed class OptionItem
{
    public string Name { get; set; } = string.Empty;
    public string? PreviewResourcePath { get; set; }
}
