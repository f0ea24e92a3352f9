using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using HLauncher.Core;

namespace HLauncher.App.ViewModels;

/// <summary>What is in each of a friend's rows: their name, whether they are here, and how many messages are waiting to be read.</summary>
/// <remarks>
/// <c>Picture</c> holds the avatar where there is one; where it is <c>null</c>, the first letter of the name is shown
/// in its place.
/// </remarks>
public sealed record FriendRow(
    string AccountId,
    string Name,
    string Status = "",
    bool Online = false,
    int Unread = 0,
    string? Badge = null)
{
    /// <summary>The picture that is shown in the row.</summary>
    public Bitmap? Picture { get; init; }

    /// <summary>The frame that is drawn over the picture, kept apart from it.</summary>
    public Bitmap? FramePicture { get; init; }

    /// <summary>Whether there is a picture to show; the first letter holds its place until there is.</summary>
    public bool HasPicture => Picture is not null;

    /// <summary>Whether there is a badge to show.</summary>
    public bool HasBadge => Badge is not null;

    /// <summary>Whether there is anything unread in the conversation.</summary>
    public bool HasUnread => Unread > 0;

    /// <summary>The first letter the picture holds the place of.</summary>
    public string Initial => Name.Length > 0 ? char.ToUpperInvariant(Name[0]).ToString() : "?";

    /// <summary>How many are waiting; above nine it reads "9+".</summary>
    public string UnreadText => Unread <= 9 ? Unread.ToString(CultureInfo.InvariantCulture) : "9+";
}

/// <summary>One line of the conversation.</summary>
/// <param name="Read">Whether this line is one of the reader's own, and the other has it read.</param>
public sealed record ChatLine(long Id, string Text, bool Mine, string Time, bool Read = false)
{
    /// <summary>The time, with a check mark once the line is read.</summary>
    public string TimeText => Read ? $"{Time} ✓" : Time;
}
