// Stand-in for Windows.Foundation: the handler type of the watcher's Received event.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
