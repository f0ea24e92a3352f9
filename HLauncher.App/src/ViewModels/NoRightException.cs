/*
 * Exception with a fixed message saying there is no right to a channel.
 */
namespace HLauncher.App.ViewModels;

public sealed class NoRightException : Exception
{
    public NoRightException() : base("no right to this channel") { }
}
