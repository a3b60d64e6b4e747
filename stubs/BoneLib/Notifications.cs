// Stand-in for the menu library's notifications: each one is kept and printed to standard output.
namespace BoneLib.Notifications;

public sealed class Notification
{
    public string Title { get; set; }
    public string Message { get; set; }
}

public static class Notifier
{
    private static readonly List<Notification> _sent = new();

    /// <summary>The notifications sent so far, oldest first.</summary>
    public static IReadOnlyList<Notification> Sent => _sent;

    public static void Send(Notification notification)
    {
        _sent.Add(notification);
        Console.Out.WriteLine("[Notification] " + notification.Title + ": " + notification.Message);
    }
}
