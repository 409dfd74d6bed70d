/*
 * Gives icon glyphs readable names as one-character string constants, so callers choose a glyph by
 * name rather than by raw escape sequence. The file also declares the set of button style
 * variants. The constants are compile-time values with no logic, and several names share the same
 * code point.
 */
namespace ZalvaBex.UI.Components;

/// <summary>
/// Each value is a single escaped character; the glyph it shows depends on the font used to render
/// it.
/// </summary>
public static class Glyph
{
    public const string SidebarLeft = "\uE8A0";
    public const string SidebarRight = "\uE90D";
    /// <summary>
    /// Compose and Pen hold the same character, so changing one leaves the other as it was.
    /// </summary>
    public const string Compose = "\uE70F";
    public const string Search = "\uE721";
    public const string Folder = "\uE8B7";
    public const string Add = "\uE710";
    public const string ChevronDown = "\uE70D";
    public const string ChevronUp = "\uE70E";
    public const string ChevronRight = "\uE76C";
    public const string Settings = "\uE713";
    public const string Sun = "\uE706";
    public const string Moon = "\uE708";
    public const string SystemTheme = "\uE7F4";
    public const string Rename = "\uE8AC";
    public const string Delete = "\uE74D";
    public const string Attach = "\uE723";
    public const string Shield = "\uEA18";
    /// <summary>
    /// ShieldWarning and Warning share one character as well, and must be edited separately if they
    /// are meant to diverge.
    /// </summary>
    public const string ShieldWarning = "\uE7BA";
    public const string Sparkle = "\uE734";
    public const string Send = "\uE74A";
    public const string Stop = "\uE71A";
    public const string Terminal = "\uE756";
    public const string Document = "\uE8A5";
    public const string DocumentGear = "\uE90F";
    public const string Diff = "\uE8AB";
    public const string Info = "\uE946";
    public const string Check = "\uE73E";
    public const string Error = "\uEA39";
    public const string Close = "\uE711";
    public const string Copy = "\uE8C8";
    public const string Rewind = "\uE7A7";
    public const string Refresh = "\uE72C";
    public const string Eye = "\uE7B3";
    public const string Save = "\uE74E";
    public const string Photo = "\uEB9F";
    public const string Video = "\uE714";
    public const string Warning = "\uE7BA";
    public const string Person = "\uE77B";
    public const string ArrowRight = "\uE72A";
    public const string Card = "\uE8C7";
    public const string Pulse = "\uE9D9";
    public const string Globe = "\uE774";
    public const string RadioOn = "\uECCC";
    public const string RadioOff = "\uECCA";
    public const string Stack = "\uE8F1";
    public const string AddDocument = "\uE8E5";
    public const string Mention = "\uE910";
    public const string Pdf = "\uEA90";
    public const string Table = "\uE80A";
    public const string Slides = "\uE8A1";
    public const string Brush = "\uE790";
    public const string Pen = "\uE70F";
    public const string FolderAdd = "\uE8F4";
    public const string More = "\uE712";
    public const string Pin = "\uE718";
    public const string Unpin = "\uE77A";
    public const string PinFill = "\uE841";
    public const string FullScreen = "\uE740";
    public const string ChevronLeft = "\uE76B";
    public const string ZoomIn = "\uE8A3";
    public const string ZoomOut = "\uE71F";
    public const string Play = "\uE768";
    public const string Chat = "\uE8BD";
}

/// <summary>
/// Members get implicit values 0 through 6 in declaration order, so inserting a member shifts the
/// numbers of every member after it.
/// </summary>
public enum JzButtonVariant
{
    Primary,
    Secondary,
    Ghost,
    Icon,
    CircleIcon,
    CirclePrimary,
    DestructiveGhost,
}
