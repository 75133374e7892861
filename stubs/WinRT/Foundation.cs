// Stand-in for the WinRT type Windows.Foundation.TypedEventHandler (Windows.winmd), which is no
// NuGet package here: compile stand-in with the members TSS calls.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
