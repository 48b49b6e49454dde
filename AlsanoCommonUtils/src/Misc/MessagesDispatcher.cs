using System.Collections.Concurrent;

namespace Alsano.CommonUtils.Misc;

/// <summary>
/// Runs the callbacks it is handed one at a time, in the order they were handed in, on a thread
/// of its own.
/// </summary>
public class MessagesDispatcher
{
    private readonly BlockingCollection<(Action<object> callback, object message)> _messages = new();

    public MessagesDispatcher()
    {
        new Thread(DispatchLoop) { IsBackground = true, Name = nameof(MessagesDispatcher) }.Start();
    }

    public void DispatchMessage(Action<object> callback, object message)
    {
        _messages.Add((callback, message));
    }

    private void DispatchLoop()
    {
        foreach (var (callback, message) in _messages.GetConsumingEnumerable())
        {
            callback(message);
        }
    }
}
